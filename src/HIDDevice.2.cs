/*
 * Wraps one IOKit HID device service. The constructor retains the service, creates an IOHIDDevice,
 * reads its property dictionary and element tree, and rewrites the identity properties when one
 * product-name pattern matches. Callers choose an InputMode before StartListening. StartListening
 * opens the device and sets up either a value queue (Values mode, only when async updates are
 * enabled) or a report listener, whose input reports go to an attached driver. Output reports can
 * be written only in Reports mode, and the device is opened just for the write if it is not
 * already open. Dispose tears down the driver, the handler, the listening state, the device ref
 * and the retained service, and the static Open factory returns null instead of throwing.
 */
using System;
using System.Collections.Generic;

using Rewired;
using Rewired.HID;
using Rewired.HID.Drivers;
using Rewired.Utils;

/// <summary>
/// This is a private internal class. Do not use.
/// </summary>
/// <exclude />
internal sealed class HidDevice : IDisposable, IHidDevice {

    /// <summary>
    /// Depth passed to CreateValueQueue when SetupValueQueue builds the queue for Values mode.
    /// </summary>
    private const uint kValueQueueDepth = 10;

    private const int kInputReportBufferSizeTemp = 512; // temporary fallback input report buffer size if MaxInputReportSize value not found in device info
    private const int kOutputReportBufferSizeTemp = 512; // temporary fallback output report buffer size if MaxOutputReportSize value not found in device info

    /// <summary>
    /// Product-name prefixes checked in the constructor. The digits after the prefix must parse as
    /// an int; for example "GamePad-3" yields product number 3 with kind WiredGamepad.
    /// </summary>
    private const string kProduct_SteamController_WiredPrefix = "GamePad-";
    private const string kProduct_SteamController_WirelessPrefix = "StreamingGamePad-";

    /// <summary>
    /// IOKit service handle. Dispose releases it only when _serviceRetained is set, so the release
    /// always matches a successful retain in the constructor.
    /// </summary>
    private uint _serviceObject;
    private bool _serviceRetained;
    /// <summary>
    /// CoreFoundation device object created from the service. This class owns it, Dispose releases
    /// it, and after that the field is zero.
    /// </summary>
    private IntPtr deviceRef;
    /// <summary>
    /// Filled by HidDeviceInfo.ReadProperties. Most identity getters read this dictionary by key,
    /// so the constructor's rewrite changes everything they report from then on.
    /// </summary>
    private Dictionary<string, System.Object> deviceInfo;
    private IntPtr _extraRef;
    private HidUsage _usage;
    private List<HidElement2> allElements;
    /// <summary>
    /// Every element in the tree, children included, keyed by cookie. If two elements share a
    /// cookie, the one visited last wins.
    /// </summary>
    private Dictionary<uint, HidElement2> _allElementsFlat;
    private bool _isSuspended;
    private HidValueQueue _queue;
    private int _reportSequence;
    private readonly int _logicalDeviceNumber;
    private int _elementCount;
    /// <summary>
    /// When non-null, ConfigureInputQueue adds only these elements to the queue instead of all of
    /// them.
    /// </summary>
    private List<HidElement2> _queuedElements;
    private InputMode _mode;
    /// <summary>
    /// Tracks whether IOHIDDeviceOpen succeeded. _isOpen instead tracks whether listening is
    /// active, and WriteOutputReport can open the device without starting to listen.
    /// </summary>
    private bool _isDeviceOpen;
    private bool _isOpen;
    private DeviceConnectionType connectionType;
    private readonly Guid _vidPidGuid;
    private readonly Guid _controllerInstanceGuid;
    private HIDDeviceDriver _driver;
    private Rewired.Controller.Extension _controllerExtension;
    private HidInputReportListener _reportListener;
    private HidOutputReportHandler _outputReportHandler;
    /// <summary>
    /// Set only when the product-name pattern in the constructor matches. Otherwise it keeps its
    /// default value.
    /// </summary>
    private ControllerKind _steamDiscoveryType;
    private bool isDisposed;

    public event Action<HidValueQueue> InputReceived;

    public event Action DataUpdated;

    /// <summary>
    /// -1 means no product number was parsed. CompareDevices treats any negative value as absent.
    /// </summary>
    private int _steamControllerProductNum = -1;

