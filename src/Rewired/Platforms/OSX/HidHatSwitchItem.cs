/*
 * Models a HID hat switch. It keeps the last raw report value and turns it into an angle in steps
 * of 4500, or -1 when the value falls outside the logical range. Clear resets the raw value to
 * CenterValue, which sits outside that range, so a cleared hat reports -1.
 */
using System;
using Object = UnityEngine.Object;

namespace Rewired.Platforms.OSX {
using Utils;

internal class HidHatState : HidItem
{
	public readonly int LogicalMinimum;

	public readonly int LogicalMaximum;

	public readonly int CenterValue;

	public readonly int DefaultValue;

	public readonly uint Units;

	public readonly uint UnitExponent;

	public readonly int ReportIndex;

	private readonly int valuesPerStep;

	public uint RawValue;

	public int Angle
	{
		get
		{
			// Out-of-range raw values mean the hat is centered, reported as -1.
			if ((long)RawValue < LogicalMinimum)
			{
				return -1;
			}
			if ((long)RawValue > LogicalMaximum)
			{
				return -1;
			}
			// The integer division happens before the multiply. For example, with logical range
			// 0..7 there is one value per step, and raw 3 gives 3*4500 = 13500. With range 0..15
			// there are two values per step, and raw 5 gives 2*4500 = 9000.
			int angle = (int)(((long)RawValue - LogicalMinimum) / valuesPerStep * 4500L);
			// Eight or more steps wrap to 0. For example, range 0..8 with raw 8 gives 36000, which
			// returns 0.
			if (angle >= 36000)
			{
				angle = 0;
			}
			return angle;
		}
	}

	public HidHatState(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize, int logicalMin, int logicalMax, int physicalMin, int physicalMax, uint units, uint unitsExp, int reportIndex) : base(reportId, usagePage, usage, dataIndex, bitSize)
	{
		LogicalMinimum = logicalMin;
		LogicalMaximum = logicalMax;
		Units = units;
		UnitExponent = unitsExp;
		ReportIndex = reportIndex;
		// For range 0..7 this gives -1, which becomes 8. For range 1..8 it gives 0. Either way the
		// value lies outside the logical range.
		CenterValue = logicalMin - 1;
		if (CenterValue < 0)
		{
			CenterValue = logicalMax + 1;
		}
		DefaultValue = -1;
		int valueCount = logicalMax - logicalMin + 1;
		// The clamp keeps the divisor at least 1 when fewer than 8 logical values exist.
		valuesPerStep = MathTools.Clamp(valueCount / 8, 1, int.MaxValue);
		Clear();
	}

	public override void Clear()
	{
		RawValue = (uint)CenterValue;
	}
}
}
