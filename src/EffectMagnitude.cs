/// <summary>
/// Single-int structure holding an effect magnitude for native calls.
/// </summary>
internal struct EffectMagnitude
{
	public int Magnitude;
}
