/*
 * Tracks HID controllers attached at runtime and turns native device handles into HidDevice
 * joysticks. Attach and detach notifications are queued and passed straight on to the caller's
 * callbacks. The joystick array only changes when RefreshJoysticks drains the queues: it disposes
 * removed joysticks, creates added ones and sorts the result. Creation tries a driver-backed path
 * under exclusive access when loadHidDevices is set, and otherwise falls back to a generic
 * input-event joystick under shared access. The IForceFeedbackEffect methods turn element changes
 * into calls to the input-state callback. SerializableIntPtr stores a pointer in a serializable
 * form.
 */
using System;
using System.Collections.Generic;
using Rewired;
using Rewired.HID;
using Rewired.HID.Drivers;

internal sealed class JoystickManager : IForceFeedbackEffect, IDisposable
{
    /// <summary>
    /// Replaced as a whole by SetJoysticks and never edited in place; _joystickCount caches its
    /// length so the loops need not read Length.
    /// </summary>
    HidDevice[] _joysticks;
    int _joystickCount;

    readonly bool loadHidDevices;
    readonly bool enableJoystickExclusion;
    readonly List<Rewired.Config.EnhancedDeviceSupportDeviceType> excludedTypes;

    /// <summary>
    /// Pending attach and detach events that HandleDeviceAttached and HandleDeviceDetached fill and
    /// RefreshJoysticks drains, removals first.
    /// </summary>
    System.Collections.Generic.Queue<PendingDeviceEvent> deviceAddQueue;
    System.Collections.Generic.Queue<PendingDeviceEvent> deviceRemoveQueue;

    DeviceOptions _onInputStateChanged;
    HidDeviceCallback _onDeviceAttached;
    DeviceDetachedHandler _onDeviceDetached;

    public HidDevice[] Joysticks { get { return _joysticks; } }
    public int JoystickCount { get { return _joystickCount; } }

    public JoystickManager(Rewired.Data.ConfigVars configVars, bool loadHidDevices, bool enableJoystickExclusion, DeviceOptions onInputStateChanged, HidDeviceCallback onDeviceAttached, DeviceDetachedHandler onDeviceDetached)
    {
        this.loadHidDevices = loadHidDevices;
        this.enableJoystickExclusion = enableJoystickExclusion;
        this._onInputStateChanged = onInputStateChanged;
        this._onDeviceAttached = onDeviceAttached;
        this._onDeviceDetached = onDeviceDetached;
        this.deviceAddQueue = new System.Collections.Generic.Queue<PendingDeviceEvent>();
        this.deviceRemoveQueue = new System.Collections.Generic.Queue<PendingDeviceEvent>();
        // Starting with an empty array keeps _joystickCount at 0, so UpdateJoysticks and the index
        // lookups are valid before the first refresh.
        _joysticks = new HidDevice[0];
        // The excluded device types are copied once into a private list, which later FindDriverId
        // calls receive.
        excludedTypes = new List<Rewired.Config.EnhancedDeviceSupportDeviceType>(configVars.GetPlatformVar_enhancedDeviceSupportExcludedDeviceTypes());
    }

    static void RemoveMatchingJoysticks(IntPtr connectionService, List<HidDevice> joysticks)
    {
        if(joysticks == null) return;
        // The loop runs backwards so RemoveAt does not shift entries that are still to be checked;
        // every joystick whose device handle matches is disposed and removed, not only the first.
        for(int i = joysticks.Count - 1; i >= 0; i--)
        {
            if(joysticks[i].Device.DeviceHandle != connectionService) continue;
            joysticks[i].Dispose();
            joysticks.RemoveAt(i);
        }
    }

