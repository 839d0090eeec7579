/*
 * Adapts one controller device to a DualShock 4 style extension interface and a unified vibration
 * interface, reading motion, touchpad, lightbar and haptics state through the device and
 * forwarding names and vibration requests to it. Motion events passed to ProcessFrame are
 * converted to Unity axes and fed to a set of orientation trackers, one of which backs
 * GetOrientation. ElementCollection builds per-type element state arrays from a layout, flattens
 * them for bulk update and reset, and routes each incoming element event to its array by event
 * type and element index. AxisElement keeps the latest axis value and timestamp from its events.
 */
using System;
using System.Collections.Generic;
using Rewired;
using Rewired.ControllerExtensions;
using Rewired.Platforms.Apple.GameController;
using Rewired.Platforms.Apple.GameController.Native;
using UnityEngine;

#pragma warning disable 0219 // variable assigned but not used

/// <summary>
/// Most members read state through the wrapped device on each call, so their results follow the
/// device's current state; orientation is the only state kept here.
/// </summary>
internal sealed class AppleControllerExtension : DualShock4Backend, ExtensionUpdater, IDualShock4Extension, Rewired.Interfaces.IControllerVibrator {

    private ControllerDeviceBase device;
    /// <summary>
    /// Holds trackers made by the constructor's factory delegate; ProcessFrame, ResetOrientation
    /// and ResetDeviceState touch every entry, while GetOrientation reads only Current.
    /// </summary>
    private UpdateLoopDataSet<OrientationTracker> orientationTrackers;

    /// <summary>
    /// The tracker set is created against the configured update loop, and SetUpdateLoop can change
    /// that loop later.
    /// </summary>
    public AppleControllerExtension(ControllerDeviceBase source) {
        if(source == null) throw new System.ArgumentNullException("source");
        this.device = source;
        this.orientationTrackers = new UpdateLoopDataSet<OrientationTracker>(ReInput.configVars.updateLoop, delegate() { return new OrientationTracker(); });
    }

    #region DualShock4

    public bool IsConnected {
        get {
            return device.isConnected;
        }
    }

    public bool IsMotionEnabled() {
        // With no native controller, motion reports as disabled instead of throwing.
        return device.GetNativeController() == null ? false : device.GetNativeController().IsEnabled;
    }

    public void SetMotionEnabled(bool value) {
        if(device.GetNativeController() == null) return;
        device.GetNativeController().IsEnabled = value;
    }

    public bool HasMotionState() {
        return device.GetNativeController() != null;
    }

    public bool IsHapticsEnabled() {
        // Haptics availability is taken from the native controller's connection state, not from a
        // separate haptics flag.
        return device.GetNativeController() == null ? false : device.GetNativeController().IsConnected;
    }

    public GCControllerPlayerIndex GetNativePlayerIndex() {
        // The enum cast does no range check, so a player index outside the enum's named values
        // passes through unchanged.
        return (GCControllerPlayerIndex)device.playerIndex;
    }

    public System.IntPtr GetNativeDevicePointer() {
        return device.NativeDevicePointer;
    }

    public void ProcessFrame(ref ControllerElementEvent args) {
        // Only motion events are used here; every other event type is ignored.
        if(args.EventType == RWControllerElementEventType.Motion) {
            // Rotation rates become negated degrees with Y and Z swapped, the same conversion
            // GetGyroscopeValue applies to the integrated offset.
            Vector3 gyroscope = JoyConHelper.ToNegatedDegreesSwapYZ(new Vector3(args.MotionState.RotationRateX, args.MotionState.RotationRateY, args.MotionState.RotationRateZ));
            Vector3 accelerometer = JoyConHelper.ToUnityVector(new Vector3(args.MotionState.GravityX, args.MotionState.GravityY, args.MotionState.GravityZ));
            // Every tracker gets the same sample and timestamp, so switching the update loop does
            // not leave the newly current tracker behind.
            for(int i = 0; i < orientationTrackers.Count; i++) {
                orientationTrackers[i].UpdateOrientation(gyroscope, accelerometer, args.Timestamp);
            }
        }
    }

    public Vector3 GetAccelerometerValue() {
        MotionPoseState report = device.GetMotionElement(0);
        // A missing motion element yields a zero vector rather than an error; the three other
        // motion getters behave the same.
        if(report == null) return default(Vector3);
        return JoyConHelper.ToUnityVector(report.Position);
    }

    public Vector3 GetAccelerometerValueRaw() {
        MotionPoseState report = device.GetMotionElement(0);
        if(report == null) return default(Vector3);
        return report.Position;
    }

    public Vector3 GetGyroscopeValueRaw() {
        MotionPoseState report = device.GetMotionElement(0);
        if(report == null) return default(Vector3);
        // Raw gyroscope reads the same IntegratedOffset as the converted one, without the unit and
        // axis conversion.
        return report.IntegratedOffset;
    }

