/*
 * Maps a numeric HID usage page and usage ID to a readable name, using the page tables that
 * Initialize builds once and that the lazily created Instance holds. Those tables hold only the
 * Generic Desktop page, so through Instance a lookup on any other page falls through to the
 * unknown-usage text.
 */
using UnityEngine;
using System.Collections.Generic;

internal sealed class HidUsageNames {

    private static HidUsageNames _instance;
    private UsagePage[] lookupTables;
    /// <summary>
    /// The instance is created from Initialize on first access, and the same object is returned on
    /// every later call.
    /// </summary>
    public static HidUsageNames Instance { get { if (_instance == null) _instance = new HidUsageNames(Initialize()); return _instance; } }

    public HidUsageNames(UsagePage[] lookupTables) {
        this.lookupTables = lookupTables;
    }

    /// <summary>
    /// Returns the name from the first table whose page ID matches. A known page with an unlisted
    /// ID gives the ID in decimal, and an unmatched page gives it in hex. For example, page 1 with
    /// ID 56 gives "Wheel", page 1 with ID 200 gives "200", and page 2 with ID 48 gives "Unknown
    /// usage: 0x30".
    /// </summary>
    public string GetUsageString(uint usagePage, uint usageId) {
        for (int i = 0; i < lookupTables.Length; i++) {
            if (lookupTables[i].UsagePageId != usagePage) continue;
            string s;
            if(!lookupTables[i].UsageNames.TryGetValue(usageId, out s)) return usageId.ToString();
            return lookupTables[i].UsageNames[usageId];
        }
        return "Unknown usage: 0x" + usageId.ToString("x");
    }

    /// <summary>
    /// Gaps in the ID ranges, such as 9 to 47, are absent keys, so they resolve to the decimal
    /// fallback in GetUsageString.
    /// </summary>
    private static UsagePage[] Initialize() {
        var genericDesktop = new UsagePage();

        genericDesktop.UsagePageId = 1u;
        genericDesktop.UsagePageName = "Generic Desktop";
        genericDesktop.UsageNames = new Dictionary<uint, string>() {
            {0u, "Undefined" },
            {1u, "Pointer" },
            {2u, "Mouse" },
            {3u, "Reserved" },
            {4u, "Joystick" },
            {5u, "Game Pad" },
            {6u, "Keyboard" },
            {7u, "Keypad" },
            {8u, "Multi-axis Controller" },

            {48u, "X" },
            {49u, "Y" },
            {50u, "Z" },
            {51u, "Rx" },
            {52u, "Ry" },
            {53u, "Rz" },
            {54u, "Slider" },
            {55u, "Dial" },
            {56u, "Wheel" },
            {57u, "Hat Switch" },
            {58u, "Counted Buffer" },
            {59u, "Byte Count" },
            {60u, "Motion Wakeup" },

            {64u, "Vx" },
            {65u, "Vy" },
            {66u, "Vz" },
            {67u, "Vbrx" },
            {68u, "Vbry" },
            {69u, "Vbrz" },
            {70u, "Vno" },

            {128u, "System Control" },
            {129u, "System Power Down" },
            {130u, "System Sleep" },
            {131u, "System Wake Up" },
            {132u, "System Context Menu" },
            {133u, "System Main Menu" },
            {134u, "System App Menu" },
            {135u, "System Menu Help" },
            {136u, "System Menu Exit" },
            {137u, "System Menu Select" },
            {138u, "System Menu Right" },
            {139u, "System Menu Left" },
            {140u, "System Menu Up" },
            {141u, "System Menu Down" },

            {144u, "D-pad Up" },
            {145u, "D-pad Down" },
            {146u, "D-pad Right" },
            {147u, "D-pad Left" },

        };

        // Create the table
        return new UsagePage[] {
            genericDesktop
        };
    }
}

/// <summary>
/// Holds one usage page: the numeric ID that GetUsageString matches against, and a map from usage
/// ID to name.
/// </summary>
internal class UsagePage {

    public uint UsagePageId; // usage page
    public string UsagePageName; // lookup table name
    public Dictionary<uint, string> UsageNames; // items in list

}
