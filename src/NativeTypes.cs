/*
 * Plain value types with fixed field types and enum widths. They include three-component double
 * vectors, a four-component double group, descriptor records built from 32-bit fields,
 * single-field holders, and small enums for devices, elements, connections and directions.
 */
using System;

internal struct MotionVector {
    public double X;
    public double Y;
    public double Z;
}

internal struct MotionRotationRate {
    public double X;
    public double Y;
    public double Z;
}

internal struct ButtonStateData {
    public double X;
    public double Y;
    public double Z;
    public double W;
}

internal struct HidDeviceInfo2 {
    public uint Size;
    public uint VendorId;
    public uint ProductId;
    public uint VersionNumber;
    public uint UsagePageAndUsage;
}

internal struct HidElementDescriptor {
    public int Minimum;
    public int Maximum;
    public int Page;
    public uint Usage;
    public uint Flags;
    public int Cookie;
}

internal struct HidValueRange {
    public uint Usage;
    public int Minimum;
    public uint Maximum;
    public uint Resolution;
}

internal struct ControllerFlags {
    public byte Value;
}

internal struct ElementIndexHolder {
    public int Value;
}

/// <summary>
/// Holds a reference, so copying the struct copies the reference and both copies share one object.
/// </summary>
internal struct ObjectHolder {
    public object Value;
}

/// <summary>
/// Bits combine, so 3 means WriteDirect together with IgnoreExpectedReportSize.
/// </summary>
[Flags]
internal enum OutputReportFlags : int {
    None = 0,
    WriteDirect = 1,
    IgnoreExpectedReportSize = 2,
}

internal enum DeviceType : int {
    Joystick = 0,
    Gamepad = 1,
    Mouse = 2,
    Keyboard = 3,
}

/// <summary>
/// Stored in one byte because of the byte underlying type.
/// </summary>
internal enum ElementType : byte {
    Button = 0,
    Axis = 1,
    Hat = 2,
    Ball = 3,
}

internal enum ConnectionType : int {
    Unknown = 0,
    USB = 1,
    Bluetooth = 2,
}

internal enum ExecutionMode : int {
    Synchronous = 0,
    Asynchronous = 1,
}

/// <summary>
/// Each value is a distinct bit even though the enum lacks [Flags], so up-right is Up | Right,
/// which is 3.
/// </summary>
internal enum DirectionFlags : int {
    None = 0,
    Up = 1,
    Right = 2,
    Down = 4,
    Left = 8,
}
