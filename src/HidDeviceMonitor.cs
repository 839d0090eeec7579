/*
 * Watches for joysticks, gamepads and multi-axis controllers through an IOKit HID manager and
 * hands device work to a JoystickManager2. The constructor registers the instance with an object
 * tracker and then starts IOKit. Starting IOKit sets the matching criteria, installs native
 * callbacks whose context is the tracker id, schedules the manager on the current thread's run
 * loop and opens it. The static callbacks find the instance again by that id and raise attach or
 * detach on the joystick manager. Dispose or the finalizer tears down the joystick manager and
 * then the native objects, once.
 */
using System;
using System.Runtime.InteropServices;
using Rewired.Utils.Attributes;

internal sealed class HidDeviceMonitor : IDisposable {

    private const uint kHIDPage_GenericDesktop = 1;

    private const uint kHIDUsage_GD_Joystick = 4;

    private const uint kHIDUsage_GD_GamePad = 5;

    private const uint kHIDUsage_GD_MultiAxisController = 8;

    private const int kCFNumberIntType = 9;

    private bool _useDriver = false;

    /// <summary>
    /// Static, so each constructor overwrites it, and IsUpdatingAsync reports the value from the
    /// most recently created instance.
    /// </summary>
    private static bool _updateAsync = false;

    private bool isRegistered = false;

    /// <summary>
    /// Both delegates are kept in fields because native code holds function pointers made from
    /// them, and a collected delegate would leave those pointers dangling.
    /// </summary>
    private DeviceMatchedCallback _matchingCallback;

    private DeviceRemovedCallback _removalCallback;

    private IntPtr _mgr = IntPtr.Zero;

    private IntPtr _runLoop = IntPtr.Zero;

    /// <summary>
    /// Tracker id for this instance, passed to native callbacks as their context pointer and
    /// converted back with ToInt32 in the static handlers.
    /// </summary>
    private readonly uint _objInstance;

    private bool _disposed;

    private JoystickManager2 _joystickManager;

    public static bool IsUpdatingAsync {
        get {
            return _updateAsync;
        }
    }

    public static bool Is64Bit {
        get {
            return (IntPtr.Size == 8);
        }
    }

    public HidDeviceMonitor(bool updateAsync, bool useCustomDrivers, JoystickElementChangedCallback elementChangedCallback, NotificationCallback attachedCallback, VoidCallback detachedCallback) {
        // Registration must come before StartIOKit, since the callbacks installed there carry this
        // id as context.
        _objInstance = Rewired.Utils.Classes.Utility.ObjectInstanceTracker.Default.Register(this);
        _useDriver = useCustomDrivers;
        _updateAsync = updateAsync;

        _joystickManager = new JoystickManager2(_useDriver, elementChangedCallback, attachedCallback, detachedCallback);
        StartIOKit();
    }

