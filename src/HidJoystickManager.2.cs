/*
 * Tracks HID joysticks, queuing attach and detach notifications as they arrive and applying them
 * only when RefreshJoysticks runs. That method builds a new sorted array from the current one and
 * swaps it in. Each attached device passes through filters and is then built either around a
 * matching enhanced device driver or as a generic input-event joystick. Built joysticks report
 * element changes back through the IJoystickInputListener methods, which forward them to the
 * value-changed callback tagged with an element type. UpdateAllJoystickValues polls the current
 * array, and Dispose releases every joystick and empties both queues.
 */
using Rewired;
using Rewired.Config;
using Rewired.Data;
using Rewired.HID.Drivers;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

#pragma warning disable 0219
#pragma warning disable 0162
#pragma warning disable 0168
#pragma warning disable 0414

internal sealed class HidJoystickManager : IDisposable, IJoystickInputListener {

    /// <summary>
    /// Replaced as a whole by SetJoystickList and never edited in place; _joystickCount is kept
    /// equal to its length.
    /// </summary>
    HidJoystick[] _joystickData;
    int _joystickCount;
    readonly bool _useEnhancedDeviceSupport;
    readonly bool _applyDeviceFilter;
    readonly List<EnhancedDeviceSupportDeviceType> _enhancedDeviceSupportExcludedDeviceTypes;
    /// <summary>
    /// Attach and removal events are queued separately; RefreshJoysticks drains every removal
    /// before any attachment.
    /// </summary>
    Queue<PendingDeviceEvent> _joystickAttachedEvents;
    Queue<PendingDeviceEvent> _joystickRemovedEvents;
    JoystickElementHandler onValueChanged;
    DeviceDisconnectHandler onDeviceAttached;
    DeviceRemovedHandler onDeviceDetached;
    bool _disposed;

    public HidJoystick[] Joysticks { get { return _joystickData; } }

    public int JoystickCount { get { return _joystickCount; } }

    public HidJoystickManager(ConfigVars configVars, bool useEnhancedDeviceSupport, bool applyDeviceFilter, JoystickElementHandler onValueChanged, DeviceDisconnectHandler onDeviceAttached, DeviceRemovedHandler onDeviceDetached) {

        _useEnhancedDeviceSupport = useEnhancedDeviceSupport;
        _applyDeviceFilter = applyDeviceFilter;
        this.onValueChanged = onValueChanged;
        this.onDeviceAttached = onDeviceAttached;
        this.onDeviceDetached = onDeviceDetached;

        // Initialize all data objects
        _joystickAttachedEvents = new Queue<PendingDeviceEvent>();
        _joystickRemovedEvents = new Queue<PendingDeviceEvent>();
        _joystickData = new HidJoystick[0]; // Joystick array is empty to start with
        // Copies the platform's excluded device types into this manager's own list, which
        // FindDriverId consults for every new device.
        this._enhancedDeviceSupportExcludedDeviceTypes = new List<EnhancedDeviceSupportDeviceType>(configVars.GetPlatformVar_enhancedDeviceSupportExcludedDeviceTypes());
    }

    /// <summary>
    /// Disposes and removes every joystick whose device handle equals deviceId. It walks backwards
    /// so RemoveAt does not shift entries not yet checked. A null list is ignored.
    /// </summary>
    static void RemoveDevicesByDeviceID(IntPtr deviceId, List<HidJoystick> list) {
        if(list == null) return;
        for(int i = list.Count - 1; i >= 0; i--) {
            if(list[i].deviceInfo.deviceHandle != deviceId) continue;
            list[i].Dispose();
            list.RemoveAt(i);
        }
    }

