/// <summary>
/// An immutable pair of HID usage page and usage ID; UsageName looks its text up in the shared
/// HidUsageNames table on every read.
/// </summary>
internal sealed class HidUsage {

    private ushort usagePage;
    private ushort usage;

    public HidUsage(ushort usagePage, ushort usage) {
        this.usagePage = usagePage;
        this.usage = usage;
    }

    public ushort UsagePage {
        get { return usagePage; }
    }

    public ushort Usage {
        get { return usage; }
    }

    public string UsageName {
        get { return HidUsageNames.Instance.GetUsageName(usagePage, usage); }
    }
}
