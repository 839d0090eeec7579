/*
 * Wraps one IOKit HID device. The constructor retains the service, creates the device reference,
 * reads the property dictionary and element tree, and derives a connection type and two GUIDs;
 * Create turns any construction failure into null. Input takes one of two paths, chosen by Mode
 * before listening starts: Queued mode schedules a value queue whose callbacks raise
 * ValueReceived, and Reader mode starts an input listener whose reports go to the driver before
 * ReportReceived is raised. StartListening opens the device before starting either path, and
 * StopListening stops the path before closing. Dispose stops listening before it releases the
 * native references.
 */
using System;
using System.Collections.Generic;
using Rewired.HID.Drivers;

internal sealed class HidDevice : IDisposable, IHidDevice {
    /// <summary>
    /// Depth passed to CreateQueue when Queued mode starts listening.
    /// </summary>
    const uint QueueDepth = 10;
    uint/*io_service_t*/ deviceService;
    /// <summary>
    /// Set only after IOObjectRetain succeeds, so Dispose releases the service only if this
    /// instance actually retained it.
    /// </summary>
    bool serviceRetained = false;
    nint/*IOHIDDeviceRef*/ deviceRef;
    Dictionary<string, object> properties;
    nint/*CFArrayRef*/ elementsArray;
    HidUsage primaryUsage;
    List<HidElement> elements;
    Dictionary<uint, HidElement> elementsByCookie;
    bool allowOpen = false;
    HidValueQueue inputQueue = null;
    int failureCount = 0;
    /// <summary>
    /// Becomes part of the ProductGuid hash, so logical devices that share one service still get
    /// distinct GUIDs.
    /// </summary>
    readonly int logicalDeviceIndex;
    int elementCount;
    /// <summary>
    /// A null value makes ApplyPendingElements fall back to the full Elements list.
    /// </summary>
    List<HidElement> pendingElements;
    DeviceMode mode = DeviceMode.Queued;
    bool isOpen = false;
    bool isListening = false;
    Rewired.HID.DeviceConnectionType connectionType = default(Rewired.HID.DeviceConnectionType);
    readonly Guid instanceGuid;
    readonly Guid productGuid;
    HIDDeviceDriver driver;
    Rewired.Controller.Extension extension;
    HidDeviceInputListener inputListener;
    Rewired.HID.HidOutputReportHandler outputReportHandler;
    DeviceState kind = default(DeviceState);
    /// <summary>
    /// Stays -1 unless the constructor parses an index from the name; CompareDevices sorts set
    /// indexes before unset ones.
    /// </summary>
    int controllerIndex = -1;
    bool disposed;
    public event Action<HidValueQueue> ValueReceived {
        add {
            // The add and remove accessors use a lock-free loop: they combine against a snapshot
            // and retry when CompareExchange shows another thread changed the field in the
            // meantime.
            Action<HidValueQueue> current = valueReceived;
            Action<HidValueQueue> previous;
            do {
                previous = current;
                Action<HidValueQueue> combined = (Action<HidValueQueue>)Delegate.Combine(previous, value);
                current = System.Threading.Interlocked.CompareExchange(ref valueReceived, combined, previous);
            } while ((object)current != previous);
        }
        remove {
            Action<HidValueQueue> current = valueReceived;
            Action<HidValueQueue> previous;
            do {
                previous = current;
                Action<HidValueQueue> removed = (Action<HidValueQueue>)Delegate.Remove(previous, value);
                current = System.Threading.Interlocked.CompareExchange(ref valueReceived, removed, previous);
            } while ((object)current != previous);
        }
    }
    Action<HidValueQueue> valueReceived;
    public event Action ReportReceived {
        add {
            Action current = reportReceived;
            Action previous;
            do {
                previous = current;
                Action combined = (Action)Delegate.Combine(previous, value);
                current = System.Threading.Interlocked.CompareExchange(ref reportReceived, combined, previous);
            } while ((object)current != previous);
        }
        remove {
            Action current = reportReceived;
            Action previous;
            do {
                previous = current;
                Action removed = (Action)Delegate.Remove(previous, value);
                current = System.Threading.Interlocked.CompareExchange(ref reportReceived, removed, previous);
            } while ((object)current != previous);
        }
    }
    Action reportReceived;
    /// <summary>
    /// Any failure in the try block logs, disposes the partial instance and rethrows, so the steps
    /// that follow run only on a fully initialized device.
    /// </summary>
    private HidDevice(uint/*io_service_t*/ deviceSvc, int logicalDeviceIndex) {
        this.deviceService = deviceSvc;
        this.logicalDeviceIndex = logicalDeviceIndex;
        try {
            // The retain happens first, so that Dispose can pair it with a release if a later step
            // throws.
            IoKitNative.IOObjectRetain(deviceSvc);
            serviceRetained = true;
            deviceRef = IOHidManagerNative.IOHIDDeviceCreate(CoreFoundationNative.DefaultAllocator, deviceSvc);
            if (deviceRef == IntPtr.Zero) throw new Exception();
            // InitializeElements logs its own errors and returns false; this throw routes that
            // failure to the shared cleanup below.
            if (!InitializeElements()) throw new Exception();
            DetermineConnectionType();
        } catch {
            Rewired.Logger.LogWarning("Error creating HID device!");
            this.Dispose();
            throw;
        }
        this.allowOpen = false;
        this.inputQueue = null;
        this.failureCount = 0;
        // The rewrite runs only when LocationID reads as zero and the identity properties match
        // these fixed values. The device name prefix then picks the state: "GamePad-3" gives
        // Running with index 3, and "StreamingGamePad-1" gives Stopped with index 1.
        if(LastUpdateTime == 0L && ProductId == 1118 && VendorId == 654 && string.Equals(ProductName, "Microsoft", StringComparison.OrdinalIgnoreCase)) {
            DeviceState state = DeviceState.Idle;
            if (this.ManufacturerName.StartsWith("GamePad-", StringComparison.OrdinalIgnoreCase)) {
                state = DeviceState.Running;
            } else if(this.ManufacturerName.StartsWith("StreamingGamePad-", StringComparison.OrdinalIgnoreCase)) {
                state = DeviceState.Stopped;
            }
            int index;
            // If the text after the prefix is not an integer (for example "GamePad-x"), TryParse
            // fails and neither state nor properties change.
            if(state != DeviceState.Idle && int.TryParse(this.ManufacturerName.Substring(state == DeviceState.Running ? "GamePad-".Length : "StreamingGamePad-".Length), out index)) {
                this.controllerIndex = index;
                this.kind = state;
                // Each key is removed before it is added, because Dictionary.Add throws on a
                // duplicate key. The replaced values feed the GUIDs computed below.
                if(this.properties.ContainsKey("Product"))
                    this.properties.Remove("Product");
                this.properties.Add("Product", "Steam Controller " + index);
                if(this.properties.ContainsKey("VendorID"))
                    this.properties.Remove("VendorID");
                this.properties.Add("VendorID", 10462L);
                if(this.properties.ContainsKey("ProductID"))
                    this.properties.Remove("ProductID");
                this.properties.Add("ProductID", 4604L);
                if(this.properties.ContainsKey("Manufacturer"))
                    this.properties.Remove("Manufacturer");
                this.properties.Add("Manufacturer", "Valve Corporation");
            }
        }
        // InstanceGuid depends only on the two numeric IDs, so identical models share it.
        instanceGuid = Rewired.Utils.MiscTools.CreateHIDProductGuid(ProductId, VendorId);
        // Null strings become empty before concatenation. The hash covers every identity property
        // plus the logical index, so it separates individual devices.
        productGuid = Rewired.Utils.MiscTools.CreateGuidHashSHA1((ProductName ?? string.Empty) + (ManufacturerName ?? string.Empty) + ProductId + VendorId + (DevicePath ?? string.Empty) + DeviceId.ToString() + (SerialNumber ?? string.Empty) + logicalDeviceIndex);
    }
    public DeviceMode Mode {
        get { return this.mode; }
        set {
            if(this.mode == value)
                return;
            // A mode change is ignored with a warning while the device is open or listening,
            // because the running queue or listener belongs to the current mode.
            if(this.isListening || this.isOpen) {
                Rewired.Logger.LogWarning("Mode cannot be changed while device is open!");
                return;
            }
            this.mode = value;
        }
    }
    public int ElementCount { get { return this.elementCount; } }
    public int LogicalDeviceIndex { get { return this.logicalDeviceIndex; } }
    public Dictionary<string, object> Properties { get { return this.properties; } }
    public int MaxInputReportSize {
        get {
            // The dictionary value is cast to int, and 0 or any negative value falls back to 512;
            // the two properties below follow the same rule.
            int n = (int)Rewired.Utils.CollectionTools.GetDictionaryValueSafe<long>(properties, "MaxInputReportSize");
            return n <= 0 ? 512 : n;
        }
    }
    public int MaxOutputReportSize {
        get {
            int n = (int)Rewired.Utils.CollectionTools.GetDictionaryValueSafe<long>(properties, "MaxOutputReportSize");
            return n <= 0 ? 512 : n;
        }
    }
    public int MaxFeatureReportSize {
        get {
            int n = (int)Rewired.Utils.CollectionTools.GetDictionaryValueSafe<long>(properties, "MaxFeatureReportSize");
            return n <= 0 ? 512 : n;
        }
    }
    public List<HidElement> Elements { get { return this.elements; } }
    /// <summary>
    /// Looks the cookie up in the flat map built by AddElementsToLookup, so nested elements are
    /// found as well.
    /// </summary>
    public HidElement GetElement(uint a) {
        return Rewired.Utils.CollectionTools.GetDictionaryValueSafe(elementsByCookie, a);
    }
    public HidUsage Usage10 { get { return this.primaryUsage; } }
    public HidValueQueue InputQueue { get { return this.inputQueue; } }
    public bool HasElements {
        get {
            // Reports false after disposal, even though the element list is not cleared.
            if(disposed) return false;
            if(this.elements == null || this.elements.Count == 0) return false;
            return true;
        }
    }
    public nint DeviceRef { get { return this.deviceRef; } }
    public bool AllowOpen {
        get { return this.allowOpen; }
        set { this.allowOpen = value; }
    }
    public bool IsListening { get { return this.isListening; } }
    public int FailureCount { get { return this.failureCount; } set { this.failureCount = value; } }
    public DeviceState Kind { get { return this.kind; } }
    public int ControllerIndex { get { return this.controllerIndex; } }
    /// <summary>
    /// Reads the element's current value synchronously from the device. A null element or a failed
    /// native call yields 0, which cannot be told apart from a real reading of 0.
    /// </summary>
    public int GetElementValue(HidElement a) {
        int n;
        if (a == null) return 0;
        try {
            nint/*IOHIDValueRef*/ value;
            IOHidManagerNative.IOHIDDeviceGetValue(deviceRef, a.ElementRef, out value);
            n = (Int32)IOHidManagerNative.IOHIDValueGetIntegerValue(value);
        } catch {
            n = 0; // error
        }
        return n;
    }
    public void SetPendingElements(List<HidElement> a) {
        this.pendingElements = a;
    }
    /// <summary>
    /// Runs only while the monitor updates asynchronously and a queue exists. With no pending list,
    /// all root Elements are given to the queue with the extra flag set to true.
    /// </summary>
    public void ApplyPendingElements() {
        if (!HidDeviceMonitor.IsUpdatingAsync) return;
        if(this.inputQueue == null) return;
        if(this.pendingElements == null) {
            this.inputQueue.SetElements(this.Elements, true);
        } else {
            this.inputQueue.SetElements(this.pendingElements);
        }
    }
    public void SetDriver(Rewired.HID.HidOutputReportHandler a, HIDDeviceDriver b) {
        this.outputReportHandler = a;
        this.driver = b;
        // The extension comes from the driver passed in, so the driver argument must not be null.
        this.extension = b.CreateControllerExtension();
    }
    /// <summary>
    /// Returns the number of bytes read into buffer f, or 0 on any failure.
    /// </summary>
    public int GetReport(HidDictionaryKeys.ReportType a, int b, nint f, int g) {
        if(f == IntPtr.Zero) return 0; // error
        Boolean openedHere = false;
        // A device that is not open is opened just for this call and closed again in the finally
        // block.
        if (!this.isOpen) {
            if (this.Open()) openedHere = true;
            if (!this.isOpen) return 0; // error
        }
        // The length starts as the buffer capacity g, and the native call overwrites it with the
        // size of the report it read.
        CfIndex length = (CfIndex)g;
        try {
            int result = IOHidManagerNative.IOHIDDeviceGetReport(deviceRef, a, (CfIndex)b, f, ref length);
            return result == 0 ? length.Value : 0; // success
        } catch {
            return 0; // error
        } finally {
            if (openedHere) this.Close();
        }
    }
    public bool WriteOutputReport(Rewired.HID.OutputReport a) {
        Boolean openedHere = false;
        // Output reports are accepted only in Reader mode; SendOutputReport checks the mode again.
        if(mode != DeviceMode.Reader) {
            Rewired.Logger.LogWarning("Cannot write output report in the current device mode.");
            return false;
        }
        if(!this.isOpen) {
            if(!this.Open())
                return false;
            else openedHere = true;
        }
        // A device opened here is closed right after the send, whether or not the send succeeded.
        Boolean result = SendOutputReport(ref a);
        if(openedHere) Close();
        return result;
    }
    public string ToDebugString() {
        var n = "";
        n += "Device Primary Usage Page = " + Usage10.UsagePage + " (0x" + Usage10.UsagePage.ToString("x") + ")\n";
        n += "Device Primary Usage = " + Usage10.UsageId + " (0x" + Usage10.UsageId.ToString("x") + ")\n";
        n += "Device Ref = " + this.deviceRef + "\n";
        n += "Device Service = " + this.deviceService + "\n";
        n += "Logical Device Number = " + this.logicalDeviceIndex + "\n";
        return n;
    }
    public uint ProductVersion {
        get {
            return this.deviceService;
        }
    }
    public Rewired.HID.DeviceConnectionType ConnectionType {
        get {
            return this.connectionType;
        }
    }

