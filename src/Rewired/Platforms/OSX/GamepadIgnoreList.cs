/*
 * Decides whether a gamepad is skipped by comparing its vendor and product id against two lists
 * read from SDL environment variables. The lists load lazily the first time IsEnabled is read,
 * either from Initialize or from the first IsIgnoredDevice call, and stay fixed afterwards. A
 * non-empty allow list (the _EXCEPT variable) takes priority and turns the check into "ignore
 * everything not listed". Otherwise only devices in the ignore list are skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Object = UnityEngine.Object;

namespace Rewired.Platforms.OSX {
using Utils;

internal static class GamepadIgnoreList
{
	private const ushort ValveVendorId = 10462;

	private static readonly List<PidVid> ignoredDevices = new List<PidVid>();

	private static readonly List<PidVid> allowedDevices = new List<PidVid>();

	private static bool isEnabled;

	private static bool isInitialized;

	private static bool IsEnabled
	{
		get
		{
			// isInitialized is set before LoadIgnoreLists runs because ParseDeviceList reads
			// IsEnabled again; set afterwards, that read would re-enter this getter without end.
			if (isInitialized)
			{
				return isEnabled;
			}
			isInitialized = true;
			isEnabled = true;
			if (isEnabled)
			{
				LoadIgnoreLists();
			}
			return isEnabled;
		}
	}

	internal static bool IsIgnoredDevice(ushort vendorId, ushort productId)
	{
		if (!IsEnabled)
		{
			return false;
		}
		int count = allowedDevices.Count;
		// With any allowed entries the ignore list is not consulted at all. Devices from the
		// vendor id constant always pass, and so does any listed pair. Every other device is
		// ignored.
		if (count > 0)
		{
			if (vendorId == ValveVendorId)
			{
				return false;
			}
			for (int i = 0; i < count; i++)
			{
				PidVid device = allowedDevices[i];
				if (device.productId == productId && device.vendorId == vendorId)
				{
					return false;
				}
			}
			return true;
		}
		count = ignoredDevices.Count;
		for (int i = 0; i < count; i++)
		{
			PidVid device = ignoredDevices[i];
			if (device.productId == productId && device.vendorId == vendorId)
			{
				return true;
			}
		}
		return false;
	}

	internal static void Initialize()
	{
		bool enabled = IsEnabled;
	}

	internal static void LoadIgnoreLists()
	{
		ParseDeviceList(Environment.GetEnvironmentVariable("SDL_GAMECONTROLLER_IGNORE_DEVICES"), ignoredDevices);
		ParseDeviceList(Environment.GetEnvironmentVariable("SDL_GAMECONTROLLER_IGNORE_DEVICES_EXCEPT"), allowedDevices);
	}

	private static void ParseDeviceList(string value, List<PidVid> list)
	{
		if (!IsEnabled)
		{
			return;
		}
		list.Clear();
		if (string.IsNullOrEmpty(value))
		{
			return;
		}
		// Each comma-separated entry is reduced to its hex digits and must then be exactly 8 long.
		// For example, "0x1234/0xabcd" becomes "1234abcd". Substring(4,4) "abcd" is passed to
		// PidVid first and "1234" second. Entries of any other length are skipped.
		string[] entries = value.Split(new char[] { ',' });
		if (entries.Length == 0)
		{
			return;
		}
		for (int i = 0; i < entries.Length; i++)
		{
			string entry = entries[i];
			entry = Regex.Replace(entry, "0x", "");
			entry = Regex.Replace(entry, "[^a-fA-F0-9]", "");
			if (string.IsNullOrEmpty(entry) || entry.Length != 8)
			{
				continue;
			}
			PidVid device;
			try
			{
				device = new PidVid(ushort.Parse(entry.Substring(4, 4), NumberStyles.AllowHexSpecifier), ushort.Parse(entry.Substring(0, 4), NumberStyles.AllowHexSpecifier));
			}
			catch (Exception)
			{
				continue;
			}
			list.Add(device);
		}
	}
}
}
