/*
 * Models one HID element as a tree built from property dictionaries. The constructor reads the
 * usage, the native element pointer and the report size, and builds child elements from the
 * "Elements" list. For a usage listed in HidUsageTable, or one the table reports as wrapping, it
 * replaces the logical range with bounds from AdjustMinAndMax. The range getters return those
 * bounds instead of the dictionary's Min/Max.
 */
using System;
using System.Collections.Generic;

internal sealed class HidElement2 {
    public const string ElementRefPtrKey = "ElementRefPtr";

    /// <summary>
    /// Most getters cast a required key directly, so a missing key throws KeyNotFoundException and
    /// a differently boxed value throws InvalidCastException.
    /// </summary>
    Dictionary<string, object> 	properties;
    HidUsage usage_;
    List<HidElement2> elements;
    IntPtr element;

    readonly bool _isFixedRange;
    readonly bool _isWrapping;
    long _min;
    long _max;
    bool _isSignedAndShouldCalcUnsignedRange;
    /// <summary>
    /// Equals 2 to the power of the report size, and stays 0 for a size of 0 or a size of 32 and
    /// above.
    /// </summary>
    int _unsignedMax;
    uint _size;
    
    public string UsageDescription { get { return usage_.description; } }

    public uint Cookie {
        get {
            // A missing ElementCookie entry and a stored cookie of 0 both read as 0.
            if (!properties.ContainsKey("ElementCookie")) return 0;
            return (uint)properties["ElementCookie"];
        }
    }

    public HidUsage Usage { get { return usage_; } }
    public List<HidElement2> Children { get { return elements; } }
    
    public string Name { get { return (string)properties["Name"]; } }

    public bool HasNullState { get { return (bool)properties["HasNullState"]; } }

    public bool HasPreferredState { get { return (bool)properties["HasPreferredState"]; } }

    public bool IsArray { get { return (bool)properties["IsArray"]; } }

    public bool IsRelative { get { return (bool)properties["IsRelative"]; } }

    public bool IsWrapping { get { return (bool)properties["IsWrapping"]; } }

    /// <summary>
    /// Fixed-range and wrapping elements return the bounds computed by AdjustMinAndMax, and all
    /// others return the raw Min/Max entries.
    /// </summary>
    public long LogicalMaximum { get { if(_isFixedRange || _isWrapping) return _max; else return (long)properties["Max"]; } }

    public long LogicalMinimum { get { if(_isFixedRange|| _isWrapping) return _min; else return (long)properties["Min"]; } }

    public uint ReportSize { get { return (uint)properties["ReportSize"]; } }

    public IntPtr ElementRef { get { return element; } }

    public bool IsFixedRange { get { return _isFixedRange; } }
    public bool IsSpecial { get { return _isWrapping; } }


    public HidElement2(Dictionary<string, object> properties)  {
        this.properties = properties;
        uint usagePage = Rewired.Utils.CollectionTools.GetDictionaryValueSafe<uint>(this.properties, "UsagePage");
        uint usage = Rewired.Utils.CollectionTools.GetDictionaryValueSafe<uint>(this.properties, "Usage");
        this.usage_ = new HidUsage((ushort)usagePage, (ushort)usage);

        if (properties.ContainsKey(ElementRefPtrKey)) {
            IntPtr elementRef = (IntPtr)properties[ElementRefPtrKey];
            this.element = elementRef;
        }

        if (this.properties.ContainsKey("Elements")) {
            var elementProperties = (List<object>)this.properties["Elements"];
            this.elements = CreateElements(elementProperties);
        } else {
            this.elements = new List<HidElement2>();
        }

        // _size must be set before IsVendorDefinedUsage runs, because its wrapping check rejects
        // sizes of 0 or 1.
        this._size = ReportSize;
        // Example: an 8-bit report gives 256. The size 32 is excluded because an int 1 << 32 masks
        // the shift count and yields 1.
        if (_size > 0 && _size < 32) {
            _unsignedMax = (1 << (int)_size);
        }

        // The out argument sets _isWrapping before AdjustMinAndMax runs. For a wrapping element,
        // the range getters therefore return the still-zero _min and _max, and the bounds always
        // come from ReportSize. A table match reads the dictionary's Min/Max.
        if (IsVendorDefinedUsage((ushort)usagePage, (ushort)usage, out this._isWrapping)) {
            this.AdjustMinAndMax();
            if (!this._isWrapping) {
                this._isFixedRange = true;
            }
        }
    }

    /// <summary>
    /// Each entry must be a Dictionary&lt;string, object&gt;. Each new element builds its own
    /// children in its constructor, so the subtree is built depth-first.
    /// </summary>
    public static List<HidElement2> CreateElements(List<object> elementProperties) {
        List<HidElement2> elements = new List<HidElement2>();

        for (int elementPropertyIndex = 0; elementPropertyIndex < elementProperties.Count; ++elementPropertyIndex) {
            Dictionary<string, object> elementProperty = (Dictionary<string, object>)elementProperties[elementPropertyIndex];
            HidElement2 element = new HidElement2(elementProperty);
            elements.Add(element);
        }

        return elements;
    }

    public Dictionary<string, object> Properties { get { return this.properties; } }

