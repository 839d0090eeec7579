/// <summary>
/// Wraps one object reference; copies of the struct share that object.
/// </summary>
internal struct UserDataHolder {
	#region Fields

	public object Data;

	#endregion
}
