using MacStubs;
using Rewired.Platforms.Apple.GameController.Native;

/// <summary>
/// The virtual devices the start plugs in.
/// </summary>
internal static class Pads
{
    public const uint ButtonCookie = 20;
    public const uint StickXCookie = 2;
    public const uint HatCookie = 10;

    /// <summary>
    /// A USB gamepad: two sticks (X, Y, Z, Rz), a hat and twelve buttons in one Generic Desktop
    /// gamepad collection.
    /// </summary>
    public static VirtualHidDevice Gamepad(string name, long locationId)
    {
        VirtualHidDevice pad = new VirtualHidDevice { VendorId = 0x046d, ProductId = 0xc216, VersionNumber = 0x0110, Product = name, Manufacturer = "Logitech", SerialNumber = "SN" + locationId, LocationId = locationId };
        pad.Elements.Add(new VirtualHidElement { Type = HidElementType.Collection, UsagePage = 1, Usage = 5, Cookie = 1 });
        uint[] axes = { 0x30, 0x31, 0x32, 0x35 };
        for (uint i = 0; i < axes.Length; i++)
        {
            pad.Elements.Add(new VirtualHidElement { Type = HidElementType.Misc, UsagePage = 1, Usage = axes[i], Min = 0, Max = 255, Cookie = StickXCookie + i, ParentCookie = 1, ReportSize = 8 });
        }
        pad.Elements.Add(new VirtualHidElement { Type = HidElementType.Misc, UsagePage = 1, Usage = 0x39, Min = 0, Max = 7, Cookie = HatCookie, ParentCookie = 1, ReportSize = 4, Flags = HidElementFlags.NullState });
        for (uint i = 0; i < 12; i++)
        {
            pad.Elements.Add(new VirtualHidElement { Type = HidElementType.Button, UsagePage = 9, Usage = i + 1, Min = 0, Max = 1, Cookie = ButtonCookie + i, ParentCookie = 1, ReportSize = 1 });
        }
        return pad;
    }

    /// <summary>
    /// The gamepad as the Xbox 360 driver shows it: its IOKit class and two force-feedback motors.
    /// </summary>
    public static VirtualHidDevice Xbox360Pad(string name, long locationId)
    {
        VirtualHidDevice pad = Gamepad(name, locationId);
        pad.VendorId = 0x045e;
        pad.ProductId = 0x028e;
        pad.ClassName = "Xbox360ControllerClass";
        pad.HasForceFeedback = true;
        pad.MotorCount = 2;
        return pad;
    }

    /// <summary>
    /// An extended gamepad on the GameController bridge: face buttons, shoulders, menu, d-pad,
    /// two sticks, triggers, two motors.
    /// </summary>
    public static VirtualGameController.Descriptor ExtendedGamepad(RWControllerProfileSubType subType)
    {
        RWControllerElementIdentifier[] ids =
        {
            RWControllerElementIdentifier.A, RWControllerElementIdentifier.B, RWControllerElementIdentifier.X, RWControllerElementIdentifier.Y,
            RWControllerElementIdentifier.LeftShoulder, RWControllerElementIdentifier.RightShoulder, RWControllerElementIdentifier.Menu,
            RWControllerElementIdentifier.DPadUp, RWControllerElementIdentifier.DPadRight, RWControllerElementIdentifier.DPadDown, RWControllerElementIdentifier.DPadLeft,
            RWControllerElementIdentifier.LeftStickX, RWControllerElementIdentifier.LeftStickY, RWControllerElementIdentifier.RightStickX, RWControllerElementIdentifier.RightStickY,
            RWControllerElementIdentifier.LeftTrigger, RWControllerElementIdentifier.RightTrigger,
            RWControllerElementIdentifier.LeftStick, RWControllerElementIdentifier.RightStick, RWControllerElementIdentifier.DPad
        };
        uint[] elements = new uint[30];
        for (int i = 0; i < ids.Length; i++) elements[i] = (uint)ids[i];
        return new VirtualGameController.Descriptor
        {
            PrimaryProfileType = (uint)RWControllerProfileTypeFlags.ExtendedGamepad,
            SupportedProfileTypes = (uint)(RWControllerProfileTypeFlags.ExtendedGamepad | RWControllerProfileTypeFlags.Generic),
            ProfileSubType = (uint)subType,
            SupportedMotors = (uint)(RWControllerHapticsMotorFlags.Default | RWControllerHapticsMotorFlags.Handles | RWControllerHapticsMotorFlags.LeftHandle | RWControllerHapticsMotorFlags.RightHandle),
            MotorCount = 2,
            PlayerIndex = -1,
            SupportedElements = elements
        };
    }

    /// <summary>
    /// The extended gamepad with a light, motion sensors (gravity, user acceleration, rotation rate)
    /// and one touchpad for two fingers; the DualSense subtype also has the adaptive triggers.
    /// </summary>
    public static VirtualGameController.Descriptor SensorGamepad(RWControllerProfileSubType subType)
    {
        VirtualGameController.Descriptor pad = ExtendedGamepad(subType);
        pad.HasLight = true;
        pad.HasMotion = true;
        pad.MotionHasGravityAndUserAcceleration = true;
        pad.MotionHasRotationRate = true;
        pad.TouchpadCount = 1;
        pad.TouchpadMaxTouches = 2;
        pad.HasDualSenseAdaptiveTriggers = subType == RWControllerProfileSubType.DualSense;
        return pad;
    }
}
