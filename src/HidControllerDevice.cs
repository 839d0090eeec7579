/// <summary>
/// Uses the macOS IOKit HID API to communicate with an HID device.
/// </summary>
internal sealed class HidControllerDevice : IDisposableDevice, System.IDisposable {
    // Enums

    /// <summary>
    /// How input is read from the device.
    /// </summary>
    public enum DeviceMode {
        /// <summary>
        /// IOKit InputEvent.
        /// Read values using the IOKit input value queue. Output reports cannot be written in this mode.
        /// </summary>
        InputEvent,
        /// <summary>
        /// HID Report.
        /// Read reports using HID reports. Both reading and writing will work in this mode.
        /// </summary>
        HIDReport,
    }

    // Constants

    // capacity of the input value queue
    private const uint DefaultValueQueueCapacity = 10u;
    // default max feature report size in bytes
    private const int DefaultMaxFeatureReportSize = 512;
    // default max output report size in bytes
    private const int DefaultMaxOutputReportSize = 512;
    // default max input report size in bytes
    private const int DefaultMaxInputReportSize = 512;
    // passed to the report reader
    private const int ReportReaderLimit = 100;

    // Fields

    // IOKit service of the device
    private nint serviceHandle;
    // whether the service object was retained
    private bool serviceRetained;
    // retained IOHIDDeviceRef
    private nint deviceRef;

    // device properties dictionary
    private System.Collections.Generic.Dictionary<string, object> properties;

    // primary usage page and usage of this device
    private HidUsage usage;

    // elements of the device wrapped in HidElement objects
    private System.Collections.Generic.List<HidElement> elements;

    // mapping of element cookie to our element wrapper
    private System.Collections.Generic.Dictionary<uint, HidElement> elementsByCookie;

    // whether the device is opened with the seize option
    private bool listenMode;

    // input value queue for this device; allocated when listening begins, released when listening ends
    private HidValueQueue valueQueue;

    private int sequenceNumber;

    // order used when comparing devices
    private readonly int sortOrder;

    // number of top-level elements of the device
    private int elementCount;

    // only include these elements when adding elements to the value queue
    private System.Collections.Generic.List<HidElement> elementFilter;

    // id of this object in the object instance tracker
    private readonly uint instanceId;

    // mode currently set
    private HidControllerDevice.DeviceMode mode;
    // whether the device is currently open
    private bool isOpen;
    // whether the device is currently listening
    private bool isListening;
    // connection type (USB or Bluetooth)
    private ConnectionType connection;

    // whether the device has been removed
    private bool isRemoved;
    private bool skipDeviceChecks;

    // guid created from the vendor id and product id
    private readonly System.Guid productGuid;

    // device-unique guid. this is a hash of the manufacturer, serial number, vendor id, product id,
    // product name, version number and transport.
    private readonly System.Guid hashGuid;
    private Rewired.HID.Drivers.HIDDeviceDriver hidDriver;
    private Rewired.Controller.Extension controllerExtension;

    private HidReportReader reportReader;
    // writes output reports; only allocated in HID Report mode
    private HidOutputWriter outputWriter;
    private ControllerMode variant;
    private int padIndex;

    // whether the object has been disposed
    private bool isDisposed;

    // event invoked when an input value is received
    public event System.Action<HidValueQueue> ValueReceived;

    // event invoked when the device driver has processed an input report
    public event System.Action InputReceived;

    // Constructor / Destructor

