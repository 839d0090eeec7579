using System;
using System.Runtime.CompilerServices;
       
using UnityEngine;

using Rewired;
using Rewired.ControllerExtensions;
using Rewired.Interfaces;
using Rewired.Platforms.Apple.GameController.Native;

using RWControllerElementIdentifier = Rewired.Platforms.Apple.GameController.Native.RWControllerElementIdentifier;
using GCControllerPlayerIndex = Rewired.Platforms.Apple.GameController.GCControllerPlayerIndex;
using RWControllerHapticsMotorLocation = Rewired.Platforms.Apple.GameController.Native.RWControllerHapticsMotorLocation;
using RWDualSenseAdaptiveTriggerType = Rewired.Platforms.Apple.GameController.Native.RWDualSenseAdaptiveTriggerType;
using RWDualSenseAdaptiveTriggerStatus = Rewired.Platforms.Apple.GameController.Native.RWDualSenseAdaptiveTriggerStatus;

#pragma warning disable 618
#pragma warning disable 649

internal sealed class AppleDualSenseController : DualSenseBackend, ExtensionUpdater, IDualShock4Extension, IControllerVibrator, IDualSenseExtension
{
    #region Protected Members

    private ControllerDeviceBase native;
    private UpdateLoopDataSet<OrientationTracker> orientationUpdateHelper;
    /// <summary>
    /// Shared by both multi-position trigger effects; its length of ten sets how many entries are
    /// read from the effect's data. Calls from two threads at once would interleave writes into it.
    /// </summary>
    private readonly float[] _triggerEffectDataFloatArr = new float[10]; // Reusable array to avoid heap allocations

    #endregion

    #region Constructors

    public AppleDualSenseController(ControllerDeviceBase source)
    {
        // Every member reads from this source, so it must never be null.
        if (source == null) throw new System.ArgumentNullException("source");
        native = source;
        // One orientation tracker per update loop, built lazily by the factory; the initial loop
        // comes from the global configuration.
        orientationUpdateHelper = new UpdateLoopDataSet<OrientationTracker>(ReInput.configVars.updateLoop, () => new OrientationTracker());
    }

    #endregion

    public bool IsConnected {
        get {
            return native.isConnected;
        }
    }

    public bool IsLightBarOn {
        get {
            // The light indicator is optional on the device; without it the light bar reads as off
            // and writes are ignored.
            if (native.GetNativeController() == null) return false;
            return native.GetNativeController().IsEnabled;
        }
        set {
            if (native.GetNativeController() != null)
                native.GetNativeController().IsEnabled = value;
        }
    }

    public bool HasLightBar {
        get {
            return native.GetNativeController() != null;
        }
    }

    public bool IsPlayerLedOn {
        get {
            if (native.GetNativeController() == null) return false;
            return native.GetNativeController().IsConnected;
        }
    }

    public GCControllerPlayerIndex GetNativePlayerIndex() {
        // Cast straight from the native value, so the two enums must stay in step.
        return (GCControllerPlayerIndex)(native.playerIndex);
    }

    public IntPtr GetNativeDevicePointer() {
        return native.NativeDevicePointer;
    }

    public void ProcessFrame(ref ControllerElementEvent eventData) {
        // Non-motion events are ignored here, so trackers only advance on motion samples and their
        // timestamps.
        if (eventData.EventType == RWControllerElementEventType.Motion) {
            // Rotation rate and gravity go through different conversions: rotation rate is
            // converted to degrees, negated and has Y and Z swapped, while gravity only moves into
            // Unity's axis layout.
            Vector3 angularVelocity = JoyConHelper.ToNegatedDegreesSwapYZ(new Vector3(eventData.MotionState.RotationRateX, eventData.MotionState.RotationRateY, eventData.MotionState.RotationRateZ));
            Vector3 gravity = JoyConHelper.ToUnityVector(new Vector3(eventData.MotionState.GravityX, eventData.MotionState.GravityY, eventData.MotionState.GravityZ));

            // Every update-loop tracker receives each motion sample, so whichever loop is current
            // later already holds an up-to-date orientation.
            for (int i = 0; i < orientationUpdateHelper.Count; i++) {
                orientationUpdateHelper[i].UpdateOrientation(angularVelocity, gravity, eventData.Timestamp);
            }
        }
    }

