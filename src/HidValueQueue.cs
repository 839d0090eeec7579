/*
 * Wraps a native HID value queue for one device. Create builds it, returning null on a zero handle
 * or any failure; elements are then added, a callback set, and the queue scheduled on a run loop.
 * Native code calls the static OnValueAvailable with this object's tracker ID as context, which is
 * resolved back to the instance. Dispose unschedules, releases the queue and unregisters the ID.
 */
using Rewired;
using Rewired.Utils.Attributes;
using Rewired.Utils.Classes.Utility;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

internal sealed class HidValueQueue : IDisposable {

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void QueueValueCallback(IntPtr context, int result, IntPtr sender);

    private IntPtr queueRef;
    private IntPtr runLoop;
    private bool isScheduled;
    private Action<HidValueQueue> valueCallback;
    private readonly uint instanceId;
    private QueueValueCallback nativeCallback;
    private bool disposed;

    private HidValueQueue(IntPtr hidDeviceRef, uint queueDepth) {
        // Registered before anything can fail, so the Dispose in the catch below can unregister
        // the ID.
        instanceId = ObjectInstanceTracker.Default.Register(this);

        // Create HID queue
        try {
            if (hidDeviceRef == IntPtr.Zero) throw new ArgumentNullException("hidDeviceRef");

            queueRef = HidNativeApi.IOHIDQueueCreate(CoreFoundation.Null, hidDeviceRef, CfIndex.FromInt((int)queueDepth), 0);
            if (queueRef == IntPtr.Zero) throw new Exception("Could not create HID queue.");
            HidNativeApi.SetNativeIntProperty(hidDeviceRef, queueRef);
        } catch {
            Logger.LogWarning("Error creating HID queue!");
            // Cleans up the partly built object before rethrowing; Create turns the exception into
            // null.
            Dispose();
            throw;
        }
    }

    public void AddElement(HidElement element) {
        if (element == null) return;

        if (element.ElementRef == IntPtr.Zero) return;

        try {
            // Failures are ignored per element, so one bad element does not stop the rest of a
            // list.
            HidNativeApi.IOHIDQueueAddElement(queueRef, element.ElementRef);
        } catch { }
    }

    public void AddElements(List<HidElement> list) {
        AddElements(list, false);
    }

    public void AddElements(List<HidElement> list, bool recursive) {
        if (list == null) return;
        for (int i = 0; i < list.Count; i++) {
            HidElement element = list[i];
            AddElement(element);
            // Depth-first: each element is added before its children, and deeper levels are
            // reached through the same call.
            if (recursive) AddElements(element.Children, true);
        }
    }

    public void SetValueCallback(Action<HidValueQueue> callback) {
        valueCallback = callback;
    }

    // Schedules on the current thread's run loop
    public void ScheduleOnCurrentRunLoop() {
        try {
            ScheduleOnRunLoop(CoreFoundation.CFRunLoopGetCurrent());
        } catch { }
    }

    public void ScheduleOnRunLoop(IntPtr runLoop) {
        // A second schedule is ignored; UnscheduleFromRunLoop must run before moving to another
        // run loop.
        if (isScheduled) return; //already scheduled. Must stop first.

        try {
            // Retained here and released either in UnscheduleFromRunLoop or in the failure path
            // below.
            this.runLoop = CoreFoundation.CFRetain(runLoop);
        } catch {
            return;
        }

        //Create functions
        if (nativeCallback == null) {
            // Kept in a field so the garbage collector does not collect the delegate while native
            // code holds its function pointer.
            nativeCallback = OnValueAvailable;
        }

        // Schedule the event callback
        try {
            // The ID travels as the context pointer through an unchecked cast that
            // OnValueAvailable undoes, so ID 0xFFFFFFFF becomes -1 and reads back as 0xFFFFFFFF.
            HidNativeApi.IOHIDQueueRegisterValueAvailableCallback(queueRef, Marshal.GetFunctionPointerForDelegate(nativeCallback), new IntPtr(unchecked((int)instanceId)));
            HidNativeApi.IOHIDQueueScheduleWithRunLoop(queueRef, this.runLoop, CoreFoundation.RunLoopDefaultMode);
            HidNativeApi.IOHIDQueueStart(queueRef);
        } catch {
            if (this.runLoop != IntPtr.Zero) CoreFoundation.CFRelease(this.runLoop);
            return;
        }

        isScheduled = true;
    }

    public void UnscheduleFromRunLoop() {
        if (!isScheduled) return;

        try {
            HidNativeApi.IOHIDQueueUnscheduleFromRunLoop(queueRef, runLoop, CoreFoundation.RunLoopDefaultMode);
            HidNativeApi.IOHIDQueueStop(queueRef);
            CoreFoundation.CFRelease(runLoop);
        } catch { }
        // Reset even if the native calls threw, so the queue can be scheduled again.
        runLoop = IntPtr.Zero;
        isScheduled = false;
    }

    public bool TryReadNextValue(ref HidValue ev) {
        IntPtr nextElementRef;
        try {
            // A zero timeout returns at once; a zero result means no value is waiting.
            nextElementRef = HidNativeApi.IOHIDQueueCopyNextValueWithTimeout(queueRef, 0);
        } catch { return false; }

        if (nextElementRef == IntPtr.Zero) return false;

        ev.Initialize(nextElementRef);
        return true;
    }

    [MonoPInvokeCallback(typeof(QueueValueCallback))]
    private static void OnValueAvailable(IntPtr context, int result, IntPtr sender) {
        HidValueQueue t;
        // Lookup fails once Dispose has unregistered the ID, so later native callbacks do nothing.
        if (ObjectInstanceTracker.Default.TryGetInstance((uint)context.ToInt32(), out t)) {
            t.valueCallback(t);
        }
    }

    ~HidValueQueue() {
        Dispose(false);
    }

    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    private void Dispose(bool disposing) {
        if (disposed) return;
        // Native release and unregistering run only on an explicit Dispose; the finalizer path
        // only sets the disposed flag.
        if (disposing) {
            // Stop
            UnscheduleFromRunLoop();

            // Free resources
            if (queueRef != IntPtr.Zero) {
                CoreFoundation.CFRelease(queueRef);
                queueRef = IntPtr.Zero;
            }
            ObjectInstanceTracker.Default.Unregister(instanceId);
        }
        disposed = true;
    }

    public static HidValueQueue Create(IntPtr hidDeviceRef, uint queueDepth) {
        // Returning here means no tracker registration happens for a zero handle.
        if (hidDeviceRef == IntPtr.Zero) return null;
        try {
            return new HidValueQueue(hidDeviceRef, queueDepth);
        } catch {
            return null;
        }
    }
}
