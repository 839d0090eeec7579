/*
 * Reads HID input reports from a native device handle by registering a static native callback and
 * scheduling the device on the calling thread's CoreFoundation run loop, so reports arrive on
 * whichever thread runs that loop. Start allocates a native buffer of the maximum report size,
 * registers the callback with this instance's tracker id as context, then schedules the device,
 * and sets subscribed only if all three steps succeed. StaticCallback filters each report, looks
 * the instance up by id and forwards the report to the subscribed handlers. Stop undoes the steps
 * in reverse, and Dispose calls Stop and unregisters the instance.
 */
using System;
using System.Threading;
using Rewired;
using Rewired.Utils.Attributes;
using Rewired.Utils.Classes.Data;
using Rewired.Utils.Classes.Utility;

internal sealed class HidInputReader : IDisposable
{
    public delegate void InputReportHandler(uint reportId, IntPtr report, int reportLength, float timestamp);
    /// <summary>
    /// Add and remove use a lock-free compare-and-swap loop, so two threads subscribing at once
    /// cannot overwrite each other's handler.
    /// </summary>
    public event InputReportHandler InputReportReceived
    {
#pragma warning disable 420
        add
        {
            var prev = _callback;
            InputReportHandler oldCallback;
            do
            {
                oldCallback = prev;
                var newCallback = (InputReportHandler)Delegate.Combine(oldCallback, value);
                // CompareExchange returns the value that was present; if it differs from
                // oldCallback, another thread changed _callback first, so the loop retries from
                // that newer value.
                prev = Interlocked.CompareExchange<InputReportHandler>(ref _callback, newCallback, oldCallback);
            } while (prev != oldCallback);
        }
        remove
        {
            var prev = _callback;
            InputReportHandler oldCallback;
            do
            {
                oldCallback = prev;
                var newCallback = (InputReportHandler)Delegate.Remove(oldCallback, value);
                prev = Interlocked.CompareExchange<InputReportHandler>(ref _callback, newCallback, oldCallback);
            } while (prev != oldCallback);
        }
#pragma warning restore 420
    }

    readonly IntPtr deviceRef;
    readonly int maxInputReportSize;
    /// <summary>
    /// Native code receives this integer as the callback context instead of a managed reference,
    /// and StaticCallback uses it to find this instance again.
    /// </summary>
    readonly uint instanceTrackerId;

    /// <summary>
    /// Holds the retained run loop the device was scheduled on, so unscheduling uses the same loop
    /// and releases the retain.
    /// </summary>
    IntPtr cfRunLoop = IntPtr.Zero;
    
    NativeBuffer buffer;
    /// <summary>
    /// Keeping the delegate in a field keeps it reachable while native code holds a pointer to it.
    /// </summary>
    IOHIDNative.IOHIDReportCallback reportCallback;
    bool subscribed;

    InputReportHandler _callback;

    bool isDisposed;

    public HidInputReader(IntPtr deviceRef, int maxInputReportSize)
    {
        this.deviceRef = deviceRef;
        this.maxInputReportSize = maxInputReportSize;

        this.instanceTrackerId = ObjectInstanceTracker.Default.Register(this);
    }

    public void Initialize()
    {
    }

    /// <summary>
    /// The order matters: the buffer must exist before registration because its pointer and length
    /// are passed to native code. If any step fails, subscribed stays false.
    /// </summary>
    public void Start()
    {
        if (deviceRef == IntPtr.Zero) return;

        if (subscribed) return;

        try
        {
            if (!CreateBuffer()) return;
            if (!IOHIDDeviceRegisterInputReportCallback()) return;
            if (!ScheduleWithRunLoop()) return;
        }
        catch (Exception)
        {
            return;
        }
        subscribed = true;
    }

    /// <summary>
    /// Exceptions are swallowed and subscribed is cleared regardless, so a later Start subscribes
    /// again.
    /// </summary>
    public void Stop()
    {
        if (deviceRef == IntPtr.Zero) return;

        if (!subscribed) return;

        try
        {
            UnscheduleFromRunLoop();
            UnregisterInputReportCallback();
            DestroyBuffer();
        }
        catch (Exception)
        {
        }

        subscribed = false;
    }