    // Constructor
    private HidControllerDevice(nint device) {
        padIndex = -1;
        sortOrder = 0;
        instanceId = Rewired.Utils.Classes.Utility.ObjectInstanceTracker.Default.Register((object)this);
        try {
            // device may already be retained, but make sure
            deviceRef = CoreFoundationNative.CFRetain(device);

            // CFRetain is given the incoming ref and its result is kept. Every failure path below
            // goes through Dispose, which releases deviceRef only when it is non-zero.
            if(deviceRef == System.IntPtr.Zero) {
                throw new System.Exception();
            }

            //set up the device
            serviceHandle = HidApi.IOHIDDeviceGetService(deviceRef);

            if(serviceHandle == IoKitConstants.sEFFAgfdQqKmMxHJbAiancGyoaOCA) {
                throw new System.Exception();
            }

            uint tempObject = IOKitNative.IOObjectRetain(serviceHandle);

            // A non-zero return from IOObjectRetain is treated as failure. serviceRetained is set
            // only after success, so Dispose releases only a service it actually retained.
            if(tempObject != 0) {
                throw new System.Exception();
            }

            serviceRetained = true;

            // Opening comes before LoadDeviceInfo, so the device is already open if reading
            // properties or elements fails. The catch block's Dispose closes it again.
            if(!OpenDevice()) {
                Rewired.Logger.LogError("Error opening HID device! This device will not function.");
                throw new System.Exception();
            }

            if(!LoadDeviceInfo()) {
                throw new System.Exception();
            }

            UpdateConnectionType();

            if(!CheckOpen()) {
                throw new System.Exception();
            }

            if(isRemoved) {
                throw new System.Exception();
            }
        } catch(System.Exception) {
            Dispose();
            throw;
        }

        // This is reached only after the try block succeeds, so listen mode, the queue and the
        // sequence number start cleared on every live instance.
        listenMode = false;
        valueQueue = null;
        sequenceNumber = 0;

        // Only a device reporting LocationID 0, vendor 1118, product 654 and manufacturer
        // "Microsoft" is checked for a virtual-controller serial number. Any other device keeps
        // Variant None and PadIndex -1.
        if(LocationId == 0L &&
            VendorId == 1118 &&
            ProductId == 654 &&
            System.String.Equals(ManufacturerName, "Microsoft", System.StringComparison.OrdinalIgnoreCase)) {
            ControllerMode tempVariant = ControllerMode.None;
            int prefixLength = 0;
            if(SerialNumber.StartsWith("GamePad-", System.StringComparison.OrdinalIgnoreCase)) {
                tempVariant = ControllerMode.Normal;
                prefixLength = "GamePad-".Length;
            } else if(SerialNumber.StartsWith("StreamingGamePad-", System.StringComparison.OrdinalIgnoreCase)) {
                tempVariant = ControllerMode.Streaming;
                prefixLength = "StreamingGamePad-".Length;
            }

            int tempPlayerId;

            // The serial suffix must parse as an int. For example, "GamePad-3" gives PadIndex 3
            // with the Normal variant. "GamePad-x" fails the parse, so the device keeps Variant
            // None and its properties are left unchanged.
            if(tempVariant != ControllerMode.None && System.Int32.TryParse(SerialNumber.Substring(prefixLength), out tempPlayerId)) {
                padIndex = tempPlayerId;
                variant = tempVariant;

                // present the device as a Steam controller
                if(properties.ContainsKey("Product")) {
                    properties.Remove("Product");
                }
                properties.Add("Product", "Steam Controller " + tempPlayerId);
                if(properties.ContainsKey("VendorID")) {
                    properties.Remove("VendorID");
                }
                properties.Add("VendorID", 10462L);
                if(properties.ContainsKey("ProductID")) {
                    properties.Remove("ProductID");
                }
                properties.Add("ProductID", 4604L);
                if(properties.ContainsKey("Manufacturer")) {
                    properties.Remove("Manufacturer");
                }
                properties.Add("Manufacturer", "Valve Corporation");
            }
        }

        // prepare guids
        productGuid = Rewired.Utils.MiscTools.CreateHIDProductGuid(VendorId, ProductId);

        // Null strings become empty so the concatenation is well defined. Fields are joined with
        // no separator, so different field splits that give the same combined string produce the
        // same hash.
        string manufacturer = (ManufacturerName == null) ? System.String.Empty : ManufacturerName;
        string serialNumber = (SerialNumber == null) ? System.String.Empty : SerialNumber;
        string productName = (ProductName == null) ? System.String.Empty : ProductName;
        string transport = (Transport == null) ? System.String.Empty : Transport;
        // This hash is computed after the rewrite above, so a recognised virtual controller hashes
        // with the substituted vendor, product, product name and manufacturer. Its serial number
        // and transport are unchanged.
        hashGuid = Rewired.Utils.MiscTools.CreateGuidHashSHA1(
            manufacturer + serialNumber + VendorId.ToString() + ProductId.ToString() + productName + VersionNumber.ToString() + transport
        );
    }

    /// <summary>
    /// Gets or sets how input is read from the device.
    /// </summary>
    public HidControllerDevice.DeviceMode Mode {
        get { return mode; }
        set { SetMode(value); }
    }

    /// <summary>
    /// Gets the number of top-level elements.
    /// </summary>
    public int ElementCount {
        get { return elementCount; }
    }

    /// <summary>
    /// Gets the order used when comparing devices.
    /// </summary>
    public int SortOrder {
        get { return sortOrder; }
    }

    /// <summary>
    /// Gets a dictionary with device properties.
    /// </summary>
    public System.Collections.Generic.Dictionary<string, object> Properties {
        get { return properties; }
    }