    private HidDevice(uint deviceSvc, int logicalDeviceIndex) {
        _serviceObject = deviceSvc;
        _logicalDeviceNumber = logicalDeviceIndex;

        try {
            IoKitNative.IOObjectRetain(deviceSvc); // must retain or will get released out from under us
            _serviceRetained = true;

            // Create device ref
            deviceRef = IOHidNative.IOHIDDeviceCreate(CoreFoundationNative2.NullHandle, deviceSvc);
            // Throwing sends control to the catch below. It logs, disposes the partly built object
            // and rethrows, and Open turns that into a null result.
            if (deviceRef == IntPtr.Zero) throw new Exception();

            // Get device info
            if(!GetDeviceInfo()) throw new Exception();

            // Reads Transport from deviceInfo, so it must run after GetDeviceInfo has filled the
            // dictionary.
            SetDeviceType();

        } catch {
            Rewired.Logger.LogWarning("Error creating HID device!");
            Dispose();
            throw;
        }
        _isSuspended = false;
        _queue = null;
        _reportSequence = 0;

        // The rewrite applies only when LocationID is zero and the vendor ID, product ID and
        // manufacturer (compared case-insensitively) all match. Only then is the product name
        // inspected.
        if (LocationId == 0 && VendorId == 0x45E && ProductId == 0x28e && string.Equals(ManufacturerName, "Microsoft", StringComparison.OrdinalIgnoreCase)) { // 1118 = 45E, 654 = 28E
            ControllerKind type = ControllerKind.None;
            int prefixLength = 0;
            if (ProductName.StartsWith(kProduct_SteamController_WiredPrefix, StringComparison.OrdinalIgnoreCase)) {
                type = ControllerKind.WiredGamepad;
                prefixLength = kProduct_SteamController_WiredPrefix.Length;
            } else if (ProductName.StartsWith(kProduct_SteamController_WirelessPrefix, StringComparison.OrdinalIgnoreCase)) {
                type = ControllerKind.Wireless;
                prefixLength = kProduct_SteamController_WirelessPrefix.Length;
            }

            int productNum;
            // The whole remainder after the prefix must parse. "StreamingGamePad-2" gives 2 with
            // kind Wireless. A bare prefix or one followed by non-digits fails TryParse and leaves
            // every property unchanged.
            if (type != ControllerKind.None && int.TryParse(ProductName.Substring(prefixLength), out productNum)) {
                _steamControllerProductNum = productNum;
                _steamDiscoveryType = type;
                // Steam Controller
                if (deviceInfo.ContainsKey("Product")) deviceInfo.Remove("Product");
                deviceInfo.Add("Product", "Steam Controller " + productNum);
                if (deviceInfo.ContainsKey("VendorID")) deviceInfo.Remove("VendorID");
                deviceInfo.Add("VendorID", (long)10462); // 0x28DE
                if (deviceInfo.ContainsKey("ProductID")) deviceInfo.Remove("ProductID");
                deviceInfo.Add("ProductID", (long)4604); // 0x11fc
                if (deviceInfo.ContainsKey("Manufacturer")) deviceInfo.Remove("Manufacturer");
                deviceInfo.Add("Manufacturer", "Valve Corporation");
            }
        }

        // Computed after the rewrite, so a matched device gets the GUID of its replacement vendor
        // and product IDs.
        this._vidPidGuid = MiscTools.CreateHIDProductGuid(VendorId, ProductId);

        // The logical index is part of the hashed string, so logical devices that share one
        // service and one identity still get distinct instance GUIDs.
        this._controllerInstanceGuid = MiscTools.CreateGuidHashSHA1(ManufacturerName + ProductName + VendorId + ProductId + SerialNumber + VersionNumber + Transport + logicalDeviceIndex);
    }

    /// <summary>
    /// The mode can change only while the device is neither listening nor open. A rejected change
    /// logs a warning and keeps the old mode. The default is Values.
    /// </summary>
    public InputMode Mode {
        get { return _mode; }
        set {
            if(_mode == value) return; // no change
            if(_isOpen || _isDeviceOpen) {
                Rewired.Logger.LogWarning("Mode cannot be changed while device is open!");
                return;
            }
            _mode = value;
        }
    }

    public int ElementCount {
        get { return _elementCount; }
    }

    public int LogicalDeviceIndex {
        get { return _logicalDeviceNumber; }
    }

    public Dictionary<string, System.Object> Properties {
        get { return deviceInfo; }
    }

