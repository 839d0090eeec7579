/*
 * Wraps a native HID manager that watches for joystick, gamepad and multi-axis controller devices
 * and hands attach, detach and input work to a HidJoystickManager. The constructor registers the
 * instance with ObjectInstanceTracker and builds the joystick manager. It then calls Initialize,
 * which creates the native manager and installs matching criteria. Initialize also registers
 * static attach and removal callbacks keyed by the tracker id, schedules the manager on the
 * calling thread's current run loop and opens it. Those callbacks look the instance up by id and
 * raise joystick events. Dispose tears down the joystick manager first, then the native manager.
 */
using System;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Utils.Attributes;
using Rewired.Utils.Classes.Utility;

internal sealed class HidDeviceManager : System.IDisposable
{
	/// <summary>
	/// Static, so it is shared by every instance. Each constructor overwrites it, so the most
	/// recently constructed manager decides what PollDevices does for all of them.
	/// </summary>
	private static bool asyncUpdates = false;

	private bool initialized;
	private HidJoystickManager joystickManager;
	private bool useCustomDrivers;
	/// <summary>
	/// Id from ObjectInstanceTracker. It is passed to native code as the callback context so the
	/// static callbacks can find this instance.
	/// </summary>
	private readonly uint instanceId;
	/// <summary>
	/// Kept in fields so the delegates stay reachable while native code holds only their function
	/// pointers.
	/// </summary>
	private DeviceMatchedCallback deviceMatchedCallback;
	private DeviceRemovedCallback deviceRemovedCallback;
	private bool disposed;

	public static bool AsyncUpdates
	{
		get
		{
			return HidDeviceManager.asyncUpdates;
		}
	}

	public static bool Is64Bit
	{
		get
		{
			// An 8-byte pointer size means a 64-bit process.
			return IntPtr.Size == 8;
		}
	}

	/// <summary>
	/// Native manager and retained run loop, both released in Shutdown.
	/// </summary>
	private IntPtr hidManager = IntPtr.Zero;
	private IntPtr runLoop = IntPtr.Zero;

	public HidDeviceManager(bool updateAsync, bool useCustomDrivers, ElementValueChangedHandler elementChangedCallback, AttachedCallback attachedCallback, UpdateCallback detachedCallback)
	{
		this.instanceId = ObjectInstanceTracker.Default.Register(this);
		this.useCustomDrivers = useCustomDrivers;
		HidDeviceManager.asyncUpdates = updateAsync;
		this.joystickManager = new HidJoystickManager(this.useCustomDrivers, elementChangedCallback, attachedCallback, detachedCallback);
		this.Initialize();
	}

	public void Dispose()
	{
		this.Dispose(true);
		GC.SuppressFinalize(this);
	}

	/// <summary>
	/// Runs once; the disposed flag turns repeat calls into no-ops. Only an explicit Dispose
	/// unregisters from the tracker. The finalizer path still disposes the joystick manager and
	/// shuts the native manager down.
	/// </summary>
	private void Dispose(bool disposing)
	{
		if (this.disposed)
		{
			return;
		}

		if (disposing)
		{
			ObjectInstanceTracker.Default.Unregister(this.instanceId);
		}

		if (this.joystickManager != null)
		{
			this.joystickManager.Dispose();
			this.joystickManager = null;
		}

		this.Shutdown();
		this.disposed = true;
	}

	~HidDeviceManager()
	{
		this.Dispose(false);
	}

	public int RefreshAndGetCount()
	{
		// Refreshes first so the count reflects current devices rather than the previous refresh.
		this.joystickManager.RefreshJoysticks();
		return this.GetDeviceCount();
	}

	public int GetDeviceCount()
	{
		if (this.joystickManager == null)
		{
			return 0;
		}
		return this.joystickManager.JoystickCount;
	}

	public Device[] GetDevices()
	{
		// Gives an empty array instead of null when the joystick manager has none.
		return this.joystickManager.Joysticks ?? new Device[0];
	}

	public void PollDevices()
	{
		// With async updates on, polling does nothing, and PumpDeviceEvents is the only path here
		// that reads values.
		if (!HidDeviceManager.AsyncUpdates)
		{
			this.PumpDeviceEvents();
		}
	}

	public void PumpDeviceEvents()
	{
		this.joystickManager.UpdateJoystickValues();
	}