    public Vector3 GetGyroscopeValue() {
        MotionPoseState report = device.GetMotionElement(0);
        if(report == null) return default(Vector3);
        return JoyConHelper.ToNegatedDegreesSwapYZ(report.IntegratedOffset);
    }
    
    public Quaternion GetOrientation() {
        // Reflects only motion events passed through ProcessFrame; the pose state read by the
        // other getters does not feed it.
        return this.orientationTrackers.Current.Rotation;
    }

    public void ResetOrientation() {
        // Resets every tracker, not only the current one, so the orientation is also reset after a
        // later update loop switch.
        for(int i = 0; i < orientationTrackers.Count; i++) {
            orientationTrackers[i].ResetOrientation();
        }
    }

    public void SetLightColor(Color color) {
        // Without a lightbar the colour request is dropped silently.
        if(device.GetLightbar() == null) return;
        device.GetLightbar().LightColor = color;
    }

    public void SetLightColor(float red, float green, float blue) {
        SetLightColor(new Color(red, green, blue, 1f));
    }

    public void SetLightColor(float red, float green, float blue, float intensity) {
        // Intensity scales each channel before alpha is fixed at 1; for example (1, 0.5, 0) at
        // intensity 0.5 becomes (0.5, 0.25, 0).
        SetLightColor(new Color(red * intensity, green * intensity, blue * intensity, 1f));
    }

    public int maxTouches {
        get {
            TouchpadState report = device.GetTouchpadElement(0);
            if(report == null) return 0;
            // The maximum touch count comes from the touchpad's device info Flags value, and only
            // touchpad 0 is consulted.
            return report.deviceInfo.Flags;
        }
    }

    public int touchCount {
        get {
            TouchpadState report = device.GetTouchpadElement(0);
            if(report == null) return 0;
            int count = 0;
            // Counts the slots from 0 up to Flags that report a touch; with Flags 2 and only slot
            // 1 touching, the count is 1.
            for(int i = 0; i < report.deviceInfo.Flags; i++) {
                if(report.IsTouching(i)) count++;
            }
            return count;
        }
    }

    public int GetTouchId(int index) {
        TouchpadState report = device.GetTouchpadElement(0);
        // -1 signals that no touchpad is present.
        if(report == null) return -1;
        return report.GetTouchId(index);
    }

    /// <summary>
    /// Both failure paths assign a zero position and return false, since the out parameter must be
    /// set on every path.
    /// </summary>
    public bool GetTouchPosition(int index, out Vector2 position) {
        TouchpadState report = device.GetTouchpadElement(0);
        if(report == null) {
            position = default(Vector2);
            return false;
        }
        if(!report.IsTouching(index)) {
            position = default(Vector2);
            return false;
        }
        position = report.GetTouchPosition(index);
        return true;
    }

    public bool GetTouchPositionByTouchId(int touchId, out Vector2 position) {
        TouchpadState report = device.GetTouchpadElement(0);
        if(report == null) {
            position = default(Vector2);
            return false;
        }
        // A negative index means the touch id is not currently known to the touchpad.
        int index = report.GetIndexByTouchId(touchId);
        if(index < 0) {
            position = default(Vector2);
            return false;
        }
        if(!report.IsTouching(index)) {
            position = default(Vector2);
            return false;
        }
        position = report.GetTouchPosition(index);
        return true;
    }

    public bool IsTouching(int index) {
        TouchpadState report = device.GetTouchpadElement(0);
        if(report == null) return false;
        return report.IsTouching(index);
    }

    public bool IsTouchingByTouchId(int touchId) {
        TouchpadState report = device.GetTouchpadElement(0);
        if(report == null) return false;
        int index = report.GetIndexByTouchId(touchId);
        if(index < 0) return false;
        return report.IsTouching(index);
    }

    #endregion

    #region Vibration

    public void SetVibration(float leftMotorLevel, float rightMotorLevel) {
        // Zero duration is passed for both handles, and the final argument is false on both calls.
        device.SetHapticsLevel(RWControllerHapticsMotorLocation.LeftHandle, leftMotorLevel, 0f, false);
        device.SetHapticsLevel(RWControllerHapticsMotorLocation.RightHandle, rightMotorLevel, 0f, false);
    }

    public void SetVibration(float leftMotorLevel, float rightMotorLevel, float leftMotorDuration, float rightMotorDuration) {
        device.SetHapticsLevel(RWControllerHapticsMotorLocation.LeftHandle, leftMotorLevel, leftMotorDuration, false);
        device.SetHapticsLevel(RWControllerHapticsMotorLocation.RightHandle, rightMotorLevel, rightMotorDuration, false);
    }

    #endregion

    #region Platform-Specific

