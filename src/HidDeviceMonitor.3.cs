/*
 * Watches for game controllers through the IOKit HID manager and passes attach and detach events
 * on to a JoystickManager. The constructor registers the instance with ObjectInstanceTracker,
 * builds the JoystickManager and then calls OpenManager. OpenManager installs a matching filter,
 * registers two static callbacks that carry the tracker id as context, and schedules the manager
 * on the current thread's run loop. The callbacks use that id to find the instance again. Dispose
 * and the finalizer tear down the JoystickManager and undo the OpenManager steps.
 */
using Rewired;
using Rewired.Utils.Attributes;
using System;
using System.Runtime.InteropServices;
using ObjectInstanceTracker = Rewired.Utils.Classes.Utility.ObjectInstanceTracker;
internal sealed class HidDeviceMonitor : IDisposable
{
	/// <summary>
	/// Delegate types give the native callbacks a Cdecl signature so function pointers can be made
	/// from them.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate void DeviceMatchingCallback(nint inContext, int inResult, nint inSender, nint inIOHIDDeviceRef);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate void DeviceRemovalCallback(nint inContext, int inResult, nint inSender, nint inIOHIDDeviceRef);
	/// <summary>
	/// Static, so it is shared by every instance, and each constructor overwrites it.
	/// </summary>
	private static bool debugEnabled;
	public static bool DebugEnabled
	{
		get
		{
			return debugEnabled;
		}
	}
	public static bool Is64Bit
	{
		get
		{
			return IntPtr.Size == 8;
		}
	}
	private bool managerOpen;
	private JoystickManager joystickManager;
	private bool primaryOption;
	private readonly uint instanceId;
	private readonly bool secondaryOption;
	private nint hidManager = IntPtr.Zero;
	/// <summary>
	/// Kept in fields so the delegates stay reachable while native code holds function pointers
	/// made from them.
	/// </summary>
	private DeviceMatchingCallback matchingCallback;
	private DeviceRemovalCallback removalCallback;
	/// <summary>
	/// Retained run loop the manager is scheduled on. It is nonzero only while managerOpen is true.
	/// </summary>
	private nint runLoop = IntPtr.Zero;
	private bool disposed;
	public HidDeviceMonitor(Rewired.Data.ConfigVars configVars, bool debug, bool primaryOption, bool secondaryOption, DeviceOptions options, HidDeviceCallback deviceCallback, DeviceDetachedHandler detachedHandler)
	{
		// Registered first so instanceId exists before OpenManager passes it as the callback
		// context.
		instanceId = ObjectInstanceTracker.Default.Register(this);
		this.primaryOption = primaryOption;
		debugEnabled = debug;
		this.secondaryOption = secondaryOption;
		joystickManager = new JoystickManager(configVars, this.primaryOption, secondaryOption, options, deviceCallback, detachedHandler);
		// Runs last because the callbacks dereference joystickManager, which must already be set.
		OpenManager();
	}
	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}
	/// <summary>
	/// Called with disposing true from Dispose and false from the finalizer. Only Dispose
	/// unregisters the tracker id, but both paths dispose joystickManager and close the native
	/// manager.
	/// </summary>
	private void Dispose(bool disposing)
	{
		if (disposed)
		{
			return;
		}
		if (disposing)
		{
			ObjectInstanceTracker.Default.Unregister(instanceId);
		}
		if (joystickManager != null)
		{
			joystickManager.Dispose();
			joystickManager = null;
		}
		CloseManager();
		// Set at the end so a second Dispose call returns at the top without doing anything.
		disposed = true;
	}
	~HidDeviceMonitor()
	{
		Dispose(false);
	}
	public int UpdateDeviceCount()
	{
		joystickManager.RefreshJoysticks();
		return GetDeviceCount();
	}
	public int GetDeviceCount()
	{
		if (joystickManager == null)
		{
			return 0;
		}
		return joystickManager.JoystickCount;
	}
	public HidDevice[] GetDevices()
	{
		// Returns an empty array in place of null when the manager holds no list.
		return joystickManager.Joysticks ?? new HidDevice[0];
	}
	public void EnsureStarted()
	{
		if (!DebugEnabled)
		{
			StartScan();
		}
	}
	public void StartScan()
	{
		joystickManager.UpdateJoysticks();
	}
	private void OpenManager()
	{
		if (managerOpen)
		{
			return;
		}
		hidManager = HidApi.IOHIDManagerCreate(CoreFoundationNative.kCFAllocatorDefault, 0u);
		IntPtr intPtr = CoreFoundationNative.CFArrayCreateMutable(CoreFoundationNative.kCFAllocatorDefault, CFNumericHelper.ToCFIndex(0), CoreFoundationNative.kCFTypeArrayCallBacks);
		if (intPtr != IntPtr.Zero)
		{
			// Each dictionary pairs usage page 1 with one usage (4, 5 and 8), which the error
			// messages label joystick, gamepad and multi-axis controller. Each dictionary is
			// released right after it is appended because the array, built with
			// kCFTypeArrayCallBacks, retains its own reference.
			IntPtr intPtr2 = CreateMatchingDictionary(1u, 4u);
			if (intPtr2 != IntPtr.Zero)
			{
				CoreFoundationNative.CFArrayAppendValue(intPtr, intPtr2);
				CoreFoundationNative.CFRelease(intPtr2);
			}
			else
			{
				Logger.LogError("Failed to create joystick dictionary.");
			}
			intPtr2 = CreateMatchingDictionary(1u, 5u);
			if (intPtr2 != IntPtr.Zero)
			{
				CoreFoundationNative.CFArrayAppendValue(intPtr, intPtr2);
				CoreFoundationNative.CFRelease(intPtr2);
			}
			else
			{
				Logger.LogError("Failed to create gamepad dictionary.");
			}
			intPtr2 = CreateMatchingDictionary(1u, 8u);
			if (intPtr2 != IntPtr.Zero)
			{
				CoreFoundationNative.CFArrayAppendValue(intPtr, intPtr2);
				CoreFoundationNative.CFRelease(intPtr2);
			}
			else
			{
				Logger.LogError("Failed to create multi-axis controller dictionary.");
			}
			GC.KeepAlive(intPtr2);
		}
		else
		{
			Logger.LogError("Failed to create array.");
		}
		HidApi.IOHIDManagerSetDeviceMatchingMultiple(hidManager, intPtr);
		GC.KeepAlive(intPtr);
		CoreFoundationNative.CFRelease(intPtr);
		matchingCallback = OnDeviceMatching;
		removalCallback = OnDeviceRemoval;
		// The tracker id is packed into the context pointer, and the callbacks unpack it with
		// ToInt32.
		HidApi.IOHIDManagerRegisterDeviceMatchingCallback(hidManager, Marshal.GetFunctionPointerForDelegate(matchingCallback), new IntPtr((int)instanceId));
		HidApi.IOHIDManagerRegisterDeviceRemovalCallback(hidManager, Marshal.GetFunctionPointerForDelegate(removalCallback), new IntPtr((int)instanceId));
		// Retained so the run loop handle stays valid until CloseManager releases it. Events
		// arrive on the run loop of the thread that ran the constructor.
		runLoop = CoreFoundationNative.CFRetain(CoreFoundationNative.CFRunLoopGetCurrent());
		HidApi.IOHIDManagerScheduleWithRunLoop(hidManager, runLoop, CoreFoundationNative.kCFRunLoopDefaultMode);
		HidApi.IOHIDManagerOpen(hidManager, 0u);
		managerOpen = true;
	}
	private void CloseManager()
	{
		if (managerOpen)
		{
			// Undoes OpenManager in reverse: close, clear both callbacks, unschedule, then release
			// the run loop and the manager.
			HidApi.IOHIDManagerClose(hidManager, 0u);
			HidApi.IOHIDManagerRegisterDeviceMatchingCallback(hidManager, IntPtr.Zero, IntPtr.Zero);
			HidApi.IOHIDManagerRegisterDeviceRemovalCallback(hidManager, IntPtr.Zero, IntPtr.Zero);
			HidApi.IOHIDManagerUnscheduleFromRunLoop(hidManager, runLoop, CoreFoundationNative.kCFRunLoopDefaultMode);
			CoreFoundationNative.CFRelease(runLoop);
			CoreFoundationNative.CFRelease(hidManager);
			hidManager = IntPtr.Zero;
			managerOpen = false;
		}
	}
	[MonoPInvokeCallback(typeof(DeviceMatchingCallback))]
	private static void OnDeviceMatching(IntPtr context, int result, nint sender, nint device)
	{
		HidDeviceMonitor instance;
		// The lookup fails once Dispose has unregistered the id, so an event arriving after that
		// is dropped.
		if (ObjectInstanceTracker.Default.TryGetInstance<HidDeviceMonitor>((uint)context.ToInt32(), out instance))
		{
			instance.joystickManager.HandleDeviceAttached(device);
		}
	}
	[MonoPInvokeCallback(typeof(DeviceRemovalCallback))]
	private static void OnDeviceRemoval(IntPtr context, int result, nint sender, nint device)
	{
		HidDeviceMonitor instance;
		if (ObjectInstanceTracker.Default.TryGetInstance<HidDeviceMonitor>((uint)context.ToInt32(), out instance))
		{
			instance.joystickManager.HandleDeviceDetached(device);
		}
	}
	/// <summary>
	/// Returns a dictionary the caller owns and must release, or zero on failure. A usagePage of 0
	/// leaves it empty, and a usage of 0 sets only the page key.
	/// </summary>
	private nint CreateMatchingDictionary(uint usagePage, uint usage)
	{
		nint intPtr = CoreFoundationNative.CFDictionaryCreateMutable(CoreFoundationNative.kCFAllocatorDefault, CFNumericHelper.ToCFIndex(0), CoreFoundationNative.kCFTypeDictionaryKeyCallBacks, CoreFoundationNative.kCFTypeDictionaryValueCallBacks);
		// The pinned boxes give CFNumberCreate a fixed address to read each value from. They are
		// freed once the numbers have been built.
		GCHandle gCHandle = GCHandle.Alloc(usagePage, GCHandleType.Pinned);
		GCHandle gCHandle2 = GCHandle.Alloc(usage, GCHandleType.Pinned);
		nint intPtr2 = gCHandle.AddrOfPinnedObject();
		nint intPtr3 = gCHandle2.AddrOfPinnedObject();
		if (intPtr != IntPtr.Zero)
		{
			if (usagePage > 0)
			{
				nint intPtr4 = CoreFoundationNative.CFNumberCreate(CoreFoundationNative.kCFAllocatorDefault, 9, intPtr2);
				if (intPtr4 != IntPtr.Zero)
				{
					CoreFoundationNative.CFDictionarySetValue(intPtr, CFKeyResolver.GetKey(HidProperties.DeviceUsagePage), intPtr4);
					// The dictionary's value callbacks retain the number, so releasing the local
					// reference here leaves the count balanced.
					CoreFoundationNative.CFRelease(intPtr4);
					if (usage > 0)
					{
						intPtr4 = CoreFoundationNative.CFNumberCreate(CoreFoundationNative.kCFAllocatorDefault, 9, intPtr3);
						if (intPtr4 != IntPtr.Zero)
						{
							CoreFoundationNative.CFDictionarySetValue(intPtr, CFKeyResolver.GetKey(HidProperties.DeviceUsage), intPtr4);
							CoreFoundationNative.CFRelease(intPtr4);
						}
						else
						{
							Logger.LogError("CFNumberCreate(usage) failed.");
						}
					}
				}
				else
				{
					Logger.LogError("CFNumberCreate(usage page) failed.");
				}
			}
		}
		else
		{
			Logger.LogError("CFDictionaryCreateMutable failed.");
		}
		gCHandle.Free();
		gCHandle2.Free();
		GC.KeepAlive(intPtr2);
		GC.KeepAlive(intPtr3);
		intPtr2 = IntPtr.Zero;
		intPtr3 = IntPtr.Zero;
		return intPtr;
	}
}
