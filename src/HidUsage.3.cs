/// <summary>
/// Holds a HID usage page and usage id pair, compared field by field in Matches. Its name strings
/// come from HidUsageTable.Default, so page 0x1 with usage 0x30 gives a DisplayName of "X (0x1 :
/// 0x30)".
/// </summary>
internal sealed class HidUsage {
    private ushort _usagePage;
    private ushort _usage;

    public static HidUsage Create(ushort usagePage, ushort usage) {
        return new HidUsage(usagePage, usage);
    }

    public HidUsage(ushort usagePage, ushort usage) {
        _usagePage = usagePage;
        _usage = usage;
    }

    public ushort UsagePage { get { return _usagePage; } }
    public ushort UsageId { get { return _usage; } }

    public string UsageName { get { return HidUsageTable.Default.GetUsageName(_usagePage, _usage); } }
    public string DisplayName { get { return string.Format("{0} (0x{1:X} : 0x{2:X})", UsageName, _usagePage, _usage); } }
    public string Description { get { return string.Format("HID Usage: {0}", UsageName); } }

    public bool Matches(ushort usagePage, ushort usage) {
        return _usagePage == usagePage && _usage == usage;
    }
}
