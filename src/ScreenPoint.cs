/// <summary>
/// Pair of integer X and Y coordinates.
/// </summary>
internal struct ScreenPoint
{
	public int X;

	public int Y;
}
