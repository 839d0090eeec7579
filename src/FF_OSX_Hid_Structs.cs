using System;
using System.Runtime.InteropServices;

#if OTHER_VERSIONS // copies of classes of other versions, left out of the build (see README)
/// <summary>
/// The native call fills this in field order through the out parameter of
/// FFDeviceGetForceFeedbackCapabilities. Reordering or resizing fields shifts every field after
/// them.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct ForceFeedbackCapabilities {
    public HidTypes.ByteQuad Identifier;
    public EffectTypeFlags SupportedEffects;
    public EffectTypeFlags RequiredEffects;
    public ControlLevel Level;
    public uint Revision;
    /// <summary>
    /// Marshalled inline as exactly 32 single bytes. SizeConst fixes this gap in the layout, so
    /// changing it moves Axes and everything after it.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32, ArraySubType = UnmanagedType.U1)]
	public byte[] Data;
    public uint Axes;
    public uint Buttons;
    public HidTypes.ByteQuad PrimaryGuid;
    public HidTypes.ByteQuad SecondaryGuid;
	public HidTypes.ByteQuad TertiaryGuid;
}

internal static class HidTypes {
	public const uint None = 0u;
	/// <summary>
	/// C# structs default to sequential layout, so the four bytes occupy 4 bytes in declaration
	/// order with no padding.
	/// </summary>
	internal struct ByteQuad {
		private byte Byte0;
		private byte Byte1;
		private byte Byte2;
		private byte Byte3;
	}
}
#endif

[StructLayout(LayoutKind.Sequential)]
internal struct ElementSnapshot {
    public uint LeftValue;
    public uint RightValue;
    public uint UpValue;
    public uint DownValue;
    public uint CenterValue;
}

[StructLayout(LayoutKind.Sequential)]
internal struct ForceFeedbackDescriptor {
    public uint Type;
    public int Index;
    public uint Count;
    public uint Timeout;
}

/// <summary>
/// Passed by ref to FFDeviceCreateEffect. Every IntPtr field must point to unmanaged memory that
/// stays valid for the whole call.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct EffectDefinition {
    public uint StructSize;
    public uint Flags;
    public uint SamplePeriod;
    public uint Gain;
    public uint TriggerButton;
    public uint TriggerRepeatInterval;
    public uint AxisCount;
    public uint DirectionCount;
    public IntPtr Directions;
    public IntPtr Envelope;
    public IntPtr TypeParameters;
    public uint StartDelay;
    public IntPtr Parameters;
    public uint DurationMicroseconds;
}

[StructLayout(LayoutKind.Sequential)]
internal struct AxisCalibration {
    public int Minimum;
    public int Maximum;
    public int Deadzone;
    public uint Saturation;
    public uint Duration;
    public int Gain;
}

/// <summary>
/// The range is symmetric, ±65536 around CenterAxisValue, and AxisScale equals the magnitude of
/// each end. For example, 32768 / AxisScale = 0.5, which is half deflection.
/// </summary>
internal static class AxisLimits {
    public const int MinAxisValue = -65536;
    public const int MaxAxisValue = 65536;
    public const int CenterAxisValue = 0;
    public const int AxisScale = 65536;
	public const uint ZeroFlags = 0u;
}
