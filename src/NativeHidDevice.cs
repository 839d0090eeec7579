/*
 * Wraps one IOKit HID device service for the input system. The constructor retains the service,
 * creates an IOHIDDevice, reads its properties and element tree, and derives product and instance
 * GUIDs. Once StartListening opens the device, the mode decides how data flows. Input mode starts
 * a report pump whose readiness is forwarded through PumpReady. Output mode starts a raw report
 * listener whose reports go to the attached driver and raise InputReceived, and it also allows
 * WriteOutputReport. Mode must be set before listening, StopListening and Dispose undo the opening
 * and release native references, and Create returns null instead of throwing.
 */
using System;
using System.Collections.Generic;
using Rewired;
using Rewired.Utils;
using Rewired.HID;
using Rewired.HID.Drivers;

internal sealed class NativeHidDevice : IDisposable
{
	UInt32 _serviceId;
	/// <summary>
	/// Set right after the retain, so Dispose (which the constructor's catch also calls) releases
	/// the service only when this object actually holds a reference.
	/// </summary>
	bool _serviceRetained;
	IntPtr _deviceRef;
	Dictionary<string, object> _properties;
	IntPtr _elementsArrayRef;
	HidUsage _primaryUsage;
	List<HidElement> _elements;
	Dictionary<UInt32, HidElement> _elementsByCookie;
	bool _exclusiveAccess;
	HidReportPump _reportPump;
	int _reportCount;
	readonly int _logicalIndex;
	int _elementCount;
	List<HidElement> _elementFilter;
	DeviceMode _mode;
	bool _isOpen;
	bool _isListening;
	DeviceConnectionType _connectionType;
	readonly Guid _productGuid;
	readonly Guid _instanceGuid;
	HIDDeviceDriver _driver;
	Rewired.Controller.Extension _controllerExtension;
	HidReportListener _reportListener;
	HidOutputReportHandler _outputReportHandler;
	DeviceKind _kind;
	bool _disposed;
	/// <summary>
	/// -1 means no index was parsed from the product name; CompareDevices sorts such devices after
	/// indexed ones of the same kind.
	/// </summary>
	int _controllerIndex = -1;

	public event Action<HidReportPump> PumpReady;
	public event Action InputReceived;

