/*
 * Wraps one macOS IOKit HID device. The constructor retains the service, creates a device
 * reference, and reads the device's properties and element tree. For one recognised virtual pad it
 * rewrites some identity properties before it derives the product and unique GUIDs. Reset opens
 * the device and, depending on Mode, either schedules a value queue whose callbacks raise
 * QueueValueReceived or starts a report listener whose input reports go to the attached driver and
 * raise InputReceived. Shutdown undoes Reset, Dispose releases the driver, handler and native
 * references, and report reads and writes open the device briefly when it is closed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.HID;
using Rewired.HID.Drivers;
using Rewired.Utils;

internal sealed class MacHidDevice : IUpdateLoopListener, IDisposable
{
	private uint service;

	/// <summary>
	/// Set only after IOObjectRetain has run, so Dispose releases the service only if this instance
	/// retained it, even when the constructor fails partway.
	/// </summary>
	private bool serviceRetained;

	private IntPtr deviceRef;

	/// <summary>
	/// Device properties keyed by name; integer values are stored as long, so the typed getters
	/// cast them down. The virtual-pad branch of the constructor overwrites some entries, and every
	/// identity property reads from here.
	/// </summary>
	private Dictionary<string, object> properties;

	private IntPtr retainedRef;

	private HidUsage usage;

	private List<HidElement> elements;

	/// <summary>
	/// Flat index of the whole element tree by cookie, filled recursively by RegisterElements.
	/// </summary>
	private Dictionary<uint, HidElement> elementsByCookie;

	private bool seizeDevice;

	private HidValueQueue valueQueue;

	private int valueQueueCount;

	private readonly int index;

	private int elementCount;

	/// <summary>
	/// Optional subset passed to SetElements; when null, SubmitElements queues all elements
	/// instead.
	/// </summary>
	private List<HidElement> queueElements;

	/// <summary>
	/// Chooses whether Reset starts a value queue or a report listener, and the Mode setter refuses
	/// changes once the device is open or started.
	/// </summary>
	private MacHidDevice.ReportMode mode;

	/// <summary>
	/// isDeviceOpen tracks the native open call, while isStarted tracks whether Reset has set up
	/// delivery; the device can be open without being started during a one-off report read or
	/// write.
	/// </summary>
	private bool isDeviceOpen;

	private bool isStarted;

	private DeviceConnectionType connectionType;

	private readonly Guid productGuid;

	private readonly Guid uniqueGuid;

	private HIDDeviceDriver driver;

	private Rewired.Controller.Extension extension;

	private HidReportListener reportListener;

	private HidOutputReportHandler outputReportHandler;

	private FeedbackMode variant;

	/// <summary>
	/// Stays -1 unless the constructor parses a numeric suffix from a virtual pad's product name.
	/// </summary>
	private int slot;

	private bool isDisposed;

	public event Action<HidValueQueue> QueueValueReceived;

	public event Action InputReceived;

	/// <summary>
	/// Any failure while retaining, creating the device or reading its info disposes the partly
	/// built object and rethrows; Create turns that into a null result.
	/// </summary>
	private MacHidDevice(uint service, int index)
	{
		this.slot = -1;
		this.service = service;
		this.index = index;
		try
		{
			IOKitNative.IOObjectRetain(service);
			this.serviceRetained = true;
			this.deviceRef = HidNativeApi.IOHIDDeviceCreate(CoreFoundation.Null, service);
			if (this.deviceRef == IntPtr.Zero)
			{
				throw new Exception();
			}
			if (!this.ReadDeviceInfo())
			{
				throw new Exception();
			}
			this.DetectConnectionType();
		}
		catch
		{
			Logger.LogWarning("Error creating HID device!");
			this.Dispose();
			throw;
		}
		this.seizeDevice = false;
		this.valueQueue = null;
		this.valueQueueCount = 0;
		// Only a device whose location is 0 and whose vendor ID, product ID and manufacturer all
		// match the fixed values is examined as a virtual pad.
		if (this.LocationId == 0L && this.VendorId == 1118U && this.ProductId == 654U && string.Equals(this.ManufacturerName, "Microsoft", StringComparison.OrdinalIgnoreCase))
		{
			FeedbackMode feedbackMode = FeedbackMode.None;
			if (this.ProductName.StartsWith("GamePad-", StringComparison.OrdinalIgnoreCase))
			{
				feedbackMode = FeedbackMode.Normal;
			}
			else if (this.ProductName.StartsWith("StreamingGamePad-", StringComparison.OrdinalIgnoreCase))
			{
				feedbackMode = FeedbackMode.Streaming;
			}
			int num;
			// The slot is the text after the matched prefix; for example "StreamingGamePad-12"
			// skips 17 characters, parses "12", and gives slot 12 with the Streaming variant. If
			// the suffix is not a number, nothing is changed and the slot stays -1.
			if (feedbackMode != FeedbackMode.None && int.TryParse(this.ProductName.Substring(feedbackMode == FeedbackMode.Streaming ? "StreamingGamePad-".Length : "GamePad-".Length), out num))
			{
				this.slot = num;
				this.variant = feedbackMode;
				// Each key is removed before Add because Dictionary.Add throws on a key that
				// already exists.
				if (this.properties.ContainsKey("Product"))
				{
					this.properties.Remove("Product");
				}
				this.properties.Add("Product", "Steam Controller " + num);
				if (this.properties.ContainsKey("VendorID"))
				{
					this.properties.Remove("VendorID");
				}
				this.properties.Add("VendorID", 10462L);
				if (this.properties.ContainsKey("ProductID"))
				{
					this.properties.Remove("ProductID");
				}
				this.properties.Add("ProductID", 4604L);
				if (this.properties.ContainsKey("Manufacturer"))
				{
					this.properties.Remove("Manufacturer");
				}
				this.properties.Add("Manufacturer", "Valve Corporation");
			}
		}
		// Computed after the rewrite above, so a recognised virtual pad gets the GUIDs of the
		// replacement vendor and product IDs and name.
		this.productGuid = MiscTools.CreateHIDProductGuid(this.VendorId, this.ProductId);
		// Null strings become empty so the hash input is well defined. The device index is
		// appended so that two otherwise identical devices still get different unique GUIDs.
		string text = this.ManufacturerName ?? string.Empty;
		string text2 = this.ProductName ?? string.Empty;
		string text3 = this.SerialNumber ?? string.Empty;
		string text4 = this.Transport ?? string.Empty;
		this.uniqueGuid = MiscTools.CreateGuidHashSHA1(string.Concat(new string[]
		{
			text,
			text2,
			this.VendorId.ToString(),
			this.ProductId.ToString(),
			text3,
			this.VersionNumber.ToString(),
			text4,
			index.ToString()
		}));
	}

	public MacHidDevice.ReportMode Mode
	{
		get
		{
			return this.mode;
		}
		set
		{
			if (this.mode == value)
			{
				return;
			}
			if (this.isStarted || this.isDeviceOpen)
			{
				Logger.LogWarning("Mode cannot be changed while device is open!");
				return;
			}
			this.mode = value;
		}
	}

	public int ElementCount
	{
		get
		{
			return this.elementCount;
		}
	}

	public int Index
	{
		get
		{
			return this.index;
		}
	}

	public int MaxInputReportSize
	{
		get
		{
			// A missing or non-positive size falls back to 512 bytes; the two sizes below do the
			// same.
			int num = (int)this.properties.GetDictionaryValueSafe<long>("MaxInputReportSize");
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
			int num = (int)this.properties.GetDictionaryValueSafe<long>("MaxOutputReportSize");
			if (num <= 0)
			{
				num = 512;
			}
			return num;
		}
	}

	public int MaxFeatureReportSize
	{
		get
		{
			int num = (int)this.properties.GetDictionaryValueSafe<long>("MaxFeatureReportSize");
			if (num <= 0)
			{
				num = 512;
			}
			return num;
		}
	}

	public List<HidElement> Elements
	{
		get
		{
			return this.elements;
		}
	}

	public bool HasElements
	{
		get
		{
			return !this.isDisposed && this.elements != null && this.elements.Count != 0;
		}
	}

	public FeedbackMode Variant
	{
		get
		{
			return this.variant;
		}
	}

	public int Slot
	{
		get
		{
			return this.slot;
		}
	}

	/// <summary>
	/// Returns 0 for a null element and for any exception, so a failed read cannot be told apart
	/// from a real value of 0.
	/// </summary>
	public int GetElementValue(HidElement element)
	{
		if (element == null)
		{
			return 0;
		}
		int result;
		try
		{
			IntPtr valueRef;
			HidNativeApi.IOHIDDeviceGetValue(this.deviceRef, element.ElementRef, out valueRef);
			result = CfIndex.ToInt(HidNativeApi.IOHIDValueGetIntegerValue(valueRef));
		}
		catch
		{
			result = 0;
		}
		return result;
	}

	public void SetElements(List<HidElement> elements)
	{
		this.queueElements = elements;
	}

	/// <summary>
	/// Does nothing unless the monitor is enabled and a value queue exists, so a SetElements call
	/// made after start has no effect until this runs again.
	/// </summary>
	public void SubmitElements()
	{
		if (!HidDeviceMonitor.IsEnabled)
		{
			return;
		}
		if (this.valueQueue == null)
		{
			return;
		}
		if (this.queueElements != null)
		{
			this.valueQueue.AddElements(this.queueElements);
			return;
		}
		this.valueQueue.AddElements(this.Elements, true);
	}

	public void AttachDriver(HidOutputReportHandler outputReportHandler, HIDDeviceDriver driver)
	{
		this.outputReportHandler = outputReportHandler;
		this.driver = driver;
		this.extension = driver.CreateControllerExtension();
	}

	/// <summary>
	/// If the device is closed, it is opened for this call only and closed in the finally block.
	/// The result is the byte count that the native call writes back into reportLength, for example
	/// 20 when a 64-byte buffer receives a 20-byte report; any nonzero status or exception gives 0.
	/// </summary>
	public int GetInputReport(DeviceProperties.HidReportType reportType, int reportId, IntPtr buffer, int length)
	{
		if (buffer == IntPtr.Zero)
		{
			return 0;
		}
		bool flag = false;
		if (!this.isDeviceOpen)
		{
			if (this.OpenDevice())
			{
				flag = true;
			}
			if (!this.isDeviceOpen)
			{
				return 0;
			}
		}
		CfIndex reportLength = CfIndex.FromInt(length);
		int result;
		try
		{
			result = ((HidNativeApi.IOHIDDeviceGetReport(this.deviceRef, reportType, CfIndex.FromInt(reportId), buffer, ref reportLength) != 0) ? 0 : reportLength.IntValue);
		}
		catch
		{
			result = 0;
		}
		finally
		{
			if (flag)
			{
				this.CloseDevice();
			}
		}
		return result;
	}

	/// <summary>
	/// Allowed only in HIDReport mode. As with GetInputReport, a closed device is opened just for
	/// this write and closed afterwards.
	/// </summary>
	public bool WriteOutputReport(OutputReport report)
	{
		if (this.mode != MacHidDevice.ReportMode.HIDReport)
		{
			Logger.LogWarning("Cannot write output report in the current device mode.");
			return false;
		}
		bool flag = false;
		if (!this.isDeviceOpen)
		{
			if (this.OpenDevice())
			{
				flag = true;
			}
			if (!this.isDeviceOpen)
			{
				return false;
			}
		}
		bool result = this.SendOutputReport(ref report);
		if (flag)
		{
			this.CloseDevice();
		}
		return result;
	}

	public IntPtr DeviceRef
	{
		get
		{
			return this.deviceRef;
		}
	}

	public uint ServiceHandle
	{
		get
		{
			return this.service;
		}
	}

	public DeviceConnectionType ConnectionType
	{
		get
		{
			return this.connectionType;
		}
	}

	public string ProductName
	{
		get
		{
			return this.properties.GetDictionaryValueSafe<string>("Product").SanitizeDeviceString();
		}
	}

	public string ManufacturerName
	{
		get
		{
			return this.properties.GetDictionaryValueSafe<string>("Manufacturer").SanitizeDeviceString();
		}
	}

	public int VendorId
	{
		get
		{
			return (int)this.properties.GetDictionaryValueSafe<long>("VendorID");
		}
	}

	public int ProductId
	{
		get
		{
			return (int)this.properties.GetDictionaryValueSafe<long>("ProductID");
		}
	}

	public Guid UniqueGuid
	{
		get
		{
			return this.uniqueGuid;
		}
	}

	public Rewired.HID.Drivers.HIDDeviceDriver Driver
	{
		get
		{
			return this.driver;
		}
	}

	public Rewired.Controller.Extension Extension
	{
		get
		{
			return this.extension;
		}
	}

	public long LocationId
	{
		get
		{
			return this.properties.GetDictionaryValueSafe<long>("LocationID");
		}
	}

	public string SerialNumber
	{
		get
		{
			return this.properties.GetDictionaryValueSafe<string>("SerialNumber").SanitizeDeviceString();
		}
	}

	public string Transport
	{
		get
		{
			return this.properties.GetDictionaryValueSafe<string>("Transport").SanitizeDeviceString();
		}
	}

	public long VersionNumber
	{
		get
		{
			return this.properties.GetDictionaryValueSafe<long>("VersionNumber");
		}
	}

	public ushort PrimaryUsagePage
	{
		get
		{
			return (ushort)this.properties.GetDictionaryValueSafe<long>("PrimaryUsagePage");
		}
	}

	public ushort PrimaryUsage
	{
		get
		{
			return (ushort)this.properties.GetDictionaryValueSafe<long>("PrimaryUsage");
		}
	}

	/// <summary>
	/// Forwards the current update loop from ReInput so the driver updates in the same loop phase.
	/// </summary>
	public void Update3()
	{
		this.Update2(ReInput.currentUpdateLoop);
	}

	public void Update2(UpdateLoopType updateLoop)
	{
		if (this.driver != null)
		{
			this.driver.Update(updateLoop);
		}
		if (this.reportListener != null)
		{
			this.reportListener.NoOperation();
		}
	}

	public void Initialize()
	{
	}

	/// <summary>
	/// Mode must already be set: it cannot change after this call, because it then refuses changes
	/// while the device is open or started.
	/// </summary>
	public void Reset()
	{
		if (this.isStarted)
		{
			return;
		}
		// Option 1 is chosen when seizeDevice is set.
		uint options = 0U;
		if (this.seizeDevice)
		{
			options = 1U;
		}
		if (!this.OpenDevice(options))
		{
			Logger.LogError("Error opening HID device! This device will not function.");
			return;
		}
		switch (this.mode)
		{
		case MacHidDevice.ReportMode.InputEvent:
			this.StartValueQueue();
			break;
		case MacHidDevice.ReportMode.HIDReport:
			this.StartReportListener();
			break;
		}
		// Set even when the queue or listener failed to start, which lets Shutdown still close the
		// device.
		this.isStarted = true;
	}

	/// <summary>
	/// Stops delivery first and then closes the device, the reverse of the order in Reset.
	/// </summary>
	public void Shutdown()
	{
		if (!this.isStarted)
		{
			return;
		}
		switch (this.mode)
		{
		case MacHidDevice.ReportMode.InputEvent:
			this.StopValueQueue();
			break;
		case MacHidDevice.ReportMode.HIDReport:
			this.StopReportListener();
			break;
		}
		this.CloseDevice();
		this.isStarted = false;
	}

	/// <summary>
	/// Returns false instead of throwing, and logs any exception. A missing PrimaryUsagePage or
	/// PrimaryUsage key makes the indexer throw and so also ends up as false.
	/// </summary>
	private bool ReadDeviceInfo()
	{
		bool result = false;
		try
		{
			this.properties = new Dictionary<string, object>();
			HidDeviceInfoBuilder.AddDeviceProperties(this.deviceRef, this.properties);
			IntPtr[] array = null;
			IntPtr intPtr = HidNativeApi.IOHIDDeviceCopyMatchingElements(this.deviceRef, IntPtr.Zero, 0U);
			if (intPtr == IntPtr.Zero || CFTypeId.ToInt(CoreFoundation.CFGetTypeID(intPtr)) != CoreFoundationTypes.CFArrayGetTypeID())
			{
				throw new Exception("Error creating all device elements array!");
			}
			CfIndex count = CoreFoundation.CFArrayGetCount(intPtr);
			// The element references are copied into a managed array before the CF array is
			// released, then turned into the element tree.
			array = new IntPtr[CfIndex.ToInt(count)];
			for (int i = 0; i < CfIndex.ToInt(count); i++)
			{
				array[i] = CoreFoundation.CFArrayGetValueAtIndex(intPtr, CfIndex.FromInt(i));
			}
			CoreFoundation.CFRelease(intPtr);
			global::System.Collections.Generic.List<object> list = HidDeviceInfoBuilder.BuildElementList(array, true);
			if (list == null)
			{
				throw new Exception("No elements found in device.");
			}
			this.elements = HidElement.BuildElements(list);
			this.elementCount = this.elements.Count;
			ushort usagePage = (ushort)((long)this.properties["PrimaryUsagePage"]);
			ushort usageId = (ushort)((long)this.properties["PrimaryUsage"]);
			this.usage = new HidUsage(usagePage, usageId);
			this.elementsByCookie = new Dictionary<uint, HidElement>();
			this.RegisterElements(this.elements);
			result = true;
		}
		catch (Exception arg)
		{
			Logger.LogError(string.Concat(new object[]
			{
				"An exception was thrown while trying to communicate with HID devices.\nIf this is a Mac App Store application, you must request the correct entitlements to allow the application to communicate with HID devices. See Troubleshooting in the documentation for more information.\n\n",
				arg
			}));
		}
		return result;
	}

	/// <summary>
	/// Walks child lists recursively; if a cookie repeats, the element visited later replaces the
	/// earlier one in the index.
	/// </summary>
	private void RegisterElements(List<HidElement> elements)
	{
		for (int i = 0; i < elements.Count; i++)
		{
			HidElement element = elements[i];
			this.elementsByCookie[element.Cookie] = element;
			List<HidElement> children = element.Children;
			if (children != null)
			{
				this.RegisterElements(children);
			}
		}
	}

	private void StartValueQueue()
	{
		if (this.isStarted)
		{
			return;
		}
		if (HidDeviceMonitor.IsEnabled)
		{
			// Creates a queue 10 values deep. If creation fails the device is closed, because
			// Reset opened it for this queue.
			this.valueQueue = this.CreateValueQueue(10U);
			if (this.valueQueue == null)
			{
				this.CloseDevice();
				return;
			}
			// The callback is set and the elements are submitted before scheduling, so the queue
			// is complete when it starts delivering on the current run loop.
			this.valueQueue.SetValueCallback(new Action<HidValueQueue>(this.OnQueueValueReceived));
			this.SubmitElements();
			this.valueQueue.ScheduleOnCurrentRunLoop();
		}
	}

	private void StopValueQueue()
	{
		if (!this.isStarted)
		{
			return;
		}
		if (HidDeviceMonitor.IsEnabled && this.valueQueue != null)
		{
			this.valueQueue.Dispose();
			this.valueQueue = null;
		}
	}

	private void StartReportListener()
	{
		if (this.isStarted)
		{
			return;
		}
		// An existing listener is reused. A new one gets a buffer of MaxInputReportSize bytes, and
		// a failure to create or start it returns silently with isStarted left false.
		if (this.reportListener == null)
		{
			try
			{
				this.reportListener = new HidReportListener(this.deviceRef, this.MaxInputReportSize);
			}
			catch
			{
				return;
			}
		}
		try
		{
			this.reportListener.Start();
		}
		catch
		{
			return;
		}
		// Subscribes only after Start succeeds, so a failed start leaves no handler attached.
		this.reportListener.InputReport += new HidReportListener.InputReportCallback(this.OnInputReport);
		this.isStarted = true;
	}

	private void StopReportListener()
	{
		if (!this.isStarted)
		{
			return;
		}
		if (this.reportListener == null)
		{
			return;
		}
		// Stop and Dispose failures are ignored so the handler is still removed and the listener
		// dropped.
		try
		{
			this.reportListener.Stop();
		}
		catch
		{
		}
		this.reportListener.InputReport -= new HidReportListener.InputReportCallback(this.OnInputReport);
		try
		{
			this.reportListener.Dispose();
		}
		catch
		{
		}
		this.reportListener = null;
		this.isStarted = false;
	}

	private bool SendOutputReport(ref OutputReport report)
	{
		if (!report.IsValid)
		{
			return false;
		}
		if (this.mode != MacHidDevice.ReportMode.HIDReport)
		{
			return false;
		}
		if (!this.isDeviceOpen)
		{
			return false;
		}
		// The first buffer byte is the report ID. For ID 0 that byte is not sent: a 33-byte report
		// starting with 0 sends 32 bytes from offset 1. A nonzero ID is sent together with the
		// whole buffer, ID byte included.
		byte reportId = Marshal.ReadByte(report.buffer, 0);
		IntPtr intPtr;
		int length;
		if (reportId == 0)
		{
			intPtr = report.buffer.OffsetIntPtr(1);
			length = report.reportLength - 1;
		}
		else
		{
			intPtr = report.buffer;
			length = report.reportLength;
		}
		bool result;
		try
		{
			// Succeeds only when the native call returns status 0; exceptions count as failure.
			result = (HidNativeApi.IOHIDDeviceSetReport(this.deviceRef, DeviceProperties.HidReportType.kIOHIDReportTypeOutput, CfIndex.FromInt((int)reportId), intPtr, CfIndex.FromInt(length)) == 0);
		}
		catch
		{
			result = false;
		}
		return result;
	}

	private void DetectConnectionType()
	{
		// Compares case-insensitively; both Bluetooth transports map to Bluetooth, and anything
		// else, including a missing transport, maps to Unknown.
		string transport = this.Transport ?? string.Empty;
		if (transport.Equals("USB", StringComparison.OrdinalIgnoreCase))
		{
			this.connectionType = DeviceConnectionType.USB;
			return;
		}
		if (transport.Equals("Bluetooth", StringComparison.OrdinalIgnoreCase) || transport.Equals("BluetoothLowEnergy", StringComparison.OrdinalIgnoreCase))
		{
			this.connectionType = DeviceConnectionType.Bluetooth;
			return;
		}
		this.connectionType = DeviceConnectionType.Unknown;
	}

	private bool OpenDevice()
	{
		return this.OpenDevice(0U);
	}

	/// <summary>
	/// Calling this when the device is already open returns true without reopening it. A nonzero
	/// native status leaves the device marked closed.
	/// </summary>
	private bool OpenDevice(uint options)
	{
		if (this.isDeviceOpen)
		{
			return true;
		}
		bool result;
		try
		{
			if (HidNativeApi.IOHIDDeviceOpen(this.deviceRef, options) != 0)
			{
				result = false;
			}
			else
			{
				this.isDeviceOpen = true;
				result = true;
			}
		}
		catch
		{
			result = false;
		}
		return result;
	}

	private void CloseDevice()
	{
		if (!this.isDeviceOpen)
		{
			return;
		}
		try
		{
			// The close is issued only if the reference still has the IOHIDDevice type ID. The
			// open flag is cleared whether or not the close ran or threw.
			if (CFTypeId.ToInt(HidNativeApi.IOHIDDeviceGetTypeID()) == CFTypeId.ToInt(CoreFoundation.CFGetTypeID(this.deviceRef)))
			{
				HidNativeApi.IOHIDDeviceClose(this.deviceRef, 0U);
			}
		}
		catch
		{
		}
		this.isDeviceOpen = false;
	}

	private HidValueQueue CreateValueQueue(uint depth)
	{
		return HidValueQueue.Create(this.deviceRef, depth);
	}

	private void OnQueueValueReceived(HidValueQueue queue)
	{
		if (this.QueueValueReceived != null)
		{
			this.QueueValueReceived(queue);
		}
	}

	/// <summary>
	/// The driver parses the report before InputReceived fires, so listeners see state already
	/// updated from this report.
	/// </summary>
	private void OnInputReport(uint reportId, IntPtr report, int reportLength, double timestamp)
	{
		if (this.driver != null)
		{
			this.driver.ParseInputReport(report, reportLength, timestamp);
		}
		if (this.InputReceived != null)
		{
			this.InputReceived();
		}
	}

	/// <summary>
	/// The finalizer path only marks the object disposed; native references are released only
	/// through Dispose().
	/// </summary>
	~MacHidDevice()
	{
		this.Dispose(false);
	}

	public void Dispose()
	{
		this.Dispose(true);
		GC.SuppressFinalize(this);
	}

	/// <summary>
	/// Disposing is idempotent. Shutdown runs before the device reference is released because
	/// CloseDevice still needs that reference, and the service is released only when
	/// serviceRetained shows this object retained it.
	/// </summary>
	private void Dispose(bool disposing)
	{
		if (this.isDisposed)
		{
			return;
		}
		if (disposing)
		{
			if (this.driver != null)
			{
				this.driver.Dispose();
			}
			if (this.outputReportHandler != null)
			{
				this.outputReportHandler.Dispose();
			}
			this.Shutdown();
			if (this.deviceRef != IntPtr.Zero)
			{
				CoreFoundation.CFRelease(this.deviceRef);
				this.deviceRef = IntPtr.Zero;
			}
			if (this.service != 0U && this.serviceRetained)
			{
				IOKitNative.IOObjectRelease(this.service);
				this.service = 0U;
			}
			if (this.retainedRef != IntPtr.Zero)
			{
				CoreFoundation.CFRelease(this.retainedRef);
				this.retainedRef = IntPtr.Zero;
			}
			this.properties = null;
		}
		this.isDisposed = true;
	}

	/// <summary>
	/// Returns null instead of throwing when construction fails for any reason.
	/// </summary>
	public static MacHidDevice Create(uint service, int index)
	{
		MacHidDevice result;
		try
		{
			result = new MacHidDevice(service, index);
		}
		catch
		{
			result = null;
		}
		return result;
	}

	/// <summary>
	/// Orders devices by location, then by index. Two virtual pads of the same variant are ordered
	/// by slot, with an assigned slot (&gt;= 0) before an unassigned one. A device with a variant
	/// sorts before one without, and different variants are ordered by variant.
	/// </summary>
	public static int Compare(MacHidDevice first, MacHidDevice second)
	{
		if (first.LocationId > second.LocationId)
		{
			return 1;
		}
		if (first.LocationId < second.LocationId)
		{
			return -1;
		}
		if (first.Index > second.Index)
		{
			return 1;
		}
		if (first.Index < second.Index)
		{
			return -1;
		}
		if (first.Variant != FeedbackMode.None || second.Variant != FeedbackMode.None)
		{
			if (first.Variant == second.Variant)
			{
				if (first.Slot >= 0 && second.Slot < 0)
				{
					return -1;
				}
				if (second.Slot >= 0 && first.Slot < 0)
				{
					return 1;
				}
				// Both slots are either assigned or unassigned here, so plain ordering applies;
				// for example slots 1 and 3 give a negative result.
				return first.Slot.CompareTo(second.Slot);
			}
			if (second.Variant == FeedbackMode.None)
			{
				return -1;
			}
			return (first.Variant == FeedbackMode.None) ? 1 : first.Variant.CompareTo(second.Variant);
		}
		return 0;
	}

	public enum ReportMode
	{
		InputEvent,
		HIDReport
	}
}
