/// <summary>
/// Wraps a single object reference in a value-type field.
/// </summary>
internal struct ObjectHandle
{
	public object Target;
}
