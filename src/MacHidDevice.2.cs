/*
 * Wraps one macOS IOKit HID device: the constructor retains the service, creates a device
 * reference, reads its properties and element tree, picks a connection type and computes a product
 * GUID and a per-device GUID. StartListening opens the device and, depending on Mode, either
 * schedules an element value queue (Input) or starts a raw report reader (Output) whose reports go
 * to the attached driver and the ReportReceived event. Mode must be chosen while the device is
 * closed. Dispose stops listening before it releases the native references, and the static Create
 * turns constructor failures into null.
 */
using System;
using System.Collections.Generic;

internal sealed class MacHidDevice : IDisposable, IHidDevice
{
    private uint _serviceId;
    private bool _serviceRetained;
    private IntPtr _deviceRef;
    private Dictionary<string, object> _properties;
    private IntPtr _retainedRef;
    private HidUsage _primaryUsage;
    private List<HidElement> _elements;
    private Dictionary<uint, HidElement> _elementsByCookie;
    private bool _openSucceeded;
    private HidInputQueue _inputQueue;
    private int _queueCount;
    private readonly int _logicalDeviceNumber;
    private List<HidElement> _queuedElements;
    private MacHidDevice.DeviceMode _mode;
    private bool _deviceOpen;
    private bool _listening;
    private Rewired.HID.DeviceConnectionType _connectionType;
    private readonly Guid _productGuid;
    private readonly Guid _deviceGuid;
    private Rewired.HID.Drivers.HIDDeviceDriver _driver;
    private Rewired.Controller.Extension _controllerExtension;
    private HidInputReader _inputReader;
    private Rewired.HID.HidOutputReportHandler _outputReportHandler;
    private DeviceKind _controllerKind;
    private Action<HidInputQueue> _queueChanged;
    private Action _reportReceived;
    private bool _disposed;

    /// <summary>
    /// Adds and removes handlers with a compare-exchange loop that retries until no other thread
    /// has swapped the delegate between the read and the write, so concurrent subscriptions are not
    /// lost.
    /// </summary>
    public event Action<HidInputQueue> QueueChanged
    {
        add
        {
            Action<HidInputQueue> action = _queueChanged;
            Action<HidInputQueue> action2;
            do
            {
                action2 = action;
                Action<HidInputQueue> value2 = (Action<HidInputQueue>)Delegate.Combine(action2, value);
                action = System.Threading.Interlocked.CompareExchange(ref _queueChanged, value2, action2);
            }
            while ((object)action != action2);
        }
        remove
        {
            Action<HidInputQueue> action = _queueChanged;
            Action<HidInputQueue> action2;
            do
            {
                action2 = action;
                Action<HidInputQueue> value2 = (Action<HidInputQueue>)Delegate.Remove(action2, value);
                action = System.Threading.Interlocked.CompareExchange(ref _queueChanged, value2, action2);
            }
            while ((object)action != action2);
        }
    }

    /// <summary>
    /// Uses the same lock-free compare-exchange pattern as QueueChanged; the handlers are invoked
    /// from OnInputReport after the driver has parsed the report.
    /// </summary>
    public event Action ReportReceived
    {
        add
        {
            Action action = _reportReceived;
            Action action2;
            do
            {
                action2 = action;
                Action value2 = (Action)Delegate.Combine(action2, value);
                action = System.Threading.Interlocked.CompareExchange(ref _reportReceived, value2, action2);
            }
            while ((object)action != action2);
        }
        remove
        {
            Action action = _reportReceived;
            Action action2;
            do
            {
                action2 = action;
                Action value2 = (Action)Delegate.Remove(action2, value);
                action = System.Threading.Interlocked.CompareExchange(ref _reportReceived, value2, action2);
            }
            while ((object)action != action2);
        }
    }

    /// <summary>
    /// Stays -1 unless the constructor parses a controller number from the product name;
    /// CompareDevices uses it to order devices of the same kind.
    /// </summary>
    private int _steamControllerNumber = -1;

