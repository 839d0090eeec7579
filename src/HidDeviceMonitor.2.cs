/*
 * Watches for HID joysticks, gamepads and multi-axis controllers through the native HID manager,
 * and keeps a JoystickManager that holds and refreshes the device list. The constructor registers
 * the instance with the object tracker, builds the JoystickManager and then opens the HID manager.
 * The tracker id goes to native code as the callback context, so the static callbacks find the
 * live monitor by id and only tell the JoystickManager that something changed. Disposal or
 * finalization disposes the JoystickManager and closes the native manager once, guarded by the
 * disposed flag.
 */
using System;
using System.Runtime.InteropServices;
using Rewired.Utils.Attributes;

internal sealed class HidDeviceMonitor : IDisposable
{
	/// <summary>
	/// Static, so the last constructed monitor sets it for every instance; PollDevices refreshes
	/// only while it is false.
	/// </summary>
	private static bool isEnabled;

	private bool isManagerOpen;

	private JoystickManager joystickManager;

	private bool managerOption;

	private readonly uint instanceTrackerId;

	private readonly bool secondaryOption;

	/// <summary>
	/// Both delegates are kept in fields because native code holds only function pointers to them;
	/// a delegate that was only local could be collected while the HID manager still calls it.
	/// </summary>
	private DeviceMatchingCallback deviceMatchingCallback;

	private DeviceRemovalCallback deviceRemovalCallback;

	private bool disposed;

	public static bool IsEnabled => isEnabled;

	public static bool Is64Bit => IntPtr.Size == 8;

	/// <summary>
	/// Holds the native manager reference; CloseHidManager releases it and sets it back to zero.
	/// </summary>
	private IntPtr hidManager = IntPtr.Zero;

	/// <summary>
	/// Retained in OpenHidManager so CloseHidManager can unschedule from the same run loop and
	/// release it.
	/// </summary>
	private IntPtr runLoop = IntPtr.Zero;

	public HidDeviceMonitor(bool enabled, bool managerOption, bool secondaryOption, JoystickElementHandler elementHandler, NotifyHandler notifyHandler, ActionHandler actionHandler)
	{
		// The tracker id must exist before OpenHidManager, because it is passed as the context of
		// both native callbacks.
		instanceTrackerId = Rewired.Utils.Classes.Utility.ObjectInstanceTracker.Default.Register(this);
		this.managerOption = managerOption;
		isEnabled = enabled;
		this.secondaryOption = secondaryOption;
		joystickManager = new JoystickManager(this.managerOption, secondaryOption, elementHandler, notifyHandler, actionHandler);
		OpenHidManager();
	}

	public void Dispose()
	{
		ReleaseResources(disposing: true);
		GC.SuppressFinalize(this);
	}

	private void ReleaseResources(bool disposing)
	{
		if (!disposed)
		{
			if (disposing)
			{
				// Unregistering happens only on an explicit Dispose; the finalizer path skips it
				// but still disposes the manager and closes the native handle.
				Rewired.Utils.Classes.Utility.ObjectInstanceTracker.Default.Unregister(instanceTrackerId);
			}
			if (joystickManager != null)
			{
				joystickManager.Dispose();
				joystickManager = null;
			}
			CloseHidManager();
			disposed = true;
		}
	}

	~HidDeviceMonitor()
	{
		ReleaseResources(disposing: false);
	}

	public int RefreshAndGetDeviceCount()
	{
		joystickManager.RefreshJoysticks();
		return GetDeviceCount();
	}

	public int GetDeviceCount()
	{
		// After disposal the JoystickManager is null, so the count falls back to 0 instead of
		// throwing.
		if (joystickManager == null)
		{
			return 0;
		}
		return joystickManager.JoystickCount;
	}

	public HidJoystickBase[] GetDevices()
	{
		return joystickManager.Joysticks ?? new HidJoystickBase[0];
	}

	public void PollDevices()
	{
		if (!IsEnabled)
		{
			RefreshDevices();
		}
	}

	public void RefreshDevices()
	{
		joystickManager.UpdateAllJoystickValues();
	}