	/// <summary>
	/// Private; callers go through Create, which turns any failure here into a null result.
	/// </summary>
	NativeHidDevice(UInt32 deviceSvc, int logicalDeviceIndex)
	{
		this._serviceId = deviceSvc;
		this._logicalIndex = logicalDeviceIndex;

		// Any failure in this block, including a zero device ref or a false property load, logs,
		// disposes whatever was acquired so far and rethrows.
		try
		{
			// Add a reference to the device
			IoKitInterop.IOObjectRetain(deviceSvc);
			this._serviceRetained = true;

			// Create the IO HID Device interface
			this._deviceRef = HidNative.IOHIDDeviceCreate(CoreFoundationNative.kCFAllocatorDefault, deviceSvc);
			if(this._deviceRef == IntPtr.Zero) throw new Exception();
			if(!LoadDeviceProperties()) throw new Exception();
			DetectConnectionType();
		}
		catch
		{
			Logger.LogWarning("Error creating HID device!");
			Dispose();
			throw;
		}

		// Init
		this._exclusiveAccess = false;
		this._reportPump = null;
		this._reportCount = 0;

		DeviceKind kind;
		int index;
		// Identity rewrite for one virtual gamepad: location 0 and this exact vendor, product and
		// manufacturer (case-insensitive). The product name must be one of two prefixes followed
		// by an integer; e.g. "GamePad-3" gives Alternate, prefix length 8, Substring "3",
		// controller index 3.
		if(this.LocationId == 0L && this.VendorId == 1118 && this.ProductId == 654 && string.Equals(this.Manufacturer, "Microsoft", StringComparison.OrdinalIgnoreCase))
		{
			kind = DeviceKind.Generic;
			int prefixLength = 0;
			if(this.ProductName.StartsWith("GamePad-", StringComparison.OrdinalIgnoreCase))
			{
				kind = DeviceKind.Alternate;
				prefixLength = "GamePad-".Length;
			}
			else if(this.ProductName.StartsWith("StreamingGamePad-", StringComparison.OrdinalIgnoreCase))
			{
				kind = DeviceKind.Extended;
				prefixLength = "StreamingGamePad-".Length;
			}
			// If neither prefix matches or the suffix is not an integer, nothing is changed and
			// the controller index stays -1.
			if(kind != DeviceKind.Generic && int.TryParse(this.ProductName.Substring(prefixLength), out index))
			{
				this._controllerIndex = index;
				this._kind = kind;
				// Remove then Add replaces each entry, so the property getters and the GUIDs
				// computed below see the rewritten name, vendor, product and manufacturer.
				if(this._properties.ContainsKey("Product")) this._properties.Remove("Product");
				this._properties.Add("Product", "Steam Controller " + index);
				if(this._properties.ContainsKey("VendorID")) this._properties.Remove("VendorID");
				this._properties.Add("VendorID", 10462L);
				if(this._properties.ContainsKey("ProductID")) this._properties.Remove("ProductID");
				this._properties.Add("ProductID", 4604L);
				if(this._properties.ContainsKey("Manufacturer")) this._properties.Remove("Manufacturer");
				this._properties.Add("Manufacturer", "Valve Corporation");
			}
		}

		// Create the device GUID
		this._productGuid = MiscTools.CreateHIDProductGuid(this.VendorId, this.ProductId);
		// Null strings become empty so the concatenation below does not depend on null handling.
		string manufacturer = this.Manufacturer ?? string.Empty;
		string productName = this.ProductName ?? string.Empty;
		string serialNumber = this.SerialNumber ?? string.Empty;
		string transport = this.Transport ?? string.Empty;
		// Pieces are joined with no separator; e.g. "Acme", "Pad", 1, 2, "", "256", "USB", 0
		// become "AcmePad12256USB0" before hashing. The logical index keeps several logical
		// devices on one service apart.
		this._instanceGuid = MiscTools.CreateGuidHashSHA1(string.Concat(new object[] {
			manufacturer,
			productName,
			this.VendorId,
			this.ProductId,
			serialNumber,
			this.VersionNumber.ToString(),
			transport,
			logicalDeviceIndex
		}));
	}

	public DeviceMode Mode
	{
		get { return this._mode; }
		set
		{
			// Changes are ignored with a warning while open or listening, since StartListening
			// picks pump or listener from the mode at that moment.
			if(this._mode == value) return;
			if(this._isListening || this._isOpen)
			{
				Logger.LogWarning("Mode cannot be changed while device is open!");
				return;
			}
			this._mode = value;
		}
	}

	public int ElementCount
	{
		get { return this._elementCount; }
	}

	public int LogicalIndex
	{
		get { return this._logicalIndex; }
	}

	public int InputReportSize
	{
		get
		{
			// A missing or non-positive value falls back to 512 bytes; this size is handed to the
			// report listener.
			int size = (int)CollectionTools.GetDictionaryValueSafe<Int64>(this._properties, "MaxInputReportSize");
			if(size <= 0) size = 512;
			return size;
		}
	}

	public int OutputReportSize
	{
		get
		{
			int size = (int)CollectionTools.GetDictionaryValueSafe<Int64>(this._properties, "MaxOutputReportSize");
			if(size <= 0) size = 512;
			return size;
		}
	}

	public List<HidElement> Elements
	{
		get { return this._elements; }
	}

	public bool IsUsable
	{
		get
		{
			// Usable means not disposed and at least one top-level element was loaded.
			if(this._disposed) return false;
			if(this._elements == null || this._elements.Count == 0) return false;
			return true;
		}
	}

	public DeviceKind Kind { get { return this._kind; } }

	public int ControllerIndex { get { return this._controllerIndex; } }

	/// <summary>
	/// Reads one element's current value synchronously. A null element or any exception yields 0,
	/// so 0 cannot be told apart from a failed read.
	/// </summary>
	public int ReadElementValue(HidElement element)
	{
		if(element == null) return 0;
		Int32 value = 0;
		try
		{
			IntPtr valueRef;
			HidNative.IOHIDDeviceGetValue(this._deviceRef, element.ElementRefPtr, out valueRef);
			value = (int)HidNative.IOHIDValueGetIntegerValue(valueRef);
		}
		catch
		{
			value = 0;
		}
		return value;
	}