    /// <summary>
    /// Removes detached joysticks and adds newly attached ones.
    /// </summary>
    public void RefreshJoysticks()
    {
        try
        {
            // The loop works on a copy, so if an exception is thrown _joysticks keeps its previous
            // array, and events already dequeued are not requeued.
            var joysticksList = new List<HidDevice>(_joysticks);

            // Removals run before additions, so a removal can only match joysticks that existed
            // before this refresh and never one created in this pass.
            while(deviceRemoveQueue.Count > 0)
            {
                var info = deviceRemoveQueue.Dequeue();
                RemoveMatchingJoysticks(info.handle, joysticksList);
            }

            // add new joysticks last
            while(deviceAddQueue.Count > 0)
            {
                var info = deviceAddQueue.Dequeue();
                // The recreate flag is false here, so the zero-ConnectionTime check in
                // CreateJoystick never rejects a device on this path; a null result means the
                // device was blocklisted, excluded or unsupported.
                var joystick = CreateJoystick(info.handle, recreate: false);
                if(joystick != null)
                {
                    joysticksList.Add(joystick);
                    // The joystick gets this manager before StartListening, so the
                    // IForceFeedbackEffect methods below have a target once it starts.
                    joystick.SetDevice(this);
                    joystick.StartListening();
                }
            }

            joysticksList.Sort(HidDevice.Compare); // sort joysticks so the indices are always in the same order
            SetJoysticks(joysticksList.ToArray());
        }
        catch(Exception ex)
        {
            Logger.LogError("Encountered an exception during joystick refresh!\n" + ex.ToString());
        }
    }

    /// <summary>
    /// Main update loop for devices.
    /// </summary>
    public void UpdateJoysticks()
    {
        // Calls UnsupportedFeature once per update on each non-null joystick in the current array.
        for(int i = 0; i < _joystickCount; i++)
        {
            var j = _joysticks[i];
            if(j == null) continue;
            j.UnsupportedFeature();
        }
    }

    /// <summary>
    /// Queues a detached device for removal on the next refresh.
    /// </summary>
    public void HandleDeviceDetached(IntPtr service)
    {
        // The detach callback fires right away, but the joystick stays in Joysticks until the next
        // RefreshJoysticks.
        deviceRemoveQueue.Enqueue(new PendingDeviceEvent(false, service));
        if(_onDeviceDetached != null) _onDeviceDetached(service);
    }

    /// <summary>
    /// Queues an attached device to be added on the next refresh.
    /// </summary>
    public void HandleDeviceAttached(IntPtr service)
    {
        deviceAddQueue.Enqueue(new PendingDeviceEvent(true, service));
        if(_onDeviceAttached != null) _onDeviceAttached(service);
    }

    void IForceFeedbackEffect.StartEffect(ForceEffect joystick, int buttonNumber, int value)
    {
        // Buttons are reported with -1 as the stick argument and the button number as the element
        // index; the axis and POV methods below pass the stick and their own index instead.
        if(_onInputStateChanged != null) _onInputStateChanged(joystick, JoystickInput.JoystickElement.Button, -1, buttonNumber, value);
    }

    void IForceFeedbackEffect.SetEffectGain(ForceEffect joystick, int stick, int value)
    {
        if(_onInputStateChanged != null) _onInputStateChanged(joystick, JoystickInput.JoystickElement.XAxis, stick, 0, value);
    }

    void IForceFeedbackEffect.SetEffectEnvelope(ForceEffect joystick, int stick, int value)
    {
        if(_onInputStateChanged != null) _onInputStateChanged(joystick, JoystickInput.JoystickElement.YAxis, stick, 0, value);
    }

    void IForceFeedbackEffect.SetEffectCondition(ForceEffect joystick, int stick, int otherAxis, int value)
    {
        if(_onInputStateChanged != null) _onInputStateChanged(joystick, JoystickInput.JoystickElement.OtherAxis, stick, otherAxis, value);
    }

    void IForceFeedbackEffect.SetEffectPeriodic(ForceEffect joystick, int stick, int povNumber, int value)
    {
        if(_onInputStateChanged != null) _onInputStateChanged(joystick, JoystickInput.JoystickElement.POV, stick, povNumber, value);
    }

    HidDevice CreateJoystick(IntPtr connectionService, bool recreate)
    {
        var info = HidControllerDevice.TryCreate(connectionService);
        if(info == null) return null;

        // The recreate and blocklist checks apply only to devices whose Variant is 0; other
        // variants go straight to the exclusion check.
        if(info.Variant == 0)
        {
            if(recreate && info.ConnectionTime == 0)
            {
                info.Dispose();
                return null; // do not recreate
            }

            // discard blocklisted controllers
            if(DeviceBlocklist.IsBlocked((ushort)info.VendorId, (ushort)info.ProductId))
            {
                info.Dispose();
                return null; // not supported
            }
        }

        // When exclusion is on and JoyConHelper.IsUsableDevice returns true for this device, the
        // device is disposed and no joystick is created here.
        if(enableJoystickExclusion && JoyConHelper.IsUsableDevice(connectionService, (ushort)info.VendorId, (ushort)info.ProductId))
        {
            info.Dispose();
            return null;
        }

        return CreateJoystick(info);
    }

