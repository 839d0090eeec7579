/*
 * Watches for joystick, gamepad and multi-axis controller HID devices through the IOKit HID
 * manager and CoreFoundation, and forwards attach and removal events to a HidJoystickManager,
 * which holds the device list. The constructor registers the instance with ObjectInstanceTracker
 * and then calls Initialize, which builds the matching criteria, registers static native callbacks
 * with the tracker id as context, schedules the manager on the current run loop and opens it. The
 * callbacks turn that id back into the instance. Dispose tears the manager down, then Shutdown
 * releases the native handles.
 */
using System;
using System.Runtime.InteropServices;

internal sealed class JoystickHidMonitor : IDisposable
{
	/// <summary>
	/// Static, so it is shared by every instance and set by whichever instance was constructed
	/// last.
	/// </summary>
	private static bool updateAsync;

	private bool isInitialized;

	private HidJoystickManager joystickManager;

	private bool useCustomDrivers;

	/// <summary>
	/// Passed to native code as the callback context pointer, because the static callbacks cannot
	/// capture this instance.
	/// </summary>
	private readonly uint instanceId;

	/// <summary>
	/// Held in fields so the delegates stay reachable while native code holds function pointers
	/// made from them.
	/// </summary>
	private JoystickHidMonitor.DeviceMatchingCallback deviceMatchingCallback;

	private JoystickHidMonitor.DeviceRemovalCallback deviceRemovalCallback;

	private bool disposed;

	public static bool IsUpdateAsync => JoystickHidMonitor.updateAsync;

	public static bool Is64Bit => System.IntPtr.Size == 8;

	private IntPtr hidManager = IntPtr.Zero;

	private IntPtr runLoop = IntPtr.Zero;

	public JoystickHidMonitor(bool updateAsync, bool useCustomDrivers, ElementChangedHandler elementChangedCallback, DeviceAttachedHandler attachedCallback, VoidAction detachedCallback)
	{
		instanceId = Rewired.Utils.Classes.Utility.ObjectInstanceTracker.Default.Register(this);
		this.useCustomDrivers = useCustomDrivers;
		JoystickHidMonitor.updateAsync = updateAsync;
		joystickManager = new HidJoystickManager(this.useCustomDrivers, elementChangedCallback, attachedCallback, detachedCallback);
		Initialize();
	}

	public void Dispose()
	{
		Dispose(disposing: true);
		GC.SuppressFinalize(this);
	}

	/// <summary>
	/// The tracker entry is removed only on an explicit Dispose; the finalizer path still disposes
	/// the joystick manager and releases the native handles.
	/// </summary>
	private void Dispose(bool disposing)
	{
		if (disposed)
		{
			return;
		}
		if (disposing)
		{
			Rewired.Utils.Classes.Utility.ObjectInstanceTracker.Default.Unregister(instanceId);
		}
		if (joystickManager != null)
		{
			joystickManager.Dispose();
			joystickManager = null;
		}
		Shutdown();
		disposed = true;
	}

	~JoystickHidMonitor()
	{
		Dispose(disposing: false);
	}

	/// <summary>
	/// Has the manager rescan its devices, then returns the new count.
	/// </summary>
	public int RefreshJoysticks()
	{
		joystickManager.Refresh();
		return GetJoystickCount();
	}

	public int GetJoystickCount()
	{
		// After disposal the manager is null, so this reports zero joysticks.
		if (joystickManager == null)
		{
			return 0;
		}
		return joystickManager.JoystickCount;
	}

	public JoystickDevice[] GetJoysticks()
	{
		return joystickManager.Joysticks ?? new JoystickDevice[0];
	}

	/// <summary>
	/// When updateAsync is set, nothing happens here and ProcessUpdate must be called by whatever
	/// drives updates asynchronously.
	/// </summary>
	public void Update()
	{
		if (!JoystickHidMonitor.IsUpdateAsync)
		{
			ProcessUpdate();
		}
	}

	public void ProcessUpdate()
	{
		joystickManager.ProcessUpdate();
	}

