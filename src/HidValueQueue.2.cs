using System;
using System.Collections.Generic;

using Rewired;
using Rewired.Utils.Attributes;
using Rewired.Utils.Classes;

/// <summary>
/// Wraps an IOKit HID value queue for one device and forwards its "value available" callbacks to a
/// managed handler through an instance key, not a managed pointer.
/// </summary>
internal sealed class HidValueQueue : IDisposable {
    #region Variables

    private IntPtr _hidQueueRef = IntPtr.Zero;
    private IntPtr _eventLoopRunRef = IntPtr.Zero;
    private uint _objectInstanceKey = 0u;

    private bool _eventLoopRunning = false;

    private Action<HidValueQueue> _eventHandler;
    private ValueAvailableCallback _eventLoopCallback = null;

    #endregion


    #region Constructors

    private HidValueQueue(IntPtr hidDeviceRef, uint queueDepth) {
        // Registered first so the catch can always call Dispose, which unregisters this key even
        // when queue creation fails.
        _objectInstanceKey = Utility.ObjectInstanceTracker.Default.Register(this);
        try {
            if(hidDeviceRef == IntPtr.Zero) throw new ArgumentNullException("hidDeviceRef");
            // A depth of 0x80000000 or more becomes negative after the int cast.
            _hidQueueRef = HidApi.IOHIDQueueCreate(CoreFoundationNative.kCFAllocatorDefault, hidDeviceRef, CFNumericHelper.ToCFIndex((int)queueDepth), 0u);
            if(_hidQueueRef != IntPtr.Zero) {
                // Only reached when the queue was created; a null queue ref is kept and later
                // native calls receive IntPtr.Zero.
                HidApi.IOHIDQueueSetDelegateCallback(hidDeviceRef, _hidQueueRef);
            }
        } catch {
            Logger.LogWarning("Error creating HID queue!");
            this.Dispose();
            throw;
        }
    }

    #endregion


    #region Properties

    /// <summary>
    /// Gets if the device queue is running.
    /// </summary>
    public bool IsRunning { get { return _eventLoopRunning; } }

    #endregion


    #region Public Methods

    /// <summary>
    /// Adds an HID elemenet to the queue.
    /// </summary>
    /// <param name="cfHIDElement">element to add</param>
    public void AddElement(HidElement cfHIDElement) {
        if(cfHIDElement == null) return;
        if(cfHIDElement.ElementRef == IntPtr.Zero) return;
        try {
            HidApi.IOHIDQueueAddElement(_hidQueueRef, cfHIDElement.ElementRef);
        } catch { } // Ignore errors, like adding an element that already exists in the queue.
    }

    /// <summary>
    /// Adds a list of HID elments to the queue.
    /// </summary>
    /// <param name="cfHIDElements">list of elements to add</param>
    public void AddElements(List<HidElement> cfHIDElements) {
        AddElementsRecursive(cfHIDElements, false);
    }

    /// <summary>
    /// Adds a list of HID elments to the queue.
    /// </summary>
    /// <param name="cfHIDElements">list of elements to add</param>
    /// <param name="recursive">Add children too.</param>
    public void AddElementsRecursive(List<HidElement> cfHIDElements, bool recursive) {
        if(cfHIDElements == null) return;
        for(int i = 0; i < cfHIDElements.Count; i++) {
            HidElement element = cfHIDElements[i];
            this.AddElement(element);
            if(recursive) {
                this.AddElementsRecursive(element.Children, true);
            }
        }
    }

    /// <summary>
    /// Sets the event handler to be called when a value is available in the queue.
    /// </summary>
    /// <param name="eventHandler">event handler</param>
    public void SetAvailableHandler(Action<HidValueQueue> eventHandler) {
        _eventHandler = eventHandler;
    }

    /// <summary>
    /// Schedule on the current thread's run loop
    /// </summary>
    public void Start() {
        try {
            this.StartOnRunLoop(CoreFoundationNative.CFRunLoopGetCurrent());
        } catch { }
    }