    #region Trigger Motors

    /// <summary>
    /// Sets an adaptive trigger effect.
    /// </summary>
    /// <param name="trigger">The trigger type.</param>
    /// <param name="effect">The effect to send to the controller. This must be one of the classes that
    /// inherits from `DualSenseTriggerEffect`.</param>
    /// <returns>`True` if the argument is valid (does not validate the trigger state). `False` if the trigger or effect type is not valid.`</returns>
    public bool SetTriggerEffect(DualSenseTriggerType trigger, IDualSenseTriggerEffect effect) {
        // A null effect or a trigger the device does not expose returns false without touching any
        // trigger.
        if(effect == null) return false;
        DualSenseTriggerHandle t = native.GetAdaptiveTrigger((RWDualSenseAdaptiveTriggerType)trigger);
        if(t == null) return false;
        DualSenseTriggerEffectType et = effect.triggerEffectType;

        switch(et) {
            case DualSenseTriggerEffectType.Off:
                // Off clears the trigger effect rather than sending a zero-strength effect.
                t.ResetTrigger();
                return true;
            case DualSenseTriggerEffectType.Feedback:
                // The cast assumes the effect type reported matches the concrete class; a mismatch
                // throws InvalidCastException instead of returning false.
                var efb = (DualSenseTriggerEffectFeedback)effect;
                t.SetRangeEffect(DualSenseTriggerEffect.NormalizePosition(efb.position), DualSenseTriggerEffect.NormalizeStrength(efb.strength));
                return true;
            case DualSenseTriggerEffectType.Weapon:
                var ewp = (DualSenseTriggerEffectWeapon)effect;
                t.SetResistanceEffect(
                    DualSenseTriggerEffect.NormalizePosition(ewp.startPosition),
                    DualSenseTriggerEffect.NormalizePosition(ewp.endPosition),
                    DualSenseTriggerEffect.NormalizeStrength(ewp.strength)
                );
                return true;
            case DualSenseTriggerEffectType.Vibration:
                var evb = (DualSenseTriggerEffectVibration)effect;
                t.SetVibrationEffect(
                    DualSenseTriggerEffect.NormalizePosition(evb.position),
                    DualSenseTriggerEffect.NormalizeAmplitude(evb.amplitude),
                    DualSenseTriggerEffect.NormalizeFrequency(evb.frequency)
                );
                return true;
            case DualSenseTriggerEffectType.SlopeFeedback:
                var esfb = (DualSenseTriggerEffectSlopeFeedback)effect;
                t.SetMachineEffect(
                    DualSenseTriggerEffect.NormalizePosition(esfb.startPosition),
                    DualSenseTriggerEffect.NormalizePosition(esfb.endPosition),
                    DualSenseTriggerEffect.NormalizeStrength(esfb.startStrength),
                    DualSenseTriggerEffect.NormalizeStrength(esfb.endStrength)
                );
                return true;
            case DualSenseTriggerEffectType.MultiplePositionFeedback:
                var emfb = (DualSenseTriggerEffectMultiplePositionFeedback)effect;
                var emfbStrength = emfb.strength;
                // The buffer always has ten slots and every slot is filled, so the effect's
                // strength array needs at least ten entries; a shorter array throws
                // IndexOutOfRangeException. The same buffer is reused by the sampled vibration
                // case, so SetCurveEffect must finish with the values before the next call
                // overwrites them.
                for(int i = 0; i < _triggerEffectDataFloatArr.Length; i++) {
                    _triggerEffectDataFloatArr[i] = DualSenseTriggerEffect.NormalizeStrength(emfbStrength[i]);
                }
                t.SetCurveEffect(_triggerEffectDataFloatArr);
                return true;
            case DualSenseTriggerEffectType.MultiplePositionVibration:
                var emvb = (DualSenseTriggerEffectMultiplePositionVibration)effect;
                var emvbAmp = emvb.amplitude;
                // Overwrites the shared ten-slot buffer left by any earlier curve effect; every
                // slot is rewritten, so no stale strengths leak into the amplitudes. The amplitude
                // array must also hold at least ten entries.
                for(int i = 0; i < _triggerEffectDataFloatArr.Length; i++) {
                    _triggerEffectDataFloatArr[i] = DualSenseTriggerEffect.NormalizeAmplitude(emvbAmp[i]);
                }
                t.SetSampledEffect(
                    _triggerEffectDataFloatArr,
                    DualSenseTriggerEffect.NormalizeFrequency(emvb.frequency)
                );
                return true;
            // Unrecognised effect types leave the trigger unchanged and report false.
            default:
                return false;
        }
    }