    HidDevice CreateJoystick(HidControllerDevice info)
    {
        if(info == null) return null;

        // Usage page 1 is the HID Generic Desktop page. A device outside it is loaded only if
        // loadHidDevices is set and a driver takes it.
        bool loadDevice = info.UsagePage == 1 && !DeviceSupport.SupportRules.IsUnsupportedUsage(info.Usage);
        if(!loadDevice && !loadHidDevices) return null;

        try
        {
            // load HID drivers first
            if(loadHidDevices)
            {
                var driverId = HIDDeviceDriver.FindDriverId(info.VendorId, info.ProductId, excludedTypes);
                if(driverId != HIDDeviceDriver.DriverType.None)
                {
                    // If exclusive access is denied, the throw jumps to the empty catch, and
                    // control goes on to the shared-access fallback below.
                    if(
                        IoHidManager.IsDeviceAccessDenied(
                            (Rewired.InputSource)3,
                            (ushort)info.VendorId,
                            (ushort)info.ProductId,
                            (info.ConnectionType == ConnectionType.Bluetooth ? IoHidManager.DeviceAccessFlags.Bluetooth : IoHidManager.DeviceAccessFlags.USB) | IoHidManager.DeviceAccessFlags.Exclusive
                        )
                    ) throw new Exception();
                    // The mode is switched to HIDReport before listening starts, so the driver
                    // built next reads raw reports. If a later step throws, Mode stays HIDReport,
                    // and the check at the end turns it into InputEvent.
                    info.Mode = HidControllerDevice.DeviceMode.HIDReport;
                    info.StartListening();

                    var hidDriver = HIDDeviceDriver.GetDriver(
                        driverId,
                        new HIDDeviceDriver.InitArgs(
                            ReInput.configVars.updateLoop,
                            info.ConnectionType,
                            65535,
                            -65535,
                            -1,
                            4500,
                            new HidDeviceAdapter(info)
                        )
                    );

                    if(hidDriver != null)
                    {
                        var joystickDevice = HidCustomJoystick.TryCreate(info, hidDriver);
                        // A driver that HidCustomJoystick cannot wrap also goes through the catch,
                        // so the device still gets the generic fallback.
                        if(joystickDevice == null) throw new Exception();
                        return joystickDevice;
                    }
                }

                // This is reached when no driver matched or GetDriver returned null; the generic
                // fallback is used only for Generic Desktop devices.
                if(!loadDevice) return null;
            }
        }
        catch(Exception) { }
        finally
        {
            // The finally block runs on every exit from the try, including the successful return
            // at 217, the early return at 221 and the case where loadHidDevices is false. Errors
            // from the close are swallowed.
            try { info.CloseOwnedDeviceIfNeeded(); }
            catch(Exception) { }
        }

        // The fallback needs shared access instead of exclusive access; if that is denied too, no
        // joystick is made.
        if(IoHidManager.IsDeviceAccessDenied((Rewired.InputSource)3, (ushort)info.VendorId, (ushort)info.ProductId, (info.ConnectionType == ConnectionType.Bluetooth ? IoHidManager.DeviceAccessFlags.Bluetooth : IoHidManager.DeviceAccessFlags.USB) | IoHidManager.DeviceAccessFlags.Shared))
        {
            return null;
        }
        // Any mode other than HID, including HIDReport left by a failed driver attempt, is changed
        // to InputEvent before the factory builds the joystick.
        if(info.Mode != HidControllerDevice.DeviceMode.HID)
        {
            info.Mode = HidControllerDevice.DeviceMode.InputEvent;
        }
        return InputDeviceJoystickFactory.Create(info);
    }

    void SetJoysticks(HidDevice[] joysticks)
    {
        // The reference check skips reassignment only when the same array instance is passed;
        // RefreshJoysticks always passes a new array.
        if(_joysticks == joysticks) return; // already set
        this._joysticks = joysticks;
        _joystickCount = this._joysticks.Length;
    }

