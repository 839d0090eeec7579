/*
 * Wraps a dictionary of HID element properties. It builds a usage from the page and id entries and
 * turns any nested "Elements" list into child elements, recursively. During construction it
 * decides whether MinValue and MaxValue come straight from the dictionary or from computed fields.
 * It may also enable unsigned wrapping, so that negative raw values are shifted up by two to the
 * power of the report size.
 */
using System;
using System.Collections.Generic;
internal sealed class HidElement
{
    private System.Collections.Generic.Dictionary<string, object> properties;

    private HidUsage usage;

    private System.Collections.Generic.List<HidElement> children;

    private nint elementRefPtr;

    /// <summary>
    /// Set only on the signed min/max path. Together with hasPreparsedCaps, it switches MinValue
    /// and MaxValue from dictionary reads to the computed minValue and maxValue fields.
    /// </summary>
    private readonly bool isFixedValue;

    private readonly bool hasPreparsedCaps;

    private long minValue;

    private long maxValue;

    private bool isUnsignedWrap;

    /// <summary>
    /// Equals 2^reportSize for sizes 1 to 31 and stays 0 otherwise. ApplyUnsignedWrap adds it to
    /// negative values.
    /// </summary>
    private int unsignedMax;

    private uint reportSize;

    public uint Cookie
    {
        get
        {
            // An element without a cookie entry reports 0 instead of throwing.
            if (!(properties.ContainsKey("ElementCookie")))
            {
                return 0u;
            }
            return (uint)(properties["ElementCookie"]);
        }
    }

    public HidUsage Usage
    {
        get
        {
            return usage;
        }
    }

    public System.Collections.Generic.List<HidElement> Children
    {
        get
        {
            return children;
        }
    }

    public string Name
    {
        get
        {
            return (string)(properties["Name"]);
        }
    }

    public bool HasNullState
    {
        get
        {
            return (bool)(properties["HasNullState"]);
        }
    }

    public bool HasPreferredState
    {
        get
        {
            return (bool)(properties["HasNullState"]);
        }
    }

    public bool IsArray
    {
        get
        {
            return (bool)(properties["IsArray"]);
        }
    }

    public bool IsRelative
    {
        get
        {
            return (bool)(properties["IsRelative"]);
        }
    }

    public bool IsWrapping
    {
        get
        {
            return (bool)(properties["IsWrapping"]);
        }
    }

    public long MaxValue
    {
        get
        {
            // With neither flag set, the range is read live from the dictionary, so a missing Min
            // or Max key throws KeyNotFoundException here.
            if (!isFixedValue && !hasPreparsedCaps)
            {
                return (long)(properties["Max"]);
            }
            return maxValue;
        }
    }

    public long MinValue
    {
        get
        {
            if (!isFixedValue && !hasPreparsedCaps)
            {
                return (long)(properties["Min"]);
            }
            return minValue;
        }
    }

    public uint ReportSize
    {
        get
        {
            return (uint)(properties["ReportSize"]);
        }
    }

    public nint ElementRefPtr
    {
        get
        {
            return elementRefPtr;
        }
    }

    public bool IsFixedValue
    {
        get
        {
            return isFixedValue;
        }
    }

    public bool HasPreparsedCaps
    {
        get
        {
            return hasPreparsedCaps;
        }
    }

    public HidElement(System.Collections.Generic.Dictionary<string, object> properties)
    {
        this.properties = (properties);
        uint usagePage = (Rewired.Utils.CollectionTools.GetDictionaryValueSafe<uint>(this.properties, "UsagePage"));
        uint usageId = (Rewired.Utils.CollectionTools.GetDictionaryValueSafe<uint>(this.properties, "Usage"));
        usage =
        (new HidUsage((ushort)usagePage, (ushort)usageId));
        if (properties.ContainsKey("ElementRefPtr"))
        {
            elementRefPtr = (nint)(properties["ElementRefPtr"]);
        }
        // Children is never null: an element without nested entries gets an empty list.
        if (!this.properties.ContainsKey("Elements"))
        {
            children = new System.Collections.Generic.List<HidElement>();
        }
        else
        {
            System.Collections.Generic.List<object> elements =
            (System.Collections.Generic.List<object>)(this.properties["Elements"]);
            children = (CreateElements(elements));
        }
        // ReportSize reads the dictionary directly, so an element with no ReportSize entry fails
        // construction at this point.
        reportSize = (ReportSize);
        // A size of 8 bits gives 1 << 8 = 256. A size of 0 or 32 and above leaves unsignedMax at
        // 0.
        if (reportSize > 0u && reportSize < 32u)
        {
            unsignedMax = (1 << (int)reportSize);
        }
        // When the usage is neither signed min/max nor qualifies for preparsed caps, construction
        // stops here. Both flags stay false and the dictionary range applies.
        if (!(CheckValueCaps((ushort)usagePage, (ushort)usageId,
        out bool preparsedCaps)))
        {
            return;
        }
        // CalculateRange runs before either flag is set. The MinValue and MaxValue it reads
        // therefore still come from the dictionary.
        CalculateRange();
        hasPreparsedCaps = preparsedCaps;
        if (hasPreparsedCaps)
        {
            return;
        }
        // Reaching this point without preparsed caps means CheckValueCaps took the signed min/max
        // path.
        isFixedValue = true;
    }