    /// <summary>
    /// Gets the state of the triggers.
    /// </summary>
    /// <returns>The trigger states.</returns>
    public DualSenseTriggerEffectStates GetTriggerEffectStates() {
        // A trigger the device does not expose keeps the default value of its state field.
        DualSenseTriggerEffectStates states = new DualSenseTriggerEffectStates();
        DualSenseTriggerHandle t = native.GetAdaptiveTrigger(RWDualSenseAdaptiveTriggerType.LeftTrigger);
        if(t != null) states.leftTrigger = ControllerTriggerEffectSyncState(t.TriggerStatus);
        t = native.GetAdaptiveTrigger(RWDualSenseAdaptiveTriggerType.RightTrigger);
        if(t != null) states.rightTrigger = ControllerTriggerEffectSyncState(t.TriggerStatus);
        return states;
    }

    private static DualSenseTriggerEffectState ControllerTriggerEffectSyncState(RWDualSenseAdaptiveTriggerStatus status) {
        switch(status) {
            case RWDualSenseAdaptiveTriggerStatus.Unknown: return DualSenseTriggerEffectState.Unknown;
            case RWDualSenseAdaptiveTriggerStatus.FeedbackNoLoad: return DualSenseTriggerEffectState.NoLoad;
            case RWDualSenseAdaptiveTriggerStatus.FeedbackLoadApplied: return DualSenseTriggerEffectState.LoadApplied;
            case RWDualSenseAdaptiveTriggerStatus.WeaponReady: return DualSenseTriggerEffectState.WeaponReady;
            case RWDualSenseAdaptiveTriggerStatus.WeaponFiring: return DualSenseTriggerEffectState.WeaponFiring;
            case RWDualSenseAdaptiveTriggerStatus.WeaponFired: return DualSenseTriggerEffectState.WeaponFired;
            case RWDualSenseAdaptiveTriggerStatus.VibrationNotVibrating: return DualSenseTriggerEffectState.VibrationNotVibrating;
            case RWDualSenseAdaptiveTriggerStatus.VibrationIsVibrating: return DualSenseTriggerEffectState.VibrationIsVibrating;
            // Deprecated states
            case RWDualSenseAdaptiveTriggerStatus.SlopeFeedbackReady: return DualSenseTriggerEffectState.NoLoad;
            case RWDualSenseAdaptiveTriggerStatus.SlopeFeedbackApplyingLoad: return DualSenseTriggerEffectState.LoadApplied;
            case RWDualSenseAdaptiveTriggerStatus.SlopeFeedbackFinished: return DualSenseTriggerEffectState.NoLoad;
            // Error
            case RWDualSenseAdaptiveTriggerStatus.Error: return DualSenseTriggerEffectState.Error;
            // Any status not listed is reported as an error rather than as unknown.
            default: return DualSenseTriggerEffectState.Error;
        }
    }

    #endregion

    #region IGyroControllerExtensions