    int GetJoystickIndex(ForceEffect joystick)
    {
        if(_joysticks == null) return -1;
        for(int i = 0; i < _joystickCount; i++)
        {
            // The casts to object force reference equality, so an overloaded == on the joystick
            // types cannot affect the match; -1 means it is not in the current array.
            if((object)_joysticks[i] == (object)joystick) return i;
        }
        return -1;
    }

    /// <summary>
    /// A joystick matches only if both ConnectionTime and UniqueDeviceId are equal; null entries
    /// are skipped and the first match wins.
    /// </summary>
    int GetJoystickIndex(System.Collections.Generic.IList<HidDevice> joysticks, System.Guid deviceId, long connectionTime)
    {
        if(joysticks == null) return -1;
        for(int i = 0; i < joysticks.Count; i++)
        {
            var j = joysticks[i];
            if(j == null) continue;
            if(j.ConnectionTime != connectionTime) continue;
            if(j.UniqueDeviceId != deviceId) continue;
            return i;
        }
        return -1;
    }

    /// <summary>
    /// Release all owned platform resources used by joysticks and erase them.
    /// </summary>
    void RemoveAllJoysticks()
    {
        for(int i = 0; i < _joystickCount; i++)
        {
            if(_joysticks[i] != null) _joysticks[i].Dispose();
        }
        _joysticks = new HidDevice[0];
        _joystickCount = 0;

        // Pending events are dropped as well, so a later refresh does not re-add devices seen
        // before the reset.
        deviceAddQueue.Clear();
        deviceRemoveQueue.Clear();
    }

    ~JoystickManager()
    {
        // Dispose(false) skips RemoveAllJoysticks, so joysticks are released only through an
        // explicit Dispose call.
        Dispose(false);
    }

    bool disposed;

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    void Dispose(bool disposing)
    {
        // The disposed flag makes repeated Dispose calls no-ops.
        if(disposed) return;
        if(disposing)
        {
            RemoveAllJoysticks();
        }
        disposed = true;
    }

    /// <summary>
    /// Adapts a HidControllerDevice to the driver interface. The properties are captured once in
    /// the constructor, and reads and writes go straight to the wrapped device.
    /// </summary>
    internal class HidDeviceAdapter : HIDDeviceDriver.IHIDDevice
    {
        HidControllerDevice info;
        HIDDeviceDriver.HIDProperties _properties;
        public HIDDeviceDriver.HIDProperties properties { get { return _properties; } }

        public HidDeviceAdapter(HidControllerDevice info)
        {
            this.info = info;
            this._properties = new HIDDeviceDriver.HIDProperties((ushort)info.VendorId, (ushort)info.ProductId, info.ProductName, info.Manufacturer, info.UsagePage, info.Usage, info.MaxInputReportSize, info.MaxOutputReportSize, info.MaxFeatureReportSize);
        }

        public byte[] GetHidFeatureData(byte reportId, int reportLength, int timeoutMs, int retryCount)
        {
            if(reportLength <= 0) return null;

            var buffer = IntPtr.Zero;
            try
            {
                buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(reportLength);
                if(buffer == IntPtr.Zero) return null;
                // The deadline is in seconds: for example, timeoutMs 500 at realTime 10.0 gives
                // 10.5. With timeoutMs of 0 or less, only the retry count stops the loop.
                double time = ReInput.realTime + (timeoutMs * 0.001);
                int r = 0;
                do
                {
                    r = info.GetInputReport(HidProperties.HidDeviceInfo.kIOHIDReportTypeFeature, reportId, buffer, reportLength);
                    // The count is decremented after each attempt, and the loop goes on while it
                    // is 0 or more, so retryCount 2 allows three reads and 0 allows one.
                    retryCount--;
                    if(timeoutMs > 0 && r <= 0 && ReInput.realTime >= time) return null;
                }
                while(r <= 0 && retryCount >= 0);
                if(r <= 0) return null;
                // The result is sized to the bytes actually read, which can be fewer than
                // reportLength; the unmanaged buffer is freed in finally on every path.
                var result = new byte[r];
                System.Runtime.InteropServices.Marshal.Copy(buffer, result, 0, r);
                return result;
            }
            catch(Exception)
            {
                return null;
            }
            finally
            {
                if(buffer != IntPtr.Zero) System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
            }
        }

        public bool ReadSync(IntPtr buffer, int bytesToRead, int timeoutMs)
        {
            return info.ReadInputReport(buffer, bytesToRead, timeoutMs);
        }

