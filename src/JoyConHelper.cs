/*
 * Swaps the Y and Z components of vectors and quaternions, with one helper also turning radians
 * into negated degrees and the quaternion swap negating w. It also keeps a small table of device
 * names and product/vendor ids for recognizing devices. IsUsableDevice combines a native
 * HID-support check with that id table: a device counts as usable only when native code reports
 * HID support and its ids match no table entry, and any exception yields false.
 */
using System;

using UnityEngine;

using Rewired;

internal static class JoyConHelper {

	public static Vector3 ToUnityVector(Vector3 vector) => SwapYZ(vector);

	public static Vector3 ToNegatedDegreesSwapYZ(Vector3 radians) {
		radians *= Mathf.Rad2Deg;
		// Example: radians (1, 0, 0.5) become about (57.3, 0, 28.6) degrees, then (57.3, 28.6, 0)
		// after the swap, then (-57.3, -28.6, -0) after negation.
		return SwapYZ(radians) * (-1.0f);
	}

	public static Quaternion ToUnityRotation(Quaternion rotation) => SwapYZRotation(rotation);

	public static Vector3 SwapYZ(Vector3 vector) => new Vector3(vector.x, vector.z, vector.y);

	public static Quaternion SwapYZRotation(Quaternion rotation) => new Quaternion(rotation.x, rotation.z, rotation.y, rotation.w * (-1.0f));

	public static bool MatchesDeviceName(string name, MatchFlags flags) {
		for (int i = 0; i < Entries.Length; i++) {
			if (Entries[i].MatchesName(name, flags)) {
				return true;
			}
		}
		return false;
	}

	private static bool MatchesDeviceId(PidVid id, MatchFlags flags) {
		for (int i = 0; i < Entries.Length; i++) {
			if (Entries[i].MatchesId(id, flags)) {
				return true;
			}
		}
		return false;
	}

	private static readonly JoyConEntry[] Entries = new[] {
		new JoyConEntry("Joy-Con (L)", new PidVid(8198, 1406), MatchFlags.None, JoyConEntry.OptionMode.IgnoreOptions),
		new JoyConEntry("Joy-Con (R)", new PidVid(8199, 1406), MatchFlags.None, JoyConEntry.OptionMode.IgnoreOptions),
		new JoyConEntry("Joy-Con (L/R)", default, MatchFlags.None, JoyConEntry.OptionMode.IgnoreOptions),
	};

	private struct JoyConEntry {

		public string Name;

		public PidVid DeviceId;

		public MatchFlags Flags;

		public OptionMode OptionPolicy;

		public JoyConEntry(string name, PidVid deviceId, MatchFlags flags, OptionMode optionPolicy) {
			Name = name;
			DeviceId = deviceId;
			Flags = flags;
			OptionPolicy = optionPolicy;
		}

		public bool MatchesName(string name, MatchFlags flags) {
			if (!string.Equals(name, Name, StringComparison.OrdinalIgnoreCase)) {
				return false;
			}
			return MatchesOptions(flags);
		}

		public bool MatchesId(PidVid id, MatchFlags flags) {
			if (DeviceId != id) {
				return false;
			}
			return MatchesOptions(flags);
		}

		/// <summary>
		/// Every table entry uses IgnoreOptions, so matching comes down to a case-insensitive name
		/// comparison or id equality. Under MatchAnyOption a None request would never match,
		/// because no bits overlap, and an undefined policy value throws.
		/// </summary>
		private bool MatchesOptions(MatchFlags flags) => OptionPolicy switch {
			OptionMode.MatchAnyOption => (Flags & flags) != 0,
			OptionMode.MatchAllOptions => Flags == flags,
			OptionMode.IgnoreOptions => true,
			_ => throw new ArgumentOutOfRangeException(),
		};

		public enum OptionMode {

			MatchAnyOption,

			MatchAllOptions,

			IgnoreOptions,

		}
	}

	public enum MatchFlags {

		None = 0,

	}

	public static bool IsUsableDevice(IntPtr deviceHandle, UInt16 vendorId, UInt16 productId) {
		try {
			if (!GameControllerNative.RWController_GetSupportsHidDevice(deviceHandle)) {
				return false;
			}
			// Ids are built product first, the same order the table entries use.
			return !MatchesDeviceId(new PidVid(productId, vendorId), MatchFlags.None);
		} catch (Exception) {
			return false;
		}
	}
}
