/*
 * Sorts a device's HID elements into an X slot, a Y slot, a general list and a hat-switch list,
 * and wraps a native IOKit HID queue that reports value changes for elements added to it.
 * HidElementCollection sorts each offered element in TryAddElement, and GetAllElements flattens
 * the result in slot order, which can be passed to HidValueQueue.AddElements. A HidValueQueue
 * comes from Create, takes elements and a ready handler, and is then started on a run loop. The
 * native callback finds the queue by its tracker id and calls the handler, which can drain values
 * with TryReadValue. Stop and Dispose undo the scheduling and release the native references.
 */
using System;
using Rewired.Utils.Attributes;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using CFRunLoopRef = System.IntPtr;
using IOHIDDeviceRef = System.IntPtr;
using IOHIDQueueRef = System.IntPtr;
using IOHIDValueRef = System.IntPtr;

internal sealed class HidElementCollection
{
    /// <summary>
    /// Holds the first fixed-range element with Generic Desktop usage 0x30; later ones go to
    /// _buttons.
    /// </summary>
    private HidElement2 _feature;
    /// <summary>
    /// Holds the first fixed-range element with Generic Desktop usage 0x31; later ones go to
    /// _buttons.
    /// </summary>
    private HidElement2 _axis;
    /// <summary>
    /// Every other fixed-range element on a supported page, in the order it was added.
    /// </summary>
    private List<HidElement2> _buttons;
    /// <summary>
    /// Non-fixed-range elements that HidUsageTable reports as hat switches.
    /// </summary>
    private List<HidElement2> _hats;

    public HidElementCollection() {
        _feature = null;
        _axis = null;
        _buttons = new List<HidElement2>();
        _hats = new List<HidElement2>();
    }

    ~HidElementCollection() {
        Clear();
    }

    public void Clear() {
        _feature = null;
        _axis = null;
        _buttons = null;
        _hats = null;
    }

    // Adds the given element to the appropriate slot or list: X axis, Y axis, other elements, or secondary elements
    public bool TryAddElement(HidElement2 element) {

        HidUsage usage = element.Usage;
        ushort usagePage = usage.Page;

        if(!HidUsageTable.IsSupportedPage(usagePage)) return false;

        ushort usageId = usage.Id;
        bool added = false;

        // Fixed-range elements fill the X and Y slots or the other list. Other elements are kept
        // only if they are hat switches; any other element returns false.
        if(element.IsFixedRange) {

            // Any fixed-range element on another supported page, such as a button page, goes
            // straight to the general list.
            if(usagePage != 1) { // Generic Desktop
                _buttons.Add(element);
                return true;
            }

            switch(usageId) {

                case 0x30: // X
                    // Example: the first X on page 1 fills _feature; a second X on the same device
                    // lands in _buttons, so no axis is lost.
                    if(_feature == null) _feature = element;
                    else _buttons.Add(element);
                    added = true;
                    break;

                case 0x31: // Y
                    if(_axis == null) _axis = element;
                    else _buttons.Add(element);
                    added = true;
                    break;

                default:
                    _buttons.Add(element);
                    added = true;
                    break;
            }

        } else if(HidUsageTable.IsHatSwitch(usagePage, usageId)) {
            _hats.Add(element);
            added = true;
        }

        return added;
    }

    /// <summary>
    /// Builds a new list on each call in the order X, Y, general elements, then hats. The fields
    /// themselves are not exposed.
    /// </summary>
    public List<HidElement2> GetAllElements() {
        var elements = new List<HidElement2>();
        if(_feature != null) elements.Add(_feature);
        if(_axis != null) elements.Add(_axis);

        int buttonCount = _buttons.Count;
        for(int i = 0; i < buttonCount; i++)
            elements.Add(_buttons[i]);

        int hatCount = _hats.Count;
        for(int i = 0; i < hatCount; i++)
            elements.Add(_hats[i]);

        return elements;
    }

    public HidElement2 LeadingElement {
        get { return _feature; }
    }

    public HidElement2 TrailingElement {
        get { return _axis; }
    }

    /// <summary>
    /// Counts only the general list, matching the range of indexes that GetElement accepts.
    /// </summary>
    public int ElementCount {
        get {
            return _buttons.Count;
        }
    }

    public HidElement2 GetElement(int index) {
        return _buttons[index];
    }

    /// <summary>
    /// Counts the X and Y slots plus the general list but leaves out hats. Example: X, Y and three
    /// buttons give 5, whatever the number of hats.
    /// </summary>
    public int TotalElementCount {
        get {
            int count = _buttons.Count;
            if(_feature != null) count++;
            if(_axis != null) count++;

            return count;
        }
    }

    public int SecondaryElementCount {
        get {
            return _hats.Count;
        }
    }

