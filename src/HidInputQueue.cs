/*
 * Wraps a native IOHID value queue for one device. Create builds it, AddElement and AddElements
 * pick which elements report into it, and ScheduleOnRunLoop registers a native callback and starts
 * delivery. The native callback gets only an ObjectInstanceTracker id. OnValueAvailable maps that
 * id back to the instance and invokes the handler stored by SetValueAvailableCallback, and
 * TryReadValue pulls queued values one at a time without blocking. Dispose stops scheduling,
 * releases the queue and unregisters the id.
 */
using System;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Utils;
using Rewired.Utils.Classes.Utility;
using Rewired.Utils.Attributes;

// Wraps an IOHIDQueueRef
sealed class HidInputQueue : System.IDisposable {

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate void ValueAvailableCallback(nint context, int result, nint sender);

	private nint queue, eventSource;
	private bool isRunning;
    private Action<HidInputQueue> queueCallback;

    private readonly uint objectInstanceId;
    /// <summary>
    /// Kept in a field so the delegate stays referenced while native code holds its function
    /// pointer.
    /// </summary>
    private ValueAvailableCallback callbackDelegate;
    private bool disposed;

	private HidInputQueue(nint hidDeviceRef, uint size) {
        // Registering first yields the id used as callback context, and lets the catch block's
        // Dispose unregister it.
        this.objectInstanceId = ObjectInstanceTracker.Default.Register(this);

        try {
            if (hidDeviceRef == IntPtr.Zero) throw new ArgumentNullException("hidDeviceRef");
            queue = IOHidNative.IOHIDQueueCreate(
                CoreFoundation.Null,
                hidDeviceRef,
                (CfIndex)(int)size,
                0u
            );
            // A null queue is not treated as an error here, and the object is still constructed.
            if (queue != IntPtr.Zero) {
                IOHidNative.RegisterQueue(hidDeviceRef, queue);
            }
        }
        catch {
            // Logs, then disposes to drop the tracker registration, then rethrows so Create
            // returns null.
            Logger.LogWarning("Error creating HID queue!");
            Dispose();
            throw;
        }
	}

	/// <summary>
	/// Null elements and elements without a native ref are skipped, and native errors are
	/// swallowed.
	/// </summary>
	public void AddElement(HidElement element) {
		if(element == null) return;
        if (element.ElementRef == IntPtr.Zero) return;
        try {
            IOHidNative.IOHIDQueueAddElement(queue, element.ElementRef);
        }
        catch { }
	}

	public void AddElements(System.Collections.Generic.List<HidElement> elements) {
        this.AddElements(elements, false);
	}

    public void AddElements(System.Collections.Generic.List<HidElement> elements, bool includeCollectionElements) {

        if (elements == null) return;

        for (int i = 0; i < elements.Count; i++) {
            var element = elements[i];
            this.AddElement(element);

            // This calls the one-argument overload, so only direct children are added. For
            // example, a collection's grandchildren are not added.
            if (includeCollectionElements) this.AddElements(element.Children);
        }
    }

    public void SetValueAvailableCallback(Action<HidInputQueue> eventCB) {
		queueCallback = eventCB;
	}

	// Start event scheduling on the current run loop
	public void ScheduleOnCurrentRunLoop() {
        try {
            ScheduleOnRunLoop(CoreFoundation.CFRunLoopGetCurrent());
        } catch { }
	}

    public void ScheduleOnRunLoop(nint runLoopRef) {

		// Scheduling again while running does nothing.
		if(isRunning) {
			return;
		}

        // Retain
        try {
            // The run loop is retained into eventSource and released by UnscheduleFromRunLoop or
            // by the failure path below.
            eventSource = CoreFoundation.CFRetain(runLoopRef); 
        } catch {
            return;
        }

        if (callbackDelegate == null) callbackDelegate = new ValueAvailableCallback(OnValueAvailable);

        try {
            // The context is the tracker id widened to a pointer rather than an object handle, so
            // the callback resolves the instance by lookup.
            IOHidNative.IOHIDQueueRegisterValueAvailableCallback(queue, Marshal.GetFunctionPointerForDelegate(callbackDelegate), new IntPtr((int)objectInstanceId));
            IOHidNative.IOHIDQueueScheduleWithRunLoop(queue, eventSource, CoreFoundation.RunLoopDefaultMode);
            IOHidNative.IOHIDQueueStart(queue);
        }
        catch {  // Release Event source
            // Undoes the retain and leaves isRunning false, so a later call can try again.
            if (eventSource != IntPtr.Zero) CoreFoundation.CFRelease(eventSource);
            return;
        }

		isRunning = true;
	}

    [MonoPInvokeCallback(typeof(ValueAvailableCallback))]
    private static void OnValueAvailable(nint context, int result, nint sender) {
        HidInputQueue source;
        // Ids that are no longer registered, for example after Dispose, make the callback return
        // without doing anything.
        if (!ObjectInstanceTracker.Default.TryGetInstance((uint)context.ToInt32(), out source)) return;
        source.queueCallback(source);
    }

    // De-activate event scheduling
    public void UnscheduleFromRunLoop() {

		if(!isRunning) {
			return;
		}

        try {
            IOHidNative.IOHIDQueueUnscheduleFromRunLoop(queue, eventSource, CoreFoundation.RunLoopDefaultMode);
            IOHidNative.IOHIDQueueStop(queue);
            CoreFoundation.CFRelease(eventSource);
        }
        catch { }

		// Cleared even if the native calls threw, so the queue always counts as stopped
		// afterwards.
		eventSource = IntPtr.Zero;
		isRunning = false;
	}

    public bool TryReadValue(ref HidValue axisValue) {
        nint valueRef;
        try {
            // A timeout of zero returns at once instead of waiting for a value.
            valueRef = IOHidNative.IOHIDQueueCopyNextValueWithTimeout(queue, 0d); // Returns NULL if there are no events in the queue
        }
        catch {
            return false;
        }

		if(valueRef == IntPtr.Zero) return false;

        // Under the Core Foundation copy rule the caller owns this ref, and it is handed to
        // axisValue.
        axisValue.Attach(valueRef);
        return true;
	}

    ~HidInputQueue(){ Dispose(false); }
	public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    private void Dispose(bool disposing) {
        if(this.disposed) return;
        // On the finalizer path only the flag is set, and native cleanup and tracker unregistering
        // are skipped.
        if(disposing) {
			UnscheduleFromRunLoop ();
            if(queue != IntPtr.Zero) { CoreFoundation.CFRelease(queue); queue = IntPtr.Zero; }
            ObjectInstanceTracker.Default.Unregister(this.objectInstanceId);
        }
        this.disposed = true;
	}

	/// <summary>
	/// Returns null for a null device and for any exception thrown while constructing.
	/// </summary>
	public static HidInputQueue Create(nint deviceRef, uint size) {
        if (deviceRef == IntPtr.Zero) return null;
        try {
            return new HidInputQueue(deviceRef, size);
        }
        catch {
            return null;
        }
	}
}
