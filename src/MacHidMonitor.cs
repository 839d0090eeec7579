/*
 * Watches for macOS HID game controllers through the IOKit HID manager and forwards attach and
 * detach events to a JoystickManager. The constructor registers the instance with
 * ObjectInstanceTracker and builds the JoystickManager. Initialize then creates the HID manager
 * and limits matching to the joystick, gamepad and multi-axis usages on usage page 1. It registers
 * static native callbacks with the tracker id as context, schedules them on the current thread's
 * run loop and opens the manager. Those callbacks look the instance up by id and raise attach or
 * detach events, and Dispose or the finalizer undoes the setup.
 */
using System;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Utils.Attributes;
using Rewired.Utils.Classes.Utility;

internal sealed class MacHidMonitor : IDisposable
{
    /// <summary>
    /// Backed by a static field, so every instance reports the value given to the most recently
    /// constructed monitor.
    /// </summary>
    public static bool IsUpdateAsync
    {
        get { return _runLoopAsync; }
    }

    public static bool Is64Bit
    {
        get { return IntPtr.Size == 8; }
    }

    #region Data Members

    /// <summary>
    /// Passed as the number type to CFNumberCreate when wrapping the pinned usage values.
    /// </summary>
    private const int kCFNumberIntType = 9;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void RemovalCallback(IntPtr inContext, int inResult, IntPtr inSender, IntPtr inIOHIDDeviceRef);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void MatchingCallback(IntPtr inContext, int inResult, IntPtr inSender, IntPtr inIOHIDDeviceRef);

    #region Native Member Holders

    private IntPtr manager = IntPtr.Zero;
    private IntPtr runLoop = IntPtr.Zero;
    private bool managerOpen;
    /// <summary>
    /// These delegates are held in fields because native code keeps only function pointers to them,
    /// and an unreferenced delegate could be collected while still registered.
    /// </summary>
    private MatchingCallback addedCallback;
    private RemovalCallback removedCallback;

    #endregion

    #region Misc

    /// <summary>
    /// Issued by ObjectInstanceTracker and handed to native code as the callback context, which is
    /// how the static callbacks find this instance.
    /// </summary>
    private readonly uint instanceId;
    private JoystickManager device;
    private bool useCustomDrivers;

    private bool disposed;

    private static bool _runLoopAsync;

    #endregion

    #endregion

    public MacHidMonitor(bool updateAsync, bool useCustomDrivers, ElementValueChangedHandler elementChangedCallback, DeviceAttachedHandler attachedCallback, UpdateCallback detachedCallback)
    {
        // The id and the JoystickManager both exist before Initialize, so a match callback fired
        // while the manager opens can already resolve the instance and its device.
        this.instanceId = ObjectInstanceTracker.Default.Register(this);

        this.useCustomDrivers = useCustomDrivers;
        _runLoopAsync = updateAsync;
        this.device = new JoystickManager(this.useCustomDrivers, elementChangedCallback, attachedCallback, detachedCallback);
        Initialize();
    }

