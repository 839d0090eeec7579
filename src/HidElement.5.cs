/// <summary>
/// Wraps a dictionary of HID element properties in typed getters and builds the tree of child
/// elements recursively from the "Elements" list. The constructor derives the usage pair, bit size
/// and unsignedMax, then asks UsageComparer whether the usage needs a substitute range. If it does,
/// SetupRange stores that range, and MinValue and MaxValue return it instead of the reported Min
/// and Max. ApplyWrap uses the wrapNegative flag and unsignedMax set up here to shift negative
/// readings into the unsigned range.
/// </summary>
internal sealed class HidElement {
	private System.Collections.Generic.Dictionary<string, object> properties;

	private HidUsage usage;

	private System.Collections.Generic.List<HidElement> children;

	private nint elementRef;

	private readonly bool isSpecialUsage;

	private readonly bool hasNullStateUsage;

	private long minValue;

	private long maxValue;

	private bool wrapNegative;

	/// <summary>
	/// Two to the power of bitSize for sizes 1 to 31; it stays 0 otherwise, so ApplyWrap then adds
	/// nothing.
	/// </summary>
	private int unsignedMax;

	private uint bitSize;

	public uint Cookie {
		get {
			if (!properties.ContainsKey("ElementCookie")) {
				return 0u;
			}
			return (uint)properties["ElementCookie"];
		}
	}

	public HidUsage Usage => usage;

	public System.Collections.Generic.List<HidElement> Children => children;

	public string Name {
		get {
			return (string)properties["Name"];
		}
	}

	public bool HasNullState => (bool)properties["HasNullState"];

	public bool HasPreferredState => (bool)properties["HasNullState"];

	public bool IsArray => (bool)properties["IsArray"];

	public bool IsRelative => (bool)properties["IsRelative"];

	public bool IsWrapping => (bool)properties["IsWrapping"];

	public long MaxValue {
		get {
			// With both flags false no substitute range exists, so the reported Max is returned;
			// if either flag is set, the value stored by SetupRange is returned.
			if (!isSpecialUsage && !hasNullStateUsage) {
				return (long)properties["Max"];
			}
			return maxValue;
		}
	}

	public long MinValue {
		get {
			if (!isSpecialUsage && !hasNullStateUsage) {
				return (long)properties["Min"];
			}
			return minValue;
		}
	}

	public uint BitSize => (uint)properties["ReportSize"];

	public nint ElementRef => elementRef;

	public bool IsSpecialUsage => isSpecialUsage;

	public bool HasNullStateUsage => hasNullStateUsage;

	public HidElement(System.Collections.Generic.Dictionary<string, object> properties) {
		this.properties = properties;
		uint dictionaryValueSafe = Rewired.Utils.CollectionTools.GetDictionaryValueSafe<uint>(this.properties, "UsagePage");
		uint dictionaryValueSafe2 = Rewired.Utils.CollectionTools.GetDictionaryValueSafe<uint>(this.properties, "Usage");
		usage = new HidUsage((ushort)dictionaryValueSafe, (ushort)dictionaryValueSafe2);
		if (properties.ContainsKey("ElementRefPtr")) {
			nint elementRefPtr = (nint)properties["ElementRefPtr"];
			elementRef = elementRefPtr;
		}
		if (this.properties.ContainsKey("Elements")) {
			System.Collections.Generic.List<object> arrayObj = (System.Collections.Generic.List<object>)this.properties["Elements"];
			children = BuildElements(arrayObj);
		} else {
			children = new System.Collections.Generic.List<HidElement>();
		}
		// BitSize unboxes properties["ReportSize"], so a missing key or a value that is not a uint
		// throws here; bitSize must be set before IsSpecialUsageType, because IsNullStateUsage
		// reads it.
		bitSize = BitSize;
		if (bitSize > 0 && bitSize < 32) {
			// For example, a 4-bit field gives unsignedMax = 16.
			unsignedMax = 1 << (int)bitSize;
		}
		if (IsSpecialUsageType((ushort)dictionaryValueSafe, (ushort)dictionaryValueSafe2, out hasNullStateUsage)) {
			SetupRange();
			// The flags are exclusive: a signed min/max usage sets isSpecialUsage, while a
			// null-state usage sets only hasNullStateUsage.
			if (!hasNullStateUsage) {
				isSpecialUsage = true;
			}
		}
	}

