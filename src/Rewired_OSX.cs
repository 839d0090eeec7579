/*
 * Listens for HID input reports from one native device through IOKit and CoreFoundation and
 * forwards them to managed subscribers; two small interop structs follow. Start creates a native
 * report buffer and a callback delegate, registers both with the device, then schedules the device
 * on the calling thread's run loop. Stop undoes these steps in reverse. Native code calls the
 * static OnInput with a tracker id as context. OnInput maps that id back to the listener and
 * invokes its InputReceived handlers with the report pointer, the length and ReInput.realTime.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Rewired;
using Rewired.Utils.Attributes;
using Rewired.Utils.Classes.Data;
using Rewired.Utils.Classes.Utility;

internal sealed class HidDeviceInputListener : IDisposable {
    private readonly IntPtr _deviceRef;
    private readonly int _maxInputReportSize;
    /// <summary>
    /// Id from ObjectInstanceTracker. It is the only link native callbacks have back to this
    /// instance, since it travels as the context pointer.
    /// </summary>
    private readonly uint _objRef;
    private IntPtr _runLoop;
    private NativeBuffer _inputReportBuffer;
    /// <summary>
    /// Held in a field so the delegate stays reachable while native code holds its function
    /// pointer; a delegate kept only in a temporary could be garbage collected.
    /// </summary>
    private IOHidManagerNative.IOHIDDeviceInputReportCallback _inputReportCallback;
    private bool _started;
    private HidDeviceInputListener.InputReportHandler _onInput;
    private bool _disposed;
    public event HidDeviceInputListener.InputReportHandler InputReceived {
        add {
            HidDeviceInputListener.InputReportHandler oldValue, newValue;
            HidDeviceInputListener.InputReportHandler currentValue = _onInput;
            // Lock-free update: read the handler list, combine it with the new handler, and swap
            // the result in only if no other thread changed it meanwhile. Otherwise retry with the
            // value CompareExchange returned.
            do {
                oldValue = currentValue;
                newValue = (HidDeviceInputListener.InputReportHandler)Delegate.Combine(oldValue, value);
                currentValue = Interlocked.CompareExchange(ref _onInput, newValue, oldValue);
            } while (currentValue != oldValue);
        }
        remove {
            HidDeviceInputListener.InputReportHandler oldValue, newValue;
            HidDeviceInputListener.InputReportHandler currentValue = _onInput;
            // Same retry loop as add, using Delegate.Remove; removing a handler that was never
            // added leaves the list unchanged.
            do {
                oldValue = currentValue;
                newValue = (HidDeviceInputListener.InputReportHandler)Delegate.Remove(oldValue, value);
                currentValue = Interlocked.CompareExchange(ref _onInput, newValue, oldValue);
            } while (currentValue != oldValue);
        }
    }
    public HidDeviceInputListener(IntPtr deviceRef, int maxInputReportSize) {
        _deviceRef = deviceRef;
        _maxInputReportSize = maxInputReportSize;
        _objRef = ObjectInstanceTracker.Default.Register(this);
    }
    public void Prepare() {
    }
    public void Start() {
        // A zero device handle makes Start do nothing; a second call after a successful start also
        // does nothing.
        if (_deviceRef == IntPtr.Zero) return;
        if (_started) return;
        try
        {
            // Order matters: the buffer and delegate must exist before they are handed to the
            // device. Scheduling comes last so reports only arrive once the callback is in place.
            // Any failure or exception leaves _started false.
            if (!RegisterReport()) return;
            if (!RegisterCallback()) return;
            if (!RunLoop_Schedule()) return;
        }
        catch (Exception)
        {
            return;
        }
        _started = true;
    }
    public void Stop() {
        if (_deviceRef == IntPtr.Zero) return;
        if (!_started) return;
        try {
            // Teardown runs in the reverse order of Start. Exceptions are swallowed and the
            // listener is marked stopped either way.
            RunLoop_Unschedule();
            UnregisterCallback();
            UnregisterReport();
        } catch (Exception) {
        }
        _started = false;
    }
    private bool RegisterReport() {
        try {
            if (_inputReportBuffer == null) _inputReportBuffer = new NativeBuffer(_maxInputReportSize);
            if (_inputReportCallback == null) _inputReportCallback = new IOHidManagerNative.IOHIDDeviceInputReportCallback(OnInput);
        } catch (Exception) {
            return false;
        }
        return true;
    }
    private bool UnregisterReport() {
        try {
            if (_inputReportBuffer != null) {
                _inputReportBuffer.Dispose();
                _inputReportBuffer = null;
            }
            if (_inputReportCallback != null) _inputReportCallback = null;
        } catch (Exception) {
            return false;
        }
        return true;
    }
    private bool RegisterCallback() {
        try {
            IOHidManagerNative.IOHIDDeviceRegisterInputReportCallback(
                _deviceRef,
                (IntPtr)_inputReportBuffer,
                (CfIndex)_inputReportBuffer.Length,
                _inputReportCallback,
                new IntPtr((int)_objRef));
        } catch {
            return false;
        }
        return true;
    }
    private bool UnregisterCallback() {
        try {
            // Passes a zero buffer, zero length, null callback and zero context in place of the
            // values RegisterCallback used.
            IOHidManagerNative.IOHIDDeviceRegisterInputReportCallback(
                _deviceRef,
                IntPtr.Zero,
                (CfIndex)0,
                null,
                IntPtr.Zero);
        } catch {
            return false;
        }
        return true;
    }
    private bool RunLoop_Schedule() {
        if (_deviceRef == IntPtr.Zero) return false;
        IntPtr runLoop;
        try {
            // Takes the run loop of the thread calling Start, so reports are delivered when that
            // run loop runs.
            runLoop = CoreFoundationNative.CFRunLoopGetCurrent();
        } catch {
            return false;
        }
        try {
            // Retained so the run loop reference stays valid until RunLoop_Unschedule releases it.
            _runLoop = CoreFoundationNative.CFRetain(runLoop);
        } catch {
            return false;
        }
        try {
            IOHidManagerNative.IOHIDDeviceScheduleWithRunLoop(_deviceRef, _runLoop, CoreFoundationNative.kCFRunLoopCommonModes);
        } catch {
            // must release stored runLoop object before returning
            if (_runLoop != IntPtr.Zero) CoreFoundationNative.CFRelease(_runLoop);
            return false;
        }
        return true;
    }
    private bool RunLoop_Unschedule() {
        if (_deviceRef == IntPtr.Zero) return false;
        if (_runLoop == IntPtr.Zero) return false;
        try {
            // Must use the same run loop and mode that RunLoop_Schedule used.
            IOHidManagerNative.IOHIDDeviceUnscheduleFromRunLoop(_deviceRef, _runLoop, CoreFoundationNative.kCFRunLoopCommonModes);
        } catch {
            return false;
        }
        // unretain
        try {
            CoreFoundationNative.CFRelease(_runLoop);
        } catch {
            return false;
        }
        return true;
    }
    /// <summary>
    /// Static because native code calls it through a function pointer; the instance is found from
    /// the context id instead of a captured reference.
    /// </summary>
    [MonoPInvokeCallback(typeof(IOHidManagerNative.IOHIDDeviceInputReportCallback))]
    private static void OnInput(IntPtr context, int result, IntPtr sender, HidDictionaryKeys.IOHIDReportType type, uint reportId, IntPtr report, CfIndex reportLength) {
        if (result != 0) return; // status is not okay
        if ((int)reportLength <= 0) return; // no data can't be used by Rewired
        if (report == IntPtr.Zero) return; // an invalid report cannot be used by Rewired
        if (type != HidDictionaryKeys.IOHIDReportType.Input) return;
        // context contains nativeRef to the HidDeviceInputListener instance
        // use nativeRef value to find the corresponding HidDeviceInputListener object
        HidDeviceInputListener listener;
        // Once Dispose has unregistered the id, lookups fail and the report is dropped.
        if (!ObjectInstanceTracker.Default.TryGetInstance<HidDeviceInputListener>((uint)context.ToInt32(), out listener)) return; // no longer registered
        // call the InputReceived delegate if valid
        HidDeviceInputListener.InputReportHandler onInput = listener._onInput;
        if (onInput == null) return;
        onInput(reportId, report, (int)reportLength, ReInput.realTime);
    }
    ~HidDeviceInputListener() {
        // The finalizer path only marks the object disposed; Stop and tracker unregistration run
        // only through Dispose().
        Dispose(false);
    }
    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    private void Dispose(bool disposing) {
        if (_disposed) return; // object already disposed
        if (disposing) {
            Stop();
            ObjectInstanceTracker.Default.Unregister(_objRef);
        }
        _disposed = true;
    }
    public delegate void InputReportHandler(uint reportId, IntPtr report, int reportLength, double timestamp);
}

/// <summary>
/// Pointer-sized integer: a single IntPtr in sequential layout, so it takes 4 bytes in a 32-bit
/// process and 8 bytes in a 64-bit one.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct NativeIndex
{
    private IntPtr _value;

    /// <summary>
    /// In a 64-bit process ToInt32 throws OverflowException when the value is outside the int
    /// range; AsLong does not.
    /// </summary>
    public int AsInt { get { return _value.ToInt32(); } }
    public long AsLong { get { return _value.ToInt64(); } }

    private NativeIndex(IntPtr value)
    {
        _value = value;
    }
    public static implicit operator int(NativeIndex index) { return index._value.ToInt32(); }
    public static implicit operator NativeIndex(int value) { return new NativeIndex(new IntPtr(value)); }
    public static implicit operator long(NativeIndex index) { return index._value.ToInt64(); }
    /// <summary>
    /// Equality compares raw values; null or a boxed value of any other type is unequal.
    /// </summary>
    public override bool Equals(object obj)
    {
        if (obj == null) return false;
        if (!(obj is NativeIndex)) return false;
        var c = (NativeIndex)obj;
        return _value == c._value;
    }
    public bool Matches(NativeIndex p) { return _value == p._value; }
    public override int GetHashCode() { return _value.GetHashCode();  }
}

/// <summary>
/// Pairs a native handle with a name. CharSet.Ansi makes the string marshal as a narrow character
/// pointer when the struct is marshaled.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
internal struct DeviceHandle
{

    private IntPtr _handle;
    private string _csString;

    public IntPtr Handle { get { return _handle; } }
    public string DeviceName { get { return _csString; } }

    public DeviceHandle(IntPtr handle, string csString)
    {
        _handle = handle;
        _csString = csString;
    }

    /// <summary>
    /// These implicit conversions let a DeviceHandle be used wherever either the pointer or the
    /// name is expected.
    /// </summary>
    public static implicit operator IntPtr(DeviceHandle obj) { return obj._handle; }
    public static implicit operator string(DeviceHandle obj) { return obj._csString; }
}
