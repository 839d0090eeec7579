/*
 * Finds HID game controllers through IOKit and CoreFoundation, wraps each in a joystick object,
 * and keeps the active set current across refreshes. RefreshJoysticks drives the work:
 * GetHidDevices queries three generic-desktop usages and drops duplicates, then
 * GetJoysticksInternal reuses joysticks already known by GUID and location and builds the rest
 * through CreateJoystick. The old set is then compared with the new one, and joysticks that are
 * gone are disposed. New joysticks get this manager as their element listener, and the
 * ElementValueChanged methods pass changes on to the constructor's delegates. _activeJoysticks and
 * its count are the state shared by refresh, polling and disposal, so nothing is polled until
 * RefreshJoysticks has run.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.HID;
using Rewired.HID.Drivers;

internal sealed class JoystickManager : IDisposable, IJoystickElementListener
{
	/// <summary>
	/// HID usage-table values; GetHidDevices builds a separate IOKit matching query for each of the
	/// three usages.
	/// </summary>
	const uint kHIDPage_GenericDesktop = 1;
	const uint kHIDUsage_GD_Joystick = 4;
	const uint kHIDUsage_GD_GamePad = 5;
	const uint kHIDUsage_GD_MultiAxisController = 8;
	/// <summary>
	/// CFNumber type tag passed to CFNumberCreate when wrapping the stack-allocated usage values.
	/// </summary>
	const int kCFNumberIntType = 9;

	/// <summary>
	/// Is null until the first successful refresh, and again after Dispose.
	/// </summary>
	public HidJoystickBase[] Joysticks
	{
		get
		{
			return _activeJoysticks;
		}
	}
	public int JoystickCount
	{
		get
		{
			return _activeJoysticksCount;
		}
	}

	/// <summary>
	/// When set, CreateJoystick rejects devices that JoyConHelper reports as usable, so they never
	/// become joysticks here.
	/// </summary>
	readonly bool includeExtraDisconnectedJoystickInfo;
	/// <summary>
	/// Lets CreateJoystick try a vendor/product-specific driver first, and accept non-joystick
	/// devices that have one.
	/// </summary>
	readonly bool useHidDrivers;

	/// <summary>
	/// The manager owns these joysticks: disconnected ones are disposed by RefreshJoysticks and the
	/// rest by Dispose.
	/// </summary>
	HidJoystickBase[] _activeJoysticks;
	int _activeJoysticksCount;

	JoystickElementHandler _onElementChanged;
	NotifyHandler _onDevicesChanged;
	ActionHandler _onPollUpdate;

	/// <summary>
	/// Only stores settings and callbacks; no devices are enumerated until RefreshJoysticks is
	/// called.
	/// </summary>
	public JoystickManager(bool useHidDrivers, bool includeExtraDisconnectedJoystickInfo, JoystickElementHandler onElementChanged, NotifyHandler onDevicesChanged, ActionHandler onPollUpdate)
	{
		this.useHidDrivers = useHidDrivers;
		this.includeExtraDisconnectedJoystickInfo = includeExtraDisconnectedJoystickInfo;

		_onElementChanged = onElementChanged;
		_onDevicesChanged = onDevicesChanged;
		_onPollUpdate = onPollUpdate;
	}

	/// <summary>
	/// If any step throws, the error is logged and the previous joystick array stays in place.
	/// </summary>
	public void RefreshJoysticks()
	{
		try
		{
			var currentJoysticks = GetJoysticksInternal();
			// On the first refresh there is no previous array, so an empty one makes every current
			// joystick count as new.
			var oldJoysticks = (_activeJoysticks != null) ? _activeJoysticks : new HidJoystickBase[] { };
			var newJoysticks = new List<HidJoystickBase>();

			// Find new joysticks and join them with old
			foreach(var e in currentJoysticks)
			{
				newJoysticks.Add(e);

				bool old = false;
				foreach(var o in oldJoysticks)
				{
					// Reused joysticks are the same objects taken from _activeJoysticks in
					// GetJoysticksInternal, so the == comparison finds them.
					if(e == o) { old = true; break; }
				}
				if(!old)
				{
					// Only new joysticks are wired to this listener and reset; reused ones keep
					// their existing state.
					e.SetElementChangedDelegate(this);
					e.Reset();
				}
			}

			// Dispose old joysticks that were disconnected
			for(int i = 0; i < oldJoysticks.Length; i++)
			{
				var o = oldJoysticks[i];
				if(o == null) continue;
				bool old = false;
				foreach(var e in newJoysticks)
				{
					if(e == o) { old = true; break; }
				}
				if(!old)
				{
					// A joystick missing from the new list has been disconnected and is disposed
					// before the array is replaced.
					o.Dispose();
				}
			}

			// Sort joysticks list
			newJoysticks.Sort(HidJoystickBase.CompareDevices);

			SetJoysticks(newJoysticks.ToArray());
		}
		catch(Exception ex)
		{
			Logger.LogError("Encountered an exception during joystick refresh!\n" + ex.ToString());
		}
	}

	// Polling

	public void UpdateAllJoystickValues()
	{
		// Only the first _activeJoysticksCount entries are read; null slots are skipped.
		for(int i = 0; i < _activeJoysticksCount; i++)
		{
			var j = _activeJoysticks[i];
			if(j == null) continue;
			j.UpdateValueOfAllElements();
		}
	}

	// Callbacks

	public void NotifyDevicesChanged()
	{
		// Each callback forwarder does nothing when its delegate was null at construction.
		if(_onDevicesChanged != null)
		{
			_onDevicesChanged();
		}
	}

	public void NotifyPollUpdate()
	{
		if(_onPollUpdate != null)
		{
			_onPollUpdate();
		}
	}

	public void ElementValueChanged_XAxis(Controller2 controller, int stickIndex, int value)
	{
		if(_onElementChanged != null)
		{
			// The second argument encodes the element kind: 0 X axis, 1 Y axis, 2 other axis,
			// 3 hat, 4 button.
			_onElementChanged(controller, 0, stickIndex, 0, value);
		}
	}

	public void ElementValueChanged_YAxis(Controller2 controller, int stickIndex, int value)
	{
		if(_onElementChanged != null)
		{
			_onElementChanged(controller, 1, stickIndex, 0, value);
		}
	}

	public void ElementValueChanged_OtherAxis(Controller2 controller, int stickIndex, int elementIndex, int value)
	{
		if(_onElementChanged != null)
		{
			_onElementChanged(controller, 2, stickIndex, elementIndex, value);
		}
	}

	public void ElementValueChanged_Pov(Controller2 controller, int stickIndex, int elementIndex, int value)
	{
		if(_onElementChanged != null)
		{
			_onElementChanged(controller, 3, stickIndex, elementIndex, value);
		}
	}

	public void ElementValueChanged_Button(Controller2 controller, int elementIndex, int value)
	{
		if(_onElementChanged != null)
		{
			// Buttons belong to no stick, so 0 is passed as the stick index.
			_onElementChanged(controller, 4, 0, elementIndex, value);
		}
	}

	// Internal implementations

	List<HidJoystickBase> GetJoysticksInternal()
	{
		// Get HID devices

		var tempJoysticks = GetHidDevices();
		var list = new List<HidJoystickBase>();

		// Create joysticks

		for(int i = tempJoysticks.Count - 1; i >= 0; i--)
		{
			var info = tempJoysticks[i];
			if(info == null) continue;
			// A device matching an active joystick's GUID and location reuses that joystick; its
			// fresh device info is disposed because the joystick already holds its own.
			int index = FindJoystickIndex(_activeJoysticks, info.UniqueGuid, info.LocationId);
			if(index >= 0)
			{
				info.Dispose();
				tempJoysticks.RemoveAt(i);
				list.Add(_activeJoysticks[index]);
			}
			else
			{
				var joystick = CreateJoystick(info);
				if(joystick == null)
				{
					// Devices that CreateJoystick rejects are disposed here, so only devices
					// wrapped in joysticks stay alive.
					info.Dispose();
					tempJoysticks.RemoveAt(i);
					continue;
				}
				list.Add(joystick);
			}
		}
		list.Sort(HidJoystickBase.CompareDevices);
		return list;
	}

	List<MacHidDevice> GetHidDevices()
	{
		// Sets up IoKitInitializer before any query, and later lets it filter ignored
		// vendor/product pairs.
		IoKitInitializer.Initialize();

		var joysticks = GetHIDDeviceInfoForUsage(kHIDPage_GenericDesktop, kHIDUsage_GD_Joystick, false);
		var gamePads = GetHIDDeviceInfoForUsage(kHIDPage_GenericDesktop, kHIDUsage_GD_GamePad, false);
		var multiAxisControllers = GetHIDDeviceInfoForUsage(kHIDPage_GenericDesktop, kHIDUsage_GD_MultiAxisController, false);

		// Remove any duplicates

		var keys = new List<DeviceKey>();
		// All three calls share one key list, so a device matching more than one usage is kept
		// only in the earliest list: joysticks first, then gamepads, then multi-axis controllers.
		RemoveDuplicateDevices(joysticks, keys);
		RemoveDuplicateDevices(gamePads, keys);
		RemoveDuplicateDevices(multiAxisControllers, keys);

		var list = new List<MacHidDevice>(joysticks.Count + gamePads.Count + multiAxisControllers.Count);
		for(int i = 0; i < joysticks.Count; i++)
		{
			if(joysticks[i] != null) list.Add(joysticks[i]);
		}
		for(int i = 0; i < gamePads.Count; i++)
		{
			if(gamePads[i] != null) list.Add(gamePads[i]);
		}
		for(int i = 0; i < multiAxisControllers.Count; i++)
		{
			if(multiAxisControllers[i] != null) list.Add(multiAxisControllers[i]);
		}

		list.Sort(MacHidDevice.Compare);
		return list;
	}

	static void RemoveDuplicateDevices(List<MacHidDevice> devices, List<DeviceKey> keys)
	{
		for(int i = devices.Count - 1; i >= 0; i--)
		{
			if(devices[i] == null) continue;
			// A device counts as a duplicate when another entry already has the same service and
			// index; the later one is disposed and removed, and lists processed earlier claim the
			// pair first.
			if(keys.FindIndex(x => x.ServiceId == devices[i].ServiceHandle && x.LogicalDeviceIndex == devices[i].Index) >= 0)
			{
				devices[i].Dispose();
				devices.RemoveAt(i);
			}
			else
			{
				keys.Add(new DeviceKey(devices[i].ServiceHandle, devices[i].Index));
			}
		}
	}

	unsafe List<MacHidDevice> GetHIDDeviceInfoForUsage(uint usagePage, uint usage, bool limitToControllers)
	{
		// Create matching dictionary

		IntPtr ioHIDDeviceMatchingDictionary = IOKitNative.IOServiceMatching("IOHIDDevice");

		if(ioHIDDeviceMatchingDictionary == IntPtr.Zero)
		{
			throw new Exception();
		}

		// CFNumberCreate reads its value through a pointer, so both usages are placed in stack
		// memory that lasts for the whole call.
		uint* tempUsagePage = stackalloc uint[2];
		tempUsagePage[0] = usagePage;
		tempUsagePage[1] = usage;

		IntPtr usagePageNum = CoreFoundation.CFNumberCreate(CoreFoundation.Null, kCFNumberIntType, (IntPtr)tempUsagePage);
		IntPtr usageNum = CoreFoundation.CFNumberCreate(CoreFoundation.Null, kCFNumberIntType, (IntPtr)(tempUsagePage + 1));

		CoreFoundation.CFDictionarySetValue(ioHIDDeviceMatchingDictionary, CFKeyResolver.ToHandle(DeviceProperties.DeviceUsagePage), usagePageNum);
		CoreFoundation.CFDictionarySetValue(ioHIDDeviceMatchingDictionary, CFKeyResolver.ToHandle(DeviceProperties.DeviceUsage), usageNum);

		// The dictionary keeps its own references to the numbers, so the local ones can be
		// released.
		CoreFoundation.CFRelease(usagePageNum);
		CoreFoundation.CFRelease(usageNum);

		// IOServiceGetMatchingServices takes over a reference to the matching dictionary, so it is
		// not released here.
		return GetHIDDeviceInfo(ioHIDDeviceMatchingDictionary, usagePage, usage, limitToControllers);
	}

	List<MacHidDevice> GetHIDDeviceInfo(IntPtr ioHIDDeviceMatchingDictionary, uint usagePage, uint usage, bool limitToControllers)
	{
		uint hidObjectIterator = 0;
		try
		{
			// Get a matching services iterator

			IOKitNative.IOServiceGetMatchingServices(0, ioHIDDeviceMatchingDictionary, out hidObjectIterator);

			// An iterator of 0 means the query returned nothing, so an empty list is returned.
			if(hidObjectIterator == 0)
			{
				return new List<MacHidDevice>();
			}

			var list = new List<MacHidDevice>();

			// Iterate through the IOHIDDevice objects

			uint hidObject;
			while((hidObject = IOKitNative.IOIteratorNext(hidObjectIterator)) != 0)
			{
				try
				{
					AddHIDDeviceInfoToList(hidObject, usagePage, usage, limitToControllers, list);
				}
				// Ignore any error for an individual device and continue
				catch { }

				// Each service object is released even when adding it failed, because the empty
				// catch lets the loop continue.
				IOKitNative.IOObjectRelease(hidObject);
			}

			list.Sort(MacHidDevice.Compare);

			return list;
		}
		finally
		{
			if(hidObjectIterator != 0)
			{
				IOKitNative.IOObjectRelease(hidObjectIterator);
			}
		}
	}

	void AddHIDDeviceInfoToList(uint ioHIDDevice, uint usagePage, uint usage, bool limitToControllers, List<MacHidDevice> list)
	{
		if(list == null) list = new List<MacHidDevice>();

		// Index -1 builds info for the whole device; it is only used to filter and to read the
		// element list, and is always disposed in the finally block.
		MacHidDevice deviceInfo = MacHidDevice.Create(ioHIDDevice, -1);
		if(deviceInfo == null) return;
		try
		{
			// The location and ignore-list filters apply only to devices whose Variant is
			// FeedbackMode.None.
			if(deviceInfo.Variant == FeedbackMode.None)
			{
				if(limitToControllers && deviceInfo.LocationId == 0L) return;
				if(IoKitInitializer.IsIgnoredDevice((ushort)deviceInfo.VendorId, (ushort)deviceInfo.ProductId)) return;
			}

			bool hasElements = false;

			// Examine all elements and create a device for each one that matches the usage
			var elements = new List<MacHidDevice>();

			for(int i = 0; i < deviceInfo.ElementCount; i++)
			{
				HidElement element = deviceInfo.Elements[i];
				// Each element whose usage page and usage match the query becomes its own logical
				// device, built with that element's index.
				if(element.Usage.UsagePage != usagePage || element.Usage.Usage != usage) continue;
				MacHidDevice elementDevice = MacHidDevice.Create(ioHIDDevice, i);
				if(elementDevice == null) continue;
				elements.Add(elementDevice);
				hasElements |= elementDevice.HasElements;
			}

			// For example, if two matching elements are found and only one has elements, that one
			// is added and the other is disposed; if neither has elements, nothing is added.
			if(hasElements)
			{
				foreach(var e in elements)
				{
					if(e.HasElements) list.Add(e);
					else e.Dispose();
				}
				return;
			}

			foreach(var e in elements)
			{
				e.Dispose();
			}
		}
		finally
		{
			deviceInfo.Dispose();
		}
	}

	HidJoystickBase CreateJoystick(MacHidDevice device)
	{
		if(device == null) return null;

		// Devices that are not generic-desktop joysticks are still accepted when HID drivers are
		// on, but only if a specific driver is found for them.
		// Pads that the GameController back end handles are left to it.
		if(includeExtraDisconnectedJoystickInfo && JoyConHelper.IsUsableDevice(device.DeviceRef, (ushort)device.VendorId, (ushort)device.ProductId)) return null;

		// A device counts as a joystick only if its primary usage page is generic desktop and the
		// usage filter accepts its primary usage.
		bool isNotJoystick = device.PrimaryUsagePage != kHIDPage_GenericDesktop || !HidUsageFilter.GenericDesktop.IsJoystick(device.PrimaryUsage);
		if(isNotJoystick && !useHidDrivers) return null;

		try
		{
			if(useHidDrivers)
			{
				HIDDeviceDriver.DriverType driverType = HIDDeviceDriver.FindDriverId(device.VendorId, device.ProductId);
				// The default DriverType means no specific driver exists for this vendor/product
				// pair.
				if(driverType != default(HIDDeviceDriver.DriverType))
				{
					var outputReportHandler = new HidOutputReportHandler(device.WriteOutputReport);
					// Driver-backed devices are switched to raw report mode before the driver is
					// built.
					device.Mode = MacHidDevice.ReportMode.HIDReport;
					HIDDeviceDriver driver = HIDDeviceDriver.GetDriver(driverType, new HIDDeviceDriver.InitArgs(
						ReInput.configVars.updateLoop,
						device.Transport,
						65535,
						-65535,
						-1,
						4500,
						device.MaxInputReportSize,
						device.MaxOutputReportSize,
						device.WriteOutputReport,
						outputReportHandler.WriteReport,
						reportId => GetFeatureReport(device, reportId)));
					if(driver != null)
					{
						CustomHidJoystick joystick = CustomHidJoystick.Create(device, driver, outputReportHandler);
						if(joystick == null) throw new Exception();
						return joystick;
					}
				}
				// A non-joystick device is only accepted when a driver was found, so without one
				// it is rejected here.
				if(isNotJoystick) return null;
			}
		}
		catch(Exception) { }

		// The generic joystick needs input-event mode, which also undoes a HIDReport mode set
		// before a failed driver attempt.
		if(device.Mode != MacHidDevice.ReportMode.InputEvent)
		{
			device.Mode = MacHidDevice.ReportMode.InputEvent;
		}
		return HidJoystick.Create(device);
	}

	/// <summary>
	/// Gives the driver a way to read feature reports; it returns null on failure or when the
	/// device returns no data.
	/// </summary>
	static byte[] GetFeatureReport(MacHidDevice device, byte reportId)
	{
		int size = device.MaxFeatureReportSize;
		IntPtr buffer = IntPtr.Zero;
		try
		{
			buffer = Marshal.AllocHGlobal(size);
			if(buffer == IntPtr.Zero) return null;

			// The returned size can be smaller than the buffer; for example, a 64-byte maximum
			// with a 12-byte report gives a 12-byte array.
			size = device.GetInputReport(DeviceProperties.HidReportType.kIOHIDReportTypeFeature, reportId, buffer, size);
			if(size <= 0) return null;

			byte[] data = new byte[size];
			Marshal.Copy(buffer, data, 0, size);
			return data;
		}
		catch(Exception)
		{
			return null;
		}
		finally
		{
			if(buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
		}
	}

	void SetJoysticks(HidJoystickBase[] joysticks)
	{
		// Passing the array already in use changes nothing.
		if(_activeJoysticks == joysticks) return;
		_activeJoysticks = joysticks;
		_activeJoysticksCount = Joysticks.Length;
	}

	~JoystickManager()
	{
		// The finalizer passes false, so it only marks the manager disposed and leaves the
		// joysticks alone; only an explicit Dispose releases them.
		Dispose( false );
	}

	public void Dispose()
	{
		Dispose( true );
		System.GC.SuppressFinalize( this );
	}

	void Dispose(bool disposing)
	{
		// Repeated Dispose calls do nothing after the first.
		if( !disposedValue ) 
		{
			if( disposing )
			{
				DisposeArray();
			}
			disposedValue = true;
		}
	}

	bool disposedValue; // To detect redundant calls

	// Non-Joystick specific internal Joystick functions

	int FindJoystickIndex(HidJoystickBase[] joysticks, Guid deviceGuid, long instanceId)
	{
		if(joysticks == null) return -1;
		for(int i = 0; i < joysticks.Length; i++)
		{
			var j = joysticks[i];
			if(j == null) continue;
			if(j.LocationId != instanceId) continue;
			if(j.InstanceGuid != deviceGuid) continue;
			return i;
		}
		return -1;
	}

	void DisposeArray()
	{
		for(int i = 0; i < _activeJoysticksCount; i++)
		{
			if(_activeJoysticks[i] != null)
				_activeJoysticks[i].Dispose();
		}
		// After this, Joysticks returns null and polling loops run zero times.
		_activeJoysticks = null;
		_activeJoysticksCount = 0;
	}

	/// <summary>
	/// Identifies a logical device by its IOKit service handle and element index;
	/// RemoveDuplicateDevices uses it to spot repeats across usage queries.
	/// </summary>
	struct DeviceKey
	{
		public uint ServiceId;
		public int LogicalDeviceIndex;
		public DeviceKey(uint serviceId, int logicalDeviceIndex)
		{
			ServiceId = serviceId;
			LogicalDeviceIndex = logicalDeviceIndex;
		}
	}
}