    public int MaxInputReportSize {
        get {
            // A missing key or a non-positive value falls back to 512 bytes. The long is narrowed
            // to int, so a value above int.MaxValue may wrap, and a negative result also falls
            // back to the default.
            int val = (int)Rewired.Utils.CollectionTools.GetDictionaryValueSafe<long>(properties, "MaxInputReportSize");
            if(val <= 0) {
                return DefaultMaxInputReportSize;
            }
            return val;
        }
    }

    public int MaxOutputReportSize {
        get {
            int val = (int)Rewired.Utils.CollectionTools.GetDictionaryValueSafe<long>(properties, "MaxOutputReportSize");
            if(val <= 0) {
                return DefaultMaxOutputReportSize;
            }
            return val;
        }
    }

    public int MaxFeatureReportSize {
        get {
            int val = (int)Rewired.Utils.CollectionTools.GetDictionaryValueSafe<long>(properties, "MaxFeatureReportSize");
            if(val <= 0) {
                return DefaultMaxFeatureReportSize;
            }
            return val;
        }
    }

    /// <summary>
    /// Gets the list of elements in this device.
    /// </summary>
    public System.Collections.Generic.List<HidElement> Elements {
        get { return elements; }
    }

    /// <summary>
    /// Gets the element with the given cookie.
    /// </summary>
    /// <param name="cookie">cookie of the element</param>
    public HidElement GetElementByCookie(uint cookie) {
        return Rewired.Utils.CollectionTools.GetDictionaryValueSafe<uint, HidElement>(elementsByCookie, cookie);
    }

    /// <summary>
    /// Gets the product's usage page/usage.
    /// </summary>
    public HidUsage UsageTag {
        get { return usage; }
    }

    /// <summary>
    /// Gets the current input value queue for this device.
    /// </summary>
    public HidValueQueue ValueQueue { get { return valueQueue; } }

    /// <summary>
    /// Indicates whether this device has any elements.
    /// </summary>
    public bool HasElements {
        get {
            if(isDisposed) return false;
            if(elements == null || elements.Count == 0) return false;
            return true;
        }
    }

    /// <summary>
    /// Gets the IOHIDDeviceRef.
    /// </summary>
    public nint DeviceHandle {
        get { return deviceRef; }
    }

    /// <summary>
    /// Open options are fixed when the device is opened, so changing the mode while open would let
    /// CloseDevice pass different options than OpenDevice used. The constructor opens before
    /// listenMode can be set, so this setter only takes effect on a closed device.
    /// </summary>
    public bool ListenMode {
        get { return listenMode; }

        set {
            if(isOpen) {
                Rewired.Logger.LogWarning("Cannot change listen mode while HID device is open.", true);
                return;
            }
            listenMode = value;
        }
    }

    /// <summary>
    /// Gets whether the device is currently listening for input.
    /// </summary>
    public bool IsListening {
        get { return isListening; }
    }

    /// <summary>
    /// Gets or sets the sequence number.
    /// </summary>
    public int SequenceNumber {
        get { return sequenceNumber; }
        set { sequenceNumber = value; }
    }

    /// <summary>
    /// Gets the Steam Virtual Controller type if identified, otherwise None.
    /// </summary>
    public ControllerMode Variant {
        get { return variant; }
    }

    /// <summary>
    /// Gets the player index read from a Steam Virtual Controller's serial number. Otherwise, (-1) will be returned.
    /// </summary>
    public int PadIndex {
        get { return padIndex; }
    }

    /// <summary>
    /// Reads the current integer value of an element.
    /// </summary>
    /// <param name="element">element object</param>
    public int ReadElementValue(HidElement element) {
        if(element == null) return 0;
        if(isRemoved) return 0;
        try {
            nint tempValuePtr;
            HidApi.IOHIDDeviceGetValue(deviceRef, element.ElementRef, out tempValuePtr);
            // Any failure in the native read is swallowed and reads as 0. Callers cannot tell an
            // error from a real zero value.
            return CFNumericHelper.ToInt(HidApi.IOHIDValueGetIntegerValue(tempValuePtr));
        } catch { return 0; }
    }

    /// <summary>
    /// Sets the elements to be added to the input value queue.
    /// </summary>
    /// <param name="filter">list of elements</param>
    public void SetElementFilter(System.Collections.Generic.List<HidElement> filter) {
        elementFilter = filter;
    }