    /// <summary>
    /// Any failure inside the try, whether a null device reference, failed property loading or a
    /// throw from DetermineConnectionType, logs a warning, disposes the partly built object and
    /// rethrows. Create turns that rethrow into a null result.
    /// </summary>
    private MacHidDevice(uint deviceSvc, int logicalDeviceNumber)
    {
        _serviceId = deviceSvc;
        _logicalDeviceNumber = logicalDeviceNumber;
        try
        {
            // The service is retained before use, and _serviceRetained records this so that
            // Dispose releases it only when this retain happened.
            MacIOKitNative.IOObjectRetain(deviceSvc);
            _serviceRetained = true;
            _deviceRef = IOHidNative.IOHIDDeviceCreate(CoreFoundation.Null, deviceSvc);
            if (_deviceRef == IntPtr.Zero)
            {
                throw new Exception();
            }
            if (!LoadDeviceInfo())
            {
                throw new Exception();
            }
            DetermineConnectionType();
        }
        catch
        {
            Rewired.Logger.LogWarning("Error creating HID device!");
            Dispose();
            throw;
        }
        _openSucceeded = false;
        _inputQueue = null;
        _queueCount = 0;
        // A device with location 0 that matches this exact vendor, product and manufacturer is
        // renamed and given substitute IDs. This happens before the GUIDs below are computed, so
        // both GUIDs use the substituted values.
        if (LocationId == 0L && VendorId == 1118 && ProductId == 654 && string.Equals(Manufacturer, "Microsoft", StringComparison.OrdinalIgnoreCase))
        {
            DeviceKind val = DeviceKind.None;
            if (Product.StartsWith("GamePad-", StringComparison.OrdinalIgnoreCase))
            {
                val = DeviceKind.Primary;
            }
            else if (Product.StartsWith("StreamingGamePad-", StringComparison.OrdinalIgnoreCase))
            {
                val = DeviceKind.Secondary;
            }
            int result;
            // The substring offset is the prefix length: 17 for "StreamingGamePad-" and 8 for
            // "GamePad-". For example, "GamePad-3" parses to 3 and sets the kind to Primary. A
            // suffix that is not a number leaves the properties unchanged.
            if (val != 0 && int.TryParse(Product.Substring(val == DeviceKind.Secondary ? 17 : 8), out result))
            {
                _steamControllerNumber = result;
                _controllerKind = val;
                // Each key is removed before Add because Dictionary.Add throws on a duplicate key.
                if (_properties.ContainsKey("Product"))
                {
                    _properties.Remove("Product");
                }
                _properties.Add("Product", "Steam Controller " + result);
                if (_properties.ContainsKey("VendorID"))
                {
                    _properties.Remove("VendorID");
                }
                _properties.Add("VendorID", 10462L);
                if (_properties.ContainsKey("ProductID"))
                {
                    _properties.Remove("ProductID");
                }
                _properties.Add("ProductID", 4604L);
                if (_properties.ContainsKey("Manufacturer"))
                {
                    _properties.Remove("Manufacturer");
                }
                _properties.Add("Manufacturer", "Valve Corporation");
            }
        }
        _productGuid = Rewired.Utils.MiscTools.CreateHIDProductGuid(VendorId, ProductId);
        string arg = Manufacturer ?? string.Empty;
        string arg2 = Product ?? string.Empty;
        string arg3 = SerialNumber ?? string.Empty;
        string arg4 = Transport ?? string.Empty;
        // Null strings become empty strings so that string.Concat gets stable text. The logical
        // number and location ID are part of the hash input, so two identical devices on different
        // ports get different device GUIDs.
        object[] obj = new object[9]
        {
            arg, arg2, VendorId, ProductId, arg3,
            VersionNumber.ToString(), arg4, logicalDeviceNumber.ToString(), LocationId.ToString()
        };
        _deviceGuid = Rewired.Utils.MiscTools.CreateGuidHashSHA1(string.Concat(obj));
    }

    public MacHidDevice.DeviceMode Mode
    {
        get
        {
            return _mode;
        }
        set
        {
            // A change is refused with a warning while the device is open or listening, because
            // Start/StopListening choose the queue or the reader from the current mode, and a
            // change in between would stop the wrong one.
            if (_mode != value)
            {
                if (_listening || _deviceOpen)
                {
                    Rewired.Logger.LogWarning("Mode cannot be changed while device is open!");
                }
                else
                {
                    _mode = value;
                }
            }
        }
    }

    public int LogicalDeviceCount => 1;

    public int LogicalDeviceNumber => _logicalDeviceNumber;

    public int MaxInputReportSize
    {
        get
        {
            // The stored long is cast to int. A value of zero or below falls back to 512 bytes,
            // which is also the buffer size StartInputReader passes to HidInputReader.
            int num = (int)Rewired.Utils.CollectionTools.GetDictionaryValueSafe<long>(_properties, "MaxInputReportSize");
            if (num <= 0)
            {
                num = 512;
            }
            return num;
        }
    }