    public int InputReportSize {
        get {
            var value = (int)CollectionTools.GetDictionaryValueSafe<long>(deviceInfo, "MaxInputReportSize");
            // A stored size of zero or less falls back to 512, so the report listener always
            // receives a positive buffer size.
            if (value <= 0) value = kInputReportBufferSizeTemp; // Need a max report size
            return value;
        }
    }

    public int OutputReportSize {
        get {
            var value = (int)CollectionTools.GetDictionaryValueSafe<long>(deviceInfo, "MaxOutputReportSize");
            if (value <= 0) value = kOutputReportBufferSizeTemp; // Need a max report size
            return value;
        }
    }

    public List<HidElement2> Elements {
        get { return allElements; }
    }

    /// <summary>
    /// Looks the cookie up in the flattened map, so nested child elements are found as well as
    /// top-level ones.
    /// </summary>
    public HidElement2 GetElement(uint cookie) {
        return CollectionTools.GetDictionaryValueSafe<uint, HidElement2>(_allElementsFlat, cookie);
    }

    public HidUsage DeviceUsage {
        get { return _usage; }
    }

    public HidValueQueue ValueQueue {
        get { return _queue; }
    }

    /// <summary>
    /// Returns false after Dispose, and also when the element list is null or empty.
    /// </summary>
    public bool HasElements {
        get {
            if (isDisposed) return false;
            if (allElements == null || allElements.Count == 0) return false;
            return true;
        }
    }

    public IntPtr DeviceHandle {
        get { return deviceRef; }
    }

    public bool IsSuspended {
        get { return _isSuspended; }
        set { _isSuspended = value; }
    }

    public bool IsOpen {
        get { return _isOpen; }
    }

    public int ReportSequence {
        get {
            return _reportSequence;
        }
        set {
            _reportSequence = value;
        }
    }

    public ControllerKind DeviceVariant {
        get { return _steamDiscoveryType; }
    }

    public int ProductIndex { get { return _steamControllerProductNum; }}

    /// <summary>
    /// Reads the element's current value synchronously. The call's return code is ignored, and any
    /// exception yields 0, so a result of 0 can mean either a real zero or a failure.
    /// </summary>
    public int GetElementValue(HidElement2 element) {
        if (element == null) return 0;

        try {
            IntPtr valuePtr;
            IOHidNative.IOHIDDeviceGetValue(this.deviceRef, element.ElementRef, out valuePtr);
            return (int)IOHidNative.IOHIDValueGetIntegerValue(valuePtr);
        } catch {
            return 0;
        }
    }

    /// <summary>
    /// Has an effect only if it is set before ConfigureInputQueue runs, which happens inside
    /// StartListening in Values mode. Null means all elements are queued.
    /// </summary>
    public void SetQueuedElements(List<HidElement2> elements) {
        _queuedElements = elements;
    }

    /// <summary>
    /// Does nothing unless async updates are on and a queue exists. An explicit element list takes
    /// priority over the full element list.
    /// </summary>
    public void ConfigureInputQueue() {
        if (!JoystickHidMonitor.IsUpdateAsync) return;
        if (_queue == null) return;
        if (_queuedElements != null) {
            _queue.AddElements(_queuedElements);
            return;
        }
        _queue.AddElements(Elements, true);
    }

    /// <summary>
    /// The driver must be non-null because its extension is created here. The handler and the
    /// driver are both disposed in Dispose.
    /// </summary>
    public void AttachDriver(HidOutputReportHandler handler, HIDDeviceDriver driver) {
        _outputReportHandler = handler;
        _driver = driver;
        _controllerExtension = driver.CreateControllerExtension();
    }

    /// <summary>
    /// Works only in Reports mode. If the device was closed, it is opened with default options for
    /// this single write and then closed again; a device that was already open stays open.
    /// </summary>
    public bool WriteOutputReport(OutputReport outputReport) {
        if(_mode != InputMode.Reports) {
            Rewired.Logger.LogWarning("Cannot write output report in the current device mode.");
            return false;
        }

        bool openedHere = false;
        if(!_isDeviceOpen) {
            if(OpenDevice()) openedHere = true;
            // Covers a failed OpenDevice. Nothing was opened here, so there is nothing to close.
            if(!_isDeviceOpen) return false;
        }

        bool result = WriteDeviceReport(ref outputReport);
        if(openedHere) CloseDevice();
        return result;
    }