    /// <summary>
    /// Adds the filtered elements, or all elements if no filter has been set, to the current input value queue.
    /// </summary>
    public void ConfigureValueQueue() {
        // The value queue is only ever created when HidDeviceMonitor.DebugEnabled is set, so this
        // method does nothing otherwise.
        if(!HidDeviceMonitor.DebugEnabled) {
            return;
        }
        if(valueQueue == null) {
            return;
        }
        // A non-null filter takes precedence even when it is empty. In that case nothing is added,
        // while a null filter adds every element recursively.
        if(elementFilter != null) {
            valueQueue.AddElements(elementFilter);
        } else {
            valueQueue.AddElementsRecursive(Elements, true);
        }
    }

    public void AttachDriver(Rewired.HID.Drivers.HIDDeviceDriver driver) {
        hidDriver = driver;
        controllerExtension = driver.CreateControllerExtension();
    }

    public void SetExtension(Rewired.Controller.Extension extension) {
        controllerExtension = extension;
    }

    /// <summary>
    /// Gets an immediate report for a report type and id.
    /// </summary>
    /// <param name="typ">Report type</param>
    /// <param name="report">Report id</param>
    /// <param name="buffer">Storage for immediate report</param>
    /// <param name="bufferLength">Length of <paramref name="buffer"/> in bytes</param>
    /// <returns>Length of data read from immediate report</returns>
    public int GetInputReport(HidProperties.HidDeviceInfo typ, int report, nint buffer, int bufferLength) {
        if(buffer == System.IntPtr.Zero) return 0;
        if(isRemoved) return 0;
        if(!isOpen) return 0;
        try {
            // On success, len holds the byte count the native call actually wrote, which may be
            // less than bufferLength. A non-zero status or an exception both return 0.
            CFNumericHelper len = CFNumericHelper.FromInt(bufferLength);
            return HidApi.IOHIDDeviceGetReport(deviceRef, typ, CFNumericHelper.FromInt(report), buffer, ref len) == 0 ? len.IntValue : 0;
        } catch { return 0; }
    }

    /// <summary>
    /// Writes an output report asynchronously.
    /// </summary>
    /// <param name="report">Report to write</param>
    /// <param name="length">Length of data to write in bytes</param>
    public bool WriteOutputReport(OutputReport report, int length) {
        if(isRemoved) return false;
        if(!isOpen) return false;
        // The output writer exists only in HIDReport mode, so this check guards against
        // dereferencing a null writer.
        if(mode != HidControllerDevice.DeviceMode.HIDReport) {
            Rewired.Logger.LogWarning("Cannot write output report in the current device mode.", true);
            return false;
        }
        outputWriter.WriteReport(report, length);
        return true;
    }

    /// <summary>
    /// Writes an output report synchronously.
    /// </summary>
    /// <param name="report">Report to write</param>
    /// <param name="length">Length of data to write in bytes</param>
    public bool WriteOutputReportSync(OutputReport report, int length) {
        if(isRemoved) return false;
        if(!isOpen) return false;
        if(mode != HidControllerDevice.DeviceMode.HIDReport) {
            Rewired.Logger.LogWarning("Cannot write output report in the current device mode.", true);
            return false;
        }
        return WriteReport(ref report);
    }

    /// <summary>
    /// Reads an input report received by the report reader.
    /// </summary>
    /// <param name="buffer">Buffer pointer to write input report data to</param>
    /// <param name="length">Length of <paramref name="buffer"/> in bytes</param>
    /// <param name="reportId">Report id</param>
    public bool ReadInputReport(nint buffer, int length, int reportId) {
        if(isRemoved) return false;
        if(!isOpen) return false;
        if(mode != HidControllerDevice.DeviceMode.HIDReport) {
            Rewired.Logger.LogWarning("Cannot read in the current device mode.", true);
            return false;
        }
        return ReadReport(buffer, length, reportId);
    }

    /// <summary>
    /// Gets the IOKit service of the device.
    /// </summary>
    public nint ServiceHandle {
        get { return serviceHandle; }
    }

    /// <summary>
    /// Gets the connection type.
    /// </summary>
    public ConnectionType Connection {
        get { return connection; }
    }

    /// <summary>
    /// Gets the product name.
    /// </summary>
    public string ProductName {
        get { return Rewired.Utils.StringTools.SanitizeDeviceString(Rewired.Utils.CollectionTools.GetDictionaryValueSafe<string>(properties, "Product")); }
    }

    /// <summary>
    /// Gets the manufacturer name.
    /// </summary>
    public string ManufacturerName {
        get { return Rewired.Utils.StringTools.SanitizeDeviceString(Rewired.Utils.CollectionTools.GetDictionaryValueSafe<string>(properties, "Manufacturer")); }
    }

    /// <summary>
    /// Gets the vendor ID.
    /// </summary>
    public int VendorId {
        get { return (int)Rewired.Utils.CollectionTools.GetDictionaryValueSafe<long>(properties, "VendorID"); }
    }

