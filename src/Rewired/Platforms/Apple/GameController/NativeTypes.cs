/*
 * Defines integer-backed enums for Apple game controller data: a public zero-based player index,
 * and internal types for battery state, capability and haptic-motor flags, element events,
 * identifiers and types, physical inputs, profiles, and DualSense adaptive trigger modes, statuses
 * and sides. Each member stands for a fixed integer. The uint-backed types use unchecked casts
 * where a member must hold -1 or the top bit. Types marked Flags are combined with bitwise OR and
 * tested with AND. The others name single values.
 */
using System;

namespace Rewired.Platforms.Apple.GameController {
    /// <summary>Specifies a player index for controllers.</summary>
    public enum GCControllerPlayerIndex : int {

        /// <summary>Unset.</summary>
        Unset = -1,
        /// <summary>Player 1.</summary>
        One = 0,
        /// <summary>Player 2.</summary>
        Two = 1,
        /// <summary>Player 3.</summary>
        Three = 2,
        /// <summary>Player 4.</summary>
        Four = 3

    }
}

namespace Rewired.Platforms.Apple.GameController.Native {

    [CustomObfuscation(rename=false)]
    internal enum RWControllerBatteryState : uint {

        /// <summary>
        /// Unknown is 0, so it is also the enum's default value for unassigned fields.
        /// </summary>
        Unknown = 0,
        Discharging = 1,
        Charging = 2,
        Full = 3

    }

    [CustomObfuscation(rename=false)]
    [Flags]
    internal enum RWControllerCapabilitiesFlags : uint {

        /// <summary>
        /// Each member after None is one distinct bit, so they combine: Haptics | Battery is
        /// 0b01001, which is 9.
        /// </summary>
        None = 0b00000,
        Haptics = 0b00001,
        Motion = 0b00010,
        Lights = 0b00100,
        Battery = 0b01000,
        AttachedDevice = 0b10000

    }

    [CustomObfuscation(rename=false)]
    internal enum RWControllerElementEventType : uint {

        /// <summary>
        /// Values are implicit, running from ButtonPressed = 0 to Touchpad = 5, so inserting or
        /// reordering members changes every value after that point.
        /// </summary>
        ButtonPressed,
        ButtonValue,
        ButtonTouch,
        Axis,
        Motion,
        Touchpad

    }

    [CustomObfuscation(rename=false)]
    internal enum RWControllerElementIdentifier : uint {
        
        /// <summary>
        /// Implicit values count up from None = 0 (A = 1, Paddle1 = 25, IndexedButton = 29) to DPad
        /// = 35, so keep the order fixed.
        /// </summary>
        None,
        A,
        B,
        X,
        Y,
        LeftShoulder,
        RightShoulder,
        Menu,
        Options,
        Home,
        LeftStickButton,
        RightStickButton,
        DPadUp,
        DPadRight,
        DPadDown,
        DPadLeft,
        LeftStickX,
        LeftStickY,
        RightStickX,
        RightStickY,
        LeftTrigger,
        RightTrigger,
        DPadVertical,
        DPadHorizontal,
        TouchpadButton,
        Paddle1,
        Paddle2,
        Paddle3,
        Paddle4,
        IndexedButton,
        IndexedAxis,
        IndexedStick,
        IndexedDPad,
        LeftStick,
        RightStick,
        DPad

    }

    [CustomObfuscation(rename=false)]
    internal enum RWControllerElementType : uint {

        /// <summary>
        /// Implicit values: Button 0, Axis 1, Stick 2, DPad 3.
        /// </summary>
        Button,
        Axis,
        Stick,
        DPad

    }

    [CustomObfuscation(rename=false)]
    internal enum RWControllerGCPhysicalInputIdentifier : uint {

        /// <summary>
        /// Explicit values leave gaps that group inputs by profile: extended gamepad 1–16, micro
        /// gamepad 51–54, directional gamepad 76–79, DualShock 101–103, and Xbox paddles 126–129.
        /// </summary>
        None = 0,
        ExtendedGamepadButtonA = 1,
        ExtendedGamepadButtonB = 2,
        ExtendedGamepadButtonX = 3,
        ExtendedGamepadButtonY = 4,
        ExtendedGamepadLeftShoulder = 5,
        ExtendedGamepadRightShoulder = 6,
        ExtendedGamepadButtonMenu = 7,
        ExtendedGamepadButtonOptions = 8,
        ExtendedGamepadButtonHome = 9,
        ExtendedGamepadLeftStickButton = 10,
        ExtendedGamepadRightStickButton = 11,
        ExtendedGamepadDPad = 12,
        ExtendedGamepadLeftStick = 13,
        ExtendedGamepadRightStick = 14,
        ExtendedGamepadLeftTrigger = 15,
        ExtendedGamepadRightTrigger = 16,
        MicroGamepadButtonA = 51,
        MicroGamepadButtonX = 52,
        MicroGamepadButtonMenu = 53,
        MicroGamepadDPad = 54,
        DirectionalGamepadDPad = 76,
        DirectionalGamepadCardinalDPad = 77,
        DirectionalGamepadTouchSurfaceButton = 78,
        DirectionalGamepadCenterButton = 79,
        DualShockTouchpadButton = 101,
        DualShockTouchpad1 = 102,
        DualShockTouchpad2 = 103,
        XboxPaddle1 = 126,
        XboxPaddle2 = 127,
        XboxPaddle3 = 128,
        XboxPaddle4 = 129

    }