    public HidElement2 GetSecondaryElement(int index) {
        return _hats[index];
    }

    public bool HasElements {
        get {
            if(_feature != null) return true;
            if(_axis != null) return true;
            if(_buttons.Count > 0) return true;
            if(_hats.Count > 0) return true;
            return false;
        }
    }

    /// <summary>
    /// Builds a readable dump with each usage in decimal and hex. For example, page 1 and usage 48
    /// print as "usagePage = 1 (0x1)" and "usage = 48 (0x30)". Null list entries are skipped, but
    /// their index still counts.
    /// </summary>
    public string Describe()
    {
        HidElement2 element;

        string description = "";
        if(_feature != null) {
            description = "    X Axis:\n        usagePage = " + _feature.Usage.Page +
" (0x" + _feature.Usage.Page.ToString("x") + ")\n        usage = " + _feature.Usage.Id +
" (0x" + _feature.Usage.Id.ToString("x") + ")\n";

        }

        if(_axis != null) {
            description = description + "    Y Axis:\n        usagePage = " + _axis.Usage.Page +
" (0x" + _axis.Usage.Page.ToString("x") + ")\n        usage = " + _axis.Usage.Id +
" (0x" + _axis.Usage.Id.ToString("x") + ")\n";
        }

        int count = _buttons.Count;
        for(int i = 0; i < count; i++) {
            element = _buttons[i];
            if(element == null) continue;
            description += "    Other Axis " + i + ":\n        usagePage = " + element.Usage.Page +
" (0x" + element.Usage.Page.ToString("x") + ")\n        usage = " + element.Usage.Id +
" (0x" + element.Usage.Id.ToString("x") + ")\n";
        }

        count = _hats.Count;
        for(int i = 0; i < count; i++) {
            element = _hats[i];
            if(element == null) continue;
            description += "    POV " + i + ":\n        usagePage = " + element.Usage.Page +
" (0x" + element.Usage.Page.ToString("x") + ")\n        usage = " + element.Usage.Id +
" (0x" + element.Usage.Id.ToString("x") + ")\n";
        }

        return description;
    }
}

internal sealed class HidValueQueue:IDisposable
{
    /// <summary>
    /// The native queue handle. It is zero before creation and after disposal.
    /// </summary>
    private IOHIDQueueRef _queue;
    /// <summary>
    /// The run loop is retained while the queue is scheduled on it. Stop releases it and resets it
    /// to zero.
    /// </summary>
    private CFRunLoopRef _runLoop;
    private bool _started;
    private Action<HidValueQueue> _readyHandler;
    /// <summary>
    /// The id that ObjectInstanceTracker gives this object. It is passed to native code as the
    /// callback context, so the static callback can find this instance again.
    /// </summary>
    private readonly uint _instance;
    /// <summary>
    /// Keeping the delegate in a field keeps it reachable for as long as the native queue holds its
    /// function pointer.
    /// </summary>
    private ValueAvailableCallback _valueAvailableCallback;

    #region Alloc/Init/Dispose

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ValueAvailableCallback(IntPtr context, int result, IntPtr sender);

    private HidValueQueue(IOHIDDeviceRef hidDeviceRef, uint size) {
        _instance = Rewired.Utils.Classes.Utility.ObjectInstanceTracker.Default.Register(this);

        try {
            if(hidDeviceRef == IntPtr.Zero) throw new ArgumentNullException("hidDeviceRef");

            // Create the queue object
            _queue = IOHidNative.IOHIDQueueCreate(CoreFoundationNative2.NullHandle, hidDeviceRef, (ArrayIndex)(int)size, 0u);
            // A zero queue is an error here and construction fails.
            if(_queue == IntPtr.Zero) throw new Exception("Could not create HID queue.");
            if(_queue != IntPtr.Zero) {
                IOHidNative.RegisterQueue(hidDeviceRef, _queue);
            }
        } catch {
            Rewired.Logger.LogWarning("Error creating HID queue!");
            Dispose();
            throw;
        }
    }

    ~HidValueQueue() {
        Dispose(false);
    }

    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    private bool _disposed;
    /// <summary>
    /// The finalizer path only marks the object as disposed. Stopping, releasing the queue and
    /// unregistering happen only on an explicit Dispose.
    /// </summary>
    private void Dispose(bool disposing) {
        if(_disposed) return;

        if(disposing) {
            Stop();

            if(_queue != IntPtr.Zero) {
                CoreFoundationNative2.CFRelease(_queue);
                _queue = IntPtr.Zero;
            }

            Rewired.Utils.Classes.Utility.ObjectInstanceTracker.Default.Unregister(_instance);
        }

        _disposed = true;
    }

    // Static functions