	private void OpenHidManager()
	{
		// Makes the method a no-op on a second call, so the native manager is never created or
		// scheduled twice.
		if (isManagerOpen)
		{
			return;
		}
		hidManager = HidNativeApi.IOHIDManagerCreate(CoreFoundation.Null, 0u);
		IntPtr matchingArray = CoreFoundation.CFArrayCreateMutable(CoreFoundation.Null, CfIndex.FromInt(0), CoreFoundation.ArrayCallBacks);
		if (matchingArray != IntPtr.Zero)
		{
			// Each of the three filters is appended and then its local reference released, relying
			// on the array to hold the dictionary; a failed dictionary is only logged, so matching
			// proceeds with the rest.
			IntPtr dictionary = CreateMatchingDictionary(1u, 4u);
			if (dictionary != IntPtr.Zero)
			{
				CoreFoundation.CFArrayAppendValue(matchingArray, dictionary);
				CoreFoundation.CFRelease(dictionary);
			}
			else
			{
				Rewired.Logger.LogError("Failed to create joystick dictionary.");
			}
			dictionary = CreateMatchingDictionary(1u, 5u);
			if (dictionary != IntPtr.Zero)
			{
				CoreFoundation.CFArrayAppendValue(matchingArray, dictionary);
				CoreFoundation.CFRelease(dictionary);
			}
			else
			{
				Rewired.Logger.LogError("Failed to create gamepad dictionary.");
			}
			dictionary = CreateMatchingDictionary(1u, 8u);
			if (dictionary != IntPtr.Zero)
			{
				CoreFoundation.CFArrayAppendValue(matchingArray, dictionary);
				CoreFoundation.CFRelease(dictionary);
			}
			else
			{
				Rewired.Logger.LogError("Failed to create multi-axis controller dictionary.");
			}
			GC.KeepAlive(dictionary);
		}
		else
		{
			Rewired.Logger.LogError("Failed to create array.");
		}
		// The array is released right after this call, so the manager is relied on to keep its own
		// reference to the matching criteria.
		HidNativeApi.IOHIDManagerSetDeviceMatchingMultiple(hidManager, matchingArray);
		GC.KeepAlive(matchingArray);
		CoreFoundation.CFRelease(matchingArray);
		deviceMatchingCallback = OnDeviceMatched;
		deviceRemovalCallback = OnDeviceRemoved;
		// The context carries the tracker id rather than a managed reference; for example id 7
		// becomes IntPtr 7, and the callback reads it back with ToInt32 and a cast to uint.
		HidNativeApi.IOHIDManagerRegisterDeviceMatchingCallback(hidManager, Marshal.GetFunctionPointerForDelegate(deviceMatchingCallback), new IntPtr((int)instanceTrackerId));
		HidNativeApi.IOHIDManagerRegisterDeviceRemovalCallback(hidManager, Marshal.GetFunctionPointerForDelegate(deviceRemovalCallback), new IntPtr((int)instanceTrackerId));
		// Callbacks are delivered on the run loop of the thread that constructs the monitor.
		runLoop = CoreFoundation.CFRetain(CoreFoundation.CFRunLoopGetCurrent());
		HidNativeApi.IOHIDManagerScheduleWithRunLoop(hidManager, runLoop, CoreFoundation.RunLoopDefaultMode);
		HidNativeApi.IOHIDManagerOpen(hidManager, 0u);
		isManagerOpen = true;
	}

	private void CloseHidManager()
	{
		if (isManagerOpen)
		{
			// The manager is closed and both callbacks are cleared before unscheduling and
			// releasing, so no callback reaches a monitor whose handles are being freed.
			HidNativeApi.IOHIDManagerClose(hidManager, 0u);
			HidNativeApi.IOHIDManagerRegisterDeviceMatchingCallback(hidManager, IntPtr.Zero, IntPtr.Zero);
			HidNativeApi.IOHIDManagerRegisterDeviceRemovalCallback(hidManager, IntPtr.Zero, IntPtr.Zero);
			HidNativeApi.IOHIDManagerUnscheduleFromRunLoop(hidManager, runLoop, CoreFoundation.RunLoopDefaultMode);
			CoreFoundation.CFRelease(runLoop);
			CoreFoundation.CFRelease(hidManager);
			hidManager = IntPtr.Zero;
			isManagerOpen = false;
		}
	}

