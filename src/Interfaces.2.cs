using System;
using Rewired;
using Rewired.Platforms.Apple.GameController;
using Rewired.Platforms.Apple.GameController.Native;

#if OTHER_VERSIONS // copies of classes of other versions, left out of the build (see README)
internal delegate void DeviceRemovedHandler(IntPtr ioHIDDeviceRef);

internal delegate void DeviceDisconnectHandler(IntPtr ioHIDDeviceRef);

/// <summary>
/// stickIndex picks the device element group and elementIndex the element inside it. value is the
/// raw reading.
/// </summary>
internal delegate void JoystickElementHandler(NativeJoystick joystick, NativeJoystickInfo.ElementType elementType, int stickIndex, int elementIndex, int value);
#endif

internal interface IInputSource2 : IDisposable {
    void Refresh();
}

#if OTHER_VERSIONS // copies of classes of other versions, left out of the build (see README)
internal interface IHapticOutput {
    /// <summary>
    /// motorLevel is a float, and stopOtherMotors silences every motor but motorIndex.
    /// </summary>
    void Rumble(int motorIndex, float motorLevel, bool stopOtherMotors);
    void StopRumble();
}

internal interface IGameControllerSource {
    GCControllerPlayerIndex GetPlayerIndex();
    IntPtr GetControllerHandle();
    void SetUpdateLoop(UpdateLoopType updateLoop);
    void ReadState(ref UpdateData data);
    void Reset();
    string GetElementName(RWControllerElementIdentifier elementIdentifier, uint index);
    string GetElementLabel(RWControllerElementIdentifier elementIdentifier, uint index);
    string GetElementSymbol(RWControllerElementIdentifier elementIdentifier, uint index);
    string GetElementKey(RWControllerElementIdentifier elementIdentifier, uint index);
}

/// <summary>
/// The index arguments are element indices within Device. GetHatState returns direction bits like
/// DirectionFlags.
/// </summary>
internal interface IJoystickState : IDisposable, IJoystickSource {
    JoystickDevice Device {
        get;
    }
    float GetAxisValue(int index);
    int GetBallCount(int index);
    bool IsButtonPressed(int index);
    int GetHatState(int index);
    UnityEngine.Vector2 GetBallDelta(int index);
}

internal interface IControllerElementLookup {
    /// <summary>
    /// Returns false when no identifier matches; index picks among several elements that share one
    /// identifier.
    /// </summary>
    bool TryGetElementIdentifier(ControllerElementType elementType, int elementIndex, out RWControllerElementIdentifier elementIdentifier, out uint index);
}
#endif
