// Hat switch element that reports its value as an angle
internal class HatElement : HidItem
{
    public readonly int logicalMinimum;
    public readonly int logicalMaximum;
    public readonly int nullValue;
    public readonly int unusedValue;
    public readonly uint units;
    public readonly uint unitsExponent;
    public readonly int reportIndex;
    private readonly int angleStep;
    public uint rawValue;

    public int Angle
    {
        get
        {
            // A reading outside the logical range, including the null value set by Clear, yields
            // -1.
            if (rawValue < logicalMinimum || rawValue > logicalMaximum) return -1;

            // Angles are in hundredths of a degree in 45-degree steps. With logical range 0..7,
            // angleStep is 1 and raw 3 gives 13500.
            int angle = (int)(((long)rawValue - logicalMinimum) / angleStep * 4500L);
            // A position that lands on a full turn wraps to 0.
            if (angle >= 36000)
            {
                angle = 0;
            }
            return angle;
        }
    }

    public HatElement(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize, int logicalMin, int logicalMax, int physicalMin, int physicalMax, uint units, uint unitsExp, int reportIndex)
        : base(reportId, usagePage, usage, dataIndex, bitSize)
    {
        logicalMinimum = logicalMin;
        logicalMaximum = logicalMax;
        this.units = units;
        unitsExponent = unitsExp;
        this.reportIndex = reportIndex;

        // The null value sits just below the logical range, or just above it when that would be
        // negative; e.g. range 0..7 gives 8.
        nullValue = logicalMin - 1;
        if (nullValue < 0)
        {
            nullValue = logicalMax + 1;
        }
        unusedValue = -1;

        int range = logicalMax - logicalMin + 1;
        // Eight hat positions share the range; the step is at least 1 so a range narrower than
        // eight cannot divide by zero.
        angleStep = Rewired.Utils.MathTools.Clamp(range / 8, 1, int.MaxValue);
        Clear();
    }

    public override void Clear()
    {
        rawValue = (uint)nullValue;
    }
}

#if OTHER_VERSIONS // copies of classes of other versions, left out of the build (see README)
internal delegate void ElementValueChangedHandler(HidElement2 joystick, int elementType, int stickIndex, int elementIndex, int value);

internal interface IJoystickValueListener
{
    void ElementValueChanged_XAxis(HidElement2 joystick, int stickIndex, int value);
    void ElementValueChanged_YAxis(HidElement2 joystick, int stickIndex, int value);
    void ElementValueChanged_OtherAxis(HidElement2 joystick, int stickIndex, int elementIndex, int value);
    void ElementValueChanged_Pov(HidElement2 joystick, int stickIndex, int elementIndex, int value);
    void ElementValueChanged_Button(HidElement2 joystick, int elementIndex, int value);
}

internal enum DeviceKind : int
{
    Standard = 0,
    Alternate = 1,
    Extended = 2,
}

internal delegate void UpdateCallback();
#endif