    [CustomObfuscation(rename=false)]
    [Flags]
    internal enum RWControllerHapticsMotorFlags : uint {

        /// <summary>
        /// Default and All are single bits of their own, not unions of the others. All is 2, while
        /// LeftHandle | RightHandle is 0b11000, which is 24.
        /// </summary>
        None = 0b000000000,
        Default = 0b000000001,
        All = 0b000000010,
        Handles = 0b000000100,
        LeftHandle = 0b000001000,
        RightHandle = 0b000010000,
        Triggers = 0b000100000,
        LeftTrigger = 0b001000000,
        RightTrigger = 0b010000000

    }

    [CustomObfuscation(rename=false)]
    internal enum RWControllerHapticsMotorLocation : uint {

        LeftHandle,
        RightHandle,
        LeftTrigger,
        RightTrigger,
        /// <summary>
        /// unchecked((uint)-1) is 4294967295 (uint.MaxValue), placed far from the implicit values
        /// 0–3. Without unchecked, converting the constant -1 to uint does not compile.
        /// </summary>
        Unknown = unchecked((uint)-1)

    }

    [CustomObfuscation(rename=false)]
    internal enum RWControllerProfileSubType : uint {

        [CustomObfuscation(rename=false)] None,
        [CustomObfuscation(rename=false)] Xbox,
        [CustomObfuscation(rename=false)] DualShock,
        [CustomObfuscation(rename=false)] DualSense,
        /// <summary>
        /// Unknown is uint.MaxValue, while the named sub-types take the implicit values 0–3.
        /// </summary>
        [CustomObfuscation(rename=false)] Unknown = unchecked((uint)-1)

    }

    [CustomObfuscation(rename=false)]
    [Flags]
    internal enum RWControllerProfileTypeFlags : uint {

        [CustomObfuscation(rename=false)] None = 0b000,
        [CustomObfuscation(rename=false)] Generic = 0b001,
        [CustomObfuscation(rename=false)] ExtendedGamepad = 0b010,
        [CustomObfuscation(rename=false)] MicroGamepad = 0b100,
        /// <summary>
        /// 1 &lt;&lt; 31 is the int constant -2147483648. The unchecked cast turns it into
        /// 0x80000000, the top bit, which stays apart from the three low profile bits.
        /// </summary>
        [CustomObfuscation(rename=false)] Unknown = unchecked((uint)(1 << 31))

    }

    [CustomObfuscation(rename=false)]
    internal enum RWDualSenseAdaptiveTriggerMode : uint {

        Off = 0,
        Feedback = 1,
        Weapon = 2,
        Vibration = 3,
        SlopeFeedback = 4,
        /// <summary>
        /// Error is 999, leaving a gap after SlopeFeedback = 4.
        /// </summary>
        Error = 999

    }

    [CustomObfuscation(rename=false)]
    internal enum RWDualSenseAdaptiveTriggerStatus : int {

        /// <summary>
        /// This enum is int-backed, so Unknown = -1 needs no unchecked cast, unlike the uint enums.
        /// </summary>
        Unknown = -1,
        FeedbackNoLoad = 0,
        FeedbackLoadApplied = 1,
        WeaponReady = 2,
        WeaponFiring = 3,
        WeaponFired = 4,
        VibrationNotVibrating = 5,
        VibrationIsVibrating = 6,
        SlopeFeedbackReady = 7,
        SlopeFeedbackApplyingLoad = 8,
        SlopeFeedbackFinished = 9,
        Error = 999

    }

    [CustomObfuscation(rename=false)]
    internal enum RWDualSenseAdaptiveTriggerType : uint {

        /// <summary>
        /// Implicit values: LeftTrigger 0, RightTrigger 1.
        /// </summary>
        LeftTrigger,
        RightTrigger

    }

}
