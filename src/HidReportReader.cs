/*
 * Reads HID input reports from one device on a dedicated Core Foundation run loop thread and hands
 * them to managed code. Open registers a native input-report callback that writes into a native
 * report buffer, starts a thread that schedules the device on its own run loop under a randomly
 * named mode, and waits until that thread signals it is ready. The static callback finds the
 * reader through its tracker id and copies each report into a bounded queue. Callers drain that
 * queue either by polling TryReadReport or through DispatchPending, which raises ReportReceived on
 * the calling thread. Close reverses the scheduling, stops and joins the thread and clears the
 * queue, and Dispose calls Close and then frees the native buffers.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

using Rewired.Utils.Classes.Data;

using MonoPInvokeCallbackAttribute = Rewired.Utils.Attributes.MonoPInvokeCallbackAttribute;
using PinnedGCHandle = Rewired.Utils.Classes.Utility.PinnedGCHandle;
using ObjectInstanceTracker = Rewired.Utils.Classes.Utility.ObjectInstanceTracker;
using SpinLock = Rewired.Utils.Classes.Utility.SpinLock;

internal sealed class HidReportReader : IDisposable {

    #region Structs

    /// <summary>
    /// Native handles shared between the run loop thread and the closing code: the retained run
    /// loop, the mode name and the stop source. Dispose releases only the mode name, while the run
    /// loop reference is released in UnscheduleRunLoop.
    /// </summary>
    public struct RunLoopState : IDisposable {
        public nint runLoopRef;
        public CFKeyResolver modeName;
        public nint runLoopSource;

        public void Dispose() {
            if(modeName != null) {
                modeName.Dispose();
                modeName = null;
            }
        }
    }

    /// <summary>
    /// One report as delivered by the native callback. The queue copies the bytes behind
    /// ReportBuffer when the report is enqueued, and delivery uses the copied bytes.
    /// </summary>
    private struct ReportData {
        public int Status;
        public HidProperties.HidDeviceInfo ReportType;
        public uint ReportId;
        public nint ReportBuffer;
        public int ReportLength;
        public double Timestamp;
    }

    #endregion

    #region Delegates

    /// <summary>
    /// Receives the report id, a pointer to the report bytes in the reader's temporary buffer, the
    /// device-reported length and the ReInput real time at arrival. The pointer is reused for the
    /// next report, so a handler has to copy the data before returning.
    /// </summary>
    public delegate void ReportHandler(uint reportId, nint report, int reportLength, double timestamp);

    #endregion

    #region Fields

    private readonly nint deviceHandle;
    private readonly int maxReportLength;
    private readonly uint instanceId;
    private readonly int reportQueueCapacity;
    /// <summary>
    /// Set to true in the constructor, so Open takes the dedicated-thread path and the run loop
    /// mode is the random name built in Init.
    /// </summary>
    private readonly bool globalScheduling;

    private Thread _runLoopThread;

    /// <summary>
    /// Set by the run loop thread once its stop source is added, which releases Open.
    /// </summary>
    private AutoResetEvent _initializedEvent;
    /// <summary>
    /// Set both by the report callback after each enqueue and by the run loop thread when it exits;
    /// TryReadReport waits on it between dequeue attempts.
    /// </summary>
    private AutoResetEvent _threadStoppedEvent;
    private bool _initialized;
    private bool _continueRunning;
    private bool _isScheduled;
    /// <summary>
    /// Set by MarkClosing. Once true, Close skips the native unregister and unschedule calls, and
    /// the readiness check fails.
    /// </summary>
    private bool _disposed;
    private RunLoopState _apiData;

    private NativeBuffer _reportBuffer;
    private NativeBuffer _tempBuffer;
    private ReportQueue _reportQueue;

    /// <summary>
    /// Makes the body of Dispose run only once. It is separate from _disposed, which MarkClosing
    /// sets.
    /// </summary>
    private bool _disposedFlag;

    /// <summary>
    /// Both delegates are kept in fields so the callbacks handed to native code stay reachable for
    /// as long as native code may invoke them.
    /// </summary>
    private HidApi.InputReportCallback _inputReportCallback;
    private CoreFoundationNative.RunLoopStopCallback _runLoopStopCallback;

    private SpinLock _lock = new SpinLock();

    #endregion

    #region Events

    public event ReportHandler ReportReceived;

    #endregion

    #region Private Properties

    /// <summary>
    /// True only while the run loop thread is in its loop, Open has finished, and MarkClosing has
    /// not been called.
    /// </summary>
    private bool initialized { get { return _continueRunning && _initialized && _isScheduled && !_disposed; } }

    #endregion

    #region Constructors and Deconstructors

    /// <summary>
    /// A capacity below 1 is raised to 1. _reportBuffer is given to the native callback
    /// registration, and _tempBuffer receives the reports that DispatchPending dequeues; a short
    /// allocation of either throws. Registering with the tracker lets the static native callbacks
    /// find this instance by id.
    /// </summary>
    public HidReportReader(nint deviceHandle, int maxReportLength, int reportQueueCapacity) {
        if(reportQueueCapacity < 1) reportQueueCapacity = 1;
        this.deviceHandle = deviceHandle;
        this.maxReportLength = maxReportLength;
        this.reportQueueCapacity = reportQueueCapacity;
        this.globalScheduling = true;
        _reportQueue = new ReportQueue(maxReportLength, reportQueueCapacity);
        _tempBuffer = new NativeBuffer(maxReportLength);
        if(_tempBuffer.Length != maxReportLength) throw new Exception(); //Error: Could not allocate memory.
        _reportBuffer = new NativeBuffer(maxReportLength);
        if(_reportBuffer.Length != maxReportLength) throw new Exception(); //Error: Could not allocate memory.
        this.instanceId = ObjectInstanceTracker.Default.Register(this);
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Drains every queued report on the calling thread, raising ReportReceived for each one. It
    /// does nothing before Open succeeds.
    /// </summary>
    public void DispatchPending() {
        if(!_isScheduled) return;
        DoScheduledTasks();
    }

    /// <summary>
    /// Copies the oldest queued report into buffer, up to bufferSize bytes. A positive timeout
    /// bounds each wait for the next signal, and an elapsed wait with nothing queued returns false.
    /// A timeout of zero or less waits 1 ms at a time and keeps looping until a report arrives or
    /// the reader stops being ready. With 5 ms, for example, each signal restarts the 5 ms wait.
    /// </summary>
    public bool TryReadReport(nint buffer, int bufferSize, int attemptTimeoutMilliseconds) {
        if(!initialized) return false;
        ReportData report;
        using(_lock.Lock()) {
            while(true) {
                if(!initialized) return false;
                if(_reportQueue.TryDequeue(buffer, bufferSize, out report)) return true;
                var ev = _threadStoppedEvent;
                int t = attemptTimeoutMilliseconds > 0 ? attemptTimeoutMilliseconds : 1;
                // A signal can come from a new report or from the thread stopping, and either way
                // the loop rechecks readiness and the queue.
                if(ev.WaitOne(t)) continue;
                if(attemptTimeoutMilliseconds <= 0) continue;
                return false;
            }
        }
    }

    /// <summary>
    /// Registers the input callback first and then starts the run loop thread, which schedules the
    /// device. _isScheduled is set only after every step returns true, and a step that returns
    /// false leaves it false.
    /// </summary>
    public void Open() {
        if(deviceHandle == IntPtr.Zero) return; // nothing to do
        if(_isScheduled) return; // already scheduled
        try {
            if(!Init()) return; // failure
            if(!ScheduleRunLoopInput()) return; // failure
            if(globalScheduling) {
                if(!ScheduleRunLoopThread())
                    return; // failure
            } else {
                if(!ScheduleRunLoop())
                    return; // failure
            }
        } catch(Exception ex) {
            Close();
            return;
        }
        _isScheduled = true;
    }

    /// <summary>
    /// Order matters: the callback is unregistered and the device unscheduled before the thread is
    /// stopped and joined, and DeInit then releases the mode name and empties the queue. After
    /// MarkClosing the native steps are skipped. Exceptions are swallowed, and _isScheduled is
    /// cleared regardless.
    /// </summary>
    public void Close() {
        if(deviceHandle == IntPtr.Zero) return; // nothing to do
        if(!_isScheduled) return; // not scheduled
        try {
            if(!_disposed) {
                UnscheduleRunLoopInput();
                UnscheduleRunLoop();
            }
            if(globalScheduling) UnscheduleRunLoopThread();
            DeInit();
        } catch(Exception ex) { }
        _isScheduled = false;
    }

    /// <summary>
    /// Flags the device as going away. Later Close calls then skip native calls on it, and readers
    /// stop waiting.
    /// </summary>
    public void MarkClosing() {
        if(_disposed) return;
        _disposed = true;
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Reads the handler once and then empties the queue through _tempBuffer. An exception from a
    /// handler is swallowed, so the reports after it are still delivered.
    /// </summary>
    private void DoScheduledTasks() {
        var r = ReportReceived;
        ReportData report;
        while(_reportQueue.TryDequeue((nint)_tempBuffer, _tempBuffer.Length, out report)) {
            try {
                if(r != null) r(report.ReportId, (nint)_tempBuffer, report.ReportLength, report.Timestamp);
            } catch(Exception ex) { }
        }
    }

    /// <summary>
    /// Builds the private run loop mode name from a 32-character random string, which gives the
    /// device and the stop source a mode of their own.
    /// </summary>
    private bool Init() {
        try {
            if(globalScheduling) {
                _apiData.modeName = new CFKeyResolver("Rewired_" + IoHidManager.CreateRandomString(32));
            }
            return true;
        } catch(Exception ex) {
            return false;
        }
    }

    /// <summary>
    /// Disposes the mode name, resets every run loop handle to zero and then drops the queued
    /// entries.
    /// </summary>
    private bool DeInit() {
        try {
            _apiData.Dispose();
            _apiData = default(RunLoopState);
            _reportQueue.Clear();
            return true;
        } catch(Exception ex) {
            return false;
        }
    }

    /// <summary>
    /// Creates both events before starting the thread, because the thread sets them. It then blocks
    /// with no timeout until the thread has scheduled the device and added its stop source.
    /// </summary>
    private bool ScheduleRunLoopThread() {
        try {
            _runLoopThread = new Thread(new ThreadStart(RunLoopThread));
            _initializedEvent = new AutoResetEvent(false);
            _threadStoppedEvent = new AutoResetEvent(false);
            _runLoopThread.Start();
            _initializedEvent.WaitOne(); // wait for thread to start and initialize its Run Loop
            return true;
        } catch(Exception ex) {
            return false;
        }
    }

    /// <summary>
    /// Clears _continueRunning and then signals the stop source and wakes the run loop, so that
    /// RunLoopPerformRoutine stops the current run. The loop then sees the flag and exits, and Join
    /// waits for that.
    /// </summary>
    private bool UnscheduleRunLoopThread() {
        try {
            // Signal the thread should stop running
            _continueRunning = false;
            try {
                CoreFoundationNative.CFRunLoopSourceSignal(_apiData.runLoopSource);
            } catch(Exception ex) { }
            try {
                // wake the run loop in case it is waiting
                CoreFoundationNative.CFRunLoopWakeUp(_apiData.runLoopRef);
            } catch(Exception ex) { }

            // Wait for thread to stop
            _runLoopThread.Join();
            _runLoopThread = null;
            return true;
        } catch(Exception ex) {
            return false;
        }
    }

    /// <summary>
    /// Registers OnReportReceived with the device, giving it _reportBuffer as the native
    /// destination and the tracker id as context. The delegate is stored in a field before it is
    /// passed.
    /// </summary>
    private bool ScheduleRunLoopInput() {
        try {
            // Register a report callback function
            HidApi.IOHIDDeviceRegisterInputReportCallback(deviceHandle, // IOHIDDeviceRef device
                                                          (nint)_reportBuffer, // uint8_t* report
                                                          CFNumericHelper.FromInt32(_reportBuffer.Length), // CFIndex reportLength
                                                          (_inputReportCallback = new HidApi.InputReportCallback(OnReportReceived)), // IOHIDReportCallback callback
                                                          new IntPtr((int)instanceId)); // void* context
            return true;
        } catch {
            return false;
        }
    }

    /// <summary>
    /// Passing a null callback and a null buffer unregisters the report callback. This is skipped
    /// after MarkClosing.
    /// </summary>
    private bool UnscheduleRunLoopInput() {
        if(_disposed) return true;
        try {
            // Unregister the report callback function
            // Pass NULL to the callback to unregister it
            HidApi.IOHIDDeviceRegisterInputReportCallback(deviceHandle, // IOHIDDeviceRef device
                                                          IntPtr.Zero, // uint8_t* report
                                                          CFNumericHelper.FromInt32(0), // CFIndex reportLength
                                                          null, // IOHIDReportCallback callback
                                                          IntPtr.Zero); // void* context
        } catch {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Runs on the run loop thread, so CFRunLoopGetCurrent returns that thread's loop. The loop is
    /// retained and stored before the device is scheduled in the private mode, and the retain is
    /// released if scheduling throws. A zero device handle returns false without any effect.
    /// </summary>
    private bool ScheduleRunLoop() {
        if(deviceHandle == IntPtr.Zero) return false; // nothing to do

        nint runLoop;
        try {
            runLoop = CoreFoundationNative.CFRunLoopGetCurrent();
        } catch {
            return false;
        }

        try {
            _apiData.runLoopRef = CoreFoundationNative.CFRetain(runLoop);
        } catch {
            return false;
        }

        try {
            // Schedule the device with the current thread's run loop
            HidApi.IOHIDDeviceScheduleWithRunLoop(deviceHandle, // IOHIDDeviceRef device
                                                  _apiData.runLoopRef, // CFRunLoopRef runLoop
                                                  globalScheduling ? CFKeyResolver.ToCFString(_apiData.modeName) : CoreFoundationNative.kCFRunLoopDefaultMode); // CFStringRef runLoopMode
        } catch {
            if(_apiData.runLoopRef != IntPtr.Zero) CoreFoundationNative.CFRelease(_apiData.runLoopRef);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Unschedules the device from the same run loop and mode used for scheduling and releases the
    /// retain taken there. It returns false when no run loop was stored.
    /// </summary>
    private bool UnscheduleRunLoop() {
        if(deviceHandle == IntPtr.Zero) return false; // nothing to do
        if(_apiData.runLoopRef == IntPtr.Zero) return false; // not scheduled - nothing to do

        try {
            // Unschedule the device from the thread's run loop
            HidApi.IOHIDDeviceUnscheduleFromRunLoop(deviceHandle, // IOHIDDeviceRef device
                                                    _apiData.runLoopRef, // CFRunLoopRef runLoop
                                                    globalScheduling ? CFKeyResolver.ToCFString(_apiData.modeName) : CoreFoundationNative.kCFRunLoopDefaultMode); // CFStringRef runLoopMode
        } catch {
            return false;
        }

        try {
            CoreFoundationNative.CFRelease(_apiData.runLoopRef);
        } catch {
            return false;
        }
        return true;
    }

    // Called by the thread to run the Run Loop.
    private void RunLoopThread() {
        // Both flags are set before Open is released, so readiness can hold as soon as Open sets
        // _isScheduled. _initialized is cleared only after the loop ends.
        _initialized = true;
        _continueRunning = true;

        // Schedule the device
        ScheduleRunLoop();

        // Create a source to allow stopping the run loop
        PinnedGCHandle gchShouldStopSourceRegistration = new PinnedGCHandle(new CoreFoundationNative.CallbackContext {
            version = CFNumericHelper.FromInt32(0),
            info = new IntPtr((int)instanceId),
            perform = Marshal.GetFunctionPointerForDelegate<CoreFoundationNative.RunLoopStopCallback>(_runLoopStopCallback = new CoreFoundationNative.RunLoopStopCallback(RunLoopPerformRoutine))
        });
        // The stop source context carries the tracker id and a pointer to RunLoopPerformRoutine.
        // It is pinned so native code can read it while the source exists, and the handle is
        // released in the finally block.
        try {

            // Create the signal
            _apiData.runLoopSource = CoreFoundationNative.CFRunLoopSourceCreate(CoreFoundationNative.kCFAllocatorDefault, 0, gchShouldStopSourceRegistration.Pointer);

            // Register signal with thread Run Loop
            CoreFoundationNative.CFRunLoopAddSource(CoreFoundationNative.CFRunLoopGetCurrent(), _apiData.runLoopSource, CFKeyResolver.ToCFString(_apiData.modeName));

            // Set init complete
            _initializedEvent.Set(); // flag thread is done initializing

            // Keep going until we have to stop
            while(_continueRunning) {
                // CFRunLoopRunInMode takes seconds, so each run lasts up to 1000 seconds in the
                // private mode. A run ends when RunLoopPerformRoutine stops it or when its limit
                // elapses, and _continueRunning is rechecked after each one.
                CoreFoundationNative.CFRunLoopRunInMode(CFKeyResolver.ToCFString(_apiData.modeName), 1000d, false);
            }

            // Set complete flag
            using(_lock.Lock()) {
                // Wakes a waiting TryReadReport caller so it sees that the reader is no longer
                // ready.
                _threadStoppedEvent.Set();
            }
            _initialized = false; // set to false when loop ends because the thread will exit soon afterwards
        } finally {
            gchShouldStopSourceRegistration.Dispose(); // unregister the callback
        }
    }

    /// <summary>
    /// Runs on the run loop thread for each input report. Non-zero results, empty reports and a
    /// context id that no longer maps to a live reader are dropped. The bytes, still in the native
    /// buffer, are copied into the queue before the event is set.
    /// </summary>
    [MonoPInvokeCallbackAttribute(typeof(HidApi.InputReportCallback))]
    private static void OnReportReceived(IntPtr context, int result, nint sender, HidProperties.HidDeviceInfo type, uint reportId, nint report, CFNumericHelper reportLength) {
        if(result != 0) return;
        if(CFNumericHelper.ToInt32(reportLength) <= 0 || report == IntPtr.Zero) return;

        // Get the instance using the context pointer
        HidReportReader t;
        if(!ObjectInstanceTracker.Default.TryGetInstance<HidReportReader>((uint)context.ToInt32(), out t)) return;

        // Add Report to queue
        t._reportQueue.TryEnqueue(new ReportData {
            ReportId = reportId,
            ReportType = type,
            Status = result,
            ReportBuffer = report,
            ReportLength = CFNumericHelper.ToInt32(reportLength),
            Timestamp = Rewired.ReInput.realTime
        });

        // Signal that there are new reports
        t._threadStoppedEvent.Set();
    }

    // Called on the thread when the stop source is signaled
    [MonoPInvokeCallbackAttribute(typeof(CoreFoundationNative.RunLoopStopCallback))]
    private static void RunLoopPerformRoutine(IntPtr instanceId) {
        // Does the stop source's work: it looks up the reader by the id in the source context and
        // stops its run loop, which ends the current CFRunLoopRunInMode call.
        HidReportReader _this;
        if(!ObjectInstanceTracker.Default.TryGetInstance<HidReportReader>((uint)instanceId.ToInt32(), out _this)) return;

        nint runLoopRef = _this._apiData.runLoopRef;
        if(runLoopRef == IntPtr.Zero) return; // no run loop to stop

        CoreFoundationNative.CFRunLoopStop(runLoopRef);
    }

    #endregion

    #region IDisposable Implementation

    // Finalizer
    ~HidReportReader() {
        Dispose(false);
    }

    // Dispose
    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Only an explicit Dispose releases resources. A finalizer run just sets the flag, because the
    /// queue, the buffers and the tracker are managed objects that may already have been finalized.
    /// </summary>
    private void Dispose(bool disposing) {
        if(_disposedFlag) return;
        if(disposing) {
            // Dispose managed state (managed objects).
            Close();
            ObjectInstanceTracker.Default.Unregister(instanceId);
            _reportQueue.Release();
            _tempBuffer.Dispose();
            _reportBuffer.Dispose();
        }
        _disposedFlag = true;
    }

    #endregion

    #region Classes

    /// <summary>
    /// Bounded FIFO of reports. Each entry's bytes sit in a fixed slot of maxReportLength bytes in
    /// a native ring, and its metadata sits in a managed ring buffer. Both ends stage data through
    /// _buffer under the lock.
    /// </summary>
    private sealed class ReportQueue {

        private readonly int _maxReportLength;
        private readonly NativeRingBuffer _data;
        private readonly NativeBuffer _buffer;
        private readonly RingBuffer<QueuedReport> _entries;
        private int _count;
        private bool _disposed;

        public int Count { get { return _count; } }

        private SpinLock _lock = new SpinLock();

        /// <summary>
        /// With a maximum length of 64 and a capacity of 8, the native ring holds 512 bytes.
        /// </summary>
        public ReportQueue(int maxReportLength, int capacity) {
            _maxReportLength = maxReportLength;
            _data = new NativeRingBuffer(maxReportLength * capacity);
            _buffer = new NativeBuffer(maxReportLength);
            _entries = new RingBuffer<QueuedReport>(capacity);
        }

        /// <summary>
        /// Clears the staging buffer and copies at most _maxReportLength bytes into it, so a longer
        /// report is truncated. A 10-byte report with a 64-byte maximum is written to the ring as
        /// 10 bytes followed by 54 zeros.
        /// </summary>
        public bool TryEnqueue(ReportData report) {
            using(_lock.Lock()) {
                _buffer.Clear();
                if(report.ReportLength > 0) {
                    _buffer.Write(report.ReportBuffer, report.ReportLength, Math.Min(report.ReportLength, _maxReportLength), 0, 0);
                }
                NativeRingBuffer.RingSlot slot;
                if(_data.TryWrite((nint)_buffer, _maxReportLength, out slot)) {
                    _entries.Enqueue(new QueuedReport { Info = report, Slot = slot });
                    // _count stops growing at the entries' capacity, so it never exceeds the
                    // number of entries that can be held.
                    if(_count < _entries.Capacity) _count++;
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Returns false with a default report when the queue is empty. Otherwise it takes the
        /// oldest entry, reads its slot into the staging buffer and copies min(bufferSize,
        /// _maxReportLength) bytes out. A bufferSize of zero or less removes the report without
        /// copying it. The entry is consumed either way, and the result says whether the slot read
        /// returned any bytes.
        /// </summary>
        public bool TryDequeue(nint buffer, int bufferSize, out ReportData report) {
            using(_lock.Lock()) {
                report = default(ReportData);
                if(_count == 0) return false;
                QueuedReport entry = _entries.Dequeue();
                report = entry.Info;
                _buffer.Clear();
                int length = _data.Read(entry.Slot, (nint)_buffer, _maxReportLength);
                if(bufferSize > 0) {
                    _buffer.Read(buffer, bufferSize, Math.Min(bufferSize, _maxReportLength), 0, 0);
                }
                _count--;
                return length > 0;
            }
        }

        /// <summary>
        /// Drops all entries and resets the count, leaving the native ring as it is.
        /// </summary>
        public void Clear() {
            using(_lock.Lock()) {
                _entries.Clear();
                _count = 0;
            }
        }

        /// <summary>
        /// Frees the native ring and the staging buffer under the lock, so no enqueue or dequeue
        /// can be partway through a copy.
        /// </summary>
        private void Dispose(bool disposing) {
            if(_disposed) return;
            if(disposing) {
                using(_lock.Lock()) {
                    _data.Dispose();
                    _buffer.Dispose();
                }
            }
            _disposed = true;
        }

        public void Release() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private struct QueuedReport {
            public ReportData Info;
            public NativeRingBuffer.RingSlot Slot;
        }
    }

    #endregion
}