    // Per-Device HID Properties
    public string ManufacturerName { get { string a = Rewired.Utils.CollectionTools.GetDictionaryValueSafe<string>(properties, "Product"); return Rewired.Utils.StringTools.SanitizeDeviceString(a); } }
    /// <summary>
    /// Reads the dictionary key "Manufacturer". The getter above reads "Product", and the ID
    /// getters below read the opposite keys of their names.
    /// </summary>
    public string ProductName { get { return Rewired.Utils.StringTools.SanitizeDeviceString(Rewired.Utils.CollectionTools.GetDictionaryValueSafe<string>(properties, "Manufacturer")); } }
    public int ProductId {
        get {
            return (Int32)Rewired.Utils.CollectionTools.GetDictionaryValueSafe<long>(properties, "VendorID");
        }
    }

    public int VendorId {
        get {
            return (Int32)Rewired.Utils.CollectionTools.GetDictionaryValueSafe<long>(properties, "ProductID");
        }
    }
    public Guid InstanceGuid {
        get {
            return this.instanceGuid;
        }
    }
    public Guid ProductGuid {
        get {
            return this.productGuid;
        }
    }
    public HIDDeviceDriver Driver {
        get { return this.driver; }
        set { this.driver = value; }
    }
    public Rewired.Controller.Extension Extension {
        get { return this.extension; }
        set { this.extension = value; }
    }
    /// <summary>
    /// Reads the "LocationID" property; CompareDevices sorts by it first.
    /// </summary>
    public long LastUpdateTime { get { return Rewired.Utils.CollectionTools.GetDictionaryValueSafe<long>(properties, "LocationID"); } }

