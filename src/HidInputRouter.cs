using System.Collections.Generic;

/// <summary>
/// Sorts a device's elements into the first X axis, the first Y axis, other axes and hat switches,
/// keeping each element in one group only.
/// </summary>
internal sealed class HidInputRouter {

    private HidElement xAxisElement;
    private HidElement yAxisElement;
    private List<HidElement> otherElements;
    private List<HidElement> filteredElements;

    public HidInputRouter() {
        xAxisElement = null;
        yAxisElement = null;
        otherElements = new List<HidElement>();
        filteredElements = new List<HidElement>();
    }

    ~HidInputRouter() {
        Release();
    }

    public void Release() {
        xAxisElement = null;
        yAxisElement = null;
        otherElements = null;
        filteredElements = null;
    }

    /// <summary>
    /// Returns true only when the element was stored in one of the groups; unsupported pages and
    /// non-hat, non-fixed-range elements are dropped.
    /// </summary>
    public bool RouteElement(HidElement b) {
        HidUsage usagePage_usage = b.Usage;

        ushort usagePage = usagePage_usage.UsagePage;
        if (!HidUsageFilter.IsSupportedUsagePage(usagePage)) return false;
        ushort usage = usagePage_usage.Usage;

        bool flag = false;
        if (b.IsFixedRange) { // is axis
            if (usagePage == 0x01) { //usage page
                switch (usage) {
                    // usage
                    case 0x30:
                        // Only the first X element is kept as the X axis; a second one falls
                        // through to the other axes below.
                        if (xAxisElement == null) {
                            xAxisElement = b;
                            flag = true;
                        }
                        break;
                    case 0x31:
                        if (yAxisElement == null) {
                            yAxisElement = b;
                            flag = true;
                        }
                        break;
                    default:
                        break;
                }
                // Generic Desktop axes that are not the first X or Y, including any other usage,
                // land here.
                if (!flag) {
                    otherElements.Add(b);
                    flag = true;
                }
            } else {
                // Other usage page; add as regular axis
                otherElements.Add(b);
                flag = true;
            }
        } else if (HidUsageFilter.IsHatSwitch(usagePage, usage)) { // is hat switch
            filteredElements.Add(b);
            flag = true;
        }
        return flag;
    }

    /// <summary>
    /// Builds a new list ordered X, Y, other axes, then hat switches; it throws after Release because
    /// the lists are null.
    /// </summary>
    public List<HidElement> GetAllElements() {
        List<HidElement> l = new List<HidElement>();

        if (xAxisElement != null)
            l.Add(xAxisElement);

        if (yAxisElement != null)
            l.Add(yAxisElement);

        for (int i = 0; i < otherElements.Count; i++)
            l.Add(otherElements[i]);

        for (int i = 0; i < filteredElements.Count; i++)
            l.Add(filteredElements[i]);

        return l;
    }

    public HidElement XAxisElement { // X axis
        get { return xAxisElement; }
    }

    public HidElement YAxisElement { // Y axis
        get { return yAxisElement; }
    }

    public int OtherElementCount {
        get { return otherElements.Count; }
    }

    public HidElement GetOtherElement(int i) {
        return otherElements[i];
    }

    /// <summary>
    /// Counts axes only; hat switches are excluded, so this is at most OtherElementCount + 2.
    /// </summary>
    public int ElementCount { // total number of axes
        get { return otherElements.Count + (xAxisElement == null ? 0 : 1) + (yAxisElement == null ? 0 : 1); }
    }

    public int FilteredElementCount {
        get { return filteredElements.Count; }
    }

    public HidElement GetFilteredElement(int i) {
        return filteredElements[i];
    }

    public bool HasElements {
        get {
            if (xAxisElement != null) return true;
            if (yAxisElement != null) return true;
            if (otherElements.Count > 0) return true;
            if (filteredElements.Count > 0) return true;
            return false;
        }
    }
}
