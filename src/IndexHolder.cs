/// <summary>
/// Value-type wrapper around a single mutable int.
/// </summary>
internal struct IndexHolder
{
    public int Value;
}
