/*
 * Wraps a native device-light pointer so callers read and set its color as a Unity Color; with a
 * zero pointer, reads return default and writes do nothing.
 */
using System;

using Rewired.Platforms.Apple.GameController.Native;

using UnityEngine;

internal sealed class ControllerColorHandle {

	private IntPtr handle;

	public ControllerColorHandle(IntPtr handle) {
		this.handle = handle;
	}

	public Color LightColor {
		get {
			if (!(handle != IntPtr.Zero)) {
				return default;
			}
			return GameControllerNative.RWDeviceLight_GetColor(handle).ToColor();
		}
		set {
			if (handle != IntPtr.Zero) {
				GameControllerNative.RWDeviceLight_SetColor(handle, RgbColor.FromColor(value));
			}
		}
	}
}