    /// <summary>
    /// Gets the product ID.
    /// </summary>
    public int ProductId {
        get { return (int)Rewired.Utils.CollectionTools.GetDictionaryValueSafe<long>(properties, "ProductID"); }
    }

    /// <summary>
    /// Gets the guid created from the vendor id and product id.
    /// </summary>
    public System.Guid ProductGuid {
        get { return productGuid; }
    }

    /// <summary>
    /// Gets the device-unique guid. This is a hash of the manufacturer, serial number, vendor id, product id,
    /// product name, version number and transport.
    /// </summary>
    public System.Guid HashGuid {
        get { return hashGuid; }
    }

    public Rewired.HID.Drivers.HIDDeviceDriver HidDriver {
        get { return hidDriver; }
        set { hidDriver = value; }
    }

    public Rewired.Controller.Extension ControllerExtension {
        get { return controllerExtension; }
        set { controllerExtension = value; }
    }

    /// <summary>
    /// Gets the location ID.
    /// </summary>
    public long LocationId {
        get { return Rewired.Utils.CollectionTools.GetDictionaryValueSafe<long>(properties, "LocationID"); }
    }

    /// <summary>
    /// Gets the serial number (may be null).
    /// </summary>
    public string SerialNumber {
        get { return Rewired.Utils.StringTools.SanitizeDeviceString(Rewired.Utils.CollectionTools.GetDictionaryValueSafe<string>(properties, "SerialNumber")); }
    }

    /// <summary>
    /// Gets the transport type string (usually "USB" or "Bluetooth"; may be null).
    /// </summary>
    public string Transport {
        get { return Rewired.Utils.StringTools.SanitizeDeviceString(Rewired.Utils.CollectionTools.GetDictionaryValueSafe<string>(properties, "Transport")); }
    }

    /// <summary>
    /// Gets the version number.
    /// </summary>
    public long VersionNumber {
        get { return Rewired.Utils.CollectionTools.GetDictionaryValueSafe<long>(properties, "VersionNumber"); }
    }

    /// <summary>
    /// Gets the primary usage page.
    /// </summary>
    public ushort PrimaryUsagePage {
        get { return (ushort)Rewired.Utils.CollectionTools.GetDictionaryValueSafe<long>(properties, "PrimaryUsagePage"); }
    }

    /// <summary>
    /// Gets the primary usage.
    /// </summary>
    public ushort PrimaryUsageId {
        get { return (ushort)Rewired.Utils.CollectionTools.GetDictionaryValueSafe<long>(properties, "PrimaryUsage"); }
    }

    public void Tick() {
        UpdateDevice(Rewired.ReInput.currentUpdateLoop);
    }

    /// <summary>
    /// Stops listening if the device was removed, dispatches pending reports and updates the driver.
    /// </summary>
    /// <param name="updateLoop">UpdateLoopType to be updated</param>
    public void UpdateDevice(Rewired.UpdateLoopType updateLoop) {
        // stop listening once the device has been removed
        if(isListening && isRemoved) {
            StopListening();
        }
        // dispatch reports received by the report reader
        if(reportReader != null) reportReader.DispatchPending();
        if(hidDriver != null) hidDriver.Update(updateLoop);
    }

    public void Reserved() {
    }

    /// <summary>
    /// Begins reading input.
    /// </summary>
    public void StartListening() {
        // Both start paths keep their own guards. isListening is set to true afterwards even when
        // a start step returned early, for example when the value queue could not be created or
        // the reader failed to open.
        if(isRemoved) return;
        if(isListening) return;
        switch(mode) {
            case HidControllerDevice.DeviceMode.InputEvent:
                StartInputEvents();
                break;
            case HidControllerDevice.DeviceMode.HIDReport:
                StartReportReader();
                break;
        }
        isListening = true;
    }

    /// <summary>
    /// Stops reading input.
    /// </summary>
    public void StopListening() {
        // StopInputEvents and StopReportReader check isListening themselves, so the flag must
        // still be true while they run. It is cleared only after the switch.
        if(!isListening) return;
        switch(mode) {
            case HidControllerDevice.DeviceMode.InputEvent:
                StopInputEvents();
                break;
            case HidControllerDevice.DeviceMode.HIDReport:
                StopReportReader();
                break;
        }
        isListening = false;
    }

    // Private Methods