    /// <summary>
    /// The current accelerometer value with force of gravity applied. The force of gravity must be removed to get the user-only acceleration.
    /// </summary>
    /// <returns>Unit vector value of the accelerometer axes.</returns>
    public Vector3 GetAccelerometerValue() {
        var spData = native.GetMotionElement(0);
        if(spData == null) return new Vector3();
        // Converted to Unity's axis layout; the raw variant below returns the sensor value
        // unchanged.
        return JoyConHelper.ToUnityVector(spData.Position);
    }

    /// <summary>
    /// Gets the raw (uncalibrated) accelerometer value with the controller's native coordinate system.
    /// </summary>
    /// <returns>The raw accelerometer value.</returns>
    public Vector3 GetAccelerometerValueRaw() {
        var spData = native.GetMotionElement(0);
        if(spData == null) return new Vector3();
        return spData.Position;
    }

    /// <summary>
    /// Gets the raw (uncalibrated) gyroscope value with the controller's native coordinate system.
    /// </summary>
    /// <returns>The raw gyroscope value.</returns>
    public Vector3 GetGyroscopeValueRaw() {
        var spData = native.GetMotionElement(0);
        if(spData == null) return new Vector3();
        // The raw gyroscope reads the same IntegratedOffset as the converted value, without the
        // unit and axis conversion.
        return spData.IntegratedOffset;
    }

    /// <summary>
    /// Gets the gyroscope value in Degrees per Second with the Unity coordinate system.
    /// </summary>
    /// <returns>The gyroscope value.</returns>
    public Vector3 GetGyroscopeValue() {
        var spData = native.GetMotionElement(0);
        if(spData == null) return new Vector3();
        // Uses the same negate-and-swap conversion as the rotation rate fed to the orientation
        // trackers.
        return JoyConHelper.ToNegatedDegreesSwapYZ(spData.IntegratedOffset);
    }

    /// <summary>
    /// Gets the orientation of the controller integrated by sensor fusion.
    /// </summary>
    /// <returns>The orientation.</returns>
    public Quaternion GetOrientation() {
        // Only the tracker for the update loop that is running now is read; the others are still
        // kept current by motion events.
        return orientationUpdateHelper.Current.Rotation;
    }

    /// <summary>
    /// Resets the orientation calculated by the sensor fusion.
    /// </summary>
    public void ResetOrientation() {
        // Every tracker is reset, not just the current one, so changing update loop afterwards
        // does not bring back an old orientation.
        for(int i = 0; i < orientationUpdateHelper.Count; i++) {
            orientationUpdateHelper[i].ResetOrientation();
        }
    }

    #endregion

    #region DualShock4 Extension

    /// <summary>
    /// Sets the color of the light bar.
    /// </summary>
    /// <param name="color">LED color.</param>
    public void SetLightColor(Color color) {
        // Without a light bar the colour request is dropped silently.
        if(native.GetLightbar() == null) return;
        native.GetLightbar().LightColor = color;
    }

    /// <summary>
    /// Sets the color of the light bar.
    /// </summary>
    /// <param name="red">The color red as a value from 0.0 to 1.0.</param>
    /// <param name="green">The color green as a value from 0.0 to 1.0.</param>
    /// <param name="blue">The color blue as a value from 0.0 to 1.0.</param>
    public void SetLightColor(float red, float green, float blue) {
        SetLightColor(new Color(red, green, blue, 1f));
    }

    /// <summary>
    /// Sets the color of the light bar, with each color component multiplied by the intensity.
    /// </summary>
    /// <param name="red">The color red as a value from 0.0 to 1.0.</param>
    /// <param name="green">The color green as a value from 0.0 to 1.0.</param>
    /// <param name="blue">The color blue as a value from 0.0 to 1.0.</param>
    /// <param name="intensity">The intensity of the light.</param>
    public void SetLightColor(float red, float green, float blue, float intensity) {
        // Intensity scales only the colour channels; alpha stays at 1. For example, (1, 0.5, 0) at
        // intensity 0.5 gives (0.5, 0.25, 0).
        SetLightColor(new Color(red * intensity, green * intensity, blue * intensity, 1f));
    }

