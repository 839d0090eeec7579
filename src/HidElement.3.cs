/*
 * Wraps one HID element described by a dictionary of named values and derives from it a usage,
 * child elements and, for axes, a value range. The constructor reads the usage and element
 * reference, builds children recursively from an "Elements" list and records the report size. It
 * then asks DeviceSupport whether the usage is an axis or a virtual range; both kinds get a range
 * from InitializeRange, but only true axes set IsAxis. Most other properties read the dictionary
 * on every call, and NormalizeValue, the two text dumps and CompareByUsage use these values after
 * construction.
 */
using Rewired.Utils;
using System;
using System.Collections.Generic;

internal sealed class HidElement
{
	/// <summary>
	/// Values are unboxed with exact-type casts, so each entry must be boxed as the type its
	/// property reads: uint for ReportSize and ElementCookie, long for Min and Max, bool for the
	/// flags. Any other boxed type throws InvalidCastException.
	/// </summary>
	private Dictionary<string, object> _values;
	private HidUsage _usage;
	private List<HidElement> _children;
	private IntPtr _elementRef;
	private readonly bool _isAxis;
	private readonly bool _isVirtualRange;
	private long _min;
	private long _max;
	private bool _isUnsignedRange;
	/// <summary>
	/// Holds 2 raised to the report size, set only for sizes 1 to 31 and otherwise left at 0;
	/// NormalizeValue adds it to wrap negative readings.
	/// </summary>
	private int _unsignedMax;
	private uint _bitSize;

	public const string ElementRefKey = "ElementRefPtr";

	public string UsageName { get { return _usage.DisplayName; } }

	public uint Cookie
	{
		get
		{
			// A missing cookie reads as 0 instead of throwing.
			if (!_values.ContainsKey("ElementCookie")) return 0;
			return (uint)_values["ElementCookie"];
		}
	}

	public HidUsage Usage { get { return _usage; } }

	public List<HidElement> Children { get { return _children; } }
	public string Name { get { return (string)_values["Name"]; } }
	public bool HasNullState { get { return (bool)_values["HasNullState"]; } }
	public bool HasPreferredState { get { return (bool)_values["HasNullState"]; } }
	public bool IsArray { get { return (bool)_values["IsArray"]; } }
	public bool IsRelative { get { return (bool)_values["IsRelative"]; } }
	public bool IsWrapping { get { return (bool)_values["IsWrapping"]; } }

	public long MaxValue
	{
		// For axes and virtual ranges the range comes from InitializeRange, which may replace the
		// reported one; other elements return the raw dictionary Max.
		get { return (_isAxis || _isVirtualRange) ? (_max) : ((long)_values["Max"]); }
	}

	public long MinValue
	{
		get { return (_isAxis || _isVirtualRange) ? (_min) : ((long)_values["Min"]); }
	}

	public uint BitSize { get { return (uint)_values["ReportSize"]; } }

	public IntPtr ElementRef { get { return _elementRef; } }

	public bool IsAxis { get { return _isAxis; } }
	public bool IsVirtualRange { get { return _isVirtualRange; } }

	public HidElement(Dictionary<string, object> values)
	{
		_values = values;
		uint usagePage = CollectionTools.GetDictionaryValueSafe<uint>(_values, "UsagePage");
		uint usageId = CollectionTools.GetDictionaryValueSafe<uint>(_values, "Usage");
		// Usage page and ID are narrowed to ushort, so only the low 16 bits of each are kept.
		_usage = new HidUsage((ushort)usagePage, (ushort)usageId);
		if (values.ContainsKey(ElementRefKey))
		{
			IntPtr num = (IntPtr)values[ElementRefKey];
			_elementRef = num;
		}
		if (_values.ContainsKey("Elements"))
		{
			List<object> list = (List<object>)_values["Elements"];
			_children = CreateChildren(list);
		}
		else
		{
			_children = new List<HidElement>();
		}
		// This must run before CheckAxis, because CheckVirtualRange reads _bitSize. For example, a
		// report size of 8 gives _unsignedMax = 1 << 8 = 256.
		_bitSize = BitSize;
		if (_bitSize > 0u && _bitSize < 32u)
		{
			_unsignedMax = 1 << (int)_bitSize;
		}
		// A virtual-range element gets a range, but _isAxis stays false, so HidAxisSet treats it
		// as a non-axis.
		if (CheckAxis((ushort)usagePage, (ushort)usageId, out _isVirtualRange))
		{
			InitializeRange();
			if (!_isVirtualRange)
			{
				_isAxis = true;
			}
		}
	}

	/// <summary>
	/// Each entry must be a dictionary; children build their own children through the constructor,
	/// so the whole nested tree is built depth first.
	/// </summary>
	public static List<HidElement> CreateChildren(List<object> values)
	{
		List<HidElement> list = new List<HidElement>();
		for (int i = 0; i < values.Count; i++)
		{
			HidElement dDHidElement = new HidElement((Dictionary<string, object>)values[i]);
			list.Add(dDHidElement);
		}
		return list;
	}

	public Dictionary<string, object> Source
	{
		get{ return _values; }
	}

	public string Identity(string value)
	{
		return value;
	}

