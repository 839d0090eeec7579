#if OTHER_VERSIONS // copies of classes of other versions, left out of the build (see README)
/// <summary>
/// Flags for FFEffectStart. NoDownload uses the top bit, so the enum has to be uint to hold it.
/// </summary>
internal enum EffectStartFlags : uint {
    Default = 0x00000001,
    NoDownload = 0x80000000,
}
#endif

/// <summary>
/// Bit flags that are meant to be ORed together. Silent uses the top bit, which an int-based enum
/// could not hold.
/// </summary>
internal enum ControllerFlags2 : uint {
   Connected = 0x00000001,
   Active =0x00000002,
   Polled = 0x00000004,
   HasForceFeedback = 0x00000010,
   HasPov = 0x00000020,
   HasButtons = 0x00000040,
   HasAxes = 0x00000080,
   HasSliders = 0x00000100,
   HasRudder = 0x00000200,
   HasThrottle = 0x00000400,
   HasHat = 0x00000800,
   Silent = 0x80000000,
}

/// <summary>
/// The sign gives the direction, and zero means no deflection.
/// </summary>
internal enum AxisDirection2 : int {
    Negative = -1,
    Neutral = 0,
    Positive = 1,
}

#if OTHER_VERSIONS // copies of classes of other versions, left out of the build (see README)
internal enum DeviceState : int {
    Idle = 0,
    Running = 1,
    Stopped = 2,
}
#endif

/// <summary>
/// Keys for FFDeviceSetForceFeedbackProperty and FFDeviceGetForceFeedbackProperty. The values are
/// not contiguous, so don't treat them as an index.
/// </summary>
internal enum ForceFeedbackProperty : uint {
    Gain = 0x00000001,
    AutoCenter = 0x00000003,
}

internal enum CooperativeFlags : uint {
    Exclusive        = 0x00000001,
    NonExclusive       = 0x00000002,
    Foreground = 0x00000004,
    Background        = 0x00000008,
}

#if OTHER_VERSIONS // copies of classes of other versions, left out of the build (see README)
internal enum ControlLevel : uint {
    Normal     = 0x00000001,
    Priority    = 0x00000002,
}

internal enum EffectTypeFlags : uint {
    Constant = 0x00000001,
    Ramp = 0x00000002,
    Square = 0x00000004,
    Sine = 0x00000008,
    Triangle = 0x00000010,
    SawtoothUp = 0x00000020,
    SawtoothDown = 0x00000040,
    Spring = 0x00000080,
    Damper = 0x00000100,
    Inertia = 0x00000200,
    Friction = 0x00000400,
    CustomForce = 0x00000800,
}
#endif

internal enum ServiceFlags : uint {
    Synchronous = 0x00000010,
    Asynchronous = 0x00000020,
    Persistent = 0x00000040,
}
