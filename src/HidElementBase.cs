/*
 * Models fields of a HID input report. A shared base holds the report id, usage page, usage, data
 * index and bit size, and the axis and hat subclasses add logical ranges. Each constructor
 * normalizes its range, derives a Center resting value and calls Clear so that Value starts at
 * rest. Callers write raw report bits into the public Value field and read ScaledValue. Axis
 * readings are sign-extended when the range is signed and then mapped linearly onto -65535..65535.
 * Hat readings become multiples of 4500, or -1 when they fall outside the logical range.
 */
using Rewired.Utils;

/// <summary>
/// Clear is the only abstract member, so each subclass decides what its resting Value is.
/// </summary>
internal abstract class HidElementBase
{

    public readonly ushort UsagePage;
    public readonly ushort Usage;
    public readonly int DataIndex;
    public readonly int BitSize;
    public readonly byte ReportId;

    public HidElementBase(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize)
    {
        ReportId = reportId;
        UsagePage = usagePage;
        Usage = usage;
        DataIndex = dataIndex;
        BitSize = bitSize;
    }

    public abstract void Clear();
}

internal class AxisElement2 : HidElementBase
{
    public readonly int LogicalMin;
    public readonly int LogicalMax;
    public readonly int Center;
    public readonly int MinDelta;
    public readonly int MaxDelta;
    public readonly int DefaultValue;
    public readonly uint Units;
    public readonly uint UnitsExponent;
    public readonly int ReportIndex;
    public readonly bool IsSigned;
    /// <summary>
    /// These three fields are set only by CacheSignExtension, which runs only for signed axes.
    /// </summary>
    private int signThreshold;
    private int signExtension;
    private bool needsSignExtension;

    public uint Value;

    /// <summary>
    /// For example, an 8-bit signed axis over -128..127 gets threshold 127, extension -256 and
    /// Center 0. Raw 255 becomes -1, and Remap(-1, -128, 127, -65535, 65535) gives
    /// 127*131070/255-65535 = -257.
    /// </summary>
    public virtual int ScaledValue
    {
        get
        {
            int num = (int)Value;
            if (IsSigned && needsSignExtension && num > signThreshold)
            {
                num += signExtension;
            }
            // A reading at rest skips remapping and returns DefaultValue, which is 0.
            if (num == Center)
            {
                return DefaultValue;
            }
            return (int)Remap(
                (float)num,
                LogicalMin,
                LogicalMax,
                MinDelta,
                MaxDelta
            );
        }
    }

    public AxisElement2(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize, int logicalMin, int logicalMax, int physicalMin, int physicalMax, uint units, uint unitsExp, int reportIndex, bool isAxisButton) : base(reportId, usagePage, usage, dataIndex, bitSize)
    {
        LogicalMin = logicalMin;
        LogicalMax = logicalMax;
        Units = units;
        UnitsExponent = unitsExp;
        ReportIndex = reportIndex;
        IsSigned = (logicalMin < 0 || logicalMax < 0);
        // An inverted range, or one spanning fewer than two values, is replaced by the full range
        // the bit size allows. For example, 4 unsigned bits give 0..15 with Center 8.
        if (logicalMin > logicalMax || (logicalMax - logicalMin) < 2)
        {
            if (logicalMin == 0 && logicalMax < 0 && physicalMin == 0 && physicalMax < 0)
            {
                IsSigned = false;
            }
            // Only sizes from 2 to 31 bits are derived from the size. Any other size falls back to
            // the 16-bit ranges below.
            if (bitSize > 1 && bitSize < 32)
            {
                int num = 1 << bitSize;
                if (IsSigned)
                {
                    Center = 0;
                    LogicalMin = (num >> 1) * -1;
                    LogicalMax = (num >> 1) - 1;
                }
                else
                {
                    int num2 = num >> 1;
                    Center = num2;
                    LogicalMin = 0;
                    LogicalMax = num - 1;
                }
            }
            else if (IsSigned)
            {
                Center = 0;
                LogicalMin = -32768;
                LogicalMax = short.MaxValue;
            }
            else
            {
                Center = 32768;
                LogicalMin = 0;
                LogicalMax = 65535;
            }
        }
        else
        {
            // This is half the span and is not offset by the minimum. For example, 0..1023 gives
            // 511.
            Center = (LogicalMax - LogicalMin) / 2;
        }
        DefaultValue = 0;
        MinDelta = -65535;
        MaxDelta = 65535;
        if (IsSigned)
        {
            CacheSignExtension();
            // This uses the constructor arguments rather than the normalized fields. For -128..127
            // it gives 127+1-128 = 0, which overrides any Center set above.
            Center = logicalMax + 1 + logicalMin;
        }
        // Axis buttons rest at 0, and their output runs only over 0..MaxDelta.
        if (isAxisButton)
        {
            LogicalMin = 0;
            Center = 0;
            MinDelta = 0;
        }
        // Value now equals Center, so a new element reads DefaultValue until a report arrives.
        Clear();
    }