	private void Initialize()
	{
		if (this.initialized)
		{
			return;
		}

		this.hidManager = HidNative.IOHIDManagerCreate(CoreFoundationNative.kCFAllocatorDefault, 0u);
		IntPtr matchingArray = CoreFoundationNative.CFArrayCreateMutable(CoreFoundationNative.kCFAllocatorDefault, (CfIndex)0, CoreFoundationNative.kCFTypeArrayCallBacks);
		IntPtr dictionary = IntPtr.Zero;

		// Each dictionary is appended and then released, because the array's type callbacks retain
		// it. A dictionary that fails is logged and skipped, and matching uses the rest.
		if (matchingArray != IntPtr.Zero)
		{
			// Usage page 1 with usages 4, 5 and 8, which the log messages name as joystick,
			// gamepad and multi-axis controller.
			dictionary = this.CreateMatchingDictionary(1u, 4u);
			if (dictionary != IntPtr.Zero)
			{
				CoreFoundationNative.CFArrayAppendValue(matchingArray, dictionary);
				CoreFoundationNative.CFRelease(dictionary);
			}
			else
			{
				Logger.LogError("Failed to create joystick dictionary.");
			}

			dictionary = this.CreateMatchingDictionary(1u, 5u);
			if (dictionary != IntPtr.Zero)
			{
				CoreFoundationNative.CFArrayAppendValue(matchingArray, dictionary);
				CoreFoundationNative.CFRelease(dictionary);
			}
			else
			{
				Logger.LogError("Failed to create gamepad dictionary.");
			}

			dictionary = this.CreateMatchingDictionary(1u, 8u);
			if (dictionary != IntPtr.Zero)
			{
				CoreFoundationNative.CFArrayAppendValue(matchingArray, dictionary);
				CoreFoundationNative.CFRelease(dictionary);
			}
			else
			{
				Logger.LogError("Failed to create multi-axis controller dictionary.");
			}

			GC.KeepAlive(dictionary);
		}
		else
		{
			Logger.LogError("Failed to create array.");
		}

		HidNative.IOHIDManagerSetDeviceMatchingMultiple(this.hidManager, matchingArray);
		GC.KeepAlive(matchingArray);

		CoreFoundationNative.CFRelease(matchingArray);
		this.deviceMatchedCallback = new DeviceMatchedCallback(HidDeviceManager.OnDeviceMatched);
		this.deviceRemovedCallback = new DeviceRemovedCallback(HidDeviceManager.OnDeviceRemoved);
		// The context is the tracker id as a pointer-sized integer, not a handle to this object.
		// For example, id 7 becomes IntPtr 7, and the callback casts it back to uint 7.
		HidNative.IOHIDManagerRegisterDeviceMatchingCallback(this.hidManager, Marshal.GetFunctionPointerForDelegate(this.deviceMatchedCallback), new IntPtr((int)this.instanceId));
		HidNative.IOHIDManagerRegisterDeviceRemovalCallback(this.hidManager, Marshal.GetFunctionPointerForDelegate(this.deviceRemovedCallback), new IntPtr((int)this.instanceId));
		// Retained so the run loop reference stays valid until Shutdown releases it. Attach and
		// removal callbacks fire on this run loop's thread while it runs.
		this.runLoop = CoreFoundationNative.CFRetain(CoreFoundationNative.CFRunLoopGetCurrent());
		HidNative.IOHIDManagerScheduleWithRunLoop(this.hidManager, this.runLoop, CoreFoundationNative.kCFRunLoopDefaultMode);

		// Opened last, once callbacks and scheduling are in place, and only then marked
		// initialized.
		HidNative.IOHIDManagerOpen(this.hidManager, 0u);
		this.initialized = true;
	}

	/// <summary>
	/// Reverses Initialize: closes, clears both callbacks so no further events reach the static
	/// handlers, unschedules, then releases the run loop and manager. The flag makes a second call
	/// a no-op.
	/// </summary>
	private void Shutdown()
	{
		if (!this.initialized)
		{
			return;
		}

		HidNative.IOHIDManagerClose(this.hidManager, 0u);
		HidNative.IOHIDManagerRegisterDeviceMatchingCallback(this.hidManager, IntPtr.Zero, IntPtr.Zero);
		HidNative.IOHIDManagerRegisterDeviceRemovalCallback(this.hidManager, IntPtr.Zero, IntPtr.Zero);
		HidNative.IOHIDManagerUnscheduleFromRunLoop(this.hidManager, this.runLoop, CoreFoundationNative.kCFRunLoopDefaultMode);
		CoreFoundationNative.CFRelease(this.runLoop);
		CoreFoundationNative.CFRelease(this.hidManager);
		this.hidManager = IntPtr.Zero;
		this.initialized = false;
	}