    public void SetUpdateLoop(UpdateLoopType value) {
        orientationTrackers.SetUpdateLoop(value);
    }

    public void ResetDeviceState() {
        // The device state is reset first, then each tracker's state, so orientation does not
        // carry over from the old device state.
        device.ResetState(true);
        for(int i = 0; i < orientationTrackers.Count; i++) {
            orientationTrackers[i].ResetState();
        }
    }

    public string GetSfSymbolsName(RWControllerElementIdentifier elementIdentifier, uint usage) {
        return device.GetElementName(elementIdentifier, usage);
    }

    public string GetLocalizedName(RWControllerElementIdentifier elementIdentifier, uint usage) {
        return device.GetElementDisplayName(elementIdentifier, usage);
    }

    /// <summary>
    /// The unmapped variants ask the device for names from its source element rather than the
    /// mapped one.
    /// </summary>
    public string GetUnmappedSfSymbolsName(RWControllerElementIdentifier elementIdentifier, uint usage) {
        return device.GetElementNameFromSource(elementIdentifier, usage);
    }

    public string GetUnmappedLocalizedName(RWControllerElementIdentifier elementIdentifier, uint usage) {
        return device.GetElementDisplayNameFromSource(elementIdentifier, usage);
    }

    #endregion

    #region Vibrator

    // Unified vibration API
    public int vibrationMotorCount {
        get {
            return device.vibrationMotorCount;
        }
    }

    public void SetVibration(int motorIndex, float motorLevel) {
        this.SetVibration(motorIndex, motorLevel, 0.0f, false);
    }

    public void SetVibration(int motorIndex, float motorLevel, float duration) {
        this.SetVibration(motorIndex, motorLevel, duration, false);
    }

    public void SetVibration(int motorIndex, float motorLevel, bool stopOtherMotors) {
        this.SetVibration(motorIndex, motorLevel, 0.0f, stopOtherMotors);
    }

    public void SetVibration(int motorIndex, float motorLevel, float duration, bool stopOtherMotors) {
        // An out-of-range motor index is ignored silently; the bound is read from the device on
        // each call.
        if(motorIndex < 0 || motorIndex >= device.vibrationMotorCount) return;
        device.SetVibration(motorIndex, motorLevel, duration, stopOtherMotors);
    }

    public float GetVibration(int motorIndex) {
        // A disconnected device reports zero without checking the motor index.
        if(!device.isConnected) return 0.0f;
        return device.GetVibration(motorIndex);
    }

    public void StopVibration() {
        if(!device.isConnected) return;
        device.StopVibration();
    }

    #endregion
}

/// <summary>
/// The two lookup dictionaries are supplied by the caller and stored as given, not copied.
/// </summary>
internal class ElementCollection {
    private AxisElement[] _axes;
    private ControllerSampleState[] _buttons;
    private MotionPoseState[] _motions;
    private TouchpadState[] _touchPads;
    private ElementBase[] _elements;

    /// <summary>
    /// Each lookup maps a native element identifier, cast to int, to a position in the matching
    /// element array.
    /// </summary>
    private Dictionary<int, int> _axisElementIdentifierLookup;
    private Dictionary<int, int> _buttonElementIdentifierLookup;

    /// <summary>
    /// touchPadIdentifiers must hold at least TouchpadCount entries, one per touchpad in order.
    /// </summary>
    public ElementCollection(ControllerInfo layout, Dictionary<int, int> axisElementIdentifierLookup, Dictionary<int, int> buttonElementIdentifierLookup, System.IntPtr[] touchPadIdentifiers) {
        _axisElementIdentifierLookup = axisElementIdentifierLookup;
        _buttonElementIdentifierLookup = buttonElementIdentifierLookup;

        _axes = new AxisElement[(int)layout.AxisCount];
        _buttons = new ControllerSampleState[(int)layout.ButtonCount];
        _motions = new MotionPoseState[(int)layout.MotionCount];
        _touchPads = new TouchpadState[(int)layout.TouchpadCount];

        // The flattened array lists axes, then buttons, motions and touchpads; with 2 axes, 3
        // buttons, 1 motion and 1 touchpad it has 7 entries, with the motion at 5 and the touchpad
        // at 6.
        _elements = new ElementBase[_axes.Length + _buttons.Length + _motions.Length + _touchPads.Length];
        int idx = 0;
        for(int i = 0; i < _axes.Length; i++) {
            _axes[i] = new AxisElement();
            _elements[idx++] = _axes[i];
        }
        for(int i = 0; i < _buttons.Length; i++) {
            _buttons[i] = new ControllerSampleState();
            _elements[idx++] = _buttons[i];
        }
        for(int i = 0; i < _motions.Length; i++) {
            _motions[i] = new MotionPoseState();
            _elements[idx++] = _motions[i];
        }
        for(int i = 0; i < _touchPads.Length; i++) {
            _touchPads[i] = new TouchpadState(touchPadIdentifiers[i]);
            _elements[idx++] = _touchPads[i];
        }
    }