    public void Dispose()
    {
        disposeManaged(true);

        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The parameter is true from Dispose and false from the finalizer, and only an explicit
    /// Dispose unregisters from the tracker. The disposed flag turns repeat calls into no-ops.
    /// </summary>
    private void disposeManaged(bool d)
    {
        if (disposed) return;

        if (d)
        {
            ObjectInstanceTracker.Default.Unregister(instanceId);
        }
        if (device != null)
        {
            device.Dispose();
            device = null;
        }
        disposeUnmanaged();
        disposed = true;
    }

    ~MacHidMonitor()
    {
        disposeManaged(false);
    }

	/// <summary>
	/// Unlike DeviceCount, this and GetDevices use device directly, so they need a monitor that has
	/// not been disposed.
	/// </summary>
	public int RefreshAndCount()
	{
		device.RefreshJoysticks();

		return DeviceCount();
	}

    public int DeviceCount()
    {
		return device == null ? 0 : device.JoystickCount;
    }

    public HidController[] GetDevices()
    {
        return device.Joysticks ?? new HidController[0];
    }


    private void Initialize()
	{
        // Makes a repeated Initialize a no-op while the manager is open.
        if (managerOpen)
            return;

		// Create Manager
        manager = IOHidNative.IOHIDManagerCreate(CoreFoundation.kCFAllocatorDefault, 0u);

        // The array uses the CFType callbacks, so it retains each appended dictionary, and
        // releasing a dictionary right after appending drops only this method's reference.
        var gamepadDictionary = CoreFoundation.CFArrayCreateMutable(CoreFoundation.kCFAllocatorDefault, (CfIndex)0, CoreFoundation.kCFTypeArrayCallBacks);

        // If the array cannot be created, no criteria are added, but the matching call below still
        // receives the zero pointer.
        if (gamepadDictionary != IntPtr.Zero)
        {
		    // Joystick
		    IntPtr dictionary = CreateDeviceMatchingDictionary(1, 4);
            if(dictionary != IntPtr.Zero)
            {
                // Add to gameiput dictionary
                CoreFoundation.CFArrayAppendValue(gamepadDictionary, dictionary);
                CoreFoundation.CFRelease(dictionary);
            }
            else
            {
                Logger.LogError("Failed to create joystick dictionary.");
            }

		    // Gamepad
		    dictionary = CreateDeviceMatchingDictionary(1, 5);
            if(dictionary != IntPtr.Zero)
            {
                // Add to gameiput dictionary
                CoreFoundation.CFArrayAppendValue(gamepadDictionary, dictionary);
                CoreFoundation.CFRelease(dictionary);
            }
            else
            {
                Logger.LogError("Failed to create gamepad dictionary.");
            }

            // Multi-axis controllers
            dictionary = CreateDeviceMatchingDictionary(1, 8);
            if(dictionary != IntPtr.Zero)
            {
                // Add to gameiput dictionary
                CoreFoundation.CFArrayAppendValue(gamepadDictionary, dictionary);
                CoreFoundation.CFRelease(dictionary);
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

        // We're done creating the dictionary.
        // Filter array
        IOHidNative.IOHIDManagerSetDeviceMatchingMultiple(manager, gamepadDictionary);

        // The manager has been given the criteria, so this method releases its own reference to
        // the array.
        GC.KeepAlive(gamepadDictionary);
        CoreFoundation.CFRelease(gamepadDictionary);

		// Register hot-plugging callbacks
		addedCallback = new MatchingCallback(OnDeviceAdded);
		removedCallback = new RemovalCallback(OnDeviceRemoved);
		// The id is cast to int and wrapped as a pointer, and the callbacks reverse this with
		// ToInt32 and a uint cast, so an id of 7 comes back as 7.
		IOHidNative.IOHIDManagerRegisterDeviceMatchingCallback(manager, Marshal.GetFunctionPointerForDelegate(addedCallback), new IntPtr((int)instanceId));
		IOHidNative.IOHIDManagerRegisterDeviceRemovalCallback(manager, Marshal.GetFunctionPointerForDelegate(removedCallback), new IntPtr((int)instanceId));

        // Setup run loop
        runLoop = CoreFoundation.CFRetain(CoreFoundation.CFRunLoopGetCurrent());
        // The run loop is retained so it stays valid until disposeUnmanaged unschedules and
        // releases it. Callbacks arrive on the thread that ran the constructor.
        IOHidNative.IOHIDManagerScheduleWithRunLoop(manager, runLoop, CoreFoundation.kCFRunLoopDefaultMode);

		// The manager is opened only after the callbacks and scheduling are in place, so devices
		// already connected are reported through OnDeviceAdded.
		IOHidNative.IOHIDManagerOpen(manager, 0u);
        managerOpen = true;
	}

    private void disposeUnmanaged()
    {
        // Returns at once if Initialize never ran or the teardown already happened.
        if (!managerOpen)
            return;
        // The manager is closed and the callbacks cleared before unscheduling, so native code
        // stops calling into delegates that are about to become unreferenced. The run loop and
        // manager are released last.
        IOHidNative.IOHIDManagerClose(manager, 0u);
        IOHidNative.IOHIDManagerRegisterDeviceMatchingCallback(manager, IntPtr.Zero, IntPtr.Zero); // Disable plug-in/out callbacks

        IOHidNative.IOHIDManagerRegisterDeviceRemovalCallback(manager, IntPtr.Zero, IntPtr.Zero);
        IOHidNative.IOHIDManagerUnscheduleFromRunLoop(manager, runLoop, CoreFoundation.kCFRunLoopDefaultMode);
        CoreFoundation.CFRelease(runLoop);
        CoreFoundation.CFRelease(manager);
        manager = IntPtr.Zero;
        managerOpen = false;
    }

    /// <summary>
    /// Result, sender and device reference are ignored and only the context id is used. Events for
    /// an id no longer in the tracker are dropped.
    /// </summary>
    [MonoPInvokeCallback(typeof(MatchingCallback))]
    private static void OnDeviceAdded(IntPtr context, int result, IntPtr sender, IntPtr inIOHIDDeviceRef)
    {
        MacHidMonitor inst;
        // These Apple callbacks are static, so we pass along a reference to our instance
        // and get it from there.
        if(ObjectInstanceTracker.Default.TryGetInstance(( uint )context.ToInt32(), out inst))
            inst.device.RaiseAttached();
    }

    [MonoPInvokeCallback(typeof(RemovalCallback))]
    private static void OnDeviceRemoved(IntPtr context, int result, IntPtr sender, IntPtr inIOHIDDeviceRef)
    {
        MacHidMonitor inst;
        // These Apple callbacks are static, so we pass along a reference to our instance
        // and get it from there.
        if(ObjectInstanceTracker.Default.TryGetInstance(( uint )context.ToInt32(), out inst))
            inst.device.RaiseDetached();
    }

    /// <summary>
    /// Returns a dictionary keyed by usage page and usage, or a zero pointer if creation failed,
    /// and the caller must release it. A page of 0 leaves it empty, and the usage is added only
    /// after the page was stored.
    /// </summary>
    private IntPtr CreateDeviceMatchingDictionary(uint inUsagePage, uint inUsage)
    {
        var mutableDictionary = CoreFoundation.CFDictionaryCreateMutable(CoreFoundation.kCFAllocatorDefault, (CfIndex)0, CoreFoundation.kCFTypeDictionaryKeyCallBacks, CoreFoundation.kCFTypeDictionaryValueCallBacks);

        // The values are pinned so CFNumberCreate reads them from fixed addresses. CFNumberCreate
        // copies the value, so the handles can be freed before returning.
        GCHandle usagePageGH = GCHandle.Alloc(inUsagePage, GCHandleType.Pinned);
        GCHandle usageGH = GCHandle.Alloc(inUsage, GCHandleType.Pinned);

        IntPtr usagePagePtr = usagePageGH.AddrOfPinnedObject();
        IntPtr usagePtr = usageGH.AddrOfPinnedObject();

        if(mutableDictionary != IntPtr.Zero)
        {
            if(inUsagePage > 0u)
            {
                // add usage page
                IntPtr pageValue = CoreFoundation.CFNumberCreate(CoreFoundation.kCFAllocatorDefault, kCFNumberIntType, usagePagePtr);
                if(pageValue != IntPtr.Zero)
                {
                    CoreFoundation.CFDictionarySetValue(mutableDictionary, (IntPtr)HidDeviceDescriptor.DeviceUsagePage, pageValue);
                    // The dictionary retains its values through the CFType callbacks, so releasing
                    // here leaves the dictionary as the owner.
                    CoreFoundation.CFRelease(pageValue);

                    if(inUsage > 0u)
                    {
                        // add usage
                        IntPtr usageValue = CoreFoundation.CFNumberCreate(CoreFoundation.kCFAllocatorDefault, kCFNumberIntType, usagePtr);
                        if(usageValue != IntPtr.Zero)
                        {
                            CoreFoundation.CFDictionarySetValue(mutableDictionary, (IntPtr)HidDeviceDescriptor.DeviceUsage, usageValue);

                            CoreFoundation.CFRelease(usageValue);
                        }
                        else
                            Logger.LogError("CFNumberCreate(usage) failed.");
                    }
                }
                else
                    Logger.LogError("CFNumberCreate(usage page) failed.");
            }
        }
        else
            Logger.LogError("CFDictionaryCreateMutable failed.");

        // The handles are freed on every path, including the failure branches.
        usagePageGH.Free();
        usageGH.Free();
        GC.KeepAlive(usagePagePtr);
        GC.KeepAlive(usagePtr);
        usagePagePtr = IntPtr.Zero;
        usagePtr = IntPtr.Zero;

        return mutableDictionary;
    }
}
