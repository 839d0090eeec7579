/// <summary>
/// Mutable wrapper for one int; copies of the struct don't share Value.
/// </summary>
internal struct IntValueHolder {
	#region Fields

	public int Value;

	#endregion
}