    public string DevicePath { get { return Rewired.Utils.StringTools.SanitizeDeviceString(Rewired.Utils.CollectionTools.GetDictionaryValueSafe<string>(properties, "SerialNumber")); } }
    /// <summary>
    /// Reads the "Transport" property; DetermineConnectionType compares this value against bus
    /// names.
    /// </summary>
    public string SerialNumber { get { return Rewired.Utils.StringTools.SanitizeDeviceString(Rewired.Utils.CollectionTools.GetDictionaryValueSafe<string>(properties, "Transport")); } }
    public long DeviceId { get { return Rewired.Utils.CollectionTools.GetDictionaryValueSafe<long>(properties, "VersionNumber"); } }
    public ushort UsagePage { get { return (ushort)Rewired.Utils.CollectionTools.GetDictionaryValueSafe<long>(properties, "PrimaryUsagePage"); } }
    public ushort Usage { get { return (ushort)Rewired.Utils.CollectionTools.GetDictionaryValueSafe<long>(properties, "PrimaryUsage"); } }

    
    // Class control methods
    public void Update() {
        this.Update(Rewired.ReInput.currentUpdateLoop);
    }

    /// <summary>
    /// The driver updates first, then the listener is prepared; both steps are skipped while their
    /// object is null.
    /// </summary>
    public void Update(Rewired.UpdateLoopType a) {
        if(this.driver != null)
            this.driver.Update(a);
        if (this.inputListener != null)
            this.inputListener.Prepare();
    }