    public int maxTouches {
        get {
            TouchpadState t = native.GetTouchpadElement(0);
            if(t == null) return 0;
            return t.deviceInfo.Flags;
        }
    }

    public int touchCount {
        get {
            TouchpadState t = native.GetTouchpadElement(0);
            if(t == null) return 0;
            int count = 0;
            // Counts active slots rather than trusting slot order, so a lifted first finger with a
            // second still down counts as one touch.
            for(int i = 0; i < t.deviceInfo.Flags; i++) {
                if(t.IsTouching(i)) count++;
            }
            return count;
        }
    }

    public int GetTouchId(int index) {
        TouchpadState t = native.GetTouchpadElement(0);
        // -1 means no touchpad; otherwise the id comes straight from the touchpad state.
        if(t == null) return -1;
        return t.GetTouchId(index);
    }

    public bool GetTouchPosition(int index, out Vector2 position) {
        TouchpadState t = native.GetTouchpadElement(0);
        // A valid slot with no finger on it reports false and a zero position, just as a missing
        // touchpad does.
        if(t == null || !t.IsTouching(index)) {
            position = new Vector2();
            return false;
        }
        position = t.GetTouchPosition(index);
        return true;
    }

    public bool GetTouchPositionByTouchId(int touchId, out Vector2 position) {
        TouchpadState t = native.GetTouchpadElement(0);
        if(t == null) {
            position = new Vector2();
            return false;
        }
        int touchIndex = t.GetIndexByTouchId(touchId);
        // A negative index means the id is not currently tracked; a tracked id whose slot has
        // stopped touching is treated the same way.
        if(touchIndex < 0 || !t.IsTouching(touchIndex)) {
            position = new Vector2();
            return false;
        }
        position = t.GetTouchPosition(touchIndex);
        return true;
    }

    public bool IsTouching(int index) {
        TouchpadState t = native.GetTouchpadElement(0);
        if(t == null) return false;
        return t.IsTouching(index);
    }

    public bool IsTouchingByTouchId(int touchId) {
        TouchpadState t = native.GetTouchpadElement(0);
        if(t == null) return false;
        int touchIndex = t.GetIndexByTouchId(touchId);
        if(touchIndex < 0) return false;
        return t.IsTouching(touchIndex);
    }

    #endregion

    #region IControllerVibrator

    public void SetVibration(float leftMotorLevel, float rightMotorLevel) {
        // Level with zero duration on both handle motors and without stopping other motors, so
        // trigger and speaker haptics stay as they are.
        native.SetHapticsLevel(RWControllerHapticsMotorLocation.LeftHandle, leftMotorLevel, 0f, false);
        native.SetHapticsLevel(RWControllerHapticsMotorLocation.RightHandle, rightMotorLevel, 0f, false);
    }

    public void SetVibration(float leftMotorLevel, float rightMotorLevel, float leftMotorDuration, float rightMotorDuration) {
        native.SetHapticsLevel(RWControllerHapticsMotorLocation.LeftHandle, leftMotorLevel, leftMotorDuration, false);
        native.SetHapticsLevel(RWControllerHapticsMotorLocation.RightHandle, rightMotorLevel, rightMotorDuration, false);
    }

    public void SetUpdateLoop(UpdateLoopType updateLoop) {
        orientationUpdateHelper.SetUpdateLoop(updateLoop);
    }

    public void ResetDeviceState() {
        // Motion is turned back on before tracker state is cleared, so the next samples start a
        // fresh integration.
        native.ResetState(true);
        for(int i = 0; i < orientationUpdateHelper.Count; i++) {
            orientationUpdateHelper[i].ResetState();
        }
    }

    #endregion

    #region Helpers

    public string GetSfSymbolsName(RWControllerElementIdentifier id, uint index) {
        return native.GetElementName(id, index);
    }

    public string GetUnmappedSfSymbolsName(RWControllerElementIdentifier id, uint index) {
        return native.GetElementNameFromSource(id, index);
    }