	public void SetElementFilter(List<HidElement> elements)
	{
		// Only stored; it reaches the pump when SubmitElementFilter runs, which StartReportPump
		// does before starting the queue.
		this._elementFilter = elements;
	}

	public void SubmitElementFilter()
	{
		// Does nothing without async updates or before the pump exists; a null filter submits all
		// top-level elements instead.
		if(!HidDeviceManager.AsyncUpdates) return;

		if(this._reportPump == null) return;

		if(this._elementFilter != null)
		{
			this._reportPump.SetElements(this._elementFilter);
		}
		else
		{
			this._reportPump.SetElements(this.Elements, true);
		}
	}

	public void AttachDriver(HidOutputReportHandler outputReportHandler, HIDDeviceDriver driver)
	{
		this._outputReportHandler = outputReportHandler;
		this._driver = driver;
		// The controller extension comes from the driver here, so the driver must not be null.
		this._controllerExtension = driver.CreateControllerExtension();
	}

	public bool WriteOutputReport(OutputReport report)
	{
		// Only Output mode may write. A closed device is opened for this one write and closed
		// again; an already open device stays open.
		if(this._mode != DeviceMode.Output)
		{
			Logger.LogWarning("Cannot write output report in the current device mode.");
			return false;
		}

		bool wasOpened = false;
		if(!this._isOpen)
		{
			if(!this.OpenDevice()) return false;
			wasOpened = true;
		}
		bool retVal = this.SendReport(ref report);
		if(wasOpened) this.CloseDevice();
		return retVal;
	}

	public UInt32 ServiceId { get { return this._serviceId; } }

	public DeviceConnectionType ConnectionType { get { return this._connectionType; } }

	public string ProductName
	{
		get { return StringTools.SanitizeDeviceString(CollectionTools.GetDictionaryValueSafe<string>(this._properties, "Product")); }
	}

	public string Manufacturer
	{
		get { return StringTools.SanitizeDeviceString(CollectionTools.GetDictionaryValueSafe<string>(this._properties, "Manufacturer")); }
	}

	public int VendorId
	{
		get { return (int)CollectionTools.GetDictionaryValueSafe<Int64>(this._properties, "VendorID"); }
	}

	public int ProductId
	{
		get { return (int)CollectionTools.GetDictionaryValueSafe<Int64>(this._properties, "ProductID"); }
	}

	public Guid InstanceGuid { get { return this._instanceGuid; } }

	public HIDDeviceDriver Driver
	{
		get { return this._driver; }
	}

	public Rewired.Controller.Extension ControllerExtension { get { return this._controllerExtension; } }

	public Int64 LocationId
	{
		get { return CollectionTools.GetDictionaryValueSafe<Int64>(this._properties, "LocationID"); }
	}

	public string SerialNumber
	{
		get { return StringTools.SanitizeDeviceString(CollectionTools.GetDictionaryValueSafe<string>(this._properties, "SerialNumber")); }
	}

	public string Transport
	{
		get { return StringTools.SanitizeDeviceString(CollectionTools.GetDictionaryValueSafe<string>(this._properties, "Transport")); }
	}

	public Int64 VersionNumber
	{
		get { return CollectionTools.GetDictionaryValueSafe<Int64>(this._properties, "VersionNumber"); }
	}

	public UInt16 PrimaryUsagePage
	{
		get { return (UInt16)CollectionTools.GetDictionaryValueSafe<Int64>(this._properties, "PrimaryUsagePage"); }
	}

	public UInt16 PrimaryUsage
	{
		get { return (UInt16)CollectionTools.GetDictionaryValueSafe<Int64>(this._properties, "PrimaryUsage"); }
	}

	public void Update(UpdateLoopType updateLoop)
	{
		// The driver updates before the listener is polled, and polling may call OnInputReport,
		// which hands reports to that driver.
		if(this._driver != null)
		{
			this._driver.Update(updateLoop);
		}
		if(this._reportListener != null)
		{
			this._reportListener.Poll();
		}
	}

	public void UpdateFinished()
	{
	}

