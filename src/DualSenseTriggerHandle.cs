/*
 * Wraps a native adaptive-trigger pointer: getters read position, count, status and mode, and each
 * Set method switches the trigger into one native mode, passing its arguments through unchanged.
 * With a zero pointer, getters return 0, 0, Unknown or Off and every method returns without
 * calling native code. No range, null or length check happens here, so values and arrays reach
 * native code exactly as given.
 */
using System;

using Rewired.Platforms.Apple.GameController.Native;

internal sealed class DualSenseTriggerHandle {

	private IntPtr handle;

	public DualSenseTriggerHandle(IntPtr handle) {
		this.handle = handle;
	}

	public float Strength {
		get {
			if (!(handle != IntPtr.Zero)) {
				return 0.0f;
			}
			return GameControllerNative.RWDualSenseAdaptiveTrigger_GetArmPosition(handle);
		}
	}

	public uint SampleCount {
		get {
			if (!(handle != IntPtr.Zero)) {
				return 0U;
			}
			return GameControllerNative.RWDualSenseAdaptiveTrigger_GetPositionCount(handle);
		}
	}

	public RWDualSenseAdaptiveTriggerStatus TriggerStatus {
		get {
			if (!(handle != IntPtr.Zero)) {
				return RWDualSenseAdaptiveTriggerStatus.Unknown;
			}
			return GameControllerNative.RWDualSenseAdaptiveTrigger_GetStatus(handle);
		}
	}

	public RWDualSenseAdaptiveTriggerMode TriggerMode {
		get {
			if (!(handle != IntPtr.Zero)) {
				return RWDualSenseAdaptiveTriggerMode.Off;
			}
			return GameControllerNative.RWDualSenseAdaptiveTrigger_GetMode(handle);
		}
	}

	/// <summary>
	/// TriggerMode also returns Off for a zero pointer, so an Off reading does not by itself show
	/// that a live trigger was reset.
	/// </summary>
	public void ResetTrigger() {
		if (handle == IntPtr.Zero) {
			return;
		}
		GameControllerNative.RWDualSenseAdaptiveTrigger_SetModeOff(handle);
	}

	public void SetRangeEffect(float startPosition, float resistance) {
		if (handle == IntPtr.Zero) {
			return;
		}
		GameControllerNative.RWDualSenseAdaptiveTrigger_SetModeFeedback(handle, startPosition, resistance);
	}

	/// <summary>
	/// The array goes to native code as given, with no null or length check in this wrapper.
	/// </summary>
	public void SetCurveEffect(float[] resistances) {
		if (handle == IntPtr.Zero) {
			return;
		}
		GameControllerNative.RWDualSenseAdaptiveTrigger_SetModeMultiplePositionFeedback(handle, resistances);
	}

	public void SetResistanceEffect(float startPosition, float endPosition, float resistance) {
		if (handle == IntPtr.Zero) {
			return;
		}
		GameControllerNative.RWDualSenseAdaptiveTrigger_SetModeWeapon(handle, startPosition, endPosition, resistance);
	}

	public void SetVibrationEffect(float startPosition, float amplitude, float frequency) {
		if (handle == IntPtr.Zero) {
			return;
		}
		GameControllerNative.RWDualSenseAdaptiveTrigger_SetModeVibration(handle, startPosition, amplitude, frequency);
	}

	/// <summary>
	/// As with SetCurveEffect, amplitudes is not checked here, and a single frequency value
	/// accompanies the whole amplitude array.
	/// </summary>
	public void SetSampledEffect(float[] amplitudes, float frequency) {
		if (handle == IntPtr.Zero) {
			return;
		}
		GameControllerNative.RWDualSenseAdaptiveTrigger_SetModeMultiplePositionVibration(handle, amplitudes, frequency);
	}

	public void SetMachineEffect(float startPosition, float endPosition, float startResistance, float endResistance) {
		if (handle == IntPtr.Zero) {
			return;
		}
		GameControllerNative.RWDualSenseAdaptiveTrigger_SetModeSlopeFeedback(handle, startPosition, endPosition, startResistance, endResistance);
	}
}