    private bool LoadDeviceInfo() {
        bool rval = false;

        try {
            // get properties
            properties = new System.Collections.Generic.Dictionary<string, object>();
            HidDeviceProperties.AddDeviceProperties(deviceRef, properties);

            // get all elements in an nint array
            nint[] allDeviceElements = null;
            nint tempV1;
            // A null matching dictionary asks for every element of the device. The result is a
            // copied array that this method owns, so it is released once the refs have been read
            // out.
            tempV1 = HidApi.IOHIDDeviceCopyMatchingElements(deviceRef, System.IntPtr.Zero, 0);

            // Both a null result and a result that is not a CFArray are rejected, before any array
            // call is made on it.
            if(tempV1 == System.IntPtr.Zero || CfTypeIdComparer.ToInt(CoreFoundationNative.CFGetTypeID(tempV1)) != CfTypeIds.ArrayTypeId()) {
                throw new System.Exception("Error creating all device elements array!");
            }

            CFNumericHelper tempV5 = CoreFoundationNative.CFArrayGetCount(tempV1);
            allDeviceElements = new nint[CFNumericHelper.ToInt(tempV5)];

            for(int j = 0; j < CFNumericHelper.ToInt(tempV5); j++) {
                allDeviceElements[j] = CoreFoundationNative.CFArrayGetValueAtIndex(tempV1, CFNumericHelper.FromInt(j));
            }

            // The element refs came from the array without being retained. They are used after
            // this release and are only valid while the device keeps them alive.
            CoreFoundationNative.CFRelease(tempV1);

            // get all parent children elements as a list of elements
            System.Collections.Generic.List<object> tempV4 = HidDeviceProperties.BuildElementList(allDeviceElements, true);
            if(tempV4 == null) {
                throw new System.Exception("No elements found in device.");
            }

            elements = HidElement.CreateChildren(tempV4);
            elementCount = elements.Count;

            // get primary usage
            ushort tempUsagePage = (ushort)(long)properties["PrimaryUsagePage"];
            ushort tempUsage = (ushort)(long)properties["PrimaryUsage"];
            usage = new HidUsage(tempUsagePage, tempUsage);

            // create elements dictionary
            elementsByCookie = new System.Collections.Generic.Dictionary<uint, HidElement>();
            RegisterElements(elements);

            rval = true;
        } catch(System.Exception ex) {
            string message = "An exception was thrown while trying to communicate with HID devices.\n" +
                "If this is a Mac App Store application, you must request the correct entitlements to allow the application to communicate with HID devices. See Troubleshooting in the documentation for more information.\n\n";
            Rewired.Logger.LogError(message + ex);
        }

        return rval;
    }

    private void RegisterElements(System.Collections.Generic.List<HidElement> list) {
        // The walk is depth-first through the children. If two elements share a cookie, the one
        // visited later replaces the earlier entry.
        for(int i = 0; i < list.Count; ++i) {
            HidElement item = list[i];
            elementsByCookie[item.Cookie] = item;
            System.Collections.Generic.List<HidElement> children = item.Children;
            if(children != null) {
                RegisterElements(children);
            }
        }
    }

    private void StartInputEvents() {
        if(isRemoved) return;
        if(isListening) return;
        if(HidDeviceMonitor.DebugEnabled) {
            valueQueue = CreateValueQueue(DefaultValueQueueCapacity);
            // If the queue cannot be created, the whole device is closed, not just input events,
            // so later reads and writes return early.
            if(valueQueue == null) {
                CloseDevice();
                return;
            } else {
                valueQueue.SetAvailableHandler(OnValueReceived);
                ConfigureValueQueue();
                valueQueue.Start();
            }
        }
    }

    private void StopInputEvents() {
        if(!isListening) return;
        if(HidDeviceMonitor.DebugEnabled) {
            if(valueQueue != null) {
                valueQueue.Dispose();
                valueQueue = null;
            }
        }
    }

    private void StartReportReader() {
        if(isRemoved) return;
        if(isListening) return;

        // create the report reader
        if(reportReader == null) {
            try {
                reportReader = new HidReportReader(
                    deviceRef,
                    MaxInputReportSize,
                    ReportReaderLimit
                );
            } catch { return; }
        }

        try { reportReader.Open(); } catch { return; }
        // The handler is attached only after Open succeeds. A failed Open returns early with
        // nothing subscribed.
        reportReader.ReportReceived += OnReportReceived;

        isListening = true;
    }

    private void StopReportReader() {
        if(!isListening) return;
        if(reportReader == null) return;

        try { reportReader.Close(); } catch { }
        // The handler is detached after Close, so reports that arrive while the reader is closing
        // can still reach OnReportReceived.
        reportReader.ReportReceived -= OnReportReceived;
        try { reportReader.Dispose(); } catch { }
        reportReader = null;
        isListening = false;
    }

