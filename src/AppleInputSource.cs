/*
 * Connects Rewired to Apple GameController input through a native library. The constructor reads
 * config, allocates an unmanaged event buffer, stores itself in a static field and starts the
 * native side with static connect and disconnect callbacks that forward to that object. Those
 * callbacks add or remove entries in the shared devices list and set devicesChanged. Update pumps
 * the native library and raises DeviceChangedEvent when that flag is set. UpdateDevices then
 * updates each device, drains buffered element events into the matching devices, and may reassign
 * joysticks whose index changed. Dispose unsubscribes, shuts the native side down, disposes the
 * devices and frees the buffer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Rewired;
using Rewired.Config;
using Rewired.Data;
using Rewired.Interfaces;
using Rewired.Platforms;
using Rewired.Platforms.Apple;
using Rewired.Platforms.Apple.GameController;
using Rewired.Utils;

internal class AppleInputSource : Rewired.Interfaces.IInputSource, System.IDisposable
{
    private readonly System.Boolean useNativeKeyboard;
    private readonly System.Boolean useNativeMouse;
    /// <summary>
    /// Read-only wrapper over devices, not a copy, so callers of GetJoysticks see later additions
    /// and removals.
    /// </summary>
    private System.Collections.ObjectModel.ReadOnlyCollection<ControllerDeviceBase> devicesReadOnly;
    private System.Collections.Generic.List<ControllerDeviceBase> devices;
    private Rewired.Data.IConfigVars_Internal configVars;
    private Rewired.Config.UpdateLoopSetting updateLoopSetting;

    private System.Boolean applicationIsFocused;
    /// <summary>
    /// Set by the connect and disconnect handlers and cleared in Update after notifying, so several
    /// changes between two updates produce a single event.
    /// </summary>
    private System.Boolean devicesChanged;

    /// <summary>
    /// Unmanaged block holding up to 2048 ControllerElementEvent structs, sized by EventBufferSize.
    /// </summary>
    private System.IntPtr eventBuffer;
    private System.Action deviceChangedEvent;
    private System.Boolean disposed;

    /// <summary>
    /// Static so the static native callbacks can reach the live object; it is reset to null on
    /// dispose, and the callbacks then do nothing.
    /// </summary>
    private static AppleInputSource instance;

    public IUnifiedKeyboardSource UnifiedKeyboard => null;
    public IUnifiedMouseSource UnifiedMouse => null;
    public InputSource SourceType => InputSource.OSX_GC;
    
    private readonly System.Object syncLock = new System.Object();

    public AppleInputSource(
        IConfigVars_Internal config,
        Platform platform)
    {
        // On any failure, Dispose undoes the focus subscription, native state and buffer before
        // the exception is thrown again.
        try
        {
            configVars = config;
            updateLoopSetting = config.values.GetValue<UpdateLoopSetting>("updateLoop");
            devices = new List<ControllerDeviceBase>(16);
            devicesReadOnly = new ReadOnlyCollection<ControllerDeviceBase>(devices);
            useNativeKeyboard = config.values.GetValue<System.Boolean>("useNativeKeyboard");
            useNativeMouse = config.values.GetValue<System.Boolean>("useNativeMouse");
            // Assigned before the native side is started, so connect callbacks raised from then on
            // find this object.
            instance = this;
            applicationIsFocused = ReInput.applicationIsFocused;
            ReInput.ApplicationFocusChangedEvent += OnApplicationFocusChanged;
            eventBuffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(EventBufferSize);
            // The native side receives the current real time and the two static device callbacks.
            if (!GameControllerNative.Initialize(
                ReInput.realTime,
                DeviceConnectedCallback,
                DeviceDisconnectedCallback))
            {
                throw new System.Exception("Failed to initialize native library.");
            }
            GCControllerInput.InitializeFromConfig(config);
        }
        catch (System.Exception e)
        {
            Dispose();
            throw e;
        }
    }

    public void PollUpdate()
    {
        Update();
    }

    public event System.Action DeviceChangedEvent
    {
        add
        {
            deviceChangedEvent += value;
        }
        remove
        {
            deviceChangedEvent -= value;
        }
    }

    public void SystemDeviceDisconnected()
    {
    }

    public void SystemDeviceConnected()
    {
    }

    /// <summary>
    /// Runs the native update before checking the flag, so changes recorded by then are reported in
    /// this same call.
    /// </summary>
    public void Update()
    {
        GameControllerNative.Update();
        if (devicesChanged)
        {
            deviceChangedEvent?.Invoke();
            devicesChanged = false;
        }
    }

    public unsafe void UpdateDevices(UpdateLoopType updateLoop)
    {
        for (System.Int32 count = devices.Count, i = 0; i < count; i++)
        {
            devices[i].Update(updateLoop);
        }
        // Fetches batches of at most 2048 events until the native side returns zero, so a larger
        // backlog is read over several passes. Batches fetched while unfocused with joystick input
        // disallowed are drained but not applied.
        for (System.UInt32 eventCount;
            (eventCount = GameControllerNative.RWController_GetElementEvents((ControllerElementEvent*)eventBuffer, 2048)) > 0;)
        {
            if (applicationIsFocused || ReInput.IsInputAllowed(ControllerType.Joystick))
            {
                for (ControllerElementEvent* events = (ControllerElementEvent*)
                            eventBuffer, current = &events[0]; current < events + eventCount; current++)
                {
                    var elementEvent = *current;
                    // Linear lookup by controller id; events whose id matches no device are
                    // dropped.
                    var device = FindDevice(elementEvent.ControllerId);
                    if (device != null)
                    {
                        device.ApplyUpdate(ref elementEvent);
                    }
                }
            }
        }
        // Reassignment runs only when both plugin settings exist and are true.
        if (ReInput.pluginConfigVars.values.TryGetValue<System.Boolean>("autoAssignJoysticks", out var enabled) && enabled &&
            ReInput.pluginConfigVars.values.TryGetValue<System.Boolean>("assignJoysticksBySystemId", out enabled) && enabled)
        {
            for (System.Int32 count = devices.Count, index = 0; index < count; index = index + 1)
            {
                var device = devices[index];
                // Skips null entries and devices for which ConsumeIndexChanged returns false.
                if (device is null || !device.ConsumeIndexChanged())
                {
                    continue;
                }

                if (!(device.Extension is GCControllerExtension deviceExtension))
                {
                    continue;
                }

                IList<Joystick> joysticks = ReInput.controllers.Joysticks;
                Joystick matchedJoystick = null;
                for (System.Int32 joystickCount = joysticks.Count, joystickIndex = 0; joystickIndex < joystickCount; joystickIndex = joystickIndex + 1)
                {
                    var joystick = joysticks[joystickIndex];
                    if (!(joystick.extension is GCControllerExtension joystickExtension))
                    {
                        continue;
                    }

                    // A joystick belongs to the device when both extensions hold the same native
                    // device pointer; the first match is used.
                    if (deviceExtension.nativeDevicePointer !=
                        joystickExtension.nativeDevicePointer)
                    {
                        continue;
                    }

                    matchedJoystick = joystick;
                    break;
                }

                if (!(matchedJoystick is null))
                {
                    ReInput.controllerAssigner.AssignController(matchedJoystick.type, matchedJoystick);
                }
            }
        }
    }

    public void UpdateFinished()
    {
        for (System.Int32 count = devices.Count, i = 0; i < count; i = i + 1)
        {
            devices[i].Touch();
        }
    }

    /// <summary>
    /// IList&lt;T&gt; is invariant, so this cast is non-null only when T is exactly
    /// ControllerDeviceBase; for any other T it returns null.
    /// </summary>
    public IList<T> GetJoysticks<T>() where T : class
    {
        return devicesReadOnly as IList<T>;
    }

    private ControllerDeviceBase FindDevice(System.UInt32 deviceId)
    {
        for (System.Int32 count = devices.Count, i = 0; i < count; i = i + 1)
        {
            if (devices[i].DeviceId == deviceId)
            {
                return devices[i];
            }
        }
        return null;
    }

    private unsafe void OnApplicationFocusChanged(System.Boolean isFocused)
    {
        applicationIsFocused = isFocused;
        if (!ReInput.IsInputAllowed(ControllerType.Joystick))
        {
            // When joystick input is not allowed, pending events are fetched and discarded until
            // none remain, so they are not applied later.
            do
            {
            } while (GameControllerNative.RWController_GetElementEvents((ControllerElementEvent*)eventBuffer, 2048) > 0);
        }
        // Gaining focus unmutes motors if they are muted; losing focus mutes them only when
        // joystick input is not allowed.
        if (isFocused)
        {
            if (GameControllerNative.RWController_GetMotorsMuted())
            {
                GameControllerNative.RWController_SetMotorsMuted(false);
            }
        }
        else
        {
            if (!ReInput.IsInputAllowed(ControllerType.Joystick))
            {
                GameControllerNative.RWController_SetMotorsMuted(true);
            }
        }
    }

    private void OnDeviceConnected(System.IntPtr handle)
    {
        try
        {
            var info = GameControllerNative.RWController_GetStaticProperties(handle);
            // Controllers whose product name matches JoyConHelper are ignored; if reading the
            // properties throws, the connect continues.
            if (JoyConHelper.MatchesDeviceName(info.ProductName, JoyConHelper.MatchFlags.None))
            {
                return;
            }
        }
        catch (System.Exception)
        { }

        try
        {
            var controllerPointer = GameControllerNative.RWController_GetGCControllerPointer(handle);
            // A controller already present under the same handle or the same GCController pointer
            // is not added twice; if the lookup throws, the connect is abandoned.
            for (System.Int32 count = devices.Count, i = 0; i < count; i = i + 1)
            {
                if (devices[i].NativeHandle == handle)
                {
                    return;
                }

                if (devices[i].NativeDevicePointer == controllerPointer)
                {
                    return;
                }
            }
        }
        catch (System.Exception)
        {
            return;
        }

        AppleGameControllerDevice device = new AppleGameControllerDevice(handle, updateLoopSetting);
        device.AddIndexChanged(index => OnDeviceIndexChanged(device, index));
        devices.Add(device);
        devicesChanged = true;
    }

    private void OnDeviceDisconnected(System.IntPtr handle)
    {
        // The flag is set even when the handle is unknown, so an event is still raised.
        System.Int32 index = devices.FindIndex(device => device.NativeHandle == handle);
        if (index >= 0)
        {
            devices[index].Dispose();
            devices.RemoveAt(index);
        }
        devicesChanged = true;
    }

    private void OnDeviceIndexChanged(
        ControllerDeviceBase device,
        System.Int32 index)
    {
    }

    public void Dispose()
    {
        Dispose2(true);
        System.GC.SuppressFinalize(this);
    }

    ~AppleInputSource()
    {
        Dispose2(false);
    }

    /// <summary>
    /// Managed cleanup runs only when called from Dispose; the unmanaged buffer is freed on both
    /// the Dispose and finalizer paths, and disposed makes repeat calls return early.
    /// </summary>
    protected virtual void Dispose2(System.Boolean disposing)
    {
        if (disposed) return;
        if (disposing)
        {
            ReInput.ApplicationFocusChangedEvent -= OnApplicationFocusChanged;
            // The native side is shut down before the managed devices are disposed.
            GameControllerNative.Dispose();
            if (devices != null)
            {
                for (System.Int32 i = 0; i < devices.Count; i = i + 1)
                {
                    if (devices[i] != null)
                    {
                        devices[i].Dispose();
                    }
                }
                devices.Clear();
            }
            instance = null;
        }
        if (eventBuffer != System.IntPtr.Zero)
        {
            System.Runtime.InteropServices.Marshal.FreeHGlobal(eventBuffer);
            eventBuffer = System.IntPtr.Zero;
        }
        disposed = true;
    }

    /// <summary>
    /// Static with MonoPInvokeCallback so it can be marshalled to native code under AOT; it
    /// forwards to the current instance or returns when there is none.
    /// </summary>
    [AOT.MonoPInvokeCallback(typeof(GameControllerNative.ControllerCallback))]
    private static void DeviceConnectedCallback(System.IntPtr handle)
    {
        var source = instance;
        if (source is null)
        {
            return;
        }
        source.OnDeviceConnected(handle);
    }

    [AOT.MonoPInvokeCallback(typeof(GameControllerNative.ControllerCallback))]
    private static void DeviceDisconnectedCallback(System.IntPtr handle)
    {
        var source = instance;
        if (source is null)
        {
            return;
        }
        source.OnDeviceDisconnected(handle);
    }

    [AOT.MonoPInvokeCallback(typeof(GameControllerNative.LogCallback))]
    private static void NativeLogCallback(System.IntPtr message, System.UInt32 length)
    {
        if (message == System.IntPtr.Zero)
        {
            return;
        }

        if (length == 0)
        {
            return;
        }
    }

    /// <summary>
    /// The marshalled size of one event times 2048, matching the maximum count passed to every
    /// RWController_GetElementEvents call.
    /// </summary>
    private static readonly System.Int32 EventBufferSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(ControllerElementEvent)) * 2048;
}
