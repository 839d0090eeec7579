/// <summary>
/// Five unsigned values for a device's force-feedback capacity, force range, resolution and flags.
/// </summary>
internal struct ForceFeedbackLimits
{
	public uint Capacity;

	public uint MinimumForce;

	public uint MaximumForce;

	public uint Resolution;

	public uint Flags;
}