	/// <summary>
	/// An id the tracker no longer knows, such as after an explicit Dispose, is ignored.
	/// </summary>
	[MonoPInvokeCallback(typeof (HidDeviceManager.DeviceMatchedCallback))]
	private static void OnDeviceMatched(IntPtr context, int result, IntPtr sender, IntPtr device)
	{
		HidDeviceManager instance;
		if (ObjectInstanceTracker.Default.TryGetInstance<HidDeviceManager>((uint)context.ToInt32(), out instance))
		{
			instance.joystickManager.RaiseJoystickAttached();
		}
	}

	[MonoPInvokeCallback(typeof (HidDeviceManager.DeviceRemovedCallback))]
	private static void OnDeviceRemoved(IntPtr context, int result, IntPtr sender, IntPtr device)
	{
		HidDeviceManager instance;
		if (ObjectInstanceTracker.Default.TryGetInstance<HidDeviceManager>((uint)context.ToInt32(), out instance))
		{
			instance.joystickManager.RaiseJoystickDetached();
		}
	}

	/// <summary>
	/// Builds a CFDictionary whose usage page and usage keys hold CFNumbers of type code 9, read
	/// from pinned copies of the arguments. A zero usage page leaves the dictionary empty, and a
	/// zero usage sets only the page. Returns zero if creation failed, otherwise a dictionary the
	/// caller must release.
	/// </summary>
	private IntPtr CreateMatchingDictionary(uint usagePage, uint usage)
	{
		GCHandle usagePageHandle = default(GCHandle);
		GCHandle usageHandle = default(GCHandle);
		IntPtr usagePagePtr = IntPtr.Zero;
		IntPtr usagePtr = IntPtr.Zero;
		IntPtr dictionary = CoreFoundationNative.CFDictionaryCreateMutable(CoreFoundationNative.kCFAllocatorDefault, (CfIndex)0, CoreFoundationNative.kCFTypeDictionaryKeyCallBacks, CoreFoundationNative.kCFTypeDictionaryValueCallBacks);

		// Boxed copies are pinned so CFNumberCreate reads them through a stable address. They are
		// freed once the numbers exist.
		usagePageHandle = GCHandle.Alloc(usagePage, GCHandleType.Pinned);
		usageHandle = GCHandle.Alloc(usage, GCHandleType.Pinned);
		usagePagePtr = usagePageHandle.AddrOfPinnedObject();
		usagePtr = usageHandle.AddrOfPinnedObject();

		if (dictionary == IntPtr.Zero)
		{
			Logger.LogError("CFDictionaryCreateMutable failed.");
		}
		else if (usagePage > 0)
		{
			IntPtr usagePageNumber = CoreFoundationNative.CFNumberCreate(CoreFoundationNative.kCFAllocatorDefault, 9, usagePagePtr);
			if (usagePageNumber == IntPtr.Zero)
			{
				Logger.LogError("CFNumberCreate(usage page) failed.");
			}
			else
			{
				CoreFoundationNative.CFDictionarySetValue(dictionary, (IntPtr)HidKeys.kIOHIDDeviceUsagePageKey, usagePageNumber);
				// The dictionary's value callbacks retain the number, so the local reference is
				// released.
				CoreFoundationNative.CFRelease(usagePageNumber);

				if (usage > 0)
				{
					IntPtr usageNumber = CoreFoundationNative.CFNumberCreate(CoreFoundationNative.kCFAllocatorDefault, 9, usagePtr);
					if (usageNumber != IntPtr.Zero)
					{
						CoreFoundationNative.CFDictionarySetValue(dictionary, (IntPtr)HidKeys.kIOHIDDeviceUsageKey, usageNumber);
						CoreFoundationNative.CFRelease(usageNumber);
					}
					else
					{
						Logger.LogError("CFNumberCreate(usage) failed.");
					}
				}
			}
		}

		usagePageHandle.Free();
		usageHandle.Free();
		GC.KeepAlive(usagePagePtr);
		GC.KeepAlive(usagePtr);
		usagePagePtr = IntPtr.Zero;
		usagePtr = IntPtr.Zero;
		return dictionary;
	}

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate void DeviceRemovedCallback(IntPtr inContext, int inResult, IntPtr inSender, IntPtr inIOHIDDeviceRef);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate void DeviceMatchedCallback(IntPtr inContext, int inResult, IntPtr inSender, IntPtr inIOHIDDeviceRef);
}