    public void UpdateFinished() { }

    public void StartListening() {
        if(this.isListening) return;
        // AllowOpen is turned into 0 or 1 before the open call.
        uint a = Convert.ToUInt32(this.allowOpen);
        if(!Open(a)) {
            Rewired.Logger.LogError("Error opening HID device! This device will not function.");
            return;
        }
        // The start method must match the mode, and StopListening uses the same switch to undo it.
        switch (this.mode) {
            case DeviceMode.Queued: this.StartQueue(); break;
            case DeviceMode.Reader: this.StartReader(); break;
        }
        // Set even when StartQueue returned early without creating a queue.
        this.isListening = true;
    }

    public void StopListening() {
        if(!isListening) return;
        switch (this.mode) {
            case DeviceMode.Queued: this.StopQueue(); break;
            case DeviceMode.Reader: this.StopReader(); break;
        }
        this.Close();
        this.isListening = false;
    }
    
    private Boolean InitializeElements() {
        Boolean b = false;
        try {
            // Properties are filled before elements are read, because the primary usage is taken
            // from them further down.
            this.properties = new Dictionary<string, object>();
            HidDeviceInspector.AddDeviceProperties(deviceRef, properties); // populate properties with device description
            
            IntPtr[] elementRefs = null;
            // The returned array is owned by the caller, so it is released once its values have
            // been copied.
            IntPtr/*CFArrayRef*/ a = IOHidManagerNative.IOHIDDeviceCopyMatchingElements(deviceRef, IntPtr.Zero, 0);
            // A null result or a non-array type goes to the catch block, which logs the error and
            // returns false.
            if(a != IntPtr.Zero && CoreFoundationNative.CFGetTypeID(a) == CfArrayTypeIds.CFArrayGetTypeID()) {
                CfIndex n = CoreFoundationNative.CFArrayGetCount(a);
                elementRefs = new IntPtr[(Int32)n];
                for(var c = 0; c < (int)n; c++)
                    elementRefs[c] = CoreFoundationNative.CFArrayGetValueAtIndex(a, (CfIndex)c);

                CoreFoundationNative.CFRelease(a);
            }
            else { throw new Exception("Error creating all device elements array!"); }

            var collectedElements = HidDeviceInspector.CollectElements(elementRefs, true);
            // BuildChildren turns the flat collected list into root elements with children, and
            // ElementCount counts only those roots.
            if (collectedElements == null) throw new Exception("No elements found in device.");
            this.elements = HidElement.BuildChildren(collectedElements); // root elements
            this.elementCount = elements.Count;

            // The indexer throws if a key is missing, and the cast needs a boxed long; either
            // failure lands in the catch block below.
            ushort n0 = (ushort)(long)(properties["PrimaryUsagePage"]);
            ushort n1 = (ushort)(long)(properties["PrimaryUsage"]);
            this.primaryUsage = new HidUsage(n0, n1);
            this.elementsByCookie = new Dictionary<uint, HidElement>(); // flat elements
            // The lookup map is built after the tree, because it walks each root's children.
            this.AddElementsToLookup(this.elements);
            b = true;
        } catch (Exception e) {
            String x;
            x = "An exception was thrown while trying to communicate with HID devices.\n";
            x += "If this is a Mac App Store application, you must request the correct entitlements to allow the application to communicate with HID devices. See Troubleshooting in the documentation for more information.\n\n";
            x += e;
            Rewired.Logger.LogError(x);
        }
        return b;
    }