    public int MaxOutputReportSize
    {
        get
        {
            int num = (int)Rewired.Utils.CollectionTools.GetDictionaryValueSafe<long>(_properties, "MaxOutputReportSize");
            if (num <= 0)
            {
                num = 512;
            }
            return num;
        }
    }

    public List<HidElement> Elements => _elements;

    public bool HasElements => !_disposed && _elements != null && _elements.Count > 0;

    public DeviceKind ControllerKind => _controllerKind;

    public int SteamControllerNumber => _steamControllerNumber;

    public void SetQueuedElements(List<HidElement> d)
    {
        _queuedElements = d;
    }

    /// <summary>
    /// Does anything only in async update mode and while a queue exists. An explicit element subset
    /// from SetQueuedElements takes priority over the full element list.
    /// </summary>
    public void ApplyQueueElements()
    {
        if (MacHidMonitor.IsUpdateAsync && _inputQueue != null)
        {
            if (_queuedElements != null)
            {
                _inputQueue.AddElements(_queuedElements);
            }
            else
            {
                _inputQueue.AddElements(Elements, true);
            }
        }
    }

    public void AttachDriver(Rewired.HID.HidOutputReportHandler d, Rewired.HID.Drivers.HIDDeviceDriver e)
    {
        _outputReportHandler = d;
        _driver = e;
        _controllerExtension = e.CreateControllerExtension();
    }