	private void Initialize()
	{
		IntPtr a = default(IntPtr);
		IntPtr b = default(IntPtr);
		if (isInitialized)
		{
			return;
		}
		hidManager = IOHidNative.IOHIDManagerCreate(CoreFoundationNative2.NullHandle, 0u);
		// The array uses the CF type callbacks, so it retains each appended dictionary; that is
		// why each dictionary is released right after it is appended.
		a = CoreFoundationNative2.CFArrayCreateMutable(CoreFoundationNative2.NullHandle, (ArrayIndex)0, CoreFoundationNative2.TypeArrayCallBacks);
		if (a != IntPtr.Zero)
		{
			// Usage page 1 is HID Generic Desktop; usages 4, 5 and 8 select joystick, gamepad and
			// multi-axis controller, as the error messages state. A failed dictionary is logged
			// and skipped, so the other kinds are still matched.
			b = CreateMatchingDictionary(1u, 4u);
			if (b != IntPtr.Zero)
			{
				CoreFoundationNative2.CFArrayAppendValue(a, b);
				CoreFoundationNative2.CFRelease(b);
			}
			else
			{
				Rewired.Logger.LogError("Failed to create joystick dictionary.");
			}
			b = CreateMatchingDictionary(1u, 5u);
			if (b != IntPtr.Zero)
			{
				CoreFoundationNative2.CFArrayAppendValue(a, b);
				CoreFoundationNative2.CFRelease(b);
			}
			else
			{
				Rewired.Logger.LogError("Failed to create gamepad dictionary.");
			}
			b = CreateMatchingDictionary(1u, 8u);
			if (b != IntPtr.Zero)
			{
				CoreFoundationNative2.CFArrayAppendValue(a, b);
				CoreFoundationNative2.CFRelease(b);
			}
			else
			{
				Rewired.Logger.LogError("Failed to create multi-axis controller dictionary.");
			}
			GC.KeepAlive(b);
		}
		else
		{
			Rewired.Logger.LogError("Failed to create array.");
		}
		// With several dictionaries, a device that matches any one of them is reported.
		IOHidNative.IOHIDManagerSetDeviceMatchingMultiple(hidManager, a);
		GC.KeepAlive(a);
		CoreFoundationNative2.CFRelease(a);
		deviceMatchingCallback = OnDeviceMatching;
		deviceRemovalCallback = OnDeviceRemoval;
		IOHidNative.IOHIDManagerRegisterDeviceMatchingCallback(hidManager, Marshal.GetFunctionPointerForDelegate((Delegate)deviceMatchingCallback), new IntPtr((int)instanceId));
		IOHidNative.IOHIDManagerRegisterDeviceRemovalCallback(hidManager, Marshal.GetFunctionPointerForDelegate((Delegate)deviceRemovalCallback), new IntPtr((int)instanceId));
		// The current thread's run loop is retained so that Shutdown can unschedule the manager
		// from it and release it. Callbacks are scheduled on this run loop.
		runLoop = CoreFoundationNative2.CFRetain(CoreFoundationNative2.CFRunLoopGetCurrent());
		IOHidNative.IOHIDManagerScheduleWithRunLoop(hidManager, runLoop, CoreFoundationNative2.DefaultRunLoopMode);
		IOHidNative.IOHIDManagerOpen(hidManager, 0u);
		isInitialized = true;
	}

	/// <summary>
	/// Undoes Initialize in reverse: close, clear the callbacks, unschedule, then release. Clearing
	/// isInitialized makes a second call do nothing.
	/// </summary>
	private void Shutdown()
	{
		if (isInitialized)
		{
			IOHidNative.IOHIDManagerClose(hidManager, 0u);
			IOHidNative.IOHIDManagerRegisterDeviceMatchingCallback(hidManager, IntPtr.Zero, IntPtr.Zero);
			IOHidNative.IOHIDManagerRegisterDeviceRemovalCallback(hidManager, IntPtr.Zero, IntPtr.Zero);
			IOHidNative.IOHIDManagerUnscheduleFromRunLoop(hidManager, runLoop, CoreFoundationNative2.DefaultRunLoopMode);
			CoreFoundationNative2.CFRelease(runLoop);
			CoreFoundationNative2.CFRelease(hidManager);
			hidManager = IntPtr.Zero;
			isInitialized = false;
		}
	}

