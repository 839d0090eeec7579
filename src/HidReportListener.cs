/*
 * Receives HID input reports from a native device handle and raises them as the InputReport event.
 * Start creates a native buffer and a callback delegate, registers them with the device, passing
 * the instance id as the context pointer, then schedules the device on the calling thread's run
 * loop. Stop undoes these steps in reverse order. The static OnInputReport callback turns the
 * context back into this instance through ObjectInstanceTracker. Dispose stops the listener and
 * removes it from the tracker.
 */
using System;
using Rewired.Utils.Attributes;
using Rewired.Utils;

internal sealed class HidReportListener : IDisposable {
    private readonly IntPtr deviceHandle;
    private readonly int bufferSize;
    /// <summary>
    /// Passed to native code as the callback context; the static callback looks the instance up by
    /// this id.
    /// </summary>
    private readonly uint instanceId;

    private IntPtr runLoop;
    private Rewired.Utils.Classes.Data.NativeBuffer buffer;
    /// <summary>
    /// Held in a field so the delegate given to native code is not garbage collected while it is
    /// registered.
    /// </summary>
    private HidNativeApi.InputReportCallback callback;

    private bool started;
    private bool disposed;

    public event InputReportCallback InputReport;

    public HidReportListener(IntPtr deviceHandle, int bufferSize) {
        this.deviceHandle = deviceHandle;
        this.bufferSize = bufferSize;
        instanceId = Rewired.Utils.Classes.Utility.ObjectInstanceTracker.Default.Register(this);
    }

    public void NoOperation() { }

    public void Start() {

        if(deviceHandle == IntPtr.Zero) return;
        if(started) return;

        // Buffer and delegate must exist before registering, and registering comes before
        // scheduling; on any failure started stays false, so a later Start retries and
        // CreateBuffers reuses what already exists.
        try
        {
            if(!CreateBuffers()) return;
            if(!RegisterCallback()) return;
            if(!ScheduleWithRunLoop()) return;
        }
        catch (Exception) { return; }

        started = true;
    }

    public void Stop() {

        if(deviceHandle == IntPtr.Zero) return;
        if(!started) return;

        // Runs Start's steps in reverse, so the device leaves the run loop before its callback and
        // buffer are removed.
        try {
            UnscheduleFromRunLoop();
            UnregisterCallback();
            FreeBuffers();
        }
        catch (Exception) { }

        started = false;
    }

    private bool CreateBuffers() {
        try {
            if (buffer == null) buffer = new Rewired.Utils.Classes.Data.NativeBuffer(bufferSize);
            if (callback == null) callback = new HidNativeApi.InputReportCallback(OnInputReport);
            return true;
        } catch (Exception) { }
        return false;
    }

    private bool FreeBuffers() {
        try {
            if (buffer != null) {
                buffer.Dispose();
                buffer = null;
            }
            if (callback != null) callback = null;
            return true;
        } catch (Exception) { }
        return false;
    }

    private bool RegisterCallback() {
        try {
            // The uint id is reinterpreted as an int, e.g. 3000000000 becomes -1294967296, and
            // OnInputReport's unchecked cast back to uint restores 3000000000.
            HidNativeApi.IOHIDDeviceRegisterInputReportCallback(deviceHandle, buffer, CfIndex.FromInt(buffer.Length), callback, new IntPtr(unchecked((int)instanceId)));
            return true;
        } catch {}
        return false;
    }

    private bool UnregisterCallback() {
        try {
            // A zero buffer and null callback replace the earlier registration.
            HidNativeApi.IOHIDDeviceRegisterInputReportCallback(deviceHandle, IntPtr.Zero, CfIndex.FromInt(0), null, IntPtr.Zero);
            return true;
        } catch {}
        return false;
    }

    private bool ScheduleWithRunLoop() {

        if(deviceHandle == IntPtr.Zero) return false;

        IntPtr currentRunLoop;
        try {
            // Reports are delivered by this run loop, i.e. on whichever thread called Start.
            currentRunLoop = CoreFoundation.CFRunLoopGetCurrent();
        } catch { return false; }

        try {
            // Retained so the reference stays valid until UnscheduleFromRunLoop releases it.
            runLoop = CoreFoundation.CFRetain(currentRunLoop);
        } catch { return false; }

        try {
            HidNativeApi.IOHIDDeviceScheduleWithRunLoop(deviceHandle, runLoop, CoreFoundation.RunLoopDefaultMode); // Needed for input reports
        } catch {
            if (runLoop != IntPtr.Zero) CoreFoundation.CFRelease(runLoop);
            return false;
        }

        return true;
    }

    private bool UnscheduleFromRunLoop() {

        if(deviceHandle == IntPtr.Zero) return false;
        if (runLoop == IntPtr.Zero) return false;

        try {
            HidNativeApi.IOHIDDeviceUnscheduleFromRunLoop(deviceHandle, runLoop, CoreFoundation.RunLoopDefaultMode);
        } catch { return false; }

        try {
            CoreFoundation.CFRelease(runLoop);
        } catch { return false; }

        return true;
    }

    [MonoPInvokeCallback(typeof(HidNativeApi.InputReportCallback))]
    private static void OnInputReport(IntPtr context, int result, IntPtr sender, DeviceProperties.HidReportType type, uint reportId, IntPtr report, CfIndex reportLength) {

        // Ignores failed results, empty or missing data, and report types other than input.
        if (result != 0) return;
        if (CfIndex.FromInt(reportLength) <= 0  || report == IntPtr.Zero) return;
        if (type != DeviceProperties.HidReportType.kIOHIDReportTypeInput) return;

        HidReportListener user;
        if (!Rewired.Utils.Classes.Utility.ObjectInstanceTracker.Default.TryGetInstance<HidReportListener>(unchecked((uint)context.ToInt32()), out user)) return;

        // Copied to a local so an unsubscribe between the null check and the call cannot leave a
        // null delegate.
        var p = user.InputReport;
        if (p != null) p(reportId, report, CfIndex.FromInt(reportLength), Rewired.ReInput.realTime);
    }

    ~HidReportListener() {
        Dispose(false);
    }

    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// From the finalizer (disposing false) only the flag is set; Stop and tracker removal run only
    /// on explicit Dispose.
    /// </summary>
    private void Dispose(bool disposing) {
        if (disposed) return;

        if (disposing) {
            Stop();
            Rewired.Utils.Classes.Utility.ObjectInstanceTracker.Default.Unregister(instanceId);
        }

        disposed = true;
    }

    /// <summary>
    /// Subscribers get the report id, a pointer to the report bytes, their length, and
    /// ReInput.realTime at delivery.
    /// </summary>
    public delegate void InputReportCallback(uint reportId, IntPtr report, int reportLength, double timestamp);
}