    private bool WriteReport(ref OutputReport report) {
        if(!report.IsValid) return false;
        if(mode != HidControllerDevice.DeviceMode.HIDReport) return false;
        if(!isOpen) return false;

        byte reportId = System.Runtime.InteropServices.Marshal.ReadByte(report.buffer, 0);

        nint bufPtr;
        int bufLen;

        // Report id 0 means the device uses unnumbered reports. The leading id byte is then
        // skipped and not sent as data. For example, a 9-byte buffer whose first byte is 0 sends 8
        // bytes starting at offset 1.
        if(reportId == 0) {
            bufPtr = Rewired.Utils.NativeTools.OffsetIntPtr(report.buffer, 1);
            bufLen = report.reportLength - 1;
        } else {
            bufPtr = report.buffer;
            bufLen = report.reportLength;
        }
        try {
            return HidApi.IOHIDDeviceSetReport(deviceRef, HidProperties.HidDeviceInfo.kIOHIDReportTypeOutput, CFNumericHelper.FromInt(reportId), bufPtr, CFNumericHelper.FromInt(bufLen)) == 0;
        } catch { return false; }
    }

    private bool ReadReport(nint buffer, int length, int reportId) {
        // The field is copied to a local so the null check and the call use the same reader, even
        // if a stop nulls the field in between.
        HidReportReader tempV4 = reportReader;
        if(tempV4 == null) return false;

        return tempV4.TryReadReport(buffer, length, reportId);
    }

    private void UpdateConnectionType() {
        string tempV1 = Transport ?? System.String.Empty;
        // Transport may be null according to its own summary, and calling Equals on null throws.
        // A null Transport is treated as empty, so a device with no Transport key gets the Unknown
        // connection type.
        if(tempV1.Equals("USB", System.StringComparison.OrdinalIgnoreCase)) {
            connection = ConnectionType.USB;
        } else if(tempV1.Equals("Bluetooth", System.StringComparison.OrdinalIgnoreCase) ||
                tempV1.Equals("BluetoothLowEnergy", System.StringComparison.OrdinalIgnoreCase)) {
            connection = ConnectionType.Bluetooth;
        } else {
            connection = ConnectionType.Unknown;
        }
    }

    private void SetMode(HidControllerDevice.DeviceMode newMode) {
        if(mode == newMode) return;

        // Switching mode while listening would leave the wrong stop path in StopListening, so the
        // change is refused instead.
        if(isListening) {
            Rewired.Logger.LogWarning("Mode cannot be changed while device is listening!");
            return;
        }

        // deinitialize mode if necessary
        if(mode == HidControllerDevice.DeviceMode.HIDReport && outputWriter != null) {
            outputWriter.Dispose();
            outputWriter = null;
        }

        mode = newMode;

        // initialize mode
        if(newMode == HidControllerDevice.DeviceMode.HIDReport) {
            outputWriter = new HidOutputWriter(new HidOutputWriter.OutputReportCallback(WriteOutputReportSync));
        }
    }

    private bool OpenDevice() {
        if(isRemoved) return false;
        if(isOpen) return true;

        // Option value 1 is used only in listen mode. CloseDevice rebuilds the same mask, so
        // listenMode must not change between open and close.
        uint optionsMask = listenMode ? 1u : 0u;

        try {
            if(HidApi.IOHIDDeviceOpen(deviceRef, optionsMask) != 0) {
                return false;
            }
            isOpen = true;
            return true;
        } catch { return false; }
    }

    private void CloseDevice() {
        if(!isOpen) return;
        //make sure device is still connected
        try {
            // Close is called only when the device was not removed and the ref still has the
            // IOHIDDevice type ID. isOpen is cleared either way, even if the call throws.
            if(!isRemoved && CfTypeIdComparer.ToInt(HidApi.IOHIDDeviceGetTypeID()) == CfTypeIdComparer.ToInt(CoreFoundationNative.CFGetTypeID(deviceRef))) {
                uint optionsMask = listenMode ? 1u : 0u;
                HidApi.IOHIDDeviceClose(deviceRef, optionsMask);
            }
        } catch(System.Exception) { }
        isOpen = false;
    }

    private HidValueQueue CreateValueQueue(uint capacity) {
        return HidValueQueue.Create(deviceRef, capacity);
    }

    private bool CheckOpen() {
        if(skipDeviceChecks) return true;
        return true;
    }

    private bool CheckRelease() {
        if(!skipDeviceChecks) return true;
        return true;
    }

    //raise the external handler when the value queue has values available
    private void OnValueReceived(HidValueQueue queue) {
        if(ValueReceived != null) {
            ValueReceived(queue);
        }
    }