    public static HidValueQueue Create(IOHIDDeviceRef hidDevice, uint size) {
        // Returns null instead of throwing, both for a zero device handle and for any failure in
        // the constructor.
        if(hidDevice == IntPtr.Zero) return null;
        try {
            return new HidValueQueue(hidDevice, size);
        } catch {
            return null;
        }
    }

    #endregion

    #region Properties

    public bool IsStarted {
        get { return _started; }
    }

    #endregion

    #region Public Functions

    // Set values that we can use to determine which elements are active
    public void AddElement(HidElement2 value) {

        if(value == null) return;
        // Elements without a native reference are skipped. Errors from the native add are
        // swallowed, so a bad element does not stop the others.
        if(value.ElementRef == IntPtr.Zero) return;

        try {
            IOHidNative.IOHIDQueueAddElement(_queue, value.ElementRef);
        } catch {
        }
    }

    public void AddElements(List<HidElement2> elements) {
        AddElements(elements, false);
    }

    public void AddElements(List<HidElement2> elements, bool addChildren) {
        if(elements == null) return;

        HidElement2 e;
        int count = elements.Count;

        for(int i = 0; i < count; i++) {
            e = elements[i];
            AddElement(e);
            // Recurses through the one-argument overload, which passes false. Only direct children
            // are added, not grandchildren.
            if(addChildren) AddElements(e.Children);
        }
    }

    public void SetValueCallback(Action<HidValueQueue> callback) {
        _readyHandler = callback;
    }

    // Start reading values from the input device on the current run loop
    public void StartOnCurrentRunLoop() {
        try {
            StartOnRunLoop(CoreFoundationNative2.CFRunLoopGetCurrent());
        } catch {
        }
    }

    // Start reading values from the input device on the given run loop
    public void StartOnRunLoop(CFRunLoopRef runLoop) {
        // Calling start again while running does nothing. Call Stop first to move the queue to
        // another run loop.
        if(_started) return;

        // Retain the CFRunLoop
        try {
            _runLoop = CoreFoundationNative2.CFRetain(runLoop);
        } catch {
            return;
        }

        if(_valueAvailableCallback == null) {
            _valueAvailableCallback = new ValueAvailableCallback(ValueAvailable);
        }

        try {
            // Register async notification on queue
            IOHidNative.IOHIDQueueRegisterValueAvailableCallback(_queue, Marshal.GetFunctionPointerForDelegate(_valueAvailableCallback), new IntPtr((int)_instance));

            // Schedule this queue on the CFRunLoop instance
            IOHidNative.IOHIDQueueScheduleWithRunLoop(_queue, _runLoop, CoreFoundationNative2.DefaultRunLoopMode);

            // Enable the queue
            IOHidNative.IOHIDQueueStart(_queue);
        } catch {
            if(_runLoop != IntPtr.Zero) CoreFoundationNative2.CFRelease(_runLoop);
            return;
        }

        // This is set only when every native step succeeded. If a step fails, the queue stays
        // marked as not started, so a later Stop does nothing.
        _started = true;
    }

    // Stop reading values from the input device
    public void Stop() {
        if(!_started) return;

        try {
            // Unschedule this queue from the CFRunLoop instance
            IOHidNative.IOHIDQueueUnscheduleFromRunLoop(_queue, _runLoop, CoreFoundationNative2.DefaultRunLoopMode);

            // Stop queing
            IOHidNative.IOHIDQueueStop(_queue);

            // Release the CFRunLoop
            CoreFoundationNative2.CFRelease(_runLoop);
        } catch {
        }

        _runLoop = IntPtr.Zero;
        _started = false;
    }

    /// <summary>
    /// Polls with a zero timeout, so the call never blocks. It returns false when the queue is
    /// empty or the native call throws. On success, the copied value is handed to hidValue.Attach.
    /// </summary>
    public bool TryReadValue(ref HidValue hidValue) {

        IOHIDValueRef valueRef;
        try {
            valueRef = IOHidNative.IOHIDQueueCopyNextValueWithTimeout(_queue, 0);
        }
        catch {
            return false;
        }

        if(valueRef == IntPtr.Zero) return false;
        hidValue.Attach(valueRef);
        return true;
    }

    #endregion

    #region Event Handlers

    /// <summary>
    /// The callback is static because native code calls it through a function pointer. If the id is
    /// no longer registered, for example after Dispose, the notification is ignored.
    /// </summary>
    [MonoPInvokeCallback(typeof(ValueAvailableCallback))]
    private static void ValueAvailable(IntPtr context, int result, IntPtr sender) {
        HidValueQueue instance;
        if(Rewired.Utils.Classes.Utility.ObjectInstanceTracker.Default.TryGetInstance<HidValueQueue>((uint)context.ToInt32(), out instance)) {
            instance._readyHandler(instance);
        }
    }

    #endregion
}
