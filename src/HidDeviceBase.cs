/*
 * Holds a native force-feedback device handle with its capabilities, and sizes the axis value
 * array from the reported force-feedback axis count. Update calls the overridable ClearDirty hook
 * only when isDirty is set. Dispose and the finalizer both reach Release, which frees the device
 * once and leaves the handle zero so IsOpen reads false.
 */
using System;

internal abstract class HidDeviceBase : IDisposable, IUpdateTarget {

    // Variables
    protected IntPtr deviceHandle; // The device reference
    protected FFDeviceCapabilities descriptor; // The device info
    protected float[] axisValues; // raw axis values
    protected bool isDirty;
    private bool disposed;

    protected bool IsOpen { get { return deviceHandle != IntPtr.Zero; } }

    public int motorCount {
        get { return (int)descriptor.numFfAxes; }
    }

    public HidDeviceBase(IntPtr deviceReference, FFDeviceCapabilities info) {
        deviceHandle = deviceReference;
        descriptor = info;
        // One slot per force-feedback axis, so the array length equals motorCount.
        axisValues = new float[(int)info.numFfAxes];
    }

    public virtual void Update() {
        if (isDirty) ClearDirty();
    }

    protected virtual void ClearDirty() {
        isDirty = false;
    }

    protected virtual bool ReleaseDevice() {
        try {
            return ForceFeedbackNative.FFReleaseDevice(deviceHandle) == ForceFeedbackResult.S_OK;
        } catch {
        } finally {
            deviceHandle = IntPtr.Zero;
        }

        return false;
    }

    public void Dispose() {
        Release(true);
        GC.SuppressFinalize(this);
    }

    ~HidDeviceBase() {
        Release(false);
    }

    protected virtual void Release(bool disposing) {
        if (disposed) return;
        ReleaseDevice();
        disposed = true;
    }
}