    /// <summary>
    /// Walks the tree depth-first. If two elements share a cookie, the one visited later replaces
    /// the earlier entry.
    /// </summary>
    private void AddElementsToLookup(List<HidElement> a) {
        for(var i = 0; i < a.Count; i++) {
            var element = a[i];
            this.elementsByCookie[element.Cookie] = element;
            var b = element.Children;
            if(b == null) continue;
            AddElementsToLookup(b);
        }
    }

    // Enable functions
    private void StartQueue() {
        if(this.isListening) return;
        if(!HidDeviceMonitor.IsUpdatingAsync) return;
        this.inputQueue = this.CreateQueue(QueueDepth);
        // If the queue could not be created, the device is closed again so it is not left open
        // with no listener.
        if(this.inputQueue == null) { Close(); return; }
        this.inputQueue.SetValueCallback(OnQueueValue);
        // Elements are assigned before the queue is scheduled, so values arrive only for the
        // chosen elements.
        this.ApplyPendingElements(); // Set up input report queue
        this.inputQueue.ScheduleOnCurrentRunLoop();
    }
    /// <summary>
    /// The queue is disposed only while listening and updating asynchronously, and the field is
    /// cleared so a later start creates a new queue.
    /// </summary>
    private void StopQueue() {
        if(!isListening) return;
        if(!HidDeviceMonitor.IsUpdatingAsync) return;
        if(this.inputQueue != null) { // dispose of the input queue
            this.inputQueue.Dispose();
            this.inputQueue = null;
        }
    }