    //callback method for getting HID reports automatically
    private void OnReportReceived(uint sender, nint report, int length, double timestamp) {
        bool rval = true;

        // InputReceived is raised only when there is no driver or when the driver reports that it
        // parsed the report successfully.
        if(hidDriver != null && !hidDriver.ParseInputReport(report, length, timestamp)) rval = false;
        if(rval) { var handler = InputReceived; if(handler != null) handler(); }
    }

    private void MarkRemoved() {
        isRemoved = true;
        // Removal only sets flags and tells the reader that it is closing. Real teardown waits
        // until UpdateDevice or Dispose runs on the managed side.
        HidReportReader reader = reportReader;
        if(reader != null) {
            reader.MarkClosing();
        }
    }

    /// <summary>
    /// Called when the device has been removed.
    /// </summary>
    /// <param name="context">Instance id of the device object</param>
    [Rewired.Utils.Attributes.MonoPInvokeCallback(typeof(HidApi.DeviceRemovedCallback))]
    private static void OnDeviceRemoved(System.IntPtr context, int result, nint sender) {
        HidControllerDevice tempV3;

        // The context carries the tracker instance id, not an object pointer. An id that has been
        // unregistered by Dispose is ignored, so late callbacks after disposal do nothing.
        if(!Rewired.Utils.Classes.Utility.ObjectInstanceTracker.Default.TryGetInstance<HidControllerDevice>((uint)context.ToInt32(), out tempV3)) {
            return;
        }
        tempV3.MarkRemoved();
    }

    // Finalizers

    ~HidControllerDevice() {
        Dispose(false);
    }

    public void Dispose() {
        Dispose(true);
        System.GC.SuppressFinalize(this);
    }

    void System.IDisposable.Dispose() {
        this.Dispose();
    }

    void IDisposableDevice.Dispose() {
        this.Dispose();
    }

    // Release all hardware and event handlers here.
    // IMPORTANT: Must check the disposing flag before doing any work. If false, you cannot access managed objects.
    private void Dispose(bool disposing) {
        // Native handles are released only when disposing is true. The finalizer path just marks
        // the object disposed and leaves the CF refs, the open device and the tracker entry
        // unreleased.
        if(isDisposed) return;
        if(disposing) {
            // The driver and writer are disposed first. The fields are not set to null, so they
            // must tolerate the later StopListening and CloseDevice calls, and must not be
            // disposed twice by other code.
            if(hidDriver != null) hidDriver.Dispose();
            if(outputWriter != null) outputWriter.Dispose();

            CheckRelease();
            // Listening stops before CloseDevice so that the queue or reader is torn down while
            // the device is still open. deviceRef is released last because the steps above still
            // use it.
            StopListening();
            CloseDevice();

            // service retained separately, so release it
            if(serviceHandle != System.IntPtr.Zero && serviceRetained) {
                IOKitNative.IOObjectRelease(serviceHandle);
                serviceHandle = System.IntPtr.Zero;
            }

            if(deviceRef != System.IntPtr.Zero) { CoreFoundationNative.CFRelease(deviceRef); deviceRef = System.IntPtr.Zero; }
            properties = null;

            Rewired.Utils.Classes.Utility.ObjectInstanceTracker.Default.Unregister(instanceId);
        }

        isDisposed = true;
    }

    // Static Methods

    public static HidControllerDevice TryCreate(nint device) {
        try {
            return new HidControllerDevice(device);
        } catch { return null; }
    }

    /// <summary>
    /// Devices are ordered first by LocationId and then by SortOrder. For equal keys, a non-None
    /// variant on a goes before b unless both variants match, where a valid PadIndex comes before
    /// -1 and otherwise the lower index wins. If a is None, the result is 0 even when b has a
    /// variant, so the comparison is not symmetric.
    /// </summary>
    public static int Compare(HidControllerDevice a, HidControllerDevice b) {
        if(a.LocationId > b.LocationId) {
            return 1;
        } else if(a.LocationId < b.LocationId) {
            return -1;
        } else if(a.SortOrder > b.SortOrder) {
            return 1;
        } else if(a.SortOrder < b.SortOrder) {
            return -1;
        } else {
            if(a.Variant != ControllerMode.None) {
                if(a.Variant == b.Variant) {
                    if(a.PadIndex >= 0 && b.PadIndex < 0) {
                        return -1;
                    } else if(b.PadIndex >= 0 && a.PadIndex < 0) {
                        return 1;
                    } else {
                        return a.PadIndex.CompareTo(b.PadIndex);
                    }
                } else {
                    return -1;
                }
            }

            return 0;
        }
    }
}
