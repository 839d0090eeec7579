/// <summary>
/// Holds one HID usage as an unchangeable pair of usage page and usage ID. Name looks the pair up
/// in the shared HidUsageNames table on each access. Description appends both values in hex, so
/// page 1 and ID 48 give the name followed by (0x1 : 0x30). Matches compares both fields.
/// </summary>
internal sealed class HidUsage
{
  private ushort usagePage;
  private ushort usageId;

  public static HidUsage Create(ushort usagePage, ushort usageId)
  {
    return new HidUsage(usagePage, usageId);
  }

  public HidUsage(ushort usagePage, ushort usageId)
  {
    this.usagePage = usagePage;
    this.usageId = usageId;
  }

  public ushort UsagePage => this.usagePage;

  public ushort UsageId => this.usageId;

  public string Name
  {
    get
    {
      return HidUsageNames.Instance.GetUsageName(this.usagePage, this.usageId);
    }
  }

  public string Description
  {
    get => string.Format("{0} (0x{1:X} : 0x{2:X})", (object) this.Name, (object) this.usagePage, (object) this.usageId);
  }

  public string DisplayName
  {
    get => string.Format("HID Usage: {0}", (object) this.Name);
  }

  public bool Matches(ushort usagePage, ushort usageId) => this.usagePage == usagePage && this.usageId == usageId;
}
