/*
 * Maps HID usage codes to readable names and drives a vibration device through one native
 * constant-force effect. HidUsageNames scans its tables for the usage page, then looks up the
 * usage within that page; its built-in table covers only the Generic Desktop page.
 * DirectInputVibrationDevice collects motor levels in SetVibration and applies them when Commit
 * runs. UpdateFFDevice releases any existing effect, creates a new one from the first motor's
 * level, and then downloads and starts it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rewired.Utils;

internal sealed class HidUsageNames {
    private static HidUsageNames _instance;
    private UsagePage[] _lookupTables;

    // Singleton
    public static HidUsageNames instance {
        // The shared instance is built from the built-in tables on first access and reused after
        // that.
        get {
            if (_instance == null) {
                _instance = new HidUsageNames(GetLookupTables());
            }
            return _instance;
        }
    }

    public HidUsageNames(UsagePage[] lookupTables) {
        _lookupTables = lookupTables;
    }

    /// <summary>
    /// A known page with an unknown usage gives the usage in decimal, and an unknown page gives it
    /// in hex. For example, (1, 0x30) gives "X", (1, 0x99) gives "153", and (2, 5) gives "Unknown
    /// usage: 0x5".
    /// </summary>
    public string GetUsageName(uint usagePage, uint usage) {
        for (int i = 0; i < _lookupTables.Length; i++) {
            if (_lookupTables[i].tableID != usagePage) continue;
            string uName;
            if (!_lookupTables[i].pages.TryGetValue(usage, out uName)) return usage.ToString();
            return _lookupTables[i].pages[usage];
        }
        return "Unknown usage: 0x" + usage.ToString("x");
    }

    private static UsagePage[] GetLookupTables() {
        return new UsagePage[] {
            new UsagePage { tableID = 0x1, tableName = "Generic Desktop", pages = new Dictionary<uint, string> { 
            {0x0, "Undefined"},
            {0x1, "Pointer"},
            {0x2, "Mouse"},
            {0x3, "Reserved"},
            {0x4, "Joystick"},
            {0x5, "Game Pad"},
            {0x6, "Keyboard"},
            {0x7, "Keypad"},
            {0x8, "Multi-axis Controller"},
            {0x30, "X"},
            {0x31, "Y"},
            {0x32, "Z"},
            {0x33, "Rx"},
            {0x34, "Ry"},
            {0x35, "Rz"},
            {0x36, "Slider"},
            {0x37, "Dial"},
            {0x38, "Wheel"},
            {0x39, "Hat Switch"},
            {0x3a, "Counted Buffer"},
            {0x3b, "Byte Count"},
            {0x3c, "Motion Wakeup"},
            {0x40, "Vx"},
            {0x41, "Vy"},
            {0x42, "Vz"},
            {0x43, "Vbrx"},
            {0x44, "Vbry"},
            {0x45, "Vbrx"},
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
            {0x8a, "System Menu Right"},
            {0x8b, "System Menu Left"},
            {0x8c, "System Menu Up"},
            {0x8d, "System Menu Down"},
            {0x90, "D-pad Up"},
            {0x91, "D-pad Down"},
            {0x92, "D-pad Right"},
            {0x93, "D-pad Left"},
            }
            },
        };
    }
}

internal class DirectInputVibrationDevice : ForceFeedbackDeviceBase, ForceFeedbackGamepad {
    public DirectInputVibrationDevice(System.IntPtr deviceRef, ForceFeedbackCapabilities capabilities) : base(deviceRef, capabilities) { }

    /// <summary>
    /// UpdateFFDevice runs first, so pending motor levels reach the hardware before the base commit
    /// step.
    /// </summary>
    protected override void Commit() {
        UpdateFFDevice();
        base.Commit();
    }

    protected override bool ReleaseFFDevice() {
        // The native effect is released before the base class releases the device it belongs to.
        DestroyAllFFEffects();
        return base.ReleaseFFDevice();
    }

    /// <summary>
    /// Out-of-range motor indices and unavailable devices are silently ignored. The level is
    /// clamped to 0..1 and only takes effect on the next Commit.
    /// </summary>
    public void SetVibration(int motorIndex, float vibration, bool stopOthers) {
        if (motorIndex < 0 || motorIndex >= motorCount || !isAvailable) return;
        if (stopOthers) Array.Clear(motorLevels, 0, motorLevels.Length);
        motorLevels[motorIndex] = MathTools.Clamp01(vibration);
        needsCommit = true;
    }

    /// <summary>
    /// Clears the stored levels too, so a later Commit does not restart the old vibration.
    /// </summary>
    public void StopVibration() {
        if (isAvailable && motorCount != 0) {
            Array.Clear(motorLevels, 0, motorLevels.Length);
            StopFFEffect();
            DestroyAllFFEffects();
        }
    }

    /// <summary>
    /// Each update replaces the effect rather than modifying it, so any previous handle is released
    /// first.
    /// </summary>
    private void UpdateFFDevice() {
        if (!isAvailable) return;
        if (motorCount == 0) return;
        DestroyAllFFEffects();
        HIDPIDHeader header = new HIDPIDHeader();
        EffectMagnitude constantForce = new EffectMagnitude();
        // Sets setType to the marshalled byte size of the header.
        header.setType = (uint)Marshal.SizeOf(header);
        header.enableMask = uint.MaxValue;
        // Only motor 0 sets the magnitude. Its level is scaled to 0..10000, so 0.5 becomes 5000.
        constantForce.Magnitude = MathTools.Clamp((int)(motorLevels[0] * 10000f), 0, 10000);
        // Pinning gives the native call a fixed address for the magnitude struct; the finally
        // block frees the handle whether or not creation succeeds.
        var callParamPtr = System.Runtime.InteropServices.GCHandle.Alloc(constantForce, System.Runtime.InteropServices.GCHandleType.Pinned);
        header.setParamPtr = callParamPtr.AddrOfPinnedObject();
        try {
            // A nonzero result or a zero handle counts as failure. The catch then cleans up and
            // returns without starting any effect.
            if (ForceFeedbackNative.FFDeviceCreateEffect(_ffDeviceRef, ForceFeedbackEffectTypes.ConstantForce, ref header, ref effectHandle) != 0 || effectHandle == IntPtr.Zero) {
                throw new Exception();
            }
        } catch {
            DestroyAllFFEffects();
            return;
        } finally {
            GC.KeepAlive(callParamPtr);
            callParamPtr.Free();
        }
        DownloadFFEffect();
        // Starts the downloaded effect with one iteration and default flags.
        StartFFEffect(1, default(EffectStartFlags));
    }

    /// <summary>
    /// Like the stop, unload and download helpers below, this returns false when the device or
    /// effect is not ready, and any exception from the native call also yields false.
    /// </summary>
    private bool StartFFEffect(uint iterations, EffectStartFlags flags) {
        if (!isAvailable) return false;
        if (!isEffectReady) return false;
        try {
            return ForceFeedbackNative.FFEffectStart(effectHandle, iterations, flags) == ForceFeedbackResult.Success;
        } catch { }
        return false;
    }

    private bool StopFFEffect() {
        if (!isAvailable) return false;
        if (!isEffectReady) return false;
        try {
            return ForceFeedbackNative.FFEffectStop(effectHandle) == ForceFeedbackResult.Success;
        } catch { }
        return false;
    }

    private bool UnloadFFEffect() {
        if (!isAvailable) return false;
        if (!isEffectReady) return false;
        try {
            return ForceFeedbackNative.FFEffectUnload(effectHandle) == ForceFeedbackResult.Success;
        } catch { }
        return false;
    }

    private bool DownloadFFEffect() {
        if (!isAvailable || !isEffectReady) return false;
        try {
            return ForceFeedbackNative.FFEffectDownload(effectHandle) == ForceFeedbackResult.Success;
        } catch { }
        return false;
    }

    /// <summary>
    /// The effect is unloaded before it is released from the device.
    /// </summary>
    private bool DestroyAllFFEffects() {
        if (!isAvailable || !isEffectReady) return false;
        UnloadFFEffect();
        try {
            if (ForceFeedbackNative.FFDeviceReleaseEffect(_ffDeviceRef, effectHandle) == ForceFeedbackResult.Success) {
                return true;
            }
        } catch { }
        finally {
            // The handle is cleared even when release fails or throws, so it is never reused
            // afterwards.
            effectHandle = IntPtr.Zero;
        }
        return false;
    }
}
