using Rewired;
using Rewired.Data.Mapping;
using Rewired.HID;
using Rewired.Utils;
using Rewired.Utils.Platforms.Windows;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

/// <summary>
/// Reads the SDL ignore lists from the environment and decides which controllers to skip.
/// </summary>
internal static class IoKitInitializer
{
    private const ushort ValveVendorId = unchecked((ushort)0x28de);

    private const string SteamApiLibraryName = "libsteam_api";

    private static bool isEnabled;
    private static bool isEnabledChecked;
    private static bool IsEnabled
    {
        get
        {
            if (!isEnabledChecked)
            {
                // Set before loading because ParsePidVidList reads IsEnabled again; setting it
                // afterwards would make that read start the load again and recurse.
                isEnabledChecked = true;
                isEnabled = true;
                if( isEnabled ) 
                    LoadIgnoreEnvironment();
            }

            return isEnabled;
        }
    }


    private static readonly List<PidVid> ignoredDevices = new List<PidVid>();
    private static readonly List<PidVid> ignoredDevicesExcept = new List<PidVid>();

    /// <summary>
    /// Returns true when the device should be skipped. A non-empty except list takes priority, and
    /// the plain ignore list is then not consulted.
    /// </summary>
    internal static bool IsIgnoredDevice(ushort vendorId, ushort productId)
    {
        if (!IsEnabled) return false;

        var count = ignoredDevicesExcept.Count;
        if (count > 0)
        {
            // every device is ignored except the listed ones; a Valve device never is
            if (vendorId == ValveVendorId) return false;

            for (int i = 0; i < count; i++)
            {
                var pidVid = ignoredDevicesExcept[i];
                if (pidVid.productId == productId && pidVid.vendorId == vendorId)
                {
                    return false;
                }
            }

            return true;
        }

        count = ignoredDevices.Count;
        for (int i = 0; i < count; i++)
        {
            var pidVid = ignoredDevices[i];
            if (pidVid.productId != productId) continue;
            if (pidVid.vendorId != vendorId) continue;
            return true;
        }

        return false;
    }

    internal static void Initialize()
    {
        // Reading IsEnabled loads the ignore lists once.
        if( !IsEnabled ) return;
    }

    /// <summary>
    /// Loads the ignore lists from the SDL environment variables.
    /// </summary>  
    internal static void LoadIgnoreEnvironment()
    {
        // environment variable "SDL_GAMECONTROLLER_IGNORE_DEVICES"
        ParsePidVidList(Environment.GetEnvironmentVariable("SDL_GAMECONTROLLER_IGNORE_DEVICES"), ignoredDevices);

        // environment variable "SDL_GAMECONTROLLER_IGNORE_DEVICES_EXCEPT"
        ParsePidVidList(Environment.GetEnvironmentVariable("SDL_GAMECONTROLLER_IGNORE_DEVICES_EXCEPT"), ignoredDevicesExcept);
    }


    /// <summary>
    /// Parse the iput string.
    /// 
    /// The ignored device list is a list of comma separated entries of the form:
    ///
    /// 0xXXXX 0xYYYY
    /// 
    /// X = 16-bit vendorId
    /// Y = 16-bit productId.
    /// </summary>      
    private static void ParsePidVidList(string value, List<PidVid> pidVidEntries)
    {
        if( !IsEnabled ) return;

        // Cleared first so that a second load replaces the entries instead of appending to them.
        pidVidEntries.Clear();
        if (string.IsNullOrEmpty(value))
            return;

        // split the string on each comma
        var splits = value.Split(new[] { ',' });
        for (int i = 0; i < splits.Length; i++)
        {
            var value2 = splits[i];

            // Stripped before the hex filter; otherwise the 0 of each prefix would survive it and
            // give ten digits.
            value2 = Regex.Replace(value2, "0x", "");
            // Remove all non-hex characters
            value2 = Regex.Replace(value2, "[^a-fA-F0-9]", "");
            // Only exactly eight digits count: "0x1234 0x5678" becomes "12345678", giving vendor
            // 0x1234 and product 0x5678. Entries of any other length are dropped silently.
            if (string.IsNullOrEmpty(value2) || value2.Length != 8) continue;

            try
            {
                // split each pair on ecah 4-character
                var pidVid = new PidVid(ushort.Parse(value2.Substring(4, 4), System.Globalization.NumberStyles.AllowHexSpecifier),
                                        ushort.Parse(value2.Substring(0, 4), System.Globalization.NumberStyles.AllowHexSpecifier));
                pidVidEntries.Add(pidVid);
            }
            catch (Exception)
            {
                // parse failed - invalid PID/VID pair
                continue;
            }
        }
    }

    /// <summary>
    /// Calls are compiled out unless DEBUG_THIS is defined.
    /// </summary>
    [Conditional("DEBUG_THIS")]
    private static void DebugLog( Object value )
    {
        Rewired.Logger.Log(value, true);
    }


}
