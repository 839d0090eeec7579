using System;
using System.Collections.Generic;
using Rewired;

internal static class ControllerIgnoreList
{
    private static readonly List<PidVid> ignoreDevices = new List<PidVid>();
    private static readonly List<PidVid> includeDevices = new List<PidVid>();

    private static bool _enabled;
    private static bool _initialized;

    /// <summary>
    /// Loads the environment lists once, on first access. _initialized is set before loading so the
    /// enabled check inside ProcessDeviceList does not recurse back into the load.
    /// </summary>
    private static bool enabled
    {
        get
        {
            if (!_initialized)
            {
                _initialized = true;
                _enabled = true;
                if (_enabled)
                {
                    LoadIgnoreLists();
                }
            }
            return _enabled;
        }
    }

    /// <summary>
    /// Returns true when the device should be ignored, false when it should be kept.
    /// </summary>
    internal static bool IsIgnoredDevice(ushort vendorId, ushort productId)
    {
        if (!enabled) return false;

        // Check filter lists. If on include list, return immediately. If on ignore-list, return immediately.
        int count;

        // Include devices take priority over ignore devices
        count = includeDevices.Count;
        // A non-empty include list overrides the ignore list entirely: anything not on it is
        // ignored.
        if (count > 0)
        {
            // Devices from this vendor are never ignored
            if (vendorId == 10462)
            {
                return false;
            }
            // Loop through include device list
            for (int i = 0; i < count; i++)
            {
                var item = includeDevices[i];
                if (item.productId == productId && item.vendorId == vendorId)
                {
                    // On include list. Immediately return false to not ignore.
                    return false;
                }
            }
            // We have include devices, so all devices not on this list are ignored
            return true;
        }
        count = ignoreDevices.Count;
        for (int i = 0; i < count; i++)
        {
            var item = ignoreDevices[i];
            if (item.productId == productId && item.vendorId == vendorId) return true;
        }
        return false;
    }

    /// <summary>
    /// Reads the property only for its side effect of loading the lists.
    /// </summary>
    internal static void TriggerInitialization()
    {
        bool isEnabled = enabled;
    }

    internal static void LoadIgnoreLists()
    {
        ProcessDeviceList(Environment.GetEnvironmentVariable("SDL_GAMECONTROLLER_IGNORE_DEVICES"), ignoreDevices);
        ProcessDeviceList(Environment.GetEnvironmentVariable("SDL_GAMECONTROLLER_IGNORE_DEVICES_EXCEPT"), includeDevices);
    }

    /// <summary>
    /// Clears the target list first, so a missing or empty variable leaves it empty.
    /// </summary>
    private static void ProcessDeviceList(string deviceList, List<PidVid> addTo)
    {
        if (!enabled) return;

        addTo.Clear();

        if (String.IsNullOrEmpty(deviceList)) return;

        var splitStrings = deviceList.Split(',');
        if (splitStrings.Length <= 0) return;
        for (int i = 0; i < splitStrings.Length; i++)
        {
            // Each device string should be in "VID/PID" format.
            var str = splitStrings[i];
            str = System.Text.RegularExpressions.Regex.Replace(str, "0x", "");
            // Entries with "0x" prefixes and separators are reduced to hex digits; only exactly
            // eight remain valid, e.g. "0x045e/0x028e" becomes "045e028e", vendor 0x045e, product
            // 0x028e.
            str = System.Text.RegularExpressions.Regex.Replace(str, "[^a-fA-F0-9]", "");
            if (String.IsNullOrEmpty(str) || str.Length != 8) continue;

            // Parse PID/VID string
            PidVid value;
            try
            {
                // The first four digits are the vendor and the last four the product; PidVid takes
                // the product first.
                value = new PidVid(ushort.Parse(str.Substring(4, 4), System.Globalization.NumberStyles.HexNumber), ushort.Parse(str.Substring(0, 4), System.Globalization.NumberStyles.HexNumber));
            }
            catch (Exception)
            {
                continue; // failed to parse string
            }

            // Add value to list
            addTo.Add(value);
        }
    }
}