	/// <summary>
	/// The device argument is ignored; the manager is only told that something was attached. If the
	/// id is no longer registered, the event is dropped.
	/// </summary>
	[Rewired.Utils.Attributes.MonoPInvokeCallback(typeof(DeviceMatchingCallback))]
	private static void OnDeviceMatching(IntPtr context, int result, IntPtr sender, IntPtr device)
	{
		JoystickHidMonitor h;
		if (Rewired.Utils.Classes.Utility.ObjectInstanceTracker.Default.TryGetInstance<JoystickHidMonitor>((uint)context.ToInt32(), out h))
		{
			h.joystickManager.OnDeviceAttached();
		}
	}

	[Rewired.Utils.Attributes.MonoPInvokeCallback(typeof(DeviceRemovalCallback))]
	private static void OnDeviceRemoval(IntPtr context, int result, IntPtr sender, IntPtr device)
	{
		JoystickHidMonitor h;
		if (Rewired.Utils.Classes.Utility.ObjectInstanceTracker.Default.TryGetInstance<JoystickHidMonitor>((uint)context.ToInt32(), out h))
		{
			h.joystickManager.OnDeviceRemoved();
		}
	}

	/// <summary>
	/// Returns a new dictionary that maps the usage-page key to a and the usage key to b, which the
	/// caller must release. The usage is added only when both a and b are nonzero, and a zero page
	/// yields an empty dictionary. Returns zero if the dictionary cannot be created.
	/// </summary>
	private IntPtr CreateMatchingDictionary(uint a, uint b)
	{
		GCHandle h = default(GCHandle);
		IntPtr i = default(IntPtr);
		IntPtr j = default(IntPtr);
		IntPtr k = default(IntPtr);
		IntPtr l = default(IntPtr);
		IntPtr f = CoreFoundationNative2.CFDictionaryCreateMutable(CoreFoundationNative2.NullHandle, (ArrayIndex)0, CoreFoundationNative2.DictionaryKeyCallBacks, CoreFoundationNative2.DictionaryValueCallBacks);
		// The boxed values are pinned so CFNumberCreate can read them at a fixed address. They are
		// freed below, once the numbers have been created.
		GCHandle g = GCHandle.Alloc((object)a, GCHandleType.Pinned);
		h = GCHandle.Alloc((object)b, GCHandleType.Pinned);
		i = g.AddrOfPinnedObject();
		j = h.AddrOfPinnedObject();
		if (f == IntPtr.Zero)
		{
			Rewired.Logger.LogError("CFDictionaryCreateMutable failed.");
		}
		else if (a > 0u)
		{
			k = CoreFoundationNative2.CFNumberCreate(CoreFoundationNative2.NullHandle, 9, i);
			if (k == IntPtr.Zero)
			{
				Rewired.Logger.LogError("CFNumberCreate(usage page) failed.");
			}
			else
			{
				CoreFoundationNative2.CFDictionarySetValue(f, (IntPtr)HidDeviceKeys.UsagePageKey, k);
				// The dictionary retains the number through its value callbacks, so the local
				// reference is released here.
				CoreFoundationNative2.CFRelease(k);
				if (b > 0u)
				{
					l = CoreFoundationNative2.CFNumberCreate(CoreFoundationNative2.NullHandle, 9, j);
					if (l == IntPtr.Zero)
					{
						Rewired.Logger.LogError("CFNumberCreate(usage) failed.");
					}
					else
					{
						CoreFoundationNative2.CFDictionarySetValue(f, (IntPtr)HidDeviceKeys.UsageKey, l);
						CoreFoundationNative2.CFRelease(l);
					}
				}
			}
		}
		g.Free();
		h.Free();
		GC.KeepAlive(i);
		GC.KeepAlive(j);
		return f;
	}

	/// <summary>
	/// Matches the IOKit device callback signature: context, result, sender and device.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate void DeviceMatchingCallback(IntPtr inContext, int inResult, IntPtr inSender, IntPtr inIOHIDDeviceRef);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate void DeviceRemovalCallback(IntPtr inContext, int inResult, IntPtr inSender, IntPtr inIOHIDDeviceRef);
}