        public void WriteAsync(OutputReport outputReport, int timeoutMs)
        {
            info.WriteOutputReport(outputReport, timeoutMs);
        }

        public bool WriteSync(OutputReport outputReport, int timeoutMs)
        {
            return info.WriteOutputReportSync(outputReport, timeoutMs);
        }
    }

    /// <summary>
    /// Holds a retained reference to an IO service object.
    /// </summary>
    private sealed class IoServiceHandle : IDisposable
    {
        IntPtr _ioService;

        ushort usagePage; // avoid querying for these values with native calls for performance
        ushort usage;
        bool disposed;

        public IntPtr Handle { get { return _ioService; } }
        public ushort UsagePage { get { return usagePage; } }
        public ushort Usage { get { return usage; } }

        /// <summary>
        /// Returns null instead of throwing when the handle is zero or the retain call returns a
        /// nonzero status.
        /// </summary>
        public static IoServiceHandle TryCreate(IntPtr ioService, ushort usagePage, ushort usage)
        {
            try
            {
                return new IoServiceHandle(ioService, usagePage, usage);
            }
            catch(Exception)
            {
                return null;
            }
        }

        IoServiceHandle(IntPtr ioService, ushort usagePage, ushort usage)
        {
            if(ioService == IntPtr.Zero) throw new ArgumentNullException();
            this._ioService = ioService;
            this.usage = usage;
            this.usagePage = usagePage;
            // The service is retained on construction, and Dispose balances that with one release,
            // after which Handle reads zero.
            if(ioService != IntPtr.Zero && IOKitNative.IOObjectRetain(ioService) != 0)
            {
                throw new Exception();
            }
        }

        void Dispose(bool disposing)
        {
            if(!disposed)
            {
                if(disposing)
                {
                    if(_ioService != IntPtr.Zero)
                    {
                        try { IOKitNative.IOObjectRelease(_ioService); }
                        catch { }
                        _ioService = IntPtr.Zero;
                    }
                }
                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Null entries are skipped, and the collection is cleared after the handles are released.
        /// </summary>
        public static void DisposeAll(System.Collections.Generic.ICollection<IoServiceHandle> list)
        {
            if(list == null) return;
            foreach(var v in list)
            {
                if(v == null) continue;
                v.Dispose();
            }
            list.Clear();
        }
    }

    /// <summary>
    /// RefreshJoysticks keeps adds and removals in separate queues and reads only handle;
    /// isConnected mirrors which handler queued the event.
    /// </summary>
    struct PendingDeviceEvent
    {
        public bool isConnected;
        public IntPtr handle;

        public PendingDeviceEvent(bool isConnected, IntPtr handle)
        {
            this.isConnected = isConnected;
            this.handle = handle;
        }
    }
}

[Serializable]
class SerializableIntPtr
{
    [UnityEngine.SerializeField]
    private int value32;
    [UnityEngine.SerializeField]
    private long value64;
    [UnityEngine.SerializeField]
    private bool is64Bit;

    public SerializableIntPtr(System.IntPtr ptr)
    {
        // The width is chosen from IntPtr.Size at construction and stored in is64Bit, so Pointer
        // and its setter always use the field picked then.
        if(System.IntPtr.Size == 8)
        {
            is64Bit = true;
            this.value64 = ptr.ToInt64();
        }
        else
        {
            this.value32 = ptr.ToInt32();
        }
    }
    public System.IntPtr Pointer
    {
        get
        {
            if(this.is64Bit) return new System.IntPtr(this.value64);
            return new System.IntPtr(this.value32);
        }
        set
        {
            if(this.is64Bit)
            {
                this.value64 = ((System.IntPtr)value).ToInt64();
            }
            else
            {
                // ToInt32 throws OverflowException if a 64-bit value does not fit into the 32-bit
                // field.
                this.value32 = ((System.IntPtr)value).ToInt32();
            }
        }
    }

    /// <summary>
    /// Converting a null SerializableIntPtr throws NullReferenceException, because Pointer is read
    /// directly; converting from IntPtr always allocates a new instance.
    /// </summary>
    public static implicit operator System.IntPtr(SerializableIntPtr ptr) { return ptr.Pointer; }
    public static implicit operator SerializableIntPtr(System.IntPtr ptr) { return new SerializableIntPtr(ptr); }
}