    public string DescribeDevice() {
        return "Device Primary Usage Page = " + _usage.UsagePage + " (0x" + _usage.UsagePage.ToString("x") + ")\n" +
               "Device Primary Usage = " + _usage.Usage + " (0x" + _usage.Usage.ToString("x") + ")\n" +
               "Device Ref = " + deviceRef + "\n" +
               "Device Service = " + _serviceObject + "\n" +
               "Logical Device Number = " + _logicalDeviceNumber + "\n";
    }

    /// <summary>
    /// Becomes 0 after Dispose releases the retained service.
    /// </summary>
    public uint ServiceId {
        get {
            return _serviceObject;
        }
    }

    public DeviceConnectionType ConnectionType {
        get { return connectionType; }
    }

    public string ProductName {
        get {
            var s = CollectionTools.GetDictionaryValueSafe<string>(deviceInfo, "Product");
            return StringTools.SanitizeDeviceString(s);
        }
    }

    public string ManufacturerName {
        get {
            return StringTools.SanitizeDeviceString(CollectionTools.GetDictionaryValueSafe<string>(deviceInfo, "Manufacturer"));
        }
    }

    public int VendorId {
        get {
            // The stored long is cast to int, so values outside the int range would truncate.
            return (int)CollectionTools.GetDictionaryValueSafe<long>(deviceInfo, "VendorID");
        }
    }

    public int ProductId {
        get {
            return (int)CollectionTools.GetDictionaryValueSafe<long>(deviceInfo, "ProductID");
        }
    }

    public Guid ProductGuid {
        get {
            return _vidPidGuid;
        }
    }

    public Guid UniqueGuid {
        get {
            return _controllerInstanceGuid;
        }
    }

    public HIDDeviceDriver Driver {
        get { return _driver; }

        set { _driver = value; }
    }

    public Rewired.Controller.Extension ControllerExtension {
        get { return _controllerExtension; }
        set { _controllerExtension = value; }
    }

    public long LocationId {
        get {
            return CollectionTools.GetDictionaryValueSafe<long>(deviceInfo, "LocationID");
        }
    }

    public string SerialNumber {
        get {
            return StringTools.SanitizeDeviceString(CollectionTools.GetDictionaryValueSafe<string>(deviceInfo, "SerialNumber"));
        }
    }

    public string Transport {
        get {
            return StringTools.SanitizeDeviceString(CollectionTools.GetDictionaryValueSafe<string>(deviceInfo, "Transport"));
        }
    }

    public long VersionNumber {
        get {
            return CollectionTools.GetDictionaryValueSafe<long>(deviceInfo, "VersionNumber");
        }
    }

    public ushort PrimaryUsagePage {
        get {
            // The stored long is truncated to 16 bits by the ushort cast.
            return (ushort)CollectionTools.GetDictionaryValueSafe<long>(deviceInfo, "PrimaryUsagePage");
        }
    }

    public ushort PrimaryUsage {
        get {
            return (ushort)CollectionTools.GetDictionaryValueSafe<long>(deviceInfo, "PrimaryUsage");
        }
    }

    public void Update() {
        // Uses the update loop currently active in ReInput.
        Update(Rewired.ReInput.currentUpdateLoop);
    }

    /// <summary>
    /// The driver is updated first, and then the report listener is prepared for the next cycle.
    /// </summary>
    public void Update(UpdateLoopType updateLoop) {
        if(_driver != null) {
            _driver.Update(updateLoop);
        }

        if(_reportListener != null) _reportListener.Prepare();
    }

    public void UpdateFinished() {}

    /// <summary>
    /// Returns early when already listening, so repeated calls do nothing. The open options depend
    /// on IsSuspended. If the open fails, an error is logged and _isOpen stays false, so a later
    /// call can retry.
    /// </summary>
    public void StartListening() {
        if(_isOpen) return;

        uint options;
        if(_isSuspended) {
            options = 1;
        } else {
            options = 0;
        }

        if(!OpenDevice(options)) {
            Rewired.Logger.LogError("Error opening HID device! This device will not function.");
            return;
        }

        // Both setup helpers return at once if _isOpen is true, so they must run before the flag
        // is set below.
        switch(_mode) {

            case InputMode.Values:
                SetupValueQueue();
                break;

            case InputMode.Reports:
                SetupReportListener();
                break;
        }

        _isOpen = true;
    }

