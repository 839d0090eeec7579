/// <summary>
/// Holds one HID axis reading and turns its raw report bits into a signed value on a fixed ±65535
/// scale. The constructor sets the logical input range, a center point and, for signed axes, a
/// two's-complement sign conversion. Value then sign-extends RawValue, returns 0 for the exact
/// center and otherwise maps the logical range linearly onto the physical one. Clear puts RawValue
/// back at the center.
/// </summary>
internal class HidAxisState : HidItem
{
	public readonly bool IsSigned;

	private int signThreshold;

	private int signOffset;

	private bool signConversionEnabled;

	public readonly int LogicalMin;

	public readonly int LogicalMax;

	public readonly int CenterInputValue;

	public readonly int PhysicalMin;

	public readonly int PhysicalMax;

	public readonly int CenterOutputValue;

	public readonly uint Units;

	public readonly uint UnitsExponent;

	public readonly int ReportIndex;

	public uint RawValue;

	public virtual int Value
	{
		get
		{
			int num = (int)RawValue;
			// Sign-extends the unsigned raw bits: with BitSize 8 the threshold is 127 and the
			// offset -256, so a raw 200 becomes -56.
			if (IsSigned && signConversionEnabled && num > signThreshold)
			{
				num += signOffset;
			}
			// An exact center returns 0 directly; an unsigned 0..255 axis centers on 127, which
			// would otherwise map to about -257.
			if (num == CenterInputValue)
			{
				return CenterOutputValue;
			}
			// With logical 0..255 and physical ±65535, raw 255 gives 65535 and raw 0 gives -65535;
			// the float result is truncated toward zero.
			return (int)MapRange((float)num, (float)LogicalMin, (float)LogicalMax, (float)PhysicalMin, (float)PhysicalMax);
		}
	}

	public HidAxisState(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize, int logicalMin, int logicalMax, int physicalMin, int physicalMax, uint units, uint unitsExp, int reportIndex, bool isAxisButton)
		: base(reportId, usagePage, usage, dataIndex, bitSize)
	{
		LogicalMin = logicalMin;
		LogicalMax = logicalMax;
		Units = units;
		UnitsExponent = unitsExp;
		ReportIndex = reportIndex;
		IsSigned = logicalMin < 0 || logicalMax < 0;
		// The center here is half the range width, not its midpoint, so min 0 and max 255 give
		// 127.
		if (logicalMin <= logicalMax && logicalMax - logicalMin >= 2)
		{
			CenterInputValue = (LogicalMax - LogicalMin) / 2;
		}
		else
		{
			if (logicalMin == 0 && logicalMax < 0 && physicalMin == 0 && physicalMax < 0)
			{
				IsSigned = false;
			}
			// Empty or inverted declared range: fall back to 16-bit bounds when the bit size can't
			// supply them, else derive them, e.g. 8 bits gives 0..255 centered on 128 or -128..127
			// centered on 0.
			if (bitSize <= 1 || bitSize >= 32)
			{
				if (IsSigned)
				{
					CenterInputValue = 0;
					LogicalMin = -32768;
					LogicalMax = 32767;
				}
				else
				{
					CenterInputValue = 32768;
					LogicalMin = 0;
					LogicalMax = 65535;
				}
			}
			else
			{
				int num = 1 << bitSize;
				if (IsSigned)
				{
					CenterInputValue = 0;
					LogicalMin = (num >> 1) * -1;
					LogicalMax = (num >> 1) - 1;
				}
				else
				{
					CenterInputValue = num >> 1;
					LogicalMin = 0;
					LogicalMax = num - 1;
				}
			}
		}
		CenterOutputValue = 0;
		// The physical range is ±65535 whatever physicalMin and physicalMax were passed.
		PhysicalMin = -65535;
		PhysicalMax = 65535;
		if (IsSigned)
		{
			InitSignConversion();
			// Uses the constructor arguments, not the adjusted fields: a declared -128..127 gives
			// 127 + 1 - 128 = 0.
			CenterInputValue = logicalMax + 1 + logicalMin;
		}
		// Axis buttons map 0..LogicalMax onto 0..65535, with 0 as rest.
		if (isAxisButton)
		{
			LogicalMin = 0;
			CenterInputValue = 0;
			PhysicalMin = 0;
		}
		// Starts RawValue at the computed center, the value Value treats as rest.
		Clear();
	}

	public override void Clear()
	{
		RawValue = (uint)CenterInputValue;
	}

	private static float MapRange(float value, float inMin, float inMax, float outMin, float outMax)
	{
		float inRange = inMax - inMin;
		// A zero-width input range would divide by zero, so every value maps to outMin.
		if (Rewired.Utils.MathTools.Approximately(inRange, 0f))
		{
			return outMin;
		}
		float outRange = outMax - outMin;
		return (value - inMin) * outRange / inRange + outMin;
	}

	private void InitSignConversion()
	{
		// C# masks int shift counts to five bits, so 1 << 32 would be 1; such sizes and 0 leave
		// sign conversion off.
		if (BitSize <= 0 || BitSize >= 32)
		{
			return;
		}
		int num = 1 << BitSize;
		int num3 = num >> 1;
		signThreshold = num3 - 1;
		signOffset = num * -1;
		signConversionEnabled = true;
	}
}