    /// <summary>
    /// Works only in Output mode. If the device is closed, it is opened just for this write and
    /// closed again afterwards, so the caller's open state is unchanged. A failed open returns
    /// false without sending anything.
    /// </summary>
    public bool WriteOutputReport(Rewired.HID.OutputReport d)
    {
        switch (_mode)
        {
            case MacHidDevice.DeviceMode.Output:
                {
                    bool flag = false;
                    if (!_deviceOpen)
                    {
                        if (OpenDevice())
                        {
                            flag = true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    bool result = SendOutputReport(ref d);
                    if (flag)
                    {
                        CloseDevice();
                    }
                    return result;
                }
            default:
                Rewired.Logger.LogWarning("Cannot write output report in the current device mode.");
                return false;
        }
    }

    public uint ServiceId => _serviceId;

    public Rewired.HID.DeviceConnectionType ConnectionType => _connectionType;

    public string Product
    {
        get
        {
            string dictionaryValueSafe = Rewired.Utils.CollectionTools.GetDictionaryValueSafe<string>(_properties, "Product");
            // A one-based " #n" suffix is added only when LogicalDeviceCount exceeds 1; for
            // example, logical number 0 would give " #1".
            if (LogicalDeviceCount > 1)
            {
                dictionaryValueSafe = dictionaryValueSafe + " #" + (_logicalDeviceNumber + 1);
            }
            return Rewired.Utils.StringTools.SanitizeDeviceString(dictionaryValueSafe);
        }
    }

    public string Manufacturer => Rewired.Utils.StringTools.SanitizeDeviceString(Rewired.Utils.CollectionTools.GetDictionaryValueSafe<string>(_properties, "Manufacturer"));

    public int VendorId => (int)Rewired.Utils.CollectionTools.GetDictionaryValueSafe<long>(_properties, "VendorID");

    public int ProductId => (int)Rewired.Utils.CollectionTools.GetDictionaryValueSafe<long>(_properties, "ProductID");

    public Guid DeviceGuid => _deviceGuid;

    public Rewired.HID.Drivers.HIDDeviceDriver Driver => _driver;

    public Rewired.Controller.Extension ControllerExtension => _controllerExtension;

    public long LocationId => Rewired.Utils.CollectionTools.GetDictionaryValueSafe<long>(_properties, "LocationID");

    public string SerialNumber => Rewired.Utils.StringTools.SanitizeDeviceString(Rewired.Utils.CollectionTools.GetDictionaryValueSafe<string>(_properties, "SerialNumber"));

    public string Transport => Rewired.Utils.StringTools.SanitizeDeviceString(Rewired.Utils.CollectionTools.GetDictionaryValueSafe<string>(_properties, "Transport"));

    public long VersionNumber => Rewired.Utils.CollectionTools.GetDictionaryValueSafe<long>(_properties, "VersionNumber");

    public ushort PrimaryUsagePage => (ushort)Rewired.Utils.CollectionTools.GetDictionaryValueSafe<long>(_properties, "PrimaryUsagePage");

    public ushort PrimaryUsage => (ushort)Rewired.Utils.CollectionTools.GetDictionaryValueSafe<long>(_properties, "PrimaryUsage");

    /// <summary>
    /// Runs the driver's per-frame update first and then calls Initialize on the input reader, if
    /// one exists, every time it is called.
    /// </summary>
    public void Update(Rewired.UpdateLoopType d)
    {
        if (_driver != null)
        {
            _driver.Update(d);
        }
        if (_inputReader != null)
        {
            _inputReader.Initialize();
        }
    }

    public void UpdateFinished()
    {
    }

    /// <summary>
    /// Calling it twice has no extra effect. On an open failure it logs an error and leaves
    /// _listening false, so a later call can try again. In Input mode the queue starts only under
    /// async updates.
    /// </summary>
    public void StartListening()
    {
        if (_listening)
        {
            return;
        }
        uint options;
        if (_openSucceeded)
        {
            options = 1u;
        }
        else
        {
            options = 0u;
        }
        if (!OpenDevice(options))
        {
            Rewired.Logger.LogError("Error opening HID device! This device will not function.");
            return;
        }
        switch (_mode)
        {
            case MacHidDevice.DeviceMode.Input:
                StartInputQueue();
                break;
            case MacHidDevice.DeviceMode.Output:
                StartInputReader();
                break;
        }
        _listening = true;
    }

    /// <summary>
    /// The queue or reader is stopped while _listening is still true, because both stop methods act
    /// only when it is set. The device is closed after that.
    /// </summary>
    public void StopListening()
    {
        if (!_listening)
        {
            return;
        }
        switch (_mode)
        {
            case MacHidDevice.DeviceMode.Input:
                StopInputQueue();
                break;
            case MacHidDevice.DeviceMode.Output:
                StopInputReader();
                break;
        }
        CloseDevice();
        _listening = false;
    }

    /// <summary>
    /// Returns true only when the element copy yields a CFArray. A null result, a non-array result,
    /// an empty element read or a missing PrimaryUsagePage/PrimaryUsage key all go to the catch
    /// block, which logs and returns false.
    /// </summary>
    private bool LoadDeviceInfo()
    {
        string errorMessage = null;
        try
        {
            _properties = new Dictionary<string, object>();
            HidDeviceReader.ReadDeviceProperties(_deviceRef, _properties);
            IntPtr[] array = null;
            IntPtr intPtr = IOHidNative.IOHIDDeviceCopyMatchingElements(_deviceRef, IntPtr.Zero, 0u);
            if (intPtr != IntPtr.Zero)
            {
                if ((int)CoreFoundation.CFGetTypeID(intPtr) == CoreFoundationTypes.CFArrayGetTypeID())
                {
                    // The element pointers are copied into a managed array before the CFArray is
                    // released. ReadElements then works from that copy.
                    CfIndex count = CoreFoundation.CFArrayGetCount(intPtr);
                    array = new IntPtr[(int)count];
                    for (int i = 0; i < (int)count; i++)
                    {
                        array[i] = CoreFoundation.CFArrayGetValueAtIndex(intPtr, (CfIndex)i);
                    }
                    CoreFoundation.CFRelease(intPtr);
                    List<object> list = HidDeviceReader.ReadElements(array, true);
                    if (list == null)
                    {
                        errorMessage = "No elements found in device.";
                        throw new Exception();
                    }
                    _elements = HidElement.BuildElements(list);
                    // Direct indexing throws KeyNotFoundException if a primary usage key is
                    // absent, and that exception goes to the same catch block as the other
                    // failures.
                    ushort usagePage = (ushort)(long)_properties["PrimaryUsagePage"];
                    ushort usage = (ushort)(long)_properties["PrimaryUsage"];
                    _primaryUsage = new HidUsage(usagePage, usage);
                    _elementsByCookie = new Dictionary<uint, HidElement>();
                    IndexElements(_elements);
                    return true;
                }
            }
            throw new Exception();
        }
        catch
        {
            if (string.IsNullOrEmpty(errorMessage))
            {
                errorMessage = "An exception was thrown!";
            }
            Rewired.Logger.LogError(errorMessage);
        }
        return false;
    }

    /// <summary>
    /// Walks the element tree depth-first so that child elements can also be looked up by cookie.
    /// If two elements share a cookie, the element visited later replaces the earlier one.
    /// </summary>
    private void IndexElements(List<HidElement> d)
    {
        for (int i = 0; i < d.Count; i++)
        {
            HidElement element = d[i];
            _elementsByCookie[element.Cookie] = element;
            List<HidElement> children = element.Children;
            if (children != null)
            {
                IndexElements(children);
            }
        }
    }

    private void StartInputQueue()
    {
        if (_listening)
        {
            return;
        }
        if (!MacHidMonitor.IsUpdateAsync)
        {
            return;
        }
        // Creates a queue of depth 10. If creation fails, the device that StartListening just
        // opened is closed again.
        _inputQueue = CreateInputQueue(10u);
        if (_inputQueue == null)
        {
            CloseDevice();
            return;
        }
        // The callback and the elements are set before the queue is scheduled on the run loop, so
        // no value notification can arrive before the elements are registered.
        _inputQueue.SetValueAvailableCallback(OnQueueChanged);
        ApplyQueueElements();
        _inputQueue.ScheduleOnCurrentRunLoop();
    }

    private void StopInputQueue()
    {
        if (_listening && MacHidMonitor.IsUpdateAsync && _inputQueue != null)
        {
            _inputQueue.Dispose();
            _inputQueue = null;
        }
    }

    private void StartInputReader()
    {
        if (_listening)
        {
            return;
        }
        if (_inputReader == null)
        {
            try
            {
                // The reader is sized from MaxInputReportSize. Exceptions during construction or
                // Start are swallowed, leaving the reader unsubscribed and _listening unchanged.
                _inputReader = new HidInputReader(_deviceRef, MaxInputReportSize);
            }
            catch
            {
                return;
            }
        }
        try
        {
            _inputReader.Start();
        }
        catch
        {
            return;
        }
        // The handler is subscribed only after Start succeeds.
        _inputReader.InputReportReceived += OnInputReport;
        _listening = true;
    }

    private void StopInputReader()
    {
        if (_listening)
        {
            if (_inputReader == null)
            {
                return;
            }
            // Stop and Dispose are each wrapped on their own, so an exception from Stop still
            // allows the handler to be unsubscribed and the reader to be disposed and cleared.
            try
            {
                _inputReader.Stop();
            }
            catch
            {
            }
            _inputReader.InputReportReceived -= OnInputReport;
            try
            {
                _inputReader.Dispose();
            }
            catch
            {
            }
            _inputReader = null;
            _listening = false;
        }
    }

    /// <summary>
    /// Checks the report, the mode and the open state first. It returns true only when
    /// IOHIDDeviceSetReport returns status 0, and any exception counts as failure.
    /// </summary>
    private bool SendOutputReport(ref Rewired.HID.OutputReport d)
    {
        if (!d.IsValid)
        {
            return false;
        }
        if (_mode != MacHidDevice.DeviceMode.Output)
        {
            return false;
        }
        if (!_deviceOpen)
        {
            return false;
        }
        try
        {
            return IOHidNative.IOHIDDeviceSetReport(_deviceRef, HidDeviceDescriptor.HidReportKind.Output, (CfIndex)d.reportId, d.buffer, (CfIndex)d.reportLength) == 0;
        }
        catch
        {
            return false;
        }
    }

    private void DetermineConnectionType()
    {
        // Comparison ignores case. "BluetoothLowEnergy" and "Bluetooth" both map to Bluetooth,
        // "USB" maps to USB, and any other value gives the enum default.
        string transport = Transport;
        if (transport.Equals("BluetoothLowEnergy", StringComparison.OrdinalIgnoreCase))
        {
            _connectionType = Rewired.HID.DeviceConnectionType.Bluetooth;
        }
        else if (transport.Equals("USB", StringComparison.OrdinalIgnoreCase))
        {
            _connectionType = Rewired.HID.DeviceConnectionType.USB;
        }
        else if (transport.Equals("Bluetooth", StringComparison.OrdinalIgnoreCase))
        {
            _connectionType = Rewired.HID.DeviceConnectionType.Bluetooth;
        }
        else
        {
            _connectionType = default(Rewired.HID.DeviceConnectionType);
        }
    }

    private bool OpenDevice()
    {
        return OpenDevice(0u);
    }

    private bool OpenDevice(uint options)
    {
        // Opening is idempotent: an already open device reports success without calling
        // IOHIDDeviceOpen again.
        if (_deviceOpen)
        {
            return true;
        }
        try
        {
            // A nonzero IOKit status means failure. _deviceOpen is set only on status 0.
            int num = IOHidNative.IOHIDDeviceOpen(_deviceRef, 0u);
            if (num != 0)
            {
                return false;
            }
            _deviceOpen = true;
            return true;
        }
        catch
        {
            return false;
        }
    }

    private void CloseDevice()
    {
        if (!_deviceOpen)
        {
            return;
        }
        try
        {
            // Closes the device only if the reference still reports the HID device type ID.
            // _deviceOpen is cleared afterwards even if the close throws.
            if ((int)IOHidNative.IOHIDDeviceGetTypeID() == (int)CoreFoundation.CFGetTypeID(_deviceRef))
            {
                IOHidNative.IOHIDDeviceClose(_deviceRef, 0u);
            }
        }
        catch
        {
        }
        _deviceOpen = false;
    }

    private HidInputQueue CreateInputQueue(uint d)
    {
        return HidInputQueue.Create(_deviceRef, d);
    }

    /// <summary>
    /// Forwards to QueueChanged subscribers, passing the queue that raised the callback.
    /// </summary>
    private void OnQueueChanged(HidInputQueue d)
    {
        if (_queueChanged != null)
        {
            _queueChanged(d);
        }
    }

    /// <summary>
    /// Passes the report pointer, length and float argument to the driver for parsing first, then
    /// raises ReportReceived with no arguments.
    /// </summary>
    private void OnInputReport(uint d, IntPtr e, int f, float g)
    {
        if (_driver != null)
        {
            _driver.ParseInputReport(e, f, g);
        }
        if (_reportReceived != null)
        {
            _reportReceived();
        }
    }

    /// <summary>
    /// The finalizer passes false, so it only marks the object disposed and does not touch the
    /// native references or the managed helpers.
    /// </summary>
    ~MacHidDevice()
    {
        Dispose(false);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The order matters: the driver and output handler are disposed first, then StopListening
    /// closes the device while _deviceRef is still valid, and only then are the CoreFoundation and
    /// IOKit references released and zeroed. Zeroing the references and setting _disposed make a
    /// repeated call do nothing.
    /// </summary>
    private void Dispose(bool disposing)
    {
        if (_disposed)
        {
            return;
        }
        if (disposing)
        {
            if (_driver != null)
            {
                _driver.Dispose();
            }
            if (_outputReportHandler != null)
            {
                _outputReportHandler.Dispose();
            }
            StopListening();
            if (_deviceRef != IntPtr.Zero)
            {
                CoreFoundation.CFRelease(_deviceRef);
                _deviceRef = IntPtr.Zero;
            }
            // The service is released only if the constructor's retain completed, which matters
            // when the constructor failed early and called Dispose.
            if (_serviceId != 0 && _serviceRetained)
            {
                MacIOKitNative.IOObjectRelease(_serviceId);
                _serviceId = 0u;
            }
            if (_retainedRef != IntPtr.Zero)
            {
                CoreFoundation.CFRelease(_retainedRef);
                _retainedRef = IntPtr.Zero;
            }
            _properties = null;
        }
        _disposed = true;
    }

    /// <summary>
    /// Returns null instead of throwing when construction fails; the constructor has already logged
    /// and cleaned up by then.
    /// </summary>
    public static MacHidDevice Create(uint d, int e)
    {
        try
        {
            return new MacHidDevice(d, e);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Sorts by LocationId first. At equal locations, if the first device has a nonzero kind equal
    /// to the second's, devices with a parsed controller number come before those without, and two
    /// numbered devices sort by number. For example, numbers 2 and 5 give -1. A differing kind
    /// returns -1, and a first device with kind 0 compares as equal.
    /// </summary>
    public static int CompareDevices(MacHidDevice d, MacHidDevice e)
    {
        if (d.LocationId > e.LocationId)
        {
            return 1;
        }
        if (d.LocationId < e.LocationId)
        {
            return -1;
        }
        if (d.ControllerKind != 0)
        {
            if (d.ControllerKind == e.ControllerKind)
            {
                if (d.SteamControllerNumber >= 0 && e.SteamControllerNumber < 0)
                {
                    return -1;
                }
                if (e.SteamControllerNumber >= 0 && d.SteamControllerNumber < 0)
                {
                    return 1;
                }
                return d.SteamControllerNumber.CompareTo(e.SteamControllerNumber);
            }
            return -1;
        }
        return 0;
    }

    /// <summary>
    /// Input uses the element value queue while listening; Output uses the raw report reader and is
    /// the only mode that allows output reports to be written.
    /// </summary>
    public enum DeviceMode
    {
        Input,
        Output
    }
}
