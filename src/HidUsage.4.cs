// Usage page and usage id of a HID element
sealed class HidUsage {

    // Usage & usage page
    private ushort _usagePage;
    private ushort _usageID;

	public HidUsage(ushort usagePage, ushort usageId) {
        this._usagePage = usagePage;
        this._usageID = usageId;
    }

	public ushort UsagePage { get { return this._usagePage; } }
	public ushort UsageId { get { return this._usageID; } }
	/// <summary>
	/// The name is looked up in the shared usage table on every access and is never cached.
	/// </summary>
	public string UsageName { get { HidUsageTable usageTable = HidUsageTable.Default; return usageTable.GetUsageName(this._usagePage, this._usageID); } }
}
