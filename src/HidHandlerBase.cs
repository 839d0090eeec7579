/*
 * Holds a native device handle and a buffer of values waiting to be sent. A subclass sets
 * commitPending and overrides Commit, and Update runs Commit only while that flag is set.
 * Disposal, whether explicit or through the finalizer, releases the force-feedback device once and
 * zeroes the handle.
 */
using System;
using Rewired.Utils;

// Common base class for handlers that hold a device and commit pending values to it
abstract class HidHandlerBase : IDisposable, IJoystickSource {

    protected nint deviceHandle;
    protected HidDeviceInfo capabilities;

    // Values waiting to be committed
    protected float[] values;

    protected bool commitPending;
	private bool disposed;

    protected bool IsOpen { get { return deviceHandle != IntPtr.Zero; } }

    public int DeviceId { get { return (int)capabilities.DeviceId; } }

    public HidHandlerBase(nint deviceRef, HidDeviceInfo capabilities) {
        deviceHandle = deviceRef;
        this.capabilities = capabilities;
		values = new float[capabilities.DeviceId];
	}

    // Commits if a commit is pending
    public virtual void Update() {
		if(commitPending) Commit ();
	}	

    /// <summary>
    /// The base version only clears commitPending, so an override that calls it ends the pending
    /// state.
    /// </summary>
    protected virtual void Commit() {
        commitPending = false;
    }

    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    ~HidHandlerBase() { Dispose(false); }
    protected virtual void Dispose(bool disposing) {
        if(this.disposed) {
            return;
        }
        ReleaseFFDevice();
        this.disposed = true;
    }

    /// <summary>
    /// The finally block zeroes the handle even if the release throws, so IsOpen reads false
    /// afterwards; the result is true only on S_OK.
    /// </summary>
    protected virtual bool ReleaseFFDevice() {
        try {
            return FfDeviceNative.FFReleaseDevice(deviceHandle) == ForceFeedbackResult.S_OK;
        } catch { } finally { 
            deviceHandle = IntPtr.Zero;
        }
        return false;
    }
}