    /// <summary>
    /// If any step throws, the exception is logged and the swap at the end is skipped, so
    /// _joystickData keeps its previous array.
    /// </summary>
    public void RefreshJoysticks() {
        // Refreshes operate on a separate copy of the collection and swap the reference at the end.

        try {

            // Start with our current list of joysticks.
            List<HidJoystick> joysticks = new List<HidJoystick>(_joystickData);

            // Process removed joysticks first

            while(_joystickRemovedEvents.Count > 0) {
                RemoveDevicesByDeviceID(_joystickRemovedEvents.Dequeue().DeviceHandle, joysticks);
            }

            // Process additions second

            while(_joystickAttachedEvents.Count > 0) {
                PendingDeviceEvent dev = _joystickAttachedEvents.Dequeue();

                // requireLocationId is false, so gamepads with a zero location ID are accepted
                // here. A null result means the device was rejected, and its event is dropped.
                HidJoystick newJoystick = FactoryMakeJoystick(dev.DeviceHandle, false);
                if(newJoystick != null) {
                    joysticks.Add(newJoystick);
                    // Element changes from this joystick are reported to this manager's
                    // IJoystickInputListener methods.
                    newJoystick.SetElementChangedDelegate(this);
                    newJoystick.RefreshElements();
                }
            }

            // Sort
            joysticks.Sort(HidJoystick.Compare);

            // Set device list
            SetJoystickList(joysticks.ToArray());
        } catch(Exception ex) {
            Rewired.Logger.LogError("Encountered an exception during joystick refresh!\n" + ex);
        }
    }

    /// <summary>
    /// Reads only the first _joystickCount entries of the current array and skips null slots.
    /// </summary>
    public void UpdateAllJoystickValues() {
        for(int i = 0; i < _joystickCount; i++) {
            HidJoystick j = _joystickData[i];
            if(j == null) continue;

            // Update all elements

            j.UpdateValueOfAllElements();
        }
    }

    /// <summary>
    /// Only queues the attach; the joystick is not built until the next RefreshJoysticks, while the
    /// callback fires at once with the raw handle.
    /// </summary>
    public void OnDeviceAttached(IntPtr deviceId) {
        _joystickAttachedEvents.Enqueue(new PendingDeviceEvent(true, deviceId));
        if(onDeviceAttached != null) onDeviceAttached(deviceId);
    }

    /// <summary>
    /// Only queues the removal; the joystick stays in the array and is disposed on the next
    /// RefreshJoysticks.
    /// </summary>
    public void OnDeviceDetached(IntPtr deviceId) {
        _joystickRemovedEvents.Enqueue(new PendingDeviceEvent(false, deviceId));
        if(onDeviceDetached != null) onDeviceDetached(deviceId);
    }

    /// <summary>
    /// Implemented explicitly, so these methods are reached only through IJoystickInputListener.
    /// Each tags the value with its element type; X and Y axes pass 0 as subIndex.
    /// </summary>
    void IJoystickInputListener.XAxisChanged(IHidJoystick joystick, int index, int value) {
        if(onValueChanged != null) onValueChanged(joystick, JoystickElement.ElementType.XAxis, index, 0, value);
    }
    void IJoystickInputListener.YAxisChanged(IHidJoystick joystick, int index, int value) {
        if(onValueChanged != null) onValueChanged(joystick, JoystickElement.ElementType.YAxis, index, 0, value);
    }
    void IJoystickInputListener.OtherAxisChanged(IHidJoystick joystick, int index, int subIndex, int value) {
        if(onValueChanged != null) onValueChanged(joystick, JoystickElement.ElementType.OtherAxis, index, subIndex, value);
    }
    void IJoystickInputListener.PovChanged(IHidJoystick joystick, int index, int subIndex, int value) {
        if(onValueChanged != null) onValueChanged(joystick, JoystickElement.ElementType.POV, index, subIndex, value);
    }
    /// <summary>
    /// Buttons pass -1 as index and the button number as subIndex, unlike the axis and POV methods.
    /// </summary>
    void IJoystickInputListener.ButtonChanged(IHidJoystick joystick, int index, int value) {
        if(onValueChanged != null) onValueChanged(joystick, JoystickElement.ElementType.Button, -1, index, value);
    }

    /// <summary>
    /// Applies gamepad-only checks (location ID when required, the ignored vendor and product
    /// list), then the optional device filter. It disposes the device info whenever it rejects the
    /// device and returns null. Otherwise it hands the device info to the overload that picks the
    /// joystick type.
    /// </summary>
    HidJoystick FactoryMakeJoystick(IntPtr deviceHandle, bool requireLocationId) {
        HidDeviceInfo deviceInfo = HidDeviceInfo.Factory(deviceHandle);
        if(deviceInfo == null) return null;

        if(deviceInfo.deviceType == HidDeviceInfo.HIDDeviceType.Gamepad) {

            // A location ID of 0 counts as missing.
            if(requireLocationId && deviceInfo.locationId == 0L) {
                deviceInfo.Dispose();
                return null;
            }

            if(IgnoredDevices.Contains((ushort)deviceInfo.vendorId, (ushort)deviceInfo.productId)) {
                deviceInfo.Dispose();
                return null;
            }
        }

        // Check to see if we want to ignore additional devices
        if(_applyDeviceFilter && DeviceFilter.IsFiltered(deviceHandle, (ushort)deviceInfo.vendorId, (ushort)deviceInfo.productId)) {
            deviceInfo.Dispose();
            return null;
        }
        return FactoryMakeJoystick(deviceInfo);
    }