    bool CreateBuffer()
    {
        try
        {
            if (buffer == null)
            {
                buffer = new NativeBuffer(maxInputReportSize);
            }
            if (reportCallback == null)
            {
                reportCallback = StaticCallback;
            }
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    bool DestroyBuffer()
    {
        try
        {
            if (buffer != null)
            {
                buffer.Dispose();
                buffer = null;
            }
            if (reportCallback != null)
            {
                reportCallback = null;
            }
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    bool IOHIDDeviceRegisterInputReportCallback()
    {
        try
        {
            // The id travels as a pointer-sized value; for example, id 5 becomes IntPtr 5 and is
            // read back with ToInt32 in StaticCallback.
            IOHIDNative.IOHIDDeviceRegisterInputReportCallback(
                deviceRef, (IntPtr)buffer, (CfIndex)buffer.Length,
                reportCallback,
                new IntPtr((int)instanceTrackerId)
            );
            return true;
        }
        catch
        {
            return false;
        }
    }

    bool UnregisterInputReportCallback()
    {
        try
        {
            // Registering with a null callback and a zero-length buffer detaches the device from
            // this reader.
            IOHIDNative.IOHIDDeviceRegisterInputReportCallback(
                deviceRef, IntPtr.Zero, (CfIndex)0,
                null,
                IntPtr.Zero
            );
            return true;
        }
        catch
        {
            return false;
        }
    }

    bool ScheduleWithRunLoop()
    {
        if (deviceRef == IntPtr.Zero) return false;

        // Schedule with runloop
        IntPtr runLoop;
        try
        {
            runLoop = CoreFoundation.CFRunLoopGetCurrent();
        }
        catch
        {
            return false;
        }
        try
        {
            // The retain keeps the run loop alive while the device is scheduled on it, and it is
            // balanced by CFRelease in UnscheduleFromRunLoop.
            cfRunLoop = CoreFoundation.CFRetain(runLoop);
        }
        catch
        {
            return false;
        }
        try
        {
            IOHIDNative.IOHIDDeviceScheduleWithRunLoop(deviceRef, cfRunLoop, CoreFoundation.kCFRunLoopDefaultMode);
        }
        catch
        {
            if (cfRunLoop != IntPtr.Zero)
            {
                CoreFoundation.CFRelease(cfRunLoop);
            }
            return false;
        }
        return true;
    }

    bool UnscheduleFromRunLoop()
    {
        if (deviceRef == IntPtr.Zero) return false;
        if (cfRunLoop == IntPtr.Zero) return false;

        try
        {
            IOHIDNative.IOHIDDeviceUnscheduleFromRunLoop(deviceRef, cfRunLoop, CoreFoundation.kCFRunLoopDefaultMode);
        }
        catch
        {
            return false;
        }
        try
        {
            CoreFoundation.CFRelease(cfRunLoop);
        }
        catch
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Native code cannot hold a managed instance, so this entry point is static and reaches the
    /// instance only through the context id.
    /// </summary>
    [MonoPInvokeCallback(typeof(IOHIDNative.IOHIDReportCallback))]
    static void StaticCallback(
        IntPtr context,
        int result,
        IntPtr sender,
        HidDeviceDescriptor.HidReportKind type,
        uint reportId,
        IntPtr report,
        CfIndex reportLength
    )
    {
        // A nonzero IOReturn result signals an error. Reports that are empty, have no data, or are
        // not input reports are dropped as well.
        if (result != 0) return;
        if ((int)reportLength <= 0) return;
        if (report == IntPtr.Zero) return;
        if (type != HidDeviceDescriptor.HidReportKind.Input) return;

        HidInputReader instance;
        // Once Dispose unregisters the id, the lookup fails and late reports are ignored.
        if (!ObjectInstanceTracker.Default.TryGetInstance((uint)context.ToInt32(), out instance)) return;
        // The delegate is copied to a local, so a concurrent remove cannot null it between the
        // check and the call.
        var cb = instance._callback;

        if (cb != null)
        {
            cb(reportId, report, (int)reportLength, ReInput.realTime);
        }
    }

    ~HidInputReader()
    {
        Dispose(false);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The finalizer path only marks the object disposed. Stop and tracker unregistration run only
    /// from an explicit Dispose.
    /// </summary>
    void Dispose(bool disposing)
    {
        if (isDisposed) return;
        if (disposing)
        {
            // Dispose managed resources
            Stop(); // make sure it's unsubscribed
            ObjectInstanceTracker.Default.Unregister(instanceTrackerId);
        }

        isDisposed = true;
    }
}