    private void StartReader() {
        if(isListening) return;
        // An existing listener is reused. A failure to create or start one returns without
        // subscribing, so isListening stays false.
        if(this.inputListener == null) {
            try { this.inputListener = new HidDeviceInputListener(this.deviceRef, this.MaxInputReportSize); }
            catch { return; }
        }
        try { this.inputListener.Start(); }
        catch { return; }
        // The handler is subscribed only after Start succeeds, and StopReader removes it before
        // disposing.
        this.inputListener.InputReceived += OnInputReport;
        this.isListening = true;
    }
    private void StopReader() {
        if(!isListening) return;
        // Stop and Dispose failures are swallowed, so the listener field and flag are always
        // cleared once a listener exists.
        if(this.inputListener == null) return;
        try { this.inputListener.Stop(); }
        catch {}
        this.inputListener.InputReceived -= OnInputReport;
        try { this.inputListener.Dispose(); }
        catch {}
        this.inputListener = null;
        this.isListening = false;
    }
    private bool SendOutputReport(ref Rewired.HID.OutputReport a) {
        // An invalid report, any mode other than Reader, or a closed device makes the send fail
        // without touching the device.
        if(!a.IsValid) return false;
        if(this.mode != DeviceMode.Reader) return false;
        if(!this.isOpen) return false;
        // Format [report_id][data]
        // OR for report id 0
        // Format [data]
        byte reportId = System.Runtime.InteropServices.Marshal.ReadByte(a.buffer, 0);
        // Example: buffer [0, a, b, c] with reportLength 4 sends 3 bytes from offset 1 as report
        // 0. Buffer [5, a, b] with length 3 sends all 3 bytes, including the ID byte, as report 5.
        IntPtr data;
        int dataLength;
        if(reportId == 0) {
            data = Rewired.Utils.NativeTools.OffsetIntPtr(a.buffer, 1);
            dataLength = a.reportLength - 1;
        } else {
            // first byte is report id
            data = a.buffer;
            dataLength = a.reportLength;
        }
        try {
            // The native call returns 0 on success, and any exception also counts as failure.
            var c = IOHidManagerNative.IOHIDDeviceSetReport(this.deviceRef, HidDictionaryKeys.ReportType.Output, (CfIndex)(int)reportId, data, (CfIndex)dataLength);
            return c == 0;
        } catch {
            return false;
        }
    }

    // Find OS connection type
    private void DetermineConnectionType() {
        // Matches are case-insensitive; both Bluetooth variants map to Bluetooth, and any other
        // value gets the enum default.
        var a = this.SerialNumber;
        if (a.Equals("USB", StringComparison.OrdinalIgnoreCase)) {
            this.connectionType = Rewired.HID.DeviceConnectionType.USB;
        } else if (a.Equals("Bluetooth", StringComparison.OrdinalIgnoreCase) || a.Equals("BluetoothLowEnergy", StringComparison.OrdinalIgnoreCase)) {
            this.connectionType = Rewired.HID.DeviceConnectionType.Bluetooth;
        } else {
            this.connectionType = default(Rewired.HID.DeviceConnectionType);
        }
    }
    