    /// <summary>
    /// Devices off usage page 1, or without a game-controller usage, count as non-standard and need
    /// enhanced support. With it on, a driver is looked up by vendor and product ID, and a found,
    /// non-excluded driver yields a HidDriverJoystick. Any exception on that path, including the
    /// deliberate throws, falls through to the generic InputEventJoystick. A non-standard device
    /// that gets no driver returns null.
    /// </summary>
    HidJoystick FactoryMakeJoystick(HidDeviceInfo deviceInfo) {
        if(deviceInfo == null) return null;

        bool isNonStandardDevice = deviceInfo.usagePage != 1 || !HidUsages.GenericDesktop.IsGameControllerUsage(deviceInfo.usage);
        if(isNonStandardDevice && !_useEnhancedDeviceSupport) return null;

        bool driverJoystickCreated = false;
        try {

            // First try to find a dedicated device driver for this device using the vendorId and productId.
            // Devices without a driver fall back to the generic input event joystick.
            if(_useEnhancedDeviceSupport) {
                HIDDeviceDriver.DriverType driverType = HIDDeviceDriver.FindDriverId(deviceInfo.vendorId, deviceInfo.productId, _enhancedDeviceSupportExcludedDeviceTypes);
                // The default DriverType value means no driver matched.
                if(driverType != default(HIDDeviceDriver.DriverType)) {

                    // Exclusion is keyed by vendor, product, connection (Bluetooth, otherwise USB)
                    // and the enhanced-driver flag. Throwing here jumps to the generic path, which
                    // repeats the check with the generic-driver flag.
                    if(DeviceExclusionList.IsExcluded((InputSource)3, (ushort)deviceInfo.vendorId, (ushort)deviceInfo.productId, (deviceInfo.connectionType == ConnectionType.Bluetooth ? DeviceExclusionList.Flags.Bluetooth : DeviceExclusionList.Flags.Usb) | DeviceExclusionList.Flags.EnhancedDriver)) {
                        throw new Exception();
                    }

                    // Switches to HID report values and re-reads the elements before the driver is
                    // built; the finally block reverts them to raw unless a driver joystick is
                    // returned.
                    deviceInfo.inputValueComplianceMode = HidDeviceInfo.HIDInputValueComplianceMode.HIDReport;
                    deviceInfo.RefreshElements();

                    var driver = HIDDeviceDriver.GetDriver(driverType, new HIDDeviceDriver.InitArgs(ReInput.configVars.updateLoop, deviceInfo.connectionType, UInt16.MaxValue, -65535, -1, 4500, new HidDeviceAdapter(deviceInfo)));
                    if(driver != null) {
                        HidJoystick result = HidDriverJoystick.Factory(deviceInfo, driver);
                        if(result == null) throw new Exception();
                        driverJoystickCreated = true;
                        // Setting the flag before returning stops the finally block from reverting
                        // the elements prepared for the driver.
                        return result; // success
                    }
                }
                if(isNonStandardDevice) return null; // no driver for a non-standard device
            }
        } catch(Exception) {
            // Fall back to the generic joystick
        } finally {
            // Runs on every exit from the try, including the returns above, and reverts unless a
            // driver joystick was returned. A failure while reverting is swallowed so the generic
            // path can still run.
            try {
                if(!driverJoystickCreated) deviceInfo.RevertElementsToRaw();
            } catch(Exception) {
            }
        }

        // Ignore the device if it is excluded from the generic joystick.
        if(DeviceExclusionList.IsExcluded((InputSource)3, (ushort)deviceInfo.vendorId, (ushort)deviceInfo.productId, (deviceInfo.connectionType == ConnectionType.Bluetooth ? DeviceExclusionList.Flags.Bluetooth : DeviceExclusionList.Flags.Usb) | DeviceExclusionList.Flags.GenericDriver)) {
            return null;
        }

        // A device already in Raw mode stays Raw; any other mode is switched to InputEvent before
        // the generic joystick is built.
        if(deviceInfo.inputValueComplianceMode != HidDeviceInfo.HIDInputValueComplianceMode.Raw) {
            deviceInfo.inputValueComplianceMode = HidDeviceInfo.HIDInputValueComplianceMode.InputEvent;
        }
        return InputEventJoystick.Factory(deviceInfo);
    }