    public string Identity(string usageName) {
        return usageName;
    }

    /// <summary>
    /// Example: with an 8-bit report whose range was rebuilt, -1 becomes 256 - 1 = 255.
    /// Non-negative values and elements whose logical range was kept pass through unchanged.
    /// </summary>
    public int ApplyUnsignedWrap(int idx) {
        if (_isSignedAndShouldCalcUnsignedRange && idx < 0) idx = _unsignedMax + idx;
        return idx;
    }

    /// <summary>
    /// A colon is appended to str, the caller's heading. Each child gets a heading such as "Child
    /// element [0]" and an indent four spaces deeper.
    /// </summary>
    public string DescribeTree(string str, string indent) {

        str = string.Concat(str, ":\n", indent, "DDHidElement:\n", indent, "usagePage = ", usage_.page, "\n", indent);
        str = string.Concat(str, "usage = ", usage_.usage, "\n", indent);
        str = string.Concat(str, "cookie = ", Cookie, "\n", indent);
        str = string.Concat(str, "name = ", Name, "\n", indent);
        str = string.Concat(str, "hasNullState = ", HasNullState, "\n", indent);
        str = string.Concat(str, "hasPreferredState = ", HasPreferredState, "\n", indent);
        str = string.Concat(str, "isArray = ", IsArray, "\n", indent);
        str = string.Concat(str, "isRelative = ", IsRelative, "\n", indent);
        str = string.Concat(str, "isWrapping = ", IsWrapping, "\n", indent);
        str = string.Concat(str, "maxValue = ", LogicalMaximum, "\n", indent);
        str = string.Concat(str, "minValue = ", LogicalMinimum, "\n", indent);
        str = string.Concat(str, "elementRef = ", ElementRef, "\n", indent);
        str = string.Concat(str, "bitSize = ", ReportSize, "\n", indent);
        str = string.Concat(str, "unsignedMax = ", _unsignedMax, "\n");

        int childIndex = 0;
        foreach (var child in elements) {
            str += child.DescribeTree(string.Concat(indent, "Child element [", childIndex, "]"), indent + "    ");
            ++childIndex;
        }

        return str;
    }

    public override string ToString() {
        string str = "";

        // Build up a string with the element info
        str = string.Concat(
            "DDHidElement:\n", "usagePage = ", usage_.page, "\nusage = ", usage_.usage, "\ncookie = "
            , Cookie, "\nname = ", Name, "\nhasNullState = ", HasNullState
            , "\nhasPreferredState = ", HasPreferredState, "\nisArray = ", IsArray
            , "\nisRelative = ", IsRelative, "\nisWrapping = ", IsWrapping, "\nmaxValue = ", LogicalMaximum
            , "\nminValue = ", LogicalMinimum, "\nelementRef = ", ElementRef, "\nbitSize = "
            , ReportSize, "\nunsignedMax = ", this._unsignedMax, "\n"
            );

        // Now build up a string from our children
        foreach (var element in elements) {
            str += "\n";
            str += element.ToString();
        }

        return str;
    }


    /// <summary>
    /// Returns true for a usage listed in HidUsageTable, with isWrapping left false, or for a usage
    /// the table reports as wrapping. The constructor marks the element fixed-range only when
    /// isWrapping is false.
    /// </summary>
    bool IsVendorDefinedUsage(ushort page, ushort usage, out bool isWrapping) {
        isWrapping = false;

        if (HidUsageTable.ContainsKey(page, usage)) return true;

        return IsVendorDefinedUsageInternal(page, usage, out isWrapping);
    }

    bool IsVendorDefinedUsageInternal(ushort page, ushort usage, out bool isWrapping) {
        isWrapping = false;
        if (_size <= 1) return false;

        isWrapping = HidUsageTable.IsWrapping(usage_.page, usage_.usageId);
        return isWrapping;
    }

    void AdjustMinAndMax() {
        // A reversed range, or one spanning fewer than two steps such as 0..1, is replaced. A
        // 4-bit report gives 0..15, and sizes of 0, 1, or 32 and above give 0..65535. The flag
        // then enables ApplyUnsignedWrap.
        if (LogicalMinimum > LogicalMaximum || LogicalMaximum - LogicalMinimum < 2) {
            if (ReportSize > 1 && ReportSize < 32) {
                var bits = (int)ReportSize;
                var rawMax = 1 << bits;
                _min = 0;
                _max = rawMax - 1;
            } else {
                _min = 0;
                _max = 65535;
            }
            _isSignedAndShouldCalcUnsignedRange = true;
        } else {
            _min = LogicalMinimum;
            _max = LogicalMaximum;
        }
    }

    /// <summary>
    /// Fits Comparison&lt;HidElement2&gt; for List.Sort. It orders by usage page, then by usage id.
    /// </summary>
    public static int AxisComparator(HidElement2 a, HidElement2 b) {
        uint aPage = a.usage_.page;
        uint bPage = b.usage_.page;

        if (aPage < bPage) {
            return -1;
        } else if (aPage > bPage) {
            return 1;
        }
        // page is equal
        var au = a.usage_.usageId;
        var bu = b.usage_.usageId;
        if (au < bu) {
            return -1;
        } else if (au > bu) {
            return 1;
        }
        return 0;
    }
}