    public string GetLocalizedName(RWControllerElementIdentifier id, uint index) {
        return native.GetElementDisplayName(id, index);
    }

    public string GetUnmappedLocalizedName(RWControllerElementIdentifier id, uint index) {
        return native.GetElementDisplayNameFromSource(id, index);
    }

    #endregion

    #region IDualSenseExtension

    /// <summary>
    /// Gets the number of motors on the controller interface.
    /// </summary>
    /// <returns>The number of motors.</returns>
    public int vibrationMotorCount {
        get {
            return native.vibrationMotorCount;
        }
    }

    /// <summary>
    /// Sets the vibration of the controller. This will not override the adaptive trigger effects.
    /// </summary>
    /// <param name="motorIndex">The motor to set the value of. All but the last index will be the haptics, while the last index
    /// will be the speaker.</param>
    /// <param name="motorLevel">The motor level. 0.0 is off, 1.0 is max.</param>
    public void SetVibration(int motorIndex, float motorLevel) {
        SetVibration(motorIndex, motorLevel, 0.0f, false);
    }

    /// <summary>
    /// Sets the vibration of the controller with a specified duration during which the update function will not modify the value.
    /// This will not override the adaptive trigger effects.
    /// </summary>
    /// <param name="motorIndex">The motor to set the value of. All but the last index will be the haptics, while the last index
    /// will be the speaker.</param>
    /// <param name="motorLevel">The motor level. 0.0 is off, 1.0 is max.</param>
    public void SetVibration(int motorIndex, float motorLevel, float duration) {
        SetVibration(motorIndex, motorLevel, duration, false);
    }

    /// <summary>
    /// Sets the vibration of the controller without a duration.
    /// This will not override the adaptive trigger effects.
    /// </summary>
    /// <param name="motorIndex">The motor to set the value of. All but the last index will be the haptics, while the last index
    /// will be the speaker.</param>
    /// <param name="motorLevel">The motor level. 0.0 is off, 1.0 is max.</param>
    /// <param name="stopOtherMotors">If `true`, all other motors will be stopped. If `false`, other motors will not be changed.</param>
    public void SetVibration(int motorIndex, float motorLevel, bool stopOtherMotors) {
        SetVibration(motorIndex, motorLevel, 0.0f, stopOtherMotors);
    }

    /// <summary>
    /// Sets the vibration of the controller with a specified duration during which the update function will not modify the value.
    /// This will not override the adaptive trigger effects.
    /// </summary>
    /// <param name="motorIndex">The motor to set the value of. All but the last index will be the haptics, while the last index will be the speaker.</param>
    /// <param name="motorLevel">The motor level.</param>
    /// <param name="duration">The duration to hold the value.</param>
    /// <param name="stopOtherMotors">If `true`, all other motors will be stopped. If `false`, other motors will not be changed.</param>
    public void SetVibration(int motorIndex, float motorLevel, float duration, bool stopOtherMotors) {
        // Out-of-range indices are ignored rather than passed on; the count is read again on each
        // call so it follows the device.
        if(motorIndex < 0 || motorIndex >= native.vibrationMotorCount) return;
        native.SetVibration(motorIndex, motorLevel, duration, stopOtherMotors);
    }

    /// <summary>
    /// Gets the value of a vibration motor.
    /// </summary>
    /// <param name="motorIndex">The motor to set the value of. All but the last index will be the haptics, while the last index
    /// will be the speaker.</param>
    /// <returns>The vibration motor value.</returns>
    public float GetVibration(int motorIndex) {
        // A disconnected controller reads as zero without querying the device; the index is not
        // range-checked here, unlike the setter.
        if(!IsConnected) return 0.0f;
        return native.GetVibration(motorIndex);
    }

    /// <summary>
    /// Stops the vibration of the controller.
    /// </summary>
    public void StopVibration() {
        // Stopping on a disconnected controller does nothing.
        if(!IsConnected) return;
        native.StopVibration();
    }

    #endregion

}