    private Boolean Open() {
        return this.Open(0);
    }
    private Boolean Open(uint a) {
        // Calling Open on an open device returns true without another native call, so the flag
        // tracks a single open.
        if (isOpen) return true;
        try {
            if (IOHidManagerNative.IOHIDDeviceOpen(deviceRef, 0) != 0) return false;
            isOpen = true;
            return true;
        } catch { return false; }
    }
    private void Close() {
        if (!isOpen) return;
        try {
            // The close is skipped unless the reference still has the IOHIDDevice type ID. The
            // flag is cleared even if closing fails.
            if(IOHidManagerNative.IOHIDDeviceGetTypeID() == CoreFoundationNative.CFGetTypeID(this.deviceRef))
                IOHidManagerNative.IOHIDDeviceClose(deviceRef, 0);
        } catch {}
        this.isOpen = false;        
    }

    private HidValueQueue CreateQueue(uint a) {
        return HidValueQueue.Create(deviceRef, a);
    }
    private void OnQueueValue(HidValueQueue a) { if (this.valueReceived != null) this.valueReceived(a); }
    /// <summary>
    /// The driver parses the raw report first, so ReportReceived subscribers see the parsed state.
    /// </summary>
    private void OnInputReport(uint a, nint b, int f, double g) {
        if(this.driver != null)
            this.driver.ParseInputReport(b, f, g);
        if(this.reportReceived != null)
            this.reportReceived();
    }


    /// <summary>
    /// The finalizer calls Dispose with false, which only marks the instance disposed.
    /// </summary>
    ~HidDevice() { this.Dispose(false); }

    public void Dispose() {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Repeat calls return at once. The driver and handler are disposed first, then listening stops
    /// while deviceRef is still valid, and only after that are the references released.
    /// </summary>
    private void Dispose(Boolean a) {
        if(disposed) return;
        if(a) {
            if(this.driver != null)
                this.driver.Dispose();
            if(this.outputReportHandler != null) this.outputReportHandler.Dispose();
            StopListening(); // just in case
            if(this.deviceRef != IntPtr.Zero) {
                // The field is zeroed after release, so the close check and later release calls
                // cannot reach a freed reference.
                CoreFoundationNative.CFRelease(deviceRef);
                this.deviceRef = IntPtr.Zero;
            }
            // The service handle is released only if the constructor retained it.
            if(this.deviceService != 0 && this.serviceRetained) {
                IoKitNative.IOObjectRelease(this.deviceService);
                this.deviceService = 0;
            }
            if (this.elementsArray != IntPtr.Zero) {
                CoreFoundationNative.CFRelease(this.elementsArray);
                this.elementsArray = IntPtr.Zero;
            }
            this.properties = null;
        }
        disposed = true;
    }

    // Static:
    public static HidDevice Create(uint/*io_service_t*/ a, int b) {
        // The constructor has already logged and disposed itself before rethrowing, so callers
        // need only check for null.
        try {
            return new HidDevice(a, b);
        } catch {
            return null;
        }
    }

    /// <summary>
    /// Sorts ascending by LocationID, then by logical index. After that, differing kinds sort
    /// ascending by kind value and two Idle devices compare equal. A set controller index
    /// sorts before an unset one; otherwise the indexes compare ascending.
    /// </summary>
    public static int CompareDevices(HidDevice a, HidDevice b) {
        // Sort by location ID first
        if(a.LastUpdateTime > b.LastUpdateTime) return 1;
        if(a.LastUpdateTime < b.LastUpdateTime) return -1;
        // Then sort by logical child device
        if(a.LogicalDeviceIndex > b.LogicalDeviceIndex) return 1;
        if(a.LogicalDeviceIndex < b.LogicalDeviceIndex) return -1;
        // For Steam controllers
        if(a.Kind != b.Kind) return ((int)a.Kind).CompareTo((int)b.Kind);
        // Kinds are equal here, so two Idle devices compare equal.
        if(a.Kind == DeviceState.Idle) return 0;
        if(a.ControllerIndex >= 0 && b.ControllerIndex < 0) return -1;
        if(b.ControllerIndex >= 0 && a.ControllerIndex < 0) return 1;
        // Both indexes are set or both unset here. Example: indexes 1 and 3 give -1.
        return a.ControllerIndex.CompareTo(b.ControllerIndex);
    }

    public enum DeviceMode {
        Queued,
        Reader,
    }
}