	public static System.Collections.Generic.List<HidElement> BuildElements(System.Collections.Generic.List<object> DicArray) {
		System.Collections.Generic.List<HidElement> list = new System.Collections.Generic.List<HidElement>();
		for (int i = 0; i < DicArray.Count; i++) {
			System.Collections.Generic.Dictionary<string, object> properties = (System.Collections.Generic.Dictionary<string, object>)DicArray[i];
			HidElement item = new HidElement(properties);
			list.Add(item);
		}
		return list;
	}

	public int ApplyWrap(int div) {
		// With a 4-bit field, -1 becomes 15 and -8 becomes 8; values pass through unchanged when
		// SetupRange kept the reported range.
		if (wrapNegative && div < 0) {
			div += unsignedMax;
		}
		return div;
	}

	public override string ToString() {
		string text = "";
		text = text + "DDHidElement:\nusagePage = " + Usage.UsagePage + "\nusage = " + Usage.UsageName + "\ncookie = " + Cookie + "\nname = " + Name + "\nhasNullState = " + HasNullState + "\nhasPreferredState = " + HasPreferredState + "\nisArray = " + IsArray + "\nisRelative = " + IsRelative + "\nisWrapping = " + IsWrapping + "\nmaxValue = " + MaxValue + "\nminValue = " + MinValue + "\nelementRef = " + ElementRef + "\nbitSize = " + BitSize + "\nunsignedMax = " + unsignedMax + "\n";
		foreach (HidElement item in children) {
			text += "\n";
			text += item.ToString();
		}
		return text;
	}

	private bool IsSpecialUsageType(ushort page, ushort usage, out bool usingArmHack) {
		usingArmHack = false;
		if (UsageComparer.IsMinMaxSigned(page, usage)) {
			return true;
		}
		return IsNullStateUsage(page, usage, out usingArmHack);
	}

	private bool IsNullStateUsage(ushort page, ushort usage, out bool usingArmHack) {
		usingArmHack = false;
		// A field of zero or one bit is never treated as a null-state usage.
		if (bitSize <= 1) {
			return false;
		}
		usingArmHack = UsageComparer.IsMinMaxLessThanOrEqualToZero(Usage.UsagePage, Usage.Usage);
		return usingArmHack;
	}

	private void SetupRange() {
		// Reads the reported Min and Max from properties here, since the getters return the fields
		// once hasNullStateUsage is set.
		long reportedMin = (long)properties["Min"];
		long reportedMax = (long)properties["Max"];
		// A reported range that spans at least two steps, such as 0 to 255, is kept, and
		// wrapNegative stays false.
		if (reportedMin <= reportedMax && reportedMax - reportedMin >= 2) {
			minValue = reportedMin;
			maxValue = reportedMax;
			return;
		}
		// Otherwise the range is rebuilt from the bit size, so 8 bits gives 0 to 255; sizes of 0,
		// 1, or 32 and above fall back to 0 to 65535.
		if (BitSize > 1u && BitSize < 32) {
			int num = 1 << (int)BitSize;
			minValue = 0L;
			maxValue = num - 1;
		} else {
			minValue = 0L;
			maxValue = 65535L;
		}
		wrapNegative = true;
	}

	/// <summary>
	/// Matches Comparison&lt;HidElement&gt;, so it can be passed to List.Sort; it orders by page,
	/// then by usage.
	/// </summary>
	public static int CompareByUsage(HidElement lhs, HidElement rhs) {
		uint lhsPage = lhs.Usage.UsagePage;
		uint lhsUsage = lhs.Usage.Usage;
		uint rhsPage = rhs.Usage.UsagePage;
		uint rhsUsage = rhs.Usage.Usage;
		if (lhsPage < rhsPage) {
			return -1;
		}
		if (lhsPage > rhsPage) {
			return 1;
		}
		if (lhsUsage < rhsUsage) {
			return -1;
		}
		if (lhsUsage > rhsUsage) {
			return 1;
		}
		return 0;
	}
}