    public void ResetAll() {
        for(int i = 0; i < _elements.Length; i++) {
            _elements[i].Reset();
        }
    }

    public void DispatchEvent(ref ControllerElementEvent args) {
        switch(args.EventType) {
            case RWControllerElementEventType.Axis:        
                // ElementIndex is used directly as the array position, so an index past the array
                // end throws IndexOutOfRangeException.
                _axes[(int)args.ElementIndex].HandleEvent(ref args); 
                break;
            // Pressed, value and touch events share one button slot, so that element's HandleEvent
            // tells them apart.
            case RWControllerElementEventType.ButtonPressed:
            case RWControllerElementEventType.ButtonValue:
            case RWControllerElementEventType.ButtonTouch:
                _buttons[(int)args.ElementIndex].HandleEvent(ref args);
                break;
            case RWControllerElementEventType.Motion:
                _motions[(int)args.ElementIndex].HandleEvent(ref args);
                break;
            case RWControllerElementEventType.Touchpad:
                _touchPads[(int)args.ElementIndex].HandleEvent(ref args);
                break;
            default:
                // Unknown event types are logged rather than thrown, so one bad event does not
                // stop dispatch.
                Rewired.Logger.LogError("Unknown event type " + ((int)args.EventType).ToString());
                break;
        }
    }

    public ControllerSampleState GetButtonElement(RWControllerElementIdentifier elementIdentifier, int index) {
        switch(elementIdentifier) {
            // The indexed identifier uses the caller's index with a bounds check; any other
            // identifier ignores index and goes through the lookup.
            case RWControllerElementIdentifier.IndexedButton: {
                if(index < 0 || index >= _buttons.Length) throw new System.ArgumentOutOfRangeException("index");
                return _buttons[index];
            }
            case RWControllerElementIdentifier.IndexedAxis:
                throw new System.NotSupportedException();
        }
        
        // Indexed on native side. Convert native index to hardware index.
        int idx;
        // An identifier missing from the lookup returns null rather than throwing.
        if(!_buttonElementIdentifierLookup.TryGetValue((int)elementIdentifier, out idx)) return null;
        return _buttons[idx];
    }

    public AxisElement GetAxisElement(RWControllerElementIdentifier elementIdentifier, int index) {
        // The mirror of GetButtonElement: an indexed axis uses the caller's index, an indexed
        // button is rejected, and any other identifier goes through the axis lookup.
        switch(elementIdentifier) {
            case RWControllerElementIdentifier.IndexedButton:
                throw new System.NotSupportedException();
            case RWControllerElementIdentifier.IndexedAxis:
                if(index < 0 || index >= _axes.Length) throw new System.ArgumentOutOfRangeException("index");
                return _axes[index];
        }

        // Indexed on native side. Convert native index to hardware index.
        int idx;
        if(!_axisElementIdentifierLookup.TryGetValue((int)elementIdentifier, out idx)) return null;
        return _axes[idx];
    }

    public MotionPoseState GetMotionElement(int index) {
        // Unlike the identifier lookups, a bad index here throws instead of returning null.
        if(index < 0 || index >= _motions.Length) throw new System.ArgumentOutOfRangeException("index");
        return _motions[index];
    }

    public TouchpadState GetTouchpadElement(int index) {
        if(index < 0 || index >= _touchPads.Length) throw new System.ArgumentOutOfRangeException("index");
        return _touchPads[index];
    }

    public void UpdateAll() {
        // Calls Update on each element in flattened order.
        for(int i = 0; i < _elements.Length; i++) {
            _elements[i].Update();
        }
    }
}

internal abstract class ElementBase {
    /// <summary>
    /// Holds the timestamp of the last handled event.
    /// </summary>
    public double timestamp;

    public abstract void Update();
    public abstract void Reset();
    public abstract void HandleEvent(ref ControllerElementEvent args);
}

internal class AxisElement : ElementBase {

    public float axisValue;
    /// <summary>
    /// Latches true on the first nonzero value and is never cleared, not even by Reset.
    /// </summary>
    public bool hasSignal;

    public override void Update() {
        // Nothing to do
    }

    public override void Reset() {
        // Only the value is zeroed; the timestamp and hasSignal are kept.
        this.axisValue = 0f;
    }

    public override void HandleEvent(ref ControllerElementEvent args) {
        this.timestamp = args.Timestamp;
        this.axisValue = args.AxisState.Value;
        // A run of zero values leaves hasSignal false, so an axis counts as live only after it has
        // moved once.
        if(!hasSignal && this.axisValue != 0f) hasSignal = true;
    }
}