	/// <summary>
	/// Only ranges that InitializeRange replaced are shifted; for example, with report size 8, -1
	/// becomes -1 + 256 = 255. Where _unsignedMax is 0 the value comes back unchanged.
	/// </summary>
	public int NormalizeValue(int value)
	{
		if (_isUnsignedRange && value < 0)
		{
			value += _unsignedMax;
		}
		return value;
	}

	public string FormatDetailed(string title, string indent)
	{
		string text = title + ":\n";
		text = text + indent + "DDHidElement:\n";
		text = text + indent + "usagePage = " + Usage.UsagePage + "\n";
		text = text + indent + "usage = " + Usage.UsageName + "\n";
		text = text + indent + "cookie = " + Cookie + "\n";
		text = text + indent + "name = " + Name + "\n";
		text = text + indent + "hasNullState = " + HasNullState + "\n";
		text = text + indent + "hasPreferredState = " + HasPreferredState + "\n";
		text = text + indent + "isArray = " + IsArray + "\n";
		text = text + indent + "isRelative = " + IsRelative + "\n";
		text = text + indent + "isWrapping = " + IsWrapping + "\n";
		text = text + indent + "maxValue = " + MaxValue + "\n";
		text = text + indent + "minValue = " + MinValue + "\n";
		text = text + indent + "elementRef = " + ElementRef + "\n";
		text = text + indent + "bitSize = " + BitSize + "\n";
		text = text + indent + "unsignedMax = " + _unsignedMax + "\n";
		int num = 0;
		// Each child is dumped with its index in the title and four more spaces of indent, so
		// depth shows as nesting.
		foreach (HidElement current in _children)
		{
			text += current.FormatDetailed(indent + "Child element [" + num + "]", indent + "    ");
			num++;
		}
		return text;
	}

	public override string ToString()
	{
		string text = "";
		text = text + "DDHidElement:\nusagePage = " + Usage.UsagePage + "\nusage = " + Usage.UsageName + "\ncookie = " + Cookie + "\nname = " + Name + "\nhasNullState = " + HasNullState + "\nhasPreferredState = " + HasPreferredState + "\nisArray = " + IsArray + "\nisRelative = " + IsRelative + "\nisWrapping = " + IsWrapping + "\nmaxValue = " + MaxValue + "\nminValue = " + MinValue + "\nelementRef = " + ElementRef + "\nbitSize = " + BitSize + "\nunsignedMax = " + _unsignedMax + "\n";
		foreach (HidElement current in _children)
		{
			text += "\n";
			// Concatenation calls the child's ToString, so descendants are dumped recursively,
			// each after a blank line.
			text += current;
		}
		return text;
	}

	private bool CheckAxis(ushort usagePage, ushort usageId, out bool isVirtualRange)
	{
		isVirtualRange = false;
		if (DeviceSupport.IsAxisUsage(usagePage, usageId))
		{
			return true;
		}
		// Reached only when the usage is not a plain axis; isVirtualRange is reset first, so it is
		// false on every path that returns false.
		return CheckVirtualRange(usagePage, usageId, out isVirtualRange);
	}

	private bool CheckVirtualRange(ushort usagePage, ushort usageId, out bool isVirtualRange)
	{
		isVirtualRange = false;
		// Elements of one bit or less are never virtual ranges.
		if (_bitSize <= 1u)
		{
			return false;
		}
		isVirtualRange = DeviceSupport.IsVirtualRangeUsage(Usage.UsagePage, Usage.UsageId);
		return isVirtualRange;
	}

	private void InitializeRange()
	{
		// A reported range that is reversed or spans fewer than 2 steps is replaced by one derived
		// from the report size. The reported values are read from the dictionary and tested here.
		long reportedMin = (long)_values["Min"];
		long reportedMax = (long)_values["Max"];
		// For example, Min 0 and Max 1 span 1 step, so with report size 10 the range becomes 0 to
		// (1 << 10) - 1 = 1023. With a report size of 0, 1, or 32 and up it becomes 0 to 65535.
		if (reportedMin > reportedMax || reportedMax - reportedMin < 2L)
		{
			if (BitSize > 1u && BitSize < 32u)
			{
				int num = 1 << (int)BitSize;
				_min = 0L;
				_max = num - 1;
			}
			else
			{
				_min = 0L;
				_max = 65535L;
			}
			// Marks the range as substituted, so NormalizeValue will wrap negative readings.
			_isUnsignedRange = true;
		}
		else
		{
			_min = reportedMin;
			_max = reportedMax;
		}
	}

	/// <summary>
	/// Orders by usage page and then by usage ID, returning -1, 0 or 1; the signature fits
	/// Comparison&lt;HidElement&gt;, so it can be passed to List.Sort.
	/// </summary>
	public static int CompareByUsage(HidElement a, HidElement b)
	{
		uint pageA = a.Usage.UsagePage;
		uint usageA = a.Usage.UsageId;
		uint num = b.Usage.UsagePage;
		uint num2 = b.Usage.UsageId;
		if (pageA < num)
		{
			return -1;
		}
		if (pageA > num)
		{
			return 1;
		}
		if (usageA < num2)
		{
			return -1;
		}
		if (usageA > num2)
		{
			return 1;
		}
		return 0;
	}
}
