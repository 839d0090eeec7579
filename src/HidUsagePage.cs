// Structure for managing usage page names
class HidUsagePage {

    // Usage page
    public uint Id;
    /// <summary>
    /// Id is uint here, while HidUsage stores usage pages as ushort.
    /// </summary>
    public string Name;

    // Usage ids and their names
    public System.Collections.Generic.Dictionary<uint, string> UsageNames;

}
