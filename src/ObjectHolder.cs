/// <summary>
/// Value-type wrapper holding one object reference in Payload.
/// </summary>
internal struct ObjectHolder
{
    public object Payload;
}