    /// <summary>
    /// The teardown helpers require _isOpen to be true, so they run before the device is closed and
    /// the flag is cleared.
    /// </summary>
    public void StopListening() {
        if(!_isOpen) return;

        switch(_mode) {
            case InputMode.Values:
                RemoveValueQueue();
                break;

            case InputMode.Reports:
                RemoveReportListener();
                break;
        }

        CloseDevice();
        _isOpen = false;
    }

    /// <summary>
    /// Any exception, including a missing primary-usage key, is logged and returns false. The
    /// constructor then throws, and device creation fails.
    /// </summary>
    private bool GetDeviceInfo() {
        bool success = false;
        try {
            deviceInfo = new Dictionary<string, object>();
            HidDeviceInfo.ReadProperties(deviceRef, deviceInfo);

            // Get all the top-level elements of the device. Recursive method calls will fill out any child elements of each top-level element
            IntPtr elementsRef = IOHidNative.IOHIDDeviceCopyMatchingElements(deviceRef, IntPtr.Zero, 0);
            if(elementsRef == IntPtr.Zero) throw new Exception("Error creating all device elements array!");
            // Confirms the returned object is a CFArray before the array accessors below are used
            // on it.
            if((int)CoreFoundationNative2.CFGetTypeID(elementsRef) != CfTypeIds.ArrayTypeId()) throw new Exception("Error creating all device elements array!");

            var eleCount = CoreFoundationNative2.CFArrayGetCount(elementsRef);

            // The element pointers are copied into a managed array, and then the CFArray is
            // released.
            var elePtrs = new IntPtr[(int)eleCount];
            for(int i = 0; i < (int)eleCount; i++) {
                elePtrs[i] = CoreFoundationNative2.CFArrayGetValueAtIndex(elementsRef, (ArrayIndex)i);
            }
            CoreFoundationNative2.CFRelease(elementsRef);

            var topLevelElements = HidDeviceInfo.CollectElements(elePtrs, true);
            if(topLevelElements == null) throw new Exception("No elements found in device.");

            this.allElements = HidElement2.CreateElements(topLevelElements);
            this._elementCount = this.allElements.Count;

            // The direct indexer throws if the key is missing, and the double cast requires the
            // stored value to be a boxed long. Either failure ends up in the catch below.
            var usagePage = (ushort)(long)deviceInfo["PrimaryUsagePage"];
            var usage = (ushort)(long)deviceInfo["PrimaryUsage"];
            _usage = new HidUsage(usagePage, usage);

            // Flatten children hierarchy
            this._allElementsFlat = new Dictionary<uint, HidElement2>();
            DictFlatElementsByCookie(this.allElements);

            success = true;
        } catch(Exception exception) {
            string errorMessage = "An exception was thrown while trying to communicate with HID devices.\n";
            errorMessage += "If this is a Mac App Store application, you must request the correct entitlements to allow the application to communicate with HID devices. See Troubleshooting in the documentation for more information.\n\n";
            errorMessage += exception;
            Rewired.Logger.LogError(errorMessage);
        }
        return success;
    }

    /// <summary>
    /// Walks the element tree recursively, depth-first. The indexer assignment overwrites on a
    /// duplicate cookie instead of throwing.
    /// </summary>
    private void DictFlatElementsByCookie(List<HidElement2> srcElems) {
        for (int i = 0; i < srcElems.Count; i++) {
            var elem = srcElems[i];
            _allElementsFlat[elem.Cookie] = elem;
            var children = elem.Children;
            if (children != null) DictFlatElementsByCookie(children);
        }
    }

    /// <summary>
    /// If queue creation fails, the device is closed so no open handle is left without a consumer.
    /// The callback and the elements are set up before the queue is started.
    /// </summary>
    private void SetupValueQueue() {
        if(_isOpen) return;
        if(!JoystickHidMonitor.IsUpdateAsync) return;

        _queue = CreateValueQueue(kValueQueueDepth);
        if(_queue == null) {
            CloseDevice();
            return;
        }

        _queue.SetValueCallback(OnValueQueueInput);
        ConfigureInputQueue();
        _queue.StartOnCurrentRunLoop();
    }

    private void RemoveValueQueue() {
        if(!_isOpen) return;

        if(JoystickHidMonitor.IsUpdateAsync && _queue != null) {
            _queue.Dispose();
            _queue = null;
        }
    }

