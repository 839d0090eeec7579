/*
 * Models a HID value element such as an axis. It stores the raw report value and maps it linearly
 * onto -65535..65535, or onto 0..65535 for axis buttons. The constructor repairs unusable logical
 * ranges from the bit size and decides signedness. It also prepares two's-complement conversion,
 * so raw unsigned bits are read as negative numbers where needed. A raw value equal to CenterValue
 * reads as DefaultValue (0).
 */
using System;
using Object = UnityEngine.Object;

namespace Rewired.Platforms.OSX {
using Utils;

internal class HidVariableItem : HidItem
{
	public readonly bool IsSigned;

	private int signedMaximum;

	private int signOffset;

	private bool hasSignConversion;

	public readonly int LogicalMinimum;

	public readonly int LogicalMaximum;

	public readonly int CenterValue;

	public readonly int MinimumDelta;

	public readonly int MaximumDelta;

	public readonly int DefaultValue;

	public readonly uint Units;

	public readonly uint UnitExponent;

	public readonly int ReportIndex;

	public uint RawValue;

	public virtual int ScaledValue
	{
		get
		{
			int value = (int)RawValue;
			// Sign conversion subtracts 2^BitSize from values above the signed maximum. For 8
			// bits, raw 200 exceeds 127 and becomes 200-256 = -56.
			if (IsSigned && hasSignConversion && value > signedMaximum)
			{
				value += signOffset;
			}
			if (value == CenterValue)
			{
				return DefaultValue;
			}
			// Example with unsigned range 0..255: raw 255 gives 255*131070/255-65535 = 65535, and
			// raw 0 gives -65535.
			return (int)Scale(value, LogicalMinimum, LogicalMaximum, MinimumDelta, MaximumDelta);
		}
	}

	public HidVariableItem(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize, int logicalMin, int logicalMax, int physicalMin, int physicalMax, uint units, uint unitsExp, int reportIndex, bool isAxisButton) : base(reportId, usagePage, usage, dataIndex, bitSize)
	{
		LogicalMinimum = logicalMin;
		LogicalMaximum = logicalMax;
		Units = units;
		UnitExponent = unitsExp;
		ReportIndex = reportIndex;
		IsSigned = logicalMin < 0 || logicalMax < 0;
		// An inverted range, or one spanning fewer than 3 values, is replaced by the full range of
		// the bit size. For 8 bits that is 0..255 with center 128, or -128..127 with center 0 when
		// signed. Bit sizes outside 2..31 fall back to 16-bit ranges.
		if (logicalMin > logicalMax || logicalMax - logicalMin < 2)
		{
			// A zero-to-negative logical and physical range is treated as unsigned.
			if (logicalMin == 0 && logicalMax < 0 && physicalMin == 0 && physicalMax < 0)
			{
				IsSigned = false;
			}
			if (bitSize > 1 && bitSize < 32)
			{
				int range = 1 << bitSize;
				if (IsSigned)
				{
					CenterValue = 0;
					LogicalMinimum = (range >> 1) * -1;
					LogicalMaximum = (range >> 1) - 1;
				}
				else
				{
					CenterValue = range >> 1;
					LogicalMinimum = 0;
					LogicalMaximum = range - 1;
				}
			}
			else if (IsSigned)
			{
				CenterValue = 0;
				LogicalMinimum = -32768;
				LogicalMaximum = 32767;
			}
			else
			{
				CenterValue = 32768;
				LogicalMinimum = 0;
				LogicalMaximum = 65535;
			}
		}
		else
		{
			CenterValue = (LogicalMaximum - LogicalMinimum) / 2;
		}
		DefaultValue = 0;
		MinimumDelta = -65535;
		MaximumDelta = 65535;
		if (IsSigned)
		{
			InitializeSignConversion();
			// This uses the constructor arguments, not the adjusted fields. For -128..127 the
			// result is 127+1-128 = 0.
			CenterValue = logicalMax + 1 + logicalMin;
		}
		// Axis buttons rest at 0 and map onto 0..65535 only.
		if (isAxisButton)
		{
			LogicalMinimum = 0;
			CenterValue = 0;
			MinimumDelta = 0;
		}
		Clear();
	}

	public override void Clear()
	{
		RawValue = (uint)CenterValue;
	}

	private static float Scale(float value, float inMin, float inMax, float outMin, float outMax)
	{
		float inRange = inMax - inMin;
		// A zero-width input range returns outMin instead of dividing by zero.
		if (MathTools.Approximately(inRange, 0f))
		{
			return outMin;
		}
		float outRange = outMax - outMin;
		return (value - inMin) * outRange / inRange + outMin;
	}

	private void InitializeSignConversion()
	{
		// Bit sizes of 0 or below, or of 32 or above, leave hasSignConversion false, so
		// ScaledValue uses the raw value cast straight to int.
		if (BitSize <= 0)
		{
			return;
		}
		if (BitSize >= 32)
		{
			return;
		}
		int range = 1 << BitSize;
		signedMaximum = (range >> 1) - 1;
		signOffset = range * -1;
		hasSignConversion = true;
	}
}
}