	/// <summary>
	/// Static callbacks marked for AOT use; if the id no longer resolves, for example after Dispose
	/// unregistered it, the event is dropped.
	/// </summary>
	[MonoPInvokeCallback(typeof(DeviceMatchingCallback))]
	private static void OnDeviceMatched(IntPtr context, int result, IntPtr sender, IntPtr deviceRef)
	{
		HidDeviceMonitor monitor;
		if (Rewired.Utils.Classes.Utility.ObjectInstanceTracker.Default.TryGetInstance<HidDeviceMonitor>((uint)context.ToInt32(), out monitor))
		{
			monitor.joystickManager.NotifyDevicesChanged();
		}
	}

	[MonoPInvokeCallback(typeof(DeviceRemovalCallback))]
	private static void OnDeviceRemoved(IntPtr context, int result, IntPtr sender, IntPtr deviceRef)
	{
		HidDeviceMonitor monitor;
		if (Rewired.Utils.Classes.Utility.ObjectInstanceTracker.Default.TryGetInstance<HidDeviceMonitor>((uint)context.ToInt32(), out monitor))
		{
			// Removal signals a poll update on the JoystickManager rather than the devices-changed
			// notice used for matches.
			monitor.joystickManager.NotifyPollUpdate();
		}
	}

	/// <summary>
	/// Returns a new dictionary the caller owns and must release, or zero on failure. A usage page
	/// of 0 leaves it empty and a usage of 0 gives a page-only filter; the uints are pinned so
	/// their addresses can be passed to CFNumberCreate, which copies the value.
	/// </summary>
	private IntPtr CreateMatchingDictionary(uint usagePage, uint usage)
	{
		IntPtr dictionary = CoreFoundation.CFDictionaryCreateMutable(CoreFoundation.Null, CfIndex.FromInt(0), CoreFoundation.DictionaryKeyCallBacks, CoreFoundation.DictionaryValueCallBacks);
		GCHandle usagePageHandle = GCHandle.Alloc(usagePage, GCHandleType.Pinned);
		GCHandle usageHandle = GCHandle.Alloc(usage, GCHandleType.Pinned);
		IntPtr usagePagePtr = usagePageHandle.AddrOfPinnedObject();
		IntPtr usagePtr = usageHandle.AddrOfPinnedObject();
		if (dictionary != IntPtr.Zero)
		{
			if (usagePage > 0)
			{
				IntPtr usagePageNumber = CoreFoundation.CFNumberCreate(CoreFoundation.Null, 9, usagePagePtr);
				if (usagePageNumber != IntPtr.Zero)
				{
					CoreFoundation.CFDictionarySetValue(dictionary, CFKeyResolver.ToHandle(DeviceProperties.DeviceUsagePage), usagePageNumber);
					CoreFoundation.CFRelease(usagePageNumber);
					if (usage > 0)
					{
						IntPtr usageNumber = CoreFoundation.CFNumberCreate(CoreFoundation.Null, 9, usagePtr);
						if (usageNumber != IntPtr.Zero)
						{
							CoreFoundation.CFDictionarySetValue(dictionary, CFKeyResolver.ToHandle(DeviceProperties.DeviceUsage), usageNumber);
							CoreFoundation.CFRelease(usageNumber);
						}
						else
						{
							Rewired.Logger.LogError("CFNumberCreate(usage) failed.");
						}
					}
				}
				else
				{
					Rewired.Logger.LogError("CFNumberCreate(usage page) failed.");
				}
			}
		}
		else
		{
			Rewired.Logger.LogError("CFDictionaryCreateMutable failed.");
		}
		// The handles can be freed here because each CFNumber already holds its own copy of the
		// value.
		usagePageHandle.Free();
		usageHandle.Free();
		GC.KeepAlive(usagePagePtr);
		GC.KeepAlive(usagePtr);
		usagePagePtr = IntPtr.Zero;
		usagePtr = IntPtr.Zero;
		return dictionary;
	}

	/// <summary>
	/// Both delegate signatures use Cdecl so they match the native callback convention the HID
	/// manager calls through.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate void DeviceRemovalCallback(IntPtr inContext, int inResult, IntPtr inSender, IntPtr inIOHIDDeviceRef);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate void DeviceMatchingCallback(IntPtr inContext, int inResult, IntPtr inSender, IntPtr inIOHIDDeviceRef);
}