    /// <summary>
    /// Schedule on a thread's run loop
    /// </summary>
    /// <param name="eventLoopRunRef">Reference to the run loop to schedule on</param>
    public void StartOnRunLoop(IntPtr eventLoopRunRef) {
        if(_eventLoopRunning) return;
        try {
            _eventLoopRunRef = CoreFoundationNative.CFRetain(eventLoopRunRef);
        } catch {
            return;
        }

        // The delegate is kept in a field so the collector cannot reclaim it while native code
        // still holds its function pointer.
        if(_eventLoopCallback == null) _eventLoopCallback = new ValueAvailableCallback(EventCallback);

        try {
            // The context is the tracker key, not a GCHandle, so the static callback can look up
            // the instance safely after it has been unregistered.
            HidApi.IOHIDQueueRegisterValueAvailableCallback(_hidQueueRef, System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate<ValueAvailableCallback>(_eventLoopCallback), new IntPtr((int)_objectInstanceKey));
            // Scheduling and starting happen only after the callback is registered, so no value
            // arrives without a handler.
            HidApi.IOHIDQueueScheduleWithRunLoop(_hidQueueRef, _eventLoopRunRef, CoreFoundationNative.kCFRunLoopDefaultMode);
            HidApi.IOHIDQueueStart(_hidQueueRef);
        } catch {
            // Undoes the CFRetain above so a failed start leaks no run loop reference, and leaves
            // the queue not running.
            if(_eventLoopRunRef != IntPtr.Zero) CoreFoundationNative.CFRelease(_eventLoopRunRef);
            return;
        }
        _eventLoopRunning = true;
    }

    /// <summary>
    /// Unschedule from the run loop
    /// </summary>
    public void Stop() {
        // Stop is a no-op unless StartOnRunLoop fully succeeded, which keeps the run loop retain
        // and release balanced.
        if(!_eventLoopRunning) return;
        try {
            HidApi.IOHIDQueueUnscheduleFromRunLoop(_hidQueueRef, _eventLoopRunRef, CoreFoundationNative.kCFRunLoopDefaultMode);
            HidApi.IOHIDQueueStop(_hidQueueRef);
            CoreFoundationNative.CFRelease(_eventLoopRunRef);
        } catch { } // Ignore errors for releasing.
        _eventLoopRunRef = IntPtr.Zero;
        _eventLoopRunning = false;
    }

    /// <summary>
    /// Gets the latest event for the element in the queue.
    /// </summary>
    /// <param name="cfHIDValue">output</param>
    /// <returns>if got an event or not</returns>
    public bool TryReadNextValue(ref HidValue cfHIDValue) {
        IntPtr eventRef;
        try {
            // A zero timeout makes this a non-blocking poll; the copied value is handed to
            // cfHIDValue, which then owns it.
            eventRef = HidApi.IOHIDQueueCopyNextValueWithTimeout(_hidQueueRef, 0);
        } catch {
            return false;
        }
        if(eventRef == IntPtr.Zero) return false;
        cfHIDValue.SetValueRef(eventRef);
        return true;
    }

    [MonoPInvokeCallback(typeof(ValueAvailableCallback))]
    private static void EventCallback(IntPtr eventLoopCallback, Int32 result, IntPtr sender) {
        HidValueQueue instance;
        // A key that is no longer registered, after Dispose, is silently ignored.
        if(Utility.ObjectInstanceTracker.Default.TryGetInstance<HidValueQueue>((uint)eventLoopCallback.ToInt32(), out instance)) {
            // Throws NullReferenceException if no handler was set with SetAvailableHandler before
            // Start.
            instance._eventHandler(instance);
        }
    }

    ~HidValueQueue() {
        Dispose(false);
    }

    #endregion

    #region IDisposable

    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    private bool _disposed = false;
    /// <summary>
    /// Native cleanup runs only on explicit Dispose; the finalizer path just marks the object
    /// disposed.
    /// </summary>
    private void Dispose(bool disposing) {
        if(_disposed) return;
        if(disposing) {
            this.Stop();
            if(_hidQueueRef != IntPtr.Zero) {
                CoreFoundationNative.CFRelease(_hidQueueRef);
                _hidQueueRef = IntPtr.Zero;
            }
            Utility.ObjectInstanceTracker.Default.Unregister(_objectInstanceKey);
        }
        _disposed = true;
    }

	#endregion


	#region Static Functions

	/// <summary>
	/// Creates a device queue.
	/// </summary>
	/// <param name="hidDeviceRef">device to create the queue for</param>
	/// <param name="queueDepth">queue depth size</param>
	/// <returns>device queue</returns>
	public static HidValueQueue Create(IntPtr hidDeviceRef, uint queueDepth) {
        // Returns null instead of throwing, both for a null device and for any failure in the
        // constructor.
        if(hidDeviceRef == IntPtr.Zero) return null;
        try {
            return new HidValueQueue(hidDeviceRef, queueDepth);
        } catch {
            return null;
        }
    }

	#endregion


	[System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
	private delegate void ValueAvailableCallback(IntPtr context, Int32 result, IntPtr sender);
}
