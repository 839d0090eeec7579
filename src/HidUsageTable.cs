/*
 * Maps HID usage page and usage numbers to readable names. A Default instance, built lazily, holds
 * a single page, Generic Desktop with id 0x01, whose dictionary supplies the names. GetUsageName
 * scans the page array in order for a matching id, then looks the usage up in that page. An
 * unknown usage on a known page falls back to its decimal number, and an unknown page falls back
 * to a hex message.
 */
using System;
using System.Collections.Generic;

internal sealed class HidUsageTable {
	#region Static Variables

	private static HidUsageTable _default;

	#endregion


	#region Static Properties

	public static HidUsageTable Default {
        get {
            // Built on the first read of Default and reused by every later read.
            if(_default == null) _default = new HidUsageTable(InitialUsageInfo());
            return _default;
        }
    }

	#endregion


	#region Variables

	private HidUsagePage[] _usagePages;

	#endregion


	#region Constructors

	public HidUsageTable(HidUsagePage[] usagePages) {
        _usagePages = usagePages;
    }

	#endregion


	#region Public Functions

	/// <summary>
	/// The search stops at the first page with a matching id, so with duplicate ids only the first
	/// page is ever consulted.
	/// </summary>
	public string GetUsageName(uint usagePage, uint usage) {
        for(int i = 0; i < _usagePages.Length; i++) {
            if(_usagePages[i].Id == usagePage) {
                string usageName;
                if (!_usagePages[i].Usages.TryGetValue(usage, out usageName)) {
                    // A known page without the usage returns the decimal number; for example, page
                    // 1 with usage 0x50 gives "80".
                    return usage.ToString();
                }
                // Reads the same entry that TryGetValue already placed in usageName.
                return _usagePages[i].Usages[usage];
            }
        }
        // An unmatched page uses lowercase hex for the usage; for example, page 9 with usage 0x30
        // gives "Unknown usage: 0x30".
        return "Unknown usage: 0x" + usage.ToString("x");
    }

	#endregion


	#region Private Functions

	private static HidUsagePage[] InitialUsageInfo() {
        // The array has exactly one slot, so adding another page means changing this length as
        // well as filling the new slot.
        HidUsagePage[] usagePages = new HidUsagePage[1];

        HidUsagePage desktopUsage = new HidUsagePage();
        desktopUsage.Id = 0x01u;
        desktopUsage.Name = "Generic Desktop";
        desktopUsage.Usages = new Dictionary<uint, string>() {
            { 0x00u, "Undefined" },
            { 0x01u, "Pointer" },
            { 0x02u, "Mouse" },
            { 0x03u, "Reserved" },
            { 0x04u, "Joystick" },
            { 0x05u, "Game Pad" },
            { 0x06u, "Keyboard" },
            { 0x07u, "Keypad" },
            { 0x08u, "Multi-axis Controller" },
            { 0x30u, "X" },
            { 0x31u, "Y" },
            { 0x32u, "Z" },
            { 0x33u, "Rx" },
            { 0x34u, "Ry" },
            { 0x35u, "Rz" },
            { 0x36u, "Slider" },
            { 0x37u, "Dial" },
            { 0x38u, "Wheel" },
            { 0x39u, "Hat Switch" },
            { 0x3Au, "Counted Buffer" },
            { 0x3Bu, "Byte Count" },
            { 0x3Cu, "Motion Wakeup" },
            { 0x40u, "Vx" },
            { 0x41u, "Vy" },
            { 0x42u, "Vz" },
            { 0x43u, "Vbrx" },
            { 0x44u, "Vbry" },
            { 0x45u, "Vbrz" },
            { 0x46u, "Vno" },
            { 0x80u, "System Control" },
            { 0x81u, "System Power Down" },
            { 0x82u, "System Sleep" },
            { 0x83u, "System Wake Up" },
            { 0x84u, "System Context Menu" },
            { 0x85u, "System Main Menu" },
            { 0x86u, "System App Menu" },
            { 0x87u, "System Menu Help" },
            { 0x88u, "System Menu Exit" },
            { 0x89u, "System Menu Select" },
            { 0x8Au, "System Menu Right" },
            { 0x8Bu, "System Menu Left" },
            { 0x8Cu, "System Menu Up" },
            { 0x8Du, "System Menu Down" },
            { 0x90u, "D-pad Up" },
            { 0x91u, "D-pad Down" },
            { 0x92u, "D-pad Right" },
            { 0x93u, "D-pad Left" },
        };

        usagePages[0] = desktopUsage;

        return usagePages;
    }

	#endregion
}

/// <summary>
/// Holds one usage page as public fields; Usages is keyed by usage id, and the table lookup reads
/// only Id and Usages, never Name.
/// </summary>
internal class HidUsagePage {
    public uint Id;
    public string Name;
    public Dictionary<uint, string> Usages;
}