	public void StartListening()
	{
		if(this._isListening) return;

		// _exclusiveAccess is only ever set to false in the shown code, so this is 0.
		UInt32 options = this._exclusiveAccess ? 1u : 0u;
		// On failure the method returns with _isListening still false, so a later call tries
		// again.
		if(!this.OpenDevice(options))
		{
			Logger.LogError("Error opening HID device! This device will not function.");
			return;
		}

		switch(this._mode)
		{
			case DeviceMode.Input:
				this.StartReportPump();
				break;
			case DeviceMode.Output:
				this.StartReportListener();
				break;
		}
		// Set after the switch because both start helpers return early when _isListening is
		// already true.
		this._isListening = true;
	}

	public void StopListening()
	{
		if(!this._isListening) return;

		// The mode cannot have changed since StartListening, because the Mode setter refuses
		// changes while listening.
		DeviceMode mode = this._mode;
		switch(mode)
		{
			case DeviceMode.Input:
				this.StopReportPump();
				break;
			case DeviceMode.Output:
				this.StopReportListener();
				break;
		}
		// Closing comes after the pump or listener is stopped so neither is left reading from a
		// closed device.
		this.CloseDevice();
		this._isListening = false;
	}

	bool LoadDeviceProperties()
	{
		bool success = false;
		try
		{
			this._properties = new Dictionary<string, object>();
			// Get device properties
			HidDeviceInfoBuilder.PopulateDeviceProperties(this._deviceRef, this._properties);

			IntPtr[] ptrArray = null;
			// Copy the entire device element array and convert each element to a managed object
			IntPtr allElementsArray = HidNative.IOHIDDeviceCopyMatchingElements(this._deviceRef, IntPtr.Zero, 0u);
			if(allElementsArray == IntPtr.Zero) throw new Exception("Error creating all device elements array!");
			if((int)CoreFoundationNative.CFGetTypeID(allElementsArray) == CFTypeIds.CFArrayTypeId())
			{
				CfIndex allElmCount = CoreFoundationNative.CFArrayGetCount(allElementsArray);
				// Element pointers are copied into a managed array before the CFArray is released.
				ptrArray = new IntPtr[(int)allElmCount];
				for(int j = 0; j < (int)allElmCount; j++)
				{
					ptrArray[j] = CoreFoundationNative.CFArrayGetValueAtIndex(allElementsArray, (CfIndex)j);
				}
				CoreFoundationNative.CFRelease(allElementsArray);

				// Convert the raw PTR array to a managed object array
				List<object> allElements = HidDeviceInfoBuilder.BuildElements(ptrArray, true);
				if(allElements == null) throw new Exception("No elements found in device.");
				this._elements = HidElement.CreateElements(allElements);
				this._elementCount = this._elements.Count;
			}
			else
			{
				throw new Exception("Error creating all device elements array!");
			}

			// Direct indexing throws if either primary usage key is missing; the catch turns that
			// into a false return, which makes the constructor fail.
			UInt16 usagePage = (UInt16)(Int64)this._properties["PrimaryUsagePage"];
			UInt16 usage = (UInt16)(Int64)this._properties["PrimaryUsage"];
			this._primaryUsage = new HidUsage(usagePage, usage);

			// Add all elements to a usage dictionary, where the key is the element cookie
			this._elementsByCookie = new Dictionary<UInt32, HidElement>();
			this.IndexElements(this._elements);
			success = true;
		}
		catch(Exception ex)
		{
			// Any failure above ends up here: it is logged with this hint and the method returns
			// false.
			string errorText = "An exception was thrown while trying to communicate with HID devices.\n";
			errorText += "If this is a Mac App Store application, you must request the correct entitlements to allow the application to communicate with HID devices. " +
				"See Troubleshooting in the documentation for more information.\n\n";
			errorText += ex;
			Logger.LogError(errorText);
		}
		return success;
	}

	/// <summary>
	/// Walks the tree depth-first; if a cookie appears twice the later element wins.
	/// </summary>
	void IndexElements(List<HidElement> elements)
	{
		// Parse a list of the device elements recursively and put each one in a flat dictionary where the key is the cookie

		HidElement element;
		for(int i = 0; i < elements.Count; i++)
		{
			element = elements[i];
			this._elementsByCookie[element.Cookie] = element;
			var children = element.Children;
			if(children == null) continue;
			IndexElements(children);
		}
	}