    /// <summary>
    /// The reference check makes assigning the same array a no-op; otherwise the count follows the
    /// new array's length.
    /// </summary>
    void SetJoystickList(HidJoystick[] value) {
        if(_joystickData == value) return;
        _joystickData = value;
        _joystickCount = Joysticks.Length;
    }

    /// <summary>
    /// Compares by reference over the live entries only; returns -1 when absent or when there is no
    /// array.
    /// </summary>
    int IndexOfJoystick(IHidJoystick joystick) {
        if(_joystickData == null) return -1;
        for(int i = 0; i < _joystickCount; i++) {
            if(_joystickData[i] == joystick) return i;
        }
        return -1;
    }

    /// <summary>
    /// A match needs both the location ID and the instance GUID; null entries are skipped and the
    /// first match wins.
    /// </summary>
    int IndexOfJoystick(IList<HidJoystick> list, Guid guid, long locationId) {
        if(list == null) return -1;
        for(int i = 0; i < list.Count; i++) {
            if(list[i] == null) continue;
            if(list[i].locationId == locationId && list[i].instanceGuid == guid) return i;
        }
        return -1;
    }

    /// <summary>
    /// Leaves an empty array and count 0, so later updates and refreshes see no joysticks and no
    /// pending events.
    /// </summary>
    void DisposeAllDevicesAndClearQueues() {
        for(int i = 0; i < _joystickCount; i++) {
            if(_joystickData[i] != null) _joystickData[i].Dispose();
        }
        _joystickData = new HidJoystick[0];
        _joystickCount = 0;

        // Clear the queues
        _joystickAttachedEvents.Clear();
        _joystickRemovedEvents.Clear();
    }

    /// <summary>
    /// Passes false, so the finalizer touches no joysticks or queues, since other managed objects
    /// may already have been finalized.
    /// </summary>
    ~HidJoystickManager() {
        Dispose(false);
    }

    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// _disposed makes repeated calls do nothing.
    /// </summary>
    void Dispose(bool disposing) {
        if(_disposed) return;
        if(disposing) {
            DisposeAllDevicesAndClearQueues();
        }
        _disposed = true;
    }

    /// <summary>
    /// Exposes a HidDeviceInfo to a driver through IHIDDevice. The properties are captured once in
    /// the constructor, and the read and write calls pass straight through to the device info.
    /// </summary>
    internal class HidDeviceAdapter : HIDDeviceDriver.IHIDDevice {

        HidDeviceInfo deviceInfo;
        HIDDeviceDriver.HIDProperties _properties;

        public HIDDeviceDriver.HIDProperties properties { get { return _properties; } }

        public HidDeviceAdapter(HidDeviceInfo deviceInfo) {
            this.deviceInfo = deviceInfo;
            _properties = new HIDDeviceDriver.HIDProperties(
                (ushort)deviceInfo.vendorId,
                (ushort)deviceInfo.productId,
                deviceInfo.versionNumber,
                deviceInfo.countryCode,
                deviceInfo.usagePage,
                deviceInfo.usage,
                deviceInfo.maxInputReportSize,
                deviceInfo.maxOutputReportSize,
                deviceInfo.maxFeatureReportSize
            );
        }