    /// <summary>
    /// Each entry must be a Dictionary&lt;string, object&gt;, or the cast throws. Each new element
    /// builds its own children, so the whole tree is built recursively.
    /// </summary>
    public static System.Collections.Generic.List<HidElement> CreateElements(System.Collections.Generic.List<object> elements)
    {
        System.Collections.Generic.List<HidElement> result =
        (new System.Collections.Generic.List<HidElement>());
        for (int i = 0; i < elements.Count; i++)
        {
            System.Collections.Generic.Dictionary<string, object> elementProperties = (System.Collections.Generic.Dictionary<string, object>)(elements[i]);
            HidElement element = (new HidElement(elementProperties));
            result.Add(element);
        }
        return result;
    }

    /// <summary>
    /// Only takes effect after CalculateRange fell back to a synthetic range. For example, with an
    /// 8-bit size, -1 becomes 255. With a size of 32 or more, unsignedMax is 0, so the value passes
    /// through unchanged.
    /// </summary>
    public int ApplyUnsignedWrap(int value)
    {
        if (isUnsignedWrap && value < 0)
        {
            value += unsignedMax;
        }
        return value;
    }

    public override string ToString()
    {
        string text = "";
        text = text
            + "DDHidElement:\nusagePage = " + Usage.UsagePage
            + "\nusage = " + Usage.UsageName
            + "\ncookie = " + Cookie
            + "\nname = " + Name
            + "\nhasNullState = " + HasNullState
            + "\nhasPreferredState = " + HasPreferredState
            + "\nisArray = " + IsArray
            + "\nisRelative = " + IsRelative
            + "\nisWrapping = " + IsWrapping
            + "\nmaxValue = " + MaxValue
            + "\nminValue = " + MinValue
            + "\nelementRef = " + ElementRefPtr
            + "\nbitSize = " + ReportSize
            + "\nunsignedMax = " + unsignedMax
            + "\n";
        // Each child's full dump follows on its own line, so nested elements are printed
        // depth-first.
        foreach (HidElement child in children)
        {
            text += ("\n");
            text += (child.ToString());
        }
        return text;
    }

    private bool CheckValueCaps(ushort usagePage, ushort usageId, out bool hasPreparsedCaps)
    {
        hasPreparsedCaps = (false);
        // Signed min/max usages return true at once with hasPreparsedCaps left false, which leads
        // the constructor to set isFixedValue.
        if (HidUsageFilter.IsMinMaxSigned(usagePage, usageId))
        {
            return true;
        }
        return CheckPreparsedCaps(usagePage, usageId, out hasPreparsedCaps);
    }

    private bool CheckPreparsedCaps(ushort usagePage, ushort usageId, out bool hasPreparsedCaps)
    {
        hasPreparsedCaps = (false);
        // Elements of one bit or less never get preparsed caps or a computed range.
        if (reportSize <= 1u)
        {
            return false;
        }
        hasPreparsedCaps =
        (HidUsageFilter.IsMinMaxLessThanOrEqualToZero
        (Usage.UsagePage,
        Usage.Usage));
        return hasPreparsedCaps;
    }

    private void CalculateRange()
    {
        // A reported span of at least 2 is kept as it is, for example Min 0 and Max 255.
        if (MinValue <= MaxValue && MaxValue - MinValue >= 2L)
        {
            minValue = (MinValue);
            maxValue = (MaxValue);
            return;
        }
        // Otherwise, a size from 2 to 31 gives 0 to 2^size - 1, so 10 bits gives 0 to 1023. Any
        // other size defaults to 0 to 65535.
        if (ReportSize > 1u && ReportSize < 32u)
        {
            int range = 1 << (int)ReportSize;
            minValue = (0L);
            maxValue = (range - 1);
        }
        else
        {
            minValue = (0L);
            maxValue = (65535L);
        }
        // Wrapping is enabled only for these synthetic ranges, never when the reported range was
        // kept.
        isUnsignedWrap = true;
    }

    /// <summary>
    /// Fits Comparison&lt;HidElement&gt; for List.Sort: orders by usage page first, then by usage
    /// id. Returns 0 only when both match.
    /// </summary>
    public static int CompareByUsage(HidElement a, HidElement b)
    {
        uint pageA = a.Usage.UsagePage;
        uint usageA = a.Usage.Usage;
        uint pageB = b.Usage.UsagePage;
        uint usageB = b.Usage.Usage;
        if (pageA < pageB)
        {
            return -1;
        }
        if (pageA > pageB)
        {
            return 1;
        }
        if (usageA < usageB)
        {
            return -1;
        }
        if (usageA > usageB)
        {
            return 1;
        }
        return 0;
    }
}
