/*
 * Builds a tree of HID elements from nested property dictionaries. Each node takes its usage from
 * "UsagePage" and "Usage" and builds its children recursively from an "Elements" list. For axis
 * usages, and for button usages wider than one bit, the constructor normalizes the range: a usable
 * Min/Max pair is kept, otherwise one is derived from the report size. Most other properties are
 * read from the dictionary on every access, so a missing key or wrong type throws there.
 * CompareByUsage orders elements by page, then by usage id.
 */
using Rewired;
using Rewired.Utils;
using System.Collections.Generic;

internal sealed class HidElement
{
	public const string ElementRefKey = "ElementRefPtr";

	private Dictionary<string, object> elementProperties;

	private HidUsage usage;

	private List<HidElement> children;

	private System.IntPtr elementRef;

	private readonly bool isFixedRange;

	private readonly bool isSpecialUsage;

	private long minValue;

	private long maxValue;

	private bool useUnsignedWrap;

	private int unsignedMax;

	private uint reportSize;

	public string UsageDescription => usage.Description;

	/// <summary>
	/// A missing "ElementCookie" yields 0 rather than throwing.
	/// </summary>
	public uint Cookie => elementProperties.ContainsKey("ElementCookie") ? ((uint)elementProperties["ElementCookie"]) : 0u;

	public HidUsage Usage => usage;

	public List<HidElement> Children => children;

	public string Name => (string)elementProperties["Name"];

	public bool HasNullState => (bool)elementProperties["HasNullState"];

	public bool HasPreferredState => (bool)elementProperties["HasNullState"];

	public bool IsArray => (bool)elementProperties["IsArray"];

	public bool IsRelative => (bool)elementProperties["IsRelative"];

	public bool IsWrapping => (bool)elementProperties["IsWrapping"];

	/// <summary>
	/// Elements whose range was set up by SetupRange report the stored values; all others read
	/// "Max" and "Min" straight from the dictionary.
	/// </summary>
	public long MaxValue => ((!isFixedRange && !isSpecialUsage) ? ((long)elementProperties["Max"]) : maxValue);

	public long MinValue => ((!isFixedRange && !isSpecialUsage) ? ((long)elementProperties["Min"]) : minValue);

	public uint ReportSize => (uint)elementProperties["ReportSize"];

	public System.IntPtr ElementRef => elementRef;

	public bool IsFixedRange => isFixedRange;

	public bool IsSpecialUsage => isSpecialUsage;

	public Dictionary<string, object> Properties => elementProperties;

	public HidElement(Dictionary<string, object> properties)
	{
		elementProperties = properties;
		uint dictionaryValueSafe = CollectionTools.GetDictionaryValueSafe<uint>(elementProperties, "UsagePage");
		uint dictionaryValueSafe2 = CollectionTools.GetDictionaryValueSafe<uint>(elementProperties, "Usage");
		// Both values are narrowed to ushort for HidUsage, which drops any upper 16 bits.
		usage = new HidUsage((ushort)dictionaryValueSafe, (ushort)dictionaryValueSafe2);
		if (properties.ContainsKey("ElementRefPtr"))
		{
			System.IntPtr intPtr = (System.IntPtr)properties["ElementRefPtr"];
			elementRef = intPtr;
		}
		if (elementProperties.ContainsKey("Elements"))
		{
			List<object> list = (List<object>)elementProperties["Elements"];
			children = BuildChildren(list);
		}
		else
		{
			children = new List<HidElement>();
		}
		// This field must be set before IsInputUsage runs, because TryButtonUsage checks it to
		// reject one-bit elements.
		reportSize = ReportSize;
		// unsignedMax is 2 to the power reportSize, for example 256 for an 8-bit report; it stays
		// 0 for a size of 0 or of 32 and above.
		if (reportSize > 0 && reportSize < 32)
		{
			unsignedMax = 1 << (int)reportSize;
		}
		// SetupRange reads the raw "Min" and "Max" entries from the dictionary.
		if (IsInputUsage((ushort)dictionaryValueSafe, (ushort)dictionaryValueSafe2, out isSpecialUsage))
		{
			SetupRange();
			// Axis usages get a fixed range, while multi-bit buttons are marked special instead;
			// both then report the normalized range.
			if (!isSpecialUsage)
			{
				isFixedRange = true;
			}
		}
	}

	/// <summary>
	/// Each entry must be a property dictionary, and constructing each child recurses into that
	/// child's own "Elements".
	/// </summary>
	public static List<HidElement> BuildChildren(List<object> elements)
	{
		List<HidElement> list = new List<HidElement>();
		for (int i = 0; i < elements.Count; i++)
		{
			Dictionary<string, object> properties = (Dictionary<string, object>)elements[i];
			HidElement item = new HidElement(properties);
			list.Add(item);
		}
		return list;
	}