    public void Dispose() {
        CleanupIOKit(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The _disposed flag makes repeated calls do nothing. Only the Dispose path unregisters from
    /// the tracker, while the finalizer path skips it, and both paths dispose the joystick manager
    /// and close IOKit.
    /// </summary>
    private void CleanupIOKit(bool disposing)
    {
        if (_disposed) return;
        if(disposing) {
            // Unregister this instance
            Rewired.Utils.Classes.Utility.ObjectInstanceTracker.Default.Unregister(_objInstance);
        }

        // Destroy managed resources
        if (_joystickManager != null) {
            _joystickManager.Dispose();
            _joystickManager = null;
        }
        CloseIOKit();
        _disposed = true;
    }

    ~HidDeviceMonitor()
    {
        CleanupIOKit(false);
    }

    public int RefreshAndCount() {
        _joystickManager.RefreshJoysticks();
        return GetDeviceCount();
    }

    public int GetDeviceCount() {
        // After disposal the joystick manager is null, so the count is reported as 0.
        if (_joystickManager == null) return 0;
        return _joystickManager.JoystickCount;
    }

    public JoystickBase[] GetDevices() {
        // Callers always receive an array, empty when the joystick manager has no list.
        return _joystickManager.Joysticks ?? new JoystickBase[0];
    }

    public void PumpEvents() {
        // When async updating is on, nothing is polled here.
        if (!IsUpdatingAsync) {
            Poll();
        }
    }

    public void Poll() {
        _joystickManager.UpdateJoystickValues();
    }

    /// <summary>
    /// Static because native code calls it through a function pointer. If the tracker no longer
    /// knows the id, as after Dispose, the event is ignored. The device reference is not used,
    /// since only an attach notice is raised.
    /// </summary>
    [MonoPInvokeCallback(typeof (DeviceMatchedCallback))]
    private static void _HIDDeviceMatchingCallback(System.IntPtr context, int result, IntPtr sender, IntPtr inIOHIDDeviceRef) {
        HidDeviceMonitor instance;
        if (Rewired.Utils.Classes.Utility.ObjectInstanceTracker.Default.TryGetInstance<HidDeviceMonitor>((uint)context.ToInt32(), out instance)) {
            instance._joystickManager.RaiseJoystickAttached();
        }
    }
    [MonoPInvokeCallback(typeof (DeviceRemovedCallback))]
    private static void _HIDDeviceRemovalCallback(System.IntPtr context, int result, IntPtr sender, IntPtr inIOHIDDeviceRef) {
        HidDeviceMonitor instance;
        if (Rewired.Utils.Classes.Utility.ObjectInstanceTracker.Default.TryGetInstance<HidDeviceMonitor>((uint)context.ToInt32(), out instance)) {
            instance._joystickManager.RaiseJoystickDetached();
        }
    }

    /// <summary>
    /// Cdecl signature shared by both native callbacks: context, result code, sender and device
    /// reference.
    /// </summary>
    [System.Runtime.InteropServices.UnmanagedFunctionPointerAttribute(System.Runtime.InteropServices.CallingConvention.Cdecl)]
    // Matching delegate
    private delegate void DeviceMatchedCallback(IntPtr inContext, int inResult, IntPtr inSender, IntPtr inIOHIDDeviceRef);

    [System.Runtime.InteropServices.UnmanagedFunctionPointerAttribute(System.Runtime.InteropServices.CallingConvention.Cdecl)]
    // Removal delegate
    private delegate void DeviceRemovedCallback(IntPtr inContext, int inResult, IntPtr inSender, IntPtr inIOHIDDeviceRef);

    /// <summary>
    /// The isRegistered guard prevents a second manager from being created. A dictionary that fails
    /// is logged and skipped, so the rest are still added.
    /// </summary>
    private void StartIOKit() {
        if (isRegistered) return;

        // Initialize manager
        _mgr = IOHIDManagerNative.IOHIDManagerCreate(CoreFoundationNative.DefaultAllocator, 0); // kIOHIDManagerOptionNone
        IntPtr criterion = CoreFoundationNative.CFArrayCreateMutable(CoreFoundationNative.DefaultAllocator, (CfIndex)0, CoreFoundationNative.kCFTypeArrayCallBacks);
        if (criterion != IntPtr.Zero) {

            // Create joystick dictionary
            IntPtr joystickDictionary = createDeviceMatchingDictionary(kHIDPage_GenericDesktop, kHIDUsage_GD_Joystick);
            if (joystickDictionary != IntPtr.Zero) {
                CoreFoundationNative.CFArrayAppendValue(criterion, joystickDictionary);
                // The array was created with CF type callbacks and retains what it holds, so the
                // local reference is released right after appending.
                CoreFoundationNative.CFRelease(joystickDictionary);
            } else {
                Rewired.Logger.LogError("Failed to create joystick dictionary.");
            }

            // Create gamepad dictionary
            IntPtr gamepadDictionary = createDeviceMatchingDictionary(kHIDPage_GenericDesktop, kHIDUsage_GD_GamePad);
            if (gamepadDictionary != IntPtr.Zero) {
                CoreFoundationNative.CFArrayAppendValue(criterion, gamepadDictionary);
                CoreFoundationNative.CFRelease(gamepadDictionary);
            } else {
                Rewired.Logger.LogError("Failed to create gamepad dictionary.");
            }

            // Create multi-axis controller dictionary
            IntPtr multiAxisControllerDictionary = createDeviceMatchingDictionary(kHIDPage_GenericDesktop, kHIDUsage_GD_MultiAxisController);
            if (multiAxisControllerDictionary != IntPtr.Zero) {
                CoreFoundationNative.CFArrayAppendValue(criterion, multiAxisControllerDictionary);
                CoreFoundationNative.CFRelease(multiAxisControllerDictionary);
            } else {
                Rewired.Logger.LogError("Failed to create multi-axis controller dictionary.");
            }
            GC.KeepAlive(multiAxisControllerDictionary);

        } else {
            Rewired.Logger.LogError("Failed to create array.");

        }

        // Add the keys and values to the dictionary.
        IOHIDManagerNative.IOHIDManagerSetDeviceMatchingMultiple(_mgr, criterion);
        // The criterion array is released only after the manager has been given it.
        GC.KeepAlive( criterion );
        CoreFoundationNative.CFRelease(criterion);

        _matchingCallback = _HIDDeviceMatchingCallback;
        _removalCallback = _HIDDeviceRemovalCallback;

        // The tracker id is widened into a pointer-sized context value, which the static callbacks
        // convert back into the id.
        IOHIDManagerNative.IOHIDManagerRegisterDeviceMatchingCallback(_mgr, Marshal.GetFunctionPointerForDelegate(_matchingCallback), new System.IntPtr((int)_objInstance));

        IOHIDManagerNative.IOHIDManagerRegisterDeviceRemovalCallback(_mgr, Marshal.GetFunctionPointerForDelegate(_removalCallback), new System.IntPtr((int)_objInstance));

        // The run loop is retained so it stays valid until CloseIOKit unschedules and releases it.
        // Callbacks are delivered on this run loop, so it belongs to the thread that constructed
        // the monitor.
        _runLoop = CoreFoundationNative.CFRetain(CoreFoundationNative.CFRunLoopGetCurrent());
        IOHIDManagerNative.IOHIDManagerScheduleWithRunLoop(_mgr, _runLoop, CoreFoundationNative.kCFRunLoopDefaultMode);
        IOHIDManagerNative.IOHIDManagerOpen(_mgr, 0);
        isRegistered = true;
    }

    /// <summary>
    /// Builds a CF dictionary holding the usage page and usage as CFNumbers. For example, (1, 5)
    /// gives page 1 with usage 5. The usage is added only when the page was added, and a zero value
    /// skips its key. The caller owns the result, which is IntPtr.Zero if creation failed.
    /// </summary>
    private IntPtr createDeviceMatchingDictionary(uint usagePage, uint usage) {
        IntPtr newDictionary = CoreFoundationNative.CFDictionaryCreateMutable(CoreFoundationNative.DefaultAllocator, (CfIndex)0, CoreFoundationNative.kCFTypeDictionaryKeyCallBacks, CoreFoundationNative.kCFTypeDictionaryValueCallBacks);
        IntPtr pUsagePage = IntPtr.Zero;
        IntPtr pUsage = IntPtr.Zero;
        // The values are pinned so CFNumberCreate can read them from a fixed address.
        GCHandle p1 = GCHandle.Alloc(usagePage, GCHandleType.Pinned);
        GCHandle p2 = GCHandle.Alloc(usage, GCHandleType.Pinned);
        IntPtr pointer1 = p1.AddrOfPinnedObject();
        IntPtr pointer2 = p2.AddrOfPinnedObject();
        if (newDictionary != IntPtr.Zero) {
            // Add key for device type to refine the matching dictionary.
            if (usagePage > 0) {
                if ((pUsagePage = CoreFoundationNative.CFNumberCreate(CoreFoundationNative.DefaultAllocator, kCFNumberIntType, pointer1)) != IntPtr.Zero) {
                    // The dictionary's type callbacks retain the number, so the local reference is
                    // released after setting it.
                    CoreFoundationNative.CFDictionarySetValue(newDictionary, (IntPtr)HidDictionaryKeys.kIOHIDDeviceUsagePageKey, pUsagePage);
                    CoreFoundationNative.CFRelease(pUsagePage);

                    // Add key for device subtype to refine the matching dictionary.
                    if (usage > 0) {
                        if ((pUsage = CoreFoundationNative.CFNumberCreate(CoreFoundationNative.DefaultAllocator, kCFNumberIntType, pointer2)) != IntPtr.Zero) {
                            CoreFoundationNative.CFDictionarySetValue(newDictionary, (IntPtr)HidDictionaryKeys.kIOHIDDeviceUsageKey, pUsage);
                            CoreFoundationNative.CFRelease(pUsage);
                        } else {
                            Rewired.Logger.LogError("CFNumberCreate(usage) failed.");
                        }
                    }
                } else {
                    Rewired.Logger.LogError("CFNumberCreate(usage page) failed.");
                }
            }

        } else {
            Rewired.Logger.LogError("CFDictionaryCreateMutable failed.");
        }
        // The handles are freed only after both CFNumberCreate calls, which read the pinned
        // addresses.
        p1.Free();
        p2.Free();
        GC.KeepAlive(pointer1);
        GC.KeepAlive(pointer2);
        return newDictionary;
    }

    /// <summary>
    /// Undoes StartIOKit and does nothing if it never ran. Callbacks are cleared after closing, so
    /// the native side stops calling back with this instance's id before the manager and run loop
    /// references are released.
    /// </summary>
    private void CloseIOKit() {
        if (!isRegistered) return;

        IOHIDManagerNative.IOHIDManagerClose(_mgr, 0);

        IOHIDManagerNative.IOHIDManagerRegisterDeviceMatchingCallback(_mgr, System.IntPtr.Zero, System.IntPtr.Zero);

        IOHIDManagerNative.IOHIDManagerRegisterDeviceRemovalCallback(_mgr, System.IntPtr.Zero, System.IntPtr.Zero);

        IOHIDManagerNative.IOHIDManagerUnscheduleFromRunLoop(_mgr, _runLoop, CoreFoundationNative.kCFRunLoopDefaultMode);
        CoreFoundationNative.CFRelease(_runLoop);
        CoreFoundationNative.CFRelease(_mgr);
        // The handle is cleared along with isRegistered, so a second call returns early without
        // releasing again.
        _mgr = IntPtr.Zero;

        isRegistered = false;
    }
}