	void StartReportPump()
	{
		if(this._isListening) return;

		// Without async updates Input mode keeps the device open but creates no pump.
		if(!HidDeviceManager.AsyncUpdates) return;

		// Create queue
		this._reportPump = this.CreateReportPump(10u);
		if(this._reportPump == null)
		{
			this.CloseDevice();
			return;
		}

		// Set queue callback
		this._reportPump.SetCallback(new Action<HidReportPump>(this.OnPumpReady));

		// Add elements
		this.SubmitElementFilter();

		// Start the queue
		this._reportPump.Start();
	}

	void StopReportPump()
	{
		// This guard relies on StopListening calling here before it clears _isListening.
		if(!this._isListening) return;

		if(HidDeviceManager.AsyncUpdates && this._reportPump != null)
		{
			this._reportPump.Dispose();
			this._reportPump = null;
		}
	}

	void StartReportListener()
	{
		if(this._isListening) return;

		// Create parser
		if(this._reportListener == null)
		{
			try
			{
				this._reportListener = new HidReportListener(this._deviceRef, this.InputReportSize);
			}
			catch
			{
				return;
			}
		}

		// Start parser
		try
		{
			this._reportListener.Start();
		}
		catch
		{
			return;
		}

		// Subscribed only after Start succeeds; StopReportListener removes an equal delegate,
		// which .NET matches by target and method.
		this._reportListener.ReportReceived += new HidReportListener.ReportCallback(this.OnInputReport);
		this._isListening = true;
	}

	void StopReportListener()
	{
		if(!this._isListening) return;

		if(this._reportListener == null) return;

		// Stop parser
		try
		{
			// Stop and Dispose errors are swallowed so teardown always reaches the field resets
			// below.
			this._reportListener.Stop();
		}
		catch
		{
		}

		this._reportListener.ReportReceived -= new HidReportListener.ReportCallback(this.OnInputReport);

		try
		{
			this._reportListener.Dispose();
		}
		catch
		{
		}
		this._reportListener = null;

		this._isListening = false;
	}

	bool SendReport(ref OutputReport report)
	{
		// Write to device

		if(!report.IsValid) return false;
		// Needs a valid report, Output mode and an open device; a return code of 0 from
		// IOHIDDeviceSetReport means success, anything else or an exception gives false.
		if(this._mode != DeviceMode.Output) return false;
		if(!this._isOpen) return false;

		try
		{
			int ioRet = HidNative.IOHIDDeviceSetReport(this._deviceRef, HidKeys.ReportType.Output, (CfIndex)report.reportId, report.buffer, (CfIndex)report.reportLength);
			return ioRet == 0;
		}
		catch
		{
			return false;
		}
	}

	void DetectConnectionType()
	{
		// "BluetoothLowEnergy" also maps to Bluetooth; any other or missing transport is Unknown.
		string connectionType = this.Transport ?? string.Empty;
		if(connectionType.Equals("USB", StringComparison.OrdinalIgnoreCase))
		{
			this._connectionType = DeviceConnectionType.USB;
		}
		else if(connectionType.Equals("Bluetooth", StringComparison.OrdinalIgnoreCase))
		{
			this._connectionType = DeviceConnectionType.Bluetooth;
		}
		else if(connectionType.Equals("BluetoothLowEnergy", StringComparison.OrdinalIgnoreCase))
		{
			this._connectionType = DeviceConnectionType.Bluetooth;
		}
		else
		{
			this._connectionType = DeviceConnectionType.Unknown;
		}
	}

	bool OpenDevice()
	{
		return OpenDevice(0u);
	}

	bool OpenDevice(UInt32 options)
	{
		// Opening an open device returns true; _isOpen is set only on a zero return code.
		if(this._isOpen) return true;

		try
		{
			int ioReturn = HidNative.IOHIDDeviceOpen(this._deviceRef, 0u);
			if(ioReturn != 0) return false;
			this._isOpen = true;
			return true;
		}
		catch
		{
			return false;
		}
	}