	public string NormalizeName(string name)
	{
		return name;
	}

	/// <summary>
	/// This only takes effect after SetupRange fell back to a derived range; with unsignedMax 256,
	/// -1 becomes 255 and -128 becomes 128.
	/// </summary>
	public int ApplyUnsignedWrap(int value)
	{
		if (useUnsignedWrap && value < 0)
		{
			value += unsignedMax;
		}
		return value;
	}

	public string DumpTree(string title, string indent)
	{
		string text = title + ":\n" + indent + "DDHidElement:\n" + indent + "usagePage = " + Usage.UsagePage + "\n" + indent + "usage = " + Usage.Name + "\n" + indent + "cookie = " + Cookie + "\n" + indent + "name = " + Name + "\n" + indent + "hasNullState = " + HasNullState + "\n" + indent + "hasPreferredState = " + HasPreferredState + "\n" + indent + "isArray = " + IsArray + "\n" + indent + "isRelative = " + IsRelative + "\n" + indent + "isWrapping = " + IsWrapping + "\n" + indent + "maxValue = " + MaxValue + "\n" + indent + "minValue = " + MinValue + "\n" + indent + "elementRef = " + ElementRef + "\n" + indent + "bitSize = " + ReportSize + "\n" + indent + "unsignedMax = " + unsignedMax + "\n";
		// num labels each child with its index in the children list.
		int num = 0;
		foreach (HidElement item in children)
		{
			text = text + item.DumpTree(indent + "Child element [" + num + "]", indent + "    ");
			num++;
		}
		return text;
	}

	public override string ToString()
	{
		string text = string.Concat("DDHidElement:\nusagePage = ", Usage.UsagePage, "\nusage = ", Usage.Name, "\ncookie = ", Cookie, "\nname = ", Name, "\nhasNullState = ", HasNullState, "\nhasPreferredState = ", HasPreferredState, "\nisArray = ", IsArray, "\nisRelative = ", IsRelative, "\nisWrapping = ", IsWrapping, "\nmaxValue = ", MaxValue, "\nminValue = ", MinValue, "\nelementRef = ", ElementRef, "\nbitSize = ", ReportSize, "\nunsignedMax = ", unsignedMax, "\n");
		foreach (HidElement item in children)
		{
			text += "\n";
			text += item;
		}
		return text;
	}

	/// <summary>
	/// isButton comes out true only when the usage is not an axis and TryButtonUsage accepted it.
	/// </summary>
	private bool IsInputUsage(ushort usagePage, ushort usageId, out bool isButton)
	{
		isButton = false;
		if (HidUsages.IsAxisUsage(usagePage, usageId))
		{
			return true;
		}
		return TryButtonUsage(usagePage, usageId, out isButton);
	}

	private bool TryButtonUsage(ushort usagePage, ushort usageId, out bool isButton)
	{
		isButton = false;
		// One-bit elements are rejected here, so they keep reading Min and Max from the
		// dictionary.
		if (reportSize <= 1)
		{
			return false;
		}
		isButton = HidUsages.IsButtonUsage(Usage.UsagePage, Usage.UsageId);
		return isButton;
	}

	private void SetupRange()
	{
		long reportedMin = (long)elementProperties["Min"];
		long reportedMax = (long)elementProperties["Max"];
		// A reported range is kept only when it is ordered and spans at least two steps, as 0..255
		// does; 0..1 or 5..3 fall through to the derived range.
		if (reportedMin <= reportedMax && reportedMax - reportedMin >= 2)
		{
			minValue = reportedMin;
			maxValue = reportedMax;
			return;
		}
		// For an 8-bit report the derived range is 0..255, while sizes of 1 bit or of 32 and more
		// fall back to 0..65535.
		if (ReportSize > 1 && ReportSize < 32)
		{
			int num = 1 << (int)ReportSize;
			minValue = 0L;
			maxValue = num - 1;
		}
		else
		{
			minValue = 0L;
			maxValue = 65535L;
		}
		// A derived range is unsigned, so negative raw readings need ApplyUnsignedWrap.
		useUnsignedWrap = true;
	}

	/// <summary>
	/// Usable as a Comparison for List.Sort, giving ascending page, then ascending usage id; equal
	/// pairs return 0.
	/// </summary>
	public static int CompareByUsage(HidElement left, HidElement right)
	{
		uint usagePage = left.Usage.UsagePage;
		uint usageId = left.Usage.UsageId;
		uint usagePage2 = right.Usage.UsagePage;
		uint usageId2 = right.Usage.UsageId;
		if (usagePage < usagePage2)
		{
			return -1;
		}
		if (usagePage > usagePage2)
		{
			return 1;
		}
		if (usageId < usageId2)
		{
			return -1;
		}
		if (usageId > usageId2)
		{
			return 1;
		}
		return 0;
	}
}
