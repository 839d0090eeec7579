/*
 * Drives rumble on a native force-feedback device. Callers set per-axis strengths, and a later
 * Update turns a pending change into a newly created, downloaded and started native effect. The
 * base class owns the device handle and dirty flag, and the HID subclass owns the effect handle.
 * Native calls are wrapped so that a missing handle or a thrown exception yields false instead of
 * propagating. Disposal, whether explicit or by finalizer, releases the effect before the device.
 */
using Rewired;
using Rewired.Utils;
using System;
using System.Runtime.InteropServices;
using UnityEngine;

internal abstract class ForceFeedbackDevice : IDisposable, IUpdatableResource {

    protected IntPtr DeviceHandle;
    protected ForceFeedbackCapabilities Capabilities;
    protected IntPtr EffectHandle;
    /// <summary>
    /// Holds one strength per axis, sized by Capabilities.Revision; Priority returns that same
    /// count, and SetVibration uses it as the axis bound.
    /// </summary>
    protected float[] AxisForces;
    protected bool IsDirty;

    bool isDisposed;

    protected bool HasDevice { get { return DeviceHandle != IntPtr.Zero; } }
    protected bool HasEffect { get { return EffectHandle != IntPtr.Zero; } }
    public int Priority { get { return (int)Capabilities.Revision; } }

    public ForceFeedbackDevice(IntPtr deviceRef, ForceFeedbackCapabilities capabilities) {
        this.DeviceHandle = deviceRef;
        this.Capabilities = capabilities;
        this.AxisForces = new float[capabilities.Revision];
    }
    
    /// <summary>
    /// Changes from SetVibration reach the hardware only here, so the device responds only if
    /// callers keep calling Update.
    /// </summary>
    public virtual void Update() {
        if (IsDirty) Commit();
    }

    protected virtual void Commit() {
        IsDirty = false;
    }

    protected virtual bool ReleaseFFDevice() {
        try {
            try {
                // Release device
                return ForceFeedbackNative.FFReleaseDevice(DeviceHandle) == PlatformResult.Success;
            } catch {}
        } finally {
            // The handle is cleared even when the release fails or throws, so HasDevice becomes
            // false and later effect calls return early.
            DeviceHandle = IntPtr.Zero;
        }
        return false;
    }

    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this); // Finalizer has nothing to do as long as Dispose is called by the user
    }

    /// <summary>
    /// Finalizer (destructor)
    /// </summary>
    ~ForceFeedbackDevice() {
        Dispose(false);
    }

    /// <summary>
    /// The isDisposed check stops a Dispose followed by the finalizer from releasing twice; because
    /// ReleaseFFDevice is virtual, the subclass can release its effect first.
    /// </summary>
    protected virtual void Dispose(bool disposing) {
        if (isDisposed) return;
        ReleaseFFDevice();
        isDisposed = true;
    }
}

internal class HidForceFeedbackDevice : ForceFeedbackDevice, IVibrationDevice {

    public HidForceFeedbackDevice(IntPtr deviceRef, ForceFeedbackCapabilities capabilities) : base(deviceRef, capabilities) {}

    /// <summary>
    /// IsDirty is cleared even if the upload failed, so nothing is retried until the next
    /// SetVibration.
    /// </summary>
    protected override void Commit() {
        UploadAndPlayEffect();
        base.Commit();
    }

    protected override bool ReleaseFFDevice() {
        StopAndUnloadEffect();
        return base.ReleaseFFDevice();
    }

    /// <summary>
    /// Indexes outside 0 to Priority - 1 are ignored, and strength is clamped to 0..1. With
    /// clearAll, the other axes are zeroed before this one is set.
    /// </summary>
    public void SetVibration(int axisIndex, float strength, bool clearAll) {
        if (axisIndex < 0) return;
        if (!(axisIndex < Priority)) return;
        if (!HasDevice) return;
        if (clearAll) {
            Array.Clear(AxisForces, 0, AxisForces.Length);
        }
        AxisForces[axisIndex] = MathTools.Clamp01(strength);
        IsDirty = true;
    }

    /// <summary>
    /// Stops the effect at once instead of waiting for Update. IsDirty is left as it is, so an
    /// uncommitted change still uploads, now with zeroed forces, on the next Update.
    /// </summary>
    public void StopVibration() {
        if (!HasDevice || Priority == 0) return;
        Array.Clear(AxisForces, 0, AxisForces.Length);
        StopEffect();
        StopAndUnloadEffect();
    }

    private void UploadAndPlayEffect() {
        if (!HasDevice || Priority == 0) return;

        // Any previous effect is released first, so each commit replaces the effect rather than
        // adding another.
        StopAndUnloadEffect();

        EffectDefinition param = new EffectDefinition();
        IndexHolder rumble = new IndexHolder();
        param.StructSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(param);
        param.SamplePeriod = uint.MaxValue;

        // Only the first axis feeds the effect, scaled to 0..10000; a strength of 0.35 gives 3500.
        rumble.Value = MathTools.Clamp((int)(AxisForces[0] * 10000f), 0, 10000);
        
        // Must be pinned so garbage collector doesn't move the parameters during the native call.
        // Pinning ensures the GC doesn't touch it until the handle is released.
        GCHandle p = System.Runtime.InteropServices.GCHandle.Alloc(rumble, GCHandleType.Pinned);

        param.Parameters = p.AddrOfPinnedObject();

        try {
            int result = (int)ForceFeedbackNative.FFDeviceCreateEffect(DeviceHandle, IoControlConstants.ConstantUuid01, ref param, ref EffectHandle);
            // A non-zero result or an empty handle goes to the catch, so any partly created effect
            // is released before returning.
            if (result != 0 || EffectHandle == IntPtr.Zero) throw new Exception();
        } catch {
            StopAndUnloadEffect();
            return;
        } finally {
            GC.KeepAlive(p);
            p.Free();
        }
        // Reached only after creation succeeded: the effect is downloaded, then started for one
        // iteration with no flags.
        DownloadEffect();
        StartEffect(1, 0);
    }
    private bool StartEffect(UInt32 iterations, EffectStartFlags flag) {
        if (!HasDevice || !HasEffect) return false;
        try {
            return ForceFeedbackNative.FFEffectStart(EffectHandle, iterations, flag) == PlatformResult.Success;
        } catch { }
        return false;
    }
    private bool StopEffect() {
        if (!HasDevice || !HasEffect) return false;
        try {
            return ForceFeedbackNative.FFEffectStop(EffectHandle) == PlatformResult.Success;
        } catch { }
        return false;
    }
    private bool UnlockEffect() {
        if (!HasDevice || !HasEffect) return false;
        try {
            return ForceFeedbackNative.FFEffectUnload(EffectHandle) == PlatformResult.Success;
        } catch { }
        return false;
    }
    private bool DownloadEffect() {
        if (!HasDevice || !HasEffect) return false;
        try {
            return ForceFeedbackNative.FFEffectDownload(EffectHandle) == PlatformResult.Success;
        } catch {}
        return false;
    }
    /// <summary>
    /// Unloads, then releases, the effect. EffectHandle is zeroed in the finally, so HasEffect is
    /// false afterwards even if the release fails.
    /// </summary>
    private bool StopAndUnloadEffect() {
        if (!HasDevice || !HasEffect) return false;
        UnlockEffect();
        try {
            try {
                return ForceFeedbackNative.FFDeviceReleaseEffect(DeviceHandle, EffectHandle) == PlatformResult.Success;
            } catch { }
        } finally {
            EffectHandle = IntPtr.Zero;
        }
        return false;
    }
}