        /// <summary>
        /// Reads a feature report into an unmanaged buffer, retrying while no bytes are read. With
        /// retryCount 2 there are up to three reads: the count drops to 1, 0 and then -1 before the
        /// loop exits. It returns a copy of exactly bytesRead bytes, or null on a non-positive
        /// length, on failure or on any exception.
        /// </summary>
        public byte[] GetHidFeatureData(byte reportId, int reportLength, int timeoutMs, int retryCount) {
            if(reportLength <= 0) return null;
            IntPtr buffer = IntPtr.Zero;
            try {
                buffer = Marshal.AllocHGlobal(reportLength);
                if(buffer == IntPtr.Zero) {
                    return null;
                }
                // With timeoutMs 500 the deadline is the current real time plus 0.5 s. A timeoutMs
                // of 0 or less disables the deadline check below, leaving only retryCount as the
                // limit.
                double timeoutEnd = ReInput.realTime + ((double)timeoutMs * 0.001);
                int bytesRead = 0;
                do {
                    bytesRead = deviceInfo.GetFeatureReport(HidPropertyKeys.IOHIDReportType.kIOHIDReportTypeFeature, reportId, buffer, reportLength);
                    retryCount--;

                    if(timeoutMs > 0 && bytesRead <= 0 && ReInput.realTime >= timeoutEnd) {
                        // Time is up and we've failed.
                        return null;
                    }
                } while(bytesRead <= 0 && retryCount >= 0);
                if(bytesRead <= 0) return null; // try failed
                byte[] ret = new byte[bytesRead]; // yes I need to allocate on each call.
                Marshal.Copy(buffer, ret, 0, bytesRead);
                return ret;
            } catch(Exception) {
                return null;
            } finally {
                // Runs on every exit, including the early null returns, so the buffer is always
                // freed.
                if(buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
            }
        }

        public bool ReadSync(IntPtr buffer, int bytesToRead, int timeoutMs) {
            return deviceInfo.ReadSync(buffer, bytesToRead, timeoutMs);
        }

        public void WriteAsync(HidOutputReport outputReport, int timeoutMs) {
            deviceInfo.WriteAsync(outputReport, timeoutMs);
        }

        public bool WriteSync(HidOutputReport outputReport, int timeoutMs) {
            return deviceInfo.WriteSync(outputReport, timeoutMs);
        }
    }

    /// <summary>
    /// Holds a retained IOKit object reference together with its vendor and product IDs; Dispose
    /// releases the reference once.
    /// </summary>
    private sealed class IoHidDeviceHandle : IDisposable {

        IntPtr _handle;
        ushort _vendorId;
        ushort _productId;
        bool _disposed;

        public IntPtr Handle { get { return _handle; } }
        public ushort VendorId { get { return _vendorId; } }
        public ushort ProductId { get { return _productId; } }

        /// <summary>
        /// Returns null instead of throwing when the handle is zero or the retain fails.
        /// </summary>
        public static IoHidDeviceHandle CreateIoHandle(IntPtr handle, ushort vendorId, ushort productId) {
            try {
                return new IoHidDeviceHandle(handle, vendorId, productId);
            } catch(Exception) {
                return null; // handle is invalid, exception means couldn't retain
            }
        }

        IoHidDeviceHandle(IntPtr handle, ushort vendorId, ushort productId) {
            if(handle == IntPtr.Zero) throw new ArgumentNullException();
            _handle = handle;
            _productId = productId;
            _vendorId = vendorId;
            if(handle != IntPtr.Zero) {
                // A nonzero result from IOObjectRetain is treated as failure; the throw makes
                // CreateIoHandle return null.
                if(IOKitNative.IOObjectRetain(handle) != 0) {
                    throw new Exception();
                }
            }
        }

        void Dispose(bool disposing) {
            if(_disposed) return;

            // If we're disposing, we can release unmanaged.
            if(disposing && _handle != IntPtr.Zero) {
                try {
                    IOKitNative.IOObjectRelease(_handle);
                } catch {
                } finally {
                    // The handle is cleared even if the release throws, so a later Dispose cannot
                    // release it again.
                    _handle = IntPtr.Zero;
                }
            }
            _disposed = true;
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes every non-null item, then empties the collection.
        /// </summary>
        public static void DisposeAll(ICollection<IoHidDeviceHandle> collection) {
            if(collection == null) return;
            foreach(IoHidDeviceHandle item in collection) {
                if(item == null) continue;
                item.Dispose();
            }
            collection.Clear();
        }
    }

    /// <summary>
    /// One queued device notification. The queues are already split by kind, and RefreshJoysticks
    /// reads only DeviceHandle.
    /// </summary>
    struct PendingDeviceEvent {
        public bool IsAttach;
        public IntPtr DeviceHandle;

        public PendingDeviceEvent(bool isAttach, IntPtr deviceHandle) {
            this.IsAttach = isAttach;
            this.DeviceHandle = deviceHandle;
        }
    }
}

#pragma warning restore 0219
#pragma warning restore 0162
#pragma warning restore 0168
#pragma warning restore 0414
