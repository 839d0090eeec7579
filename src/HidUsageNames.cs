/*
 * Turns HID usage page and usage numbers into readable names using a table of pages, each holding
 * a usage dictionary. The shared Instance builds the built-in table the first time it is read.
 * GetUsageName scans the pages by PageId, then looks the usage up in that page's dictionary.
 */
using System.Collections.Generic;

internal sealed class HidUsageNames {

    private static HidUsageNames instance;

    private HidUsagePage[] usagePages;

    public static HidUsageNames Instance {
        get {
            // Built on first access; later reads return the same object.
            if (instance == null)
                instance = new HidUsageNames(CreateUsagePages());
            return instance;
        }
    }

    /// <summary>
    /// A caller can build a separate lookup over its own page table without touching the shared
    /// Instance.
    /// </summary>
    public HidUsageNames(HidUsagePage[] usagePages) {
        this.usagePages = usagePages;
    }

    public string GetUsageName(uint usagePage, uint usage) {
        for (int i = 0; i < usagePages.Length; i++) {
            if (usagePages[i].PageId == usagePage) {
                string retVal;
                if (!usagePages[i].UsageNames.TryGetValue(usage, out retVal))
                    return usage.ToString();
                // The key is present here, so this second lookup returns the same text as retVal,
                // such as "X" for usage 0x30.
                return usagePages[i].UsageNames[usage];
            }
        }
        // No page matched; the usage is shown in lowercase hex without the page, so page 0x09 with
        // usage 0x1A gives "Unknown usage: 0x1a".
        return "Unknown usage: 0x" + usage.ToString("x");
    }

    private static HidUsagePage[] CreateUsagePages() {
        // Only the Generic Desktop page (0x01) is listed, so every other page falls through to the
        // unknown-usage text.
        return new HidUsagePage[] {
            new HidUsagePage() {
                PageId = 0x01,
                PageName = "Generic Desktop",
                UsageNames = new Dictionary<uint, string> {
                    {0x00, "Undefined"},
                    {0x01, "Pointer"},
                    {0x02, "Mouse"},
                    {0x03, "Reserved"},
                    {0x04, "Joystick"},
                    {0x05, "Game Pad"},
                    {0x06, "Keyboard"},
                    {0x07, "Keypad"},
                    {0x08, "Multi-axis Controller"},
                    {0x30, "X" },
                    {0x31, "Y" },
                    {0x32, "Z" },
                    {0x33, "Rx"},
                    {0x34, "Ry"},
                    {0x35, "Rz"},
                    {0x36, "Slider"},
                    {0x37, "Dial"},
                    {0x38, "Wheel"},
                    {0x39, "Hat Switch"},
                    {0x3A, "Counted Buffer"},
                    {0x3B, "Byte Count"},
                    {0x3C, "Motion Wakeup"},
                    {0x40, "Vx"},
                    {0x41, "Vy"},
                    {0x42, "Vz"},
                    {0x43, "Vbrx"},
                    {0x44, "Vbry"},
                    {0x45, "Vbrz"},
                    {0x46, "Vno"},
                    {0x80, "System Control"},
                    {0x81, "System Power Down"},
                    {0x82, "System Sleep"},
                    {0x83, "System Wake Up"},
                    {0x84, "System Context Menu"},
                    {0x85, "System Main Menu"},
                    {0x86, "System App Menu"},
                    {0x87, "System Menu Help"},
                    {0x88, "System Menu Exit"},
                    {0x89, "System Menu Select"},
                    {0x8A, "System Menu Right"},
                    {0x8B, "System Menu Left"},
                    {0x8C, "System Menu Up"},
                    {0x8D, "System Menu Down"},
                    {0x90, "D-pad Up"},
                    {0x91, "D-pad Down"},
                    {0x92, "D-pad Right"},
                    {0x93, "D-pad Left"},
                }
            }
        };
    }
}

/// <summary>
/// One usage page: PageId is matched against the requested page and UsageNames maps usage IDs to
/// names.
/// </summary>
internal class HidUsagePage {

    public uint PageId;
    public string PageName;
    public Dictionary<uint, string> UsageNames;
}