    public override void Clear()
    {
        Value = (uint)Center;
    }

    /// <summary>
    /// Maps num linearly from [num2, num3] onto [num4, num5]. A zero-width input range returns num4
    /// instead of dividing by zero.
    /// </summary>
    private static float Remap(float num, float num2, float num3, float num4, float num5)
    {
        float result;
        float num6 = num3 - num2;
        if (MathTools.Approximately(num6, 0f))
        {
            result = num4;
        }
        else
        {
            float num7 = num5 - num4;
            result = (num - num2) * num7 / num6 + num4;
        }
        return result;
    }

    private static int Remap(int num, int num2, int num3, int num4, int num5)
    {
        long result;
        int num6 = num3 - num2;
        if (num6 == 0)
        {
            result = num4;
        }
        else
        {
            int num7 = num5 - num4;
            result = (long)(num - num2) * (long)num7 / (long)num6 + (long)num4;
        }
        return (int)result;
    }

    /// <summary>
    /// For sizes of 1 to 31 bits, any raw value above the largest positive value gets -2^BitSize
    /// added. For example, 4 bits turn 15 into -1. At 32 bits the int cast already carries the
    /// sign.
    /// </summary>
    private void CacheSignExtension()
    {
        if (BitSize <= 0)
        {
            return;
        }
        if (BitSize >= 32)
        {
            return;
        }
        int num = 1 << BitSize;
        int num2 = num >> 1;
        needsSignExtension = true;
        signThreshold = num2 - 1;
        signExtension = num * -1;
    }
}

/// <summary>
/// ScaledValue returns the raw Value unchanged. Because every range argument is zero, the base
/// constructor falls back to 0..65535 with Value starting at 32768.
/// </summary>
internal class HidInfoAxisElement : AxisElement2
{
    public override int ScaledValue
    {
        get
        {
            return (int)Value;
        }
    }

    public HidInfoAxisElement(Rewired.HID.HIDControllerElement.HIDInfo hidInfo) : base(0, hidInfo.usagePage, hidInfo.usage, 0, 0, 0, 0, 0, 0, 0, 0, 0, false)
    {
    }
}

internal class HatSwitchElement : HidElementBase
{
    public readonly int LogicalMin;
    public readonly int LogicalMax;
    public readonly int Center;
    public readonly int MinDelta;
    public readonly int MaxDelta;
    public readonly int DefaultValue;
    public readonly uint Units;
    public readonly uint UnitsExponent;
    public readonly int ReportIndex;
    private readonly int stepSize;

    public uint Value;

    public int ScaledValue
    {
        get
        {
            int result;
            // The comparisons widen Value to an unsigned 64-bit number, so large raw values stay
            // positive and fall above LogicalMax.
            if ((long)(ulong)Value < LogicalMin)
            {
                result = -1;
            }
            else
            {
                if ((long)(ulong)Value <= LogicalMax)
                {
                    // For example, with a range of 0..15 the step size is 2, so a raw value of 15
                    // gives 7*4500 = 31500.
                    int num = (int)((((long)(ulong)Value - LogicalMin) / stepSize) * 4500L);
                    // A 9-value range such as 0..8 has step size 1, so a raw value of 8 gives
                    // 36000, which wraps to 0.
                    if (num >= 36000)
                    {
                        num = 0;
                    }
                    result = num;
                }
                else
                {
                    result = -1;
                }
            }
            return result;
        }
    }

    public HatSwitchElement(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize, int logicalMin, int logicalMax, int physicalMin, int physicalMax, uint units, uint unitsExp, int reportIndex) : base(reportId, usagePage, usage, dataIndex, bitSize)
    {
        LogicalMin = logicalMin;
        LogicalMax = logicalMax;
        Units = units;
        UnitsExponent = unitsExp;
        ReportIndex = reportIndex;
        // Center always lies outside the logical range, so a cleared hat reads -1. For the range
        // 0..7, minus one is negative, so Center becomes 8.
        Center = logicalMin - 1;
        if (Center < 0)
        {
            Center = logicalMax + 1;
        }
        DefaultValue = -1;
        int num = logicalMax - logicalMin + 1;
        // The step size is the span divided into eight, and it is at least 1 so the division in
        // ScaledValue never sees zero.
        stepSize = MathTools.Clamp(num / 8, 1, 2147483647);
        Clear();
    }

    public override void Clear()
    {
        Value = (uint)Center;
    }
}
