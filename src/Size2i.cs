/// <summary>
/// Mutable pair of integer width and height, with no validation.
/// </summary>
internal struct Size2i
{
    public int Width;
    public int Height;
}
