/*
 * Sorts a device's HID elements into an X axis, a Y axis, other axes and hat-switch POVs. It
 * reports them back by category, as one ordered list, or as a readable text description.
 * AddElement decides each element's slot from its usage page, its usage ID and IsFixedRange; the
 * getters only read what it stored.
 */
using System.Collections.Generic;

internal sealed class HidCollection
{
  private HidElement xAxis;
  private HidElement yAxis;
  /// <summary>
  /// Axis elements that did not take the X or Y slot, in the order they were added.
  /// </summary>
  private List<HidElement> otherAxes;
  private List<HidElement> povs;

  public HidCollection()
  {
    this.xAxis = null;
    this.yAxis = null;
    this.otherAxes = new List<HidElement>();
    this.povs = new List<HidElement>();
  }

  ~HidCollection() => this.Clear();

  public void Clear()
  {
    this.xAxis = null;
    this.yAxis = null;
    this.otherAxes = null;
    this.povs = null;
  }

  public bool AddElement(HidElement element)
  {
    HidUsage usage = element.Usage;
    ushort usagePage = usage.UsagePage;
    // Elements on a page without axes are not stored, and false tells the caller so.
    if (!HidUsages.HasAxes(usagePage))
      return false;
    ushort usageId = usage.UsageId;
    // Elements with IsFixedRange false are kept only if they are hat switches. All others on an
    // axis page become axes.
    if (!element.IsFixedRange)
    {
      if (!HidUsages.IsHatSwitch(usagePage, usageId))
        return false;
      this.povs.Add(element);
      return true;
    }
    // Only the first element with usage ID 48 on page 1 takes the X slot, and only the first with
    // 49 takes Y. Later duplicates fall through to otherAxes, so two elements with ID 48 leave
    // XAxis set and OtherAxisCount at 1.
    if (usagePage == (ushort) 1)
    {
      if (usageId == (ushort) 48 && this.xAxis == null)
      {
        this.xAxis = element;
        return true;
      }
      if (usageId == (ushort) 49 && this.yAxis == null)
      {
        this.yAxis = element;
        return true;
      }
    }
    this.otherAxes.Add(element);
    return true;
  }

  public List<HidElement> GetAllElements()
  {
    // Built fresh on each call, in the order X, Y, other axes, then POVs.
    List<HidElement> elements = new List<HidElement>();
    if (this.xAxis != null)
      elements.Add(this.xAxis);
    if (this.yAxis != null)
      elements.Add(this.yAxis);
    for (int index = 0; index < this.otherAxes.Count; ++index)
      elements.Add(this.otherAxes[index]);
    for (int index = 0; index < this.povs.Count; ++index)
      elements.Add(this.povs[index]);
    return elements;
  }

  public HidElement XAxis => this.xAxis;

  public HidElement YAxis => this.yAxis;

  public int OtherAxisCount => this.otherAxes.Count;

  public HidElement GetOtherAxis(int index) => this.otherAxes[index];

  /// <summary>
  /// Counts axes only; POVs are counted by PovCount.
  /// </summary>
  public int ElementCount
  {
    get
    {
      int num = this.otherAxes.Count;
      int num1 = this.xAxis != null ? 1 : 0;
      int num2 = num + num1;
      int num3 = this.yAxis != null ? 1 : 0;
      return num2 + num3;
    }
  }

  public int PovCount => this.povs.Count;

  public HidElement GetPov(int index) => this.povs[index];

  public bool HasElements
  {
    get
    {
      if (this.xAxis != null || this.yAxis != null)
        return true;
      // With no X, Y or other axes, the result depends on the POVs alone.
      if (this.otherAxes.Count <= 0)
        return this.povs.Count > 0;
      return true;
    }
  }

  public string BuildDescription()
  {
    string str = "";
    // Each present element gives a block with its usage page and usage ID in decimal and then hex;
    // for example, page 1 prints usagePage = 1 (0x1).
    if (this.xAxis != null)
      str = str + "    X Axis:\n        usagePage = " + this.xAxis.Usage.UsagePage + " (0x" + this.xAxis.Usage.UsagePage.ToString("x") + ")\n        usage = " + this.xAxis.Usage.UsageId + " (0x" + this.xAxis.Usage.UsageId.ToString("x") + ")\n";
    if (this.yAxis != null)
      str = str + "    Y Axis:\n        usagePage = " + this.yAxis.Usage.UsagePage + " (0x" + this.yAxis.Usage.UsagePage.ToString("x") + ")\n        usage = " + this.yAxis.Usage.UsageId + " (0x" + this.yAxis.Usage.UsageId.ToString("x") + ")\n";
    for (int index = 0; index < this.otherAxes.Count; ++index)
    {
      HidElement element = this.otherAxes[index];
      if (element == null)
        continue;
      str = str + "    Other Axis " + index + ":\n        usagePage = " + element.Usage.UsagePage + " (0x" + element.Usage.UsagePage.ToString("x") + ")\n        usage = " + element.Usage.UsageId + " (0x" + element.Usage.UsageId.ToString("x") + ")\n";
    }
    for (int index = 0; index < this.povs.Count; ++index)
    {
      HidElement element = this.povs[index];
      if (element == null)
        continue;
      str = str + "    POV " + index + ":\n        usagePage = " + element.Usage.UsagePage + " (0x" + element.Usage.UsagePage.ToString("x") + ")\n        usage = " + element.Usage.UsageId + " (0x" + element.Usage.UsageId.ToString("x") + ")\n";
    }
    return str;
  }
}