    /// <summary>
    /// An existing listener is reused, and a new one gets an InputReportSize buffer. Creation or
    /// Start failures return silently and leave the device open.
    /// </summary>
    private void SetupReportListener() {
        if(_isOpen) return;

        if(_reportListener == null) {
            try {
                _reportListener = new HidInputReportListener(deviceRef, InputReportSize);
            } catch {
                return;
            }
        }

        try {
            _reportListener.Start();
        } catch {
            return;
        }

        // The subscription is made only after Start succeeds, so a failed start leaves no handler
        // attached.
        _reportListener.InputReceived += new HidInputReportListener.InputReportDelegate(InputCallback);
        _isOpen = true;
    }

    /// <summary>
    /// Exceptions from Stop and Dispose are swallowed so that teardown always finishes.
    /// Unsubscribing with a new delegate works because delegates for the same method on the same
    /// instance compare equal.
    /// </summary>
    private void RemoveReportListener() {
        if(!_isOpen) return;
        if(_reportListener == null) return;

        try {
            _reportListener.Stop();
        } catch {}
        _reportListener.InputReceived -= new HidInputReportListener.InputReportDelegate(InputCallback);
        try {
            _reportListener.Dispose();
        } catch {}
        _reportListener = null;
        _isOpen = false;
    }

    /// <summary>
    /// Requires a valid report, Reports mode and an open device. IOHIDDeviceSetReport returns 0 on
    /// success, and any other code or an exception yields false.
    /// </summary>
    private bool WriteDeviceReport(ref OutputReport reportValue) {
        if(!reportValue.IsValid) return false;

        if(_mode != InputMode.Reports) return false;

        if(!_isDeviceOpen) return false;

        try {
            var ret = IOHidNative.IOHIDDeviceSetReport(this.deviceRef, ReportKind.Output, (ArrayIndex)reportValue.reportId, reportValue.buffer, (ArrayIndex)reportValue.reportLength);
            return ret == 0;
        } catch {
            return false;
        }
    }

    /// <summary>
    /// Maps the Transport property case-insensitively. Both Bluetooth variants map to Bluetooth,
    /// and anything else becomes Unknown.
    /// </summary>
    private void SetDeviceType() {
        string transport = this.Transport;
        if (transport.Equals("USB", StringComparison.OrdinalIgnoreCase)) {
            connectionType = DeviceConnectionType.USB;
        } else if (transport.Equals("Bluetooth", StringComparison.OrdinalIgnoreCase)) {
            connectionType = DeviceConnectionType.Bluetooth;
        } else if (transport.Equals("BluetoothLowEnergy", StringComparison.OrdinalIgnoreCase)) {
            connectionType = DeviceConnectionType.Bluetooth;
        } else {
            connectionType = DeviceConnectionType.Unknown;
        }
    }

    /// <summary>
    /// Logs the usage, type and cookie of each element. The finally block releases the copied array
    /// even if logging throws.
    /// </summary>
    private void DumpElementInfo() {
        if(deviceRef == IntPtr.Zero) return;

        IntPtr elementsRef = IntPtr.Zero;
        try {
            elementsRef = IOHidNative.IOHIDDeviceCopyMatchingElements(deviceRef, IntPtr.Zero, 0);
            if(elementsRef == IntPtr.Zero) throw new Exception("Cannot get elements from device!");

            IntPtr elementRef;
            var eleCount = CoreFoundationNative2.CFArrayGetCount(elementsRef);
            for(int i = 0; i < (int)eleCount; i++) {
                elementRef = CoreFoundationNative2.CFArrayGetValueAtIndex(elementsRef, (ArrayIndex)i);
                Rewired.Logger.Log("Element " + i + " usagePage = " + IOHidNative.IOHIDElementGetUsagePage(elementRef) + " usage = " + IOHidNative.IOHIDElementGetUsage(elementRef) + " isArray = " + IOHidNative.IOHIDElementIsArray(elementRef) + " elementType = " + IOHidNative.IOHIDElementGetType(elementRef) + " collectionType = " + IOHidNative.IOHIDElementGetCollectionType(elementRef) + "cookie = " + IOHidNative.IOHIDElementGetCookie(elementRef));
            }
        } finally {
            if(elementsRef != IntPtr.Zero) CoreFoundationNative2.CFRelease(elementsRef);
        }
    }

    private bool OpenDevice() {
        return OpenDevice(0);
    }

    /// <summary>
    /// Idempotent: an already open device returns true. A nonzero return code or an exception
    /// leaves _isDeviceOpen false.
    /// </summary>
    private bool OpenDevice(uint options) {
        if(_isDeviceOpen) return true;

        try {
            var ret = IOHidNative.IOHIDDeviceOpen(deviceRef, options);
            if(ret != 0) return false;
            _isDeviceOpen = true;
            return true;
        } catch {
            return false;
        }
    }