	void CloseDevice()
	{
		if(!this._isOpen) return;
		try
		{
			// Closes only if the ref still has the IOHIDDevice type ID; _isOpen is cleared even
			// when closing throws.
			if((int)HidNative.IOHIDDeviceGetTypeID() == (int)CoreFoundationNative.CFGetTypeID(this._deviceRef))
			{
				HidNative.IOHIDDeviceClose(this._deviceRef, 0u);
			}
		}
		catch
		{
		}
		this._isOpen = false;
	}

	HidReportPump CreateReportPump(UInt32 depth)
	{
		return HidReportPump.Create(this._deviceRef, depth);
	}

	void OnPumpReady(HidReportPump pump)
	{
		if(this.PumpReady != null)
		{
			this.PumpReady(pump);
		}
	}

	/// <summary>
	/// Listener callback for Output mode: the raw report goes to the driver first, then
	/// InputReceived is raised without arguments.
	/// </summary>
	void OnInputReport(uint sender, IntPtr report, int length, double timestamp)
	{
		if(this._driver != null)
		{
			// Send report to driver
			this._driver.ParseInputReport(report, length, timestamp);
		}
		if(this.InputReceived != null)
		{
			this.InputReceived();
		}
	}

	~NativeHidDevice()
	{
		// The finalizer passes false, so it releases no native references and only sets the
		// disposed flag.
		this.Dispose(false);
	}

	public void Dispose()
	{
		this.Dispose(true);
		GC.SuppressFinalize(this);
	}

	void Dispose(bool disposing)
	{
		// Later calls return here. Driver and output handler go first, then listening stops and
		// the device closes, then the device and service references are released.
		if(this._disposed) return;

		if(disposing)
		{
			if(this._driver != null) this._driver.Dispose();
			if(this._outputReportHandler != null) this._outputReportHandler.Dispose();

			// Stop listening for input
			this.StopListening();

			if(this._deviceRef != IntPtr.Zero)
			{
				CoreFoundationNative.CFRelease(this._deviceRef);
				this._deviceRef = IntPtr.Zero;
			}
			// The service is released only if the constructor's retain happened.
			if(this._serviceId != 0u && this._serviceRetained)
			{
				IoKitInterop.IOObjectRelease(this._serviceId);
				this._serviceId = 0u;
			}
			if(this._elementsArrayRef != IntPtr.Zero)
			{
				CoreFoundationNative.CFRelease(this._elementsArrayRef);
				this._elementsArrayRef = IntPtr.Zero;
			}

			this._properties = null;
		}
		this._disposed = true;
	}

	public static NativeHidDevice Create(UInt32 deviceSvc, Int32 logicalDeviceIndex)
	{
		try
		{
			// Any constructor failure becomes null; the constructor has already logged and
			// disposed.
			return new NativeHidDevice(deviceSvc, logicalDeviceIndex);
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Custom driver device comparer
	/// </summary>
	public static int CompareDevices(NativeHidDevice a, NativeHidDevice b)
	{
		// Orders by location ID, then logical index, then kind: non-Generic before Generic. For
		// the same non-Generic kind, indexed controllers come first, then ascending index;
		// different non-Generic kinds sort by enum value. E.g. both Alternate with indexes 2 and 5
		// gives -1, and two Generic devices with equal location and index give 0.
		if(a.LocationId > b.LocationId) return 1;
		if(a.LocationId < b.LocationId) return -1;
		if(a.LogicalIndex > b.LogicalIndex) return 1;
		if(a.LogicalIndex < b.LogicalIndex) return -1;
		if(a.Kind != DeviceKind.Generic)
		{
			if(a.Kind == b.Kind)
			{
				if(a.ControllerIndex >= 0 && b.ControllerIndex < 0) return -1;
				if(b.ControllerIndex >= 0 && a.ControllerIndex < 0) return 1;
				return a.ControllerIndex.CompareTo(b.ControllerIndex);
			}
			else
			{
				if(b.Kind == DeviceKind.Generic) return -1;
				return ((int)a.Kind).CompareTo((int)b.Kind);
			}
		}
		if(b.Kind != DeviceKind.Generic) return 1;
		return 0;
	}

	/// <summary>
	/// Input uses the report pump; Output uses the report listener and permits writing output
	/// reports.
	/// </summary>
	public enum DeviceMode : int
	{
		Input = 0,
		Output = 1
	}
}
