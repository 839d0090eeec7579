/*
 * Connects one HID device to the run loop of the thread that calls Start and relays its input
 * reports to subscribers of InputReceived. Start allocates a report buffer, registers a static
 * native callback with an integer context id from the instance registry, and schedules the device
 * on the default run-loop mode. Stop undoes those steps in reverse. The static callback maps the
 * context id back to this object and invokes the event. _isRegistered tracks whether the
 * registration is active.
 */
using System;
using Rewired;
using Rewired.Utils.Attributes;
using Rewired.Utils.Classes.Data;
using Rewired.Utils.Classes.Utility;

#region HID input report listener

/// <summary>
/// Receives input reports from a HID device on the current run loop.
/// </summary>
internal sealed class HidInputReportListener
	: IDisposable {

	/// <summary>
	/// report is a native pointer to reportLength bytes. timestamp is taken from ReInput.realTime
	/// when the callback runs.
	/// </summary>
	public delegate void InputReportDelegate(uint reportId, IntPtr report, int reportLength, double timestamp);

	private readonly IntPtr _deviceRef;
	private readonly int _maxInputReportSize;
	/// <summary>
	/// This id, not a pinned handle to this object, travels through native code as the callback
	/// context.
	/// </summary>
	private readonly uint context;

	private IntPtr _runLoop;
	private NativeBuffer _inputReportBuffer;
	/// <summary>
	/// Holding the delegate in a field keeps it reachable while native code holds the function
	/// pointer derived from it.
	/// </summary>
	private IOHidNative.InputReportCallback _inputReportCallback;
	private bool _isRegistered;
	private InputReportDelegate _callback;
	private bool _isDisposed;

	/// <summary>
	/// Compare-and-swap loops, so concurrent subscribe and unsubscribe calls cannot overwrite each
	/// other. The loop retries whenever another thread changed _callback after it was read.
	/// </summary>
	public event InputReportDelegate InputReceived {
		add {
			InputReportDelegate initialValue, newValue, a = this._callback;
			do {
				initialValue = a;
				newValue = initialValue + value;
				a = System.Threading.Interlocked.CompareExchange(ref this._callback, newValue, initialValue);
			} while(a != initialValue);
		}
		remove {
			InputReportDelegate initialValue, newValue, a = this._callback;
			do {
				initialValue = a;
				newValue = initialValue - value;
				a = System.Threading.Interlocked.CompareExchange(ref this._callback, newValue, initialValue);
			} while(a != initialValue);
		}
	}

	public HidInputReportListener(IntPtr deviceRef, int maxInputReportSize) {
		_deviceRef = deviceRef;
		_maxInputReportSize = maxInputReportSize;
		context = ObjectInstanceTracker.Default.Register(this);
	}

	~HidInputReportListener() {
		Release(false);
	}

	public void Dispose() {
		Release(true);
		GC.SuppressFinalize(this);
	}

	/// <summary>
	/// Only explicit disposal stops the device and unregisters the id. The finalizer path just
	/// marks the object disposed. _isDisposed makes repeated calls do nothing.
	/// </summary>
	private void Release(bool disposing) {
		if(_isDisposed) return;
		if(disposing) {
			// Stop receiving input reports
			Stop();
			// Unregister instance
			ObjectInstanceTracker.Default.Unregister(context);
		}
		_isDisposed = true;
	}

	public void Prepare() {
	}

	/// <summary>
	/// Must run on the thread whose run loop should deliver reports, because the current loop is
	/// captured here. A failed step returns with _isRegistered false, so Start may be called again.
	/// </summary>
	public void Start() {
		if(_deviceRef == IntPtr.Zero) return;
		if(_isRegistered) return;
		try {
			if(!CreateBuffer()) return;
			if(!RegisterInputReportCallback()) return;
			if(!ScheduleWithRunLoop()) return;
		} catch(Exception) {
			return;
		}
		_isRegistered = true;
	}

	/// <summary>
	/// Unschedules first, so no report can arrive after the callback and buffer go away.
	/// _isRegistered is cleared even if a step throws.
	/// </summary>
	public void Stop() {
		if(_deviceRef == IntPtr.Zero) return;
		if(!_isRegistered) return;
		try {
			UnscheduleFromRunLoop();
			UnregisterInputReportCallback();
			DisposeBuffer();
		} catch(Exception) { }
		_isRegistered = false;
	}

	private bool CreateBuffer() {
		try {
			// Sized to the device's largest input report, and reused if it already exists.
			if(_inputReportBuffer == null) _inputReportBuffer = new NativeBuffer(_maxInputReportSize);
			if(_inputReportCallback == null) _inputReportCallback = DeviceInputReportCallback;
		} catch(Exception) { return false; }
		return true;
	}

	private bool DisposeBuffer() {
		try {
			if(_inputReportBuffer != null) { _inputReportBuffer.Dispose(); _inputReportBuffer = null; }
			if(_inputReportCallback != null) { _inputReportCallback = null; }
		} catch(Exception) { return false; }
		return true;
	}

	private bool RegisterInputReportCallback() {
		try {
			// The uint id is cast to int for the pointer and cast back in the callback, so large
			// ids survive the trip. For example, 3000000000 becomes -1294967296 and then
			// 3000000000 again.
			IOHidNative.IOHIDDeviceRegisterInputReportCallback(_deviceRef, (IntPtr)_inputReportBuffer, (ArrayIndex)_inputReportBuffer.Length, _inputReportCallback, new IntPtr((int)context));
		} catch { return false; }
		return true;
	}

	private bool UnregisterInputReportCallback() {
		try {
			// A zero buffer, zero length and null callback detach the device from report delivery.
			IOHidNative.IOHIDDeviceRegisterInputReportCallback(_deviceRef, IntPtr.Zero, (ArrayIndex)0, null, IntPtr.Zero);
		} catch { return false; }
		return true;
	}

	private bool ScheduleWithRunLoop() {
		if(_deviceRef == IntPtr.Zero) return false;
		IntPtr runLoop;
		try {
			runLoop = CoreFoundationNative2.CFRunLoopGetCurrent();
		} catch { return false; }
		try {
			// Retained so the stored run-loop pointer stays valid until UnscheduleFromRunLoop
			// releases it.
			_runLoop = CoreFoundationNative2.CFRetain(runLoop);
		} catch {
			return false;
		}
		try {
			IOHidNative.IOHIDDeviceScheduleWithRunLoop(_deviceRef, _runLoop, CoreFoundationNative2.DefaultRunLoopMode);
		} catch {
			// Releases the retain taken above, because scheduling failed.
			if(_runLoop != IntPtr.Zero) { // undo
				CoreFoundationNative2.CFRelease(_runLoop);
			}
			return false;
		}
		return true;
	}

	private bool UnscheduleFromRunLoop() {
		if(_deviceRef == IntPtr.Zero) return false;
		if(_runLoop == IntPtr.Zero) return false;
		try {
			// The mode must match the one used in ScheduleWithRunLoop. The cached property returns
			// the same handle.
			IOHidNative.IOHIDDeviceUnscheduleFromRunLoop(_deviceRef, _runLoop, CoreFoundationNative2.DefaultRunLoopMode);
		} catch { return false; }
		try {
			CoreFoundationNative2.CFRelease(_runLoop);
		} catch {
			return false;
		}
		return true;
	}

	[MonoPInvokeCallback(typeof(IOHidNative.InputReportCallback))]
	static void DeviceInputReportCallback(IntPtr inContext, int result, IntPtr inSender, HidConstants.ReportKind type, uint reportId, IntPtr report, ArrayIndex reportLength) {
		// A nonzero result is an error status, so the report is ignored. Empty, null and non-input
		// reports are dropped as well.
		if(result != 0) return; // check success
		if((int)reportLength <= 0) return;
		if(report == IntPtr.Zero) return;
		if(type != HidConstants.ReportKind.Input) return;
		HidInputReportListener instance;
		// Returns without action if the listener was unregistered by Dispose.
		if(!ObjectInstanceTracker.Default.TryGetInstance<HidInputReportListener>((uint)inContext.ToInt32(), out instance)) {
			return;
		}
		// Copied to a local, so a concurrent unsubscribe cannot set it to null between the check
		// and the call.
		InputReportDelegate cb = instance._callback;
		if(cb != null) cb(reportId, report, (int)reportLength, ReInput.realTime);
	}
}
#endregion