    private void CloseDevice() {
        if(!_isDeviceOpen) return;

        try {
            // The type-ID check makes sure deviceRef still refers to an IOHIDDevice before it is
            // closed. The flag is cleared below even if the close threw.
            if((int)IOHidNative.IOHIDDeviceGetTypeID() == (int)CoreFoundationNative2.CFGetTypeID(deviceRef)) {
                IOHidNative.IOHIDDeviceClose(deviceRef, 0);
            }
        } catch {}
        _isDeviceOpen = false;
    }

    private HidValueQueue CreateValueQueue(uint depth) {
        return HidValueQueue.Create(deviceRef, depth);
    }

    /// <summary>
    /// Forwards the whole queue, so subscribers drain the values themselves.
    /// </summary>
    private void OnValueQueueInput(HidValueQueue queue) {
        if(InputReceived != null) InputReceived(queue);
    }

    /// <summary>
    /// The result code is not checked. The driver parses the raw report when one is attached, and
    /// DataUpdated fires either way.
    /// </summary>
    private void InputCallback(uint result, IntPtr report, int reportLength, double timestamp) {
        if(_driver != null) {
            // Pass the report to the device driver to parse
            _driver.ParseInputReport(report, reportLength, timestamp);
        }
        if(DataUpdated != null) DataUpdated();
    }

    ~HidDevice() {
        // The finalizer path passes false, so only the disposed flag is set.
        Dispose(false);
    }

    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The driver and the handler are disposed first. StopListening must come before deviceRef is
    /// released, because CloseDevice and the listener use that ref. A second call returns at once.
    /// </summary>
    private void Dispose(bool disposeManaged) {
        if(isDisposed) return;

        if(disposeManaged) {
            if(_driver != null) _driver.Dispose();
            if(_outputReportHandler != null) _outputReportHandler.Dispose();

            StopListening();

            if(deviceRef != IntPtr.Zero) {
                CoreFoundationNative2.CFRelease(deviceRef);
                deviceRef = IntPtr.Zero;
            }
            if(_serviceObject != 0 && _serviceRetained) {
                IoKitNative.IOObjectRelease(_serviceObject);
                _serviceObject = 0;
            }
            if(_extraRef != IntPtr.Zero) {
                CoreFoundationNative2.CFRelease(_extraRef);
                _extraRef = IntPtr.Zero;
            }
            deviceInfo = null;
        }

        isDisposed = true;
    }

    /// <summary>
    /// Turns any constructor failure into null, so callers must check the result.
    /// </summary>
    public static HidDevice Open(uint deviceSvc, int logicalDeviceIndex) {
        try
        {
            return new HidDevice(deviceSvc, logicalDeviceIndex);
        } catch {
            return null;
        }
    }

    /// <summary>
    /// Orders devices by LocationId, then by logical index, then by DeviceVariant enum order, then
    /// by ProductIndex, with non-negative indices before negative ones. For example, two Wireless
    /// devices with equal location and index and product numbers 2 and 5 compare as -1. When
    /// neither device has a variant, equal keys give 0.
    /// </summary>
    public static int CompareDevices(HidDevice x, HidDevice y) {
        if (x.LocationId > y.LocationId) return 1;
        if (x.LocationId < y.LocationId) return -1;

        if (x.LogicalDeviceIndex > y.LogicalDeviceIndex) return 1;
        if (x.LogicalDeviceIndex < y.LogicalDeviceIndex) return -1;

        // No locationID, sort by additional ids
        if (x.DeviceVariant != ControllerKind.None || y.DeviceVariant != ControllerKind.None) {
            if (x.DeviceVariant != y.DeviceVariant) return x.DeviceVariant.CompareTo(y.DeviceVariant);
            if (x.ProductIndex >= 0 && y.ProductIndex < 0) return -1;
            if (y.ProductIndex >= 0 && x.ProductIndex < 0) return 1;
            return x.ProductIndex.CompareTo(y.ProductIndex);
        }

        return 0;
    }

    /// <summary>
    /// Chooses how input is delivered. Values uses the value queue, and Reports uses raw input
    /// reports parsed by the driver.
    /// </summary>
    public enum InputMode : int {
        Values = 0,
        Reports = 1,
    }
}
