/// <summary>
/// Base for one HID report element: report ID, usage page, usage, data position and bit width,
/// fixed at construction; subclasses define Clear's rest state.
/// </summary>
internal abstract class HidItem
{
	public readonly ushort UsagePage;

	public readonly ushort Usage;

	public readonly int DataIndex;

	public readonly int BitSize;

	public readonly byte ReportId;

	public abstract void Clear();

	public HidItem(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize)
	{
		ReportId = reportId;
		UsagePage = usagePage;
		Usage = usage;
		DataIndex = dataIndex;
		BitSize = bitSize;
	}
}
