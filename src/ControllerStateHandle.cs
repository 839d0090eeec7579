/*
 * Wraps a native motion pointer given at construction and exposes its readings as properties, each
 * forwarding to one GameControllerNative RWMotion call. A zero pointer never reaches native code:
 * boolean getters return false, vector and struct getters return default, and the IsEnabled setter
 * returns without effect. The pointer is stored once and never freed here, so whoever created it
 * controls its lifetime.
 */
using System;

using Rewired;
using Rewired.Platforms.Apple.GameController.Native;

using UnityEngine;

internal sealed class ControllerStateHandle {

	private IntPtr handle;

	public ControllerStateHandle(IntPtr handle) {
		this.handle = handle;
	}

	public bool IsConnected {
		get {
			if (handle == IntPtr.Zero) {
				return false;
			}
			return GameControllerNative.RWMotion_GetSensorsRequireManualActivation(handle);
		}
	}

	public bool IsEnabled {
		get {
			if (handle == IntPtr.Zero) {
				return false;
			}
			return GameControllerNative.RWMotion_GetSensorsActive(handle);
		}
		set {
			if (handle == IntPtr.Zero) {
				return;
			}
			// Nothing is cached on this side, so every IsEnabled read asks native code again
			// rather than echoing the last value set.
			GameControllerNative.RWMotion_SetSensorsActive(handle, value);
		}
	}

	public bool IsActive {
		get {
			if (handle == IntPtr.Zero) {
				return false;
			}
			return GameControllerNative.RWMotion_GetHasGravityAndUserAcceleration(handle);
		}
	}

	public MotionVector Acceleration {
		get {
			if (handle == IntPtr.Zero) {
				return default;
			}
			return GameControllerNative.RWMotion_GetGravity(handle);
		}
	}

	public MotionVector AngularVelocity {
		get {
			if (handle == IntPtr.Zero) {
				return default;
			}
			return GameControllerNative.RWMotion_GetUserAcceleration(handle);
		}
	}

	public MotionVector Attitude {
		get {
			if (handle == IntPtr.Zero) {
				return default;
			}
			return GameControllerNative.RWMotion_GetAcceleration(handle);
		}
	}

	public bool IsCalibrated {
		get {
			if (handle == IntPtr.Zero) {
				return false;
			}
			return GameControllerNative.RWMotion_GetHasAttitude(handle);
		}
	}

	public bool IsSynced {
		get {
			if (handle == IntPtr.Zero) {
				return false;
			}
			return GameControllerNative.RWMotion_GetHasRotationRate(handle);
		}
	}

	public ButtonStateData ButtonState {
		get {
			if (handle == IntPtr.Zero) {
				return default;
			}
			// The native struct is returned as is, with no conversion to Unity types, unlike the
			// color wrapper's getter.
			return GameControllerNative.RWMotion_GetAttitude(handle);
		}
	}

	public MotionRotationRate StickState {
		get {
			if (handle == IntPtr.Zero) {
				return default;
			}
			return GameControllerNative.RWMotion_GetRotationRate(handle);
		}
	}
}
