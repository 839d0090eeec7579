/*
 * Finds HID game controllers through IOKit, wraps each one in a JoystickBase and keeps the current
 * set as a sorted array. RefreshJoysticks drives the scan. FindJoysticks takes candidate devices
 * from FindUsageKVPs, which queries three Generic Desktop usages, drops duplicates and merges the
 * results. A device whose product GUID and LastUpdateTime match an existing joystick is released
 * and the existing joystick is reused; any other device goes through CreateJoystick. New joysticks
 * report element changes back to this manager, which forwards them to one callback with an element
 * kind from 0 to 4. Dispose releases every joystick.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using Rewired;
using Rewired.HID;
using Rewired.HID.Drivers;

internal sealed partial class JoystickManager2 : IDisposable, IElementChangeListener {

    #region Constants

    /// <summary>
    /// Usage page and usage IDs from the HID Generic Desktop page: joystick 0x04, gamepad 0x05,
    /// multi-axis controller 0x08.
    /// </summary>
    private const uint kIOHIDDeviceUsagePageGenericDesktop = 1;
    private const uint kIOHIDUsageGDJoystick = 4;
    private const uint kIOHIDUsageGDGamePad = 5;
    private const uint kIOHIDUsageGDMultiAxisController = 8;

    #endregion

    #region Fields

    /// <summary>
    /// Replaced as a whole by SetJoysticks. It is null before the first refresh and after
    /// RemoveAllJoysticks, and in both cases _joystickCount is 0.
    /// </summary>
    private JoystickBase[] _joysticks;
    private int _joystickCount;
    /// <summary>
    /// When true, CreateJoystick looks up a device-specific driver first, and a device outside the
    /// joystick usages is accepted if a driver is found.
    /// </summary>
    private readonly bool _useCustomDrivers;
    private JoystickElementChangedCallback _joystickElementChangedCallback;
    private NotificationCallback _joystickAttachedCallback;
    private VoidCallback _joystickDetachedCallback;
    private bool _disposed;

    #endregion

    #region Public Properties

    /// <summary>
    /// Returns the live array reference, which is null until the first refresh.
    /// </summary>
    public JoystickBase[] Joysticks {
        get { return _joysticks; }
    }

    public int JoystickCount {
        get { return _joystickCount; }
    }

    #endregion

    #region Constructors

    /// <summary>
    /// Only stores settings; no device scan happens until RefreshJoysticks is called. Any callback
    /// may be null, because every raise and forward method checks before invoking.
    /// </summary>
    public JoystickManager2(bool useCustomDrivers, JoystickElementChangedCallback joystickElementChangedCallback, NotificationCallback joystickAttachedCallback, VoidCallback joystickDetachedCallback) {
        this._useCustomDrivers = useCustomDrivers;
        this._joystickElementChangedCallback = joystickElementChangedCallback;
        this._joystickAttachedCallback = joystickAttachedCallback;
        this._joystickDetachedCallback = joystickDetachedCallback;
    }

    #endregion

    #region Public Methods

    public void RefreshJoysticks() {
        try {
            List<JoystickBase> foundJoysticks = FindJoysticks();

            // On the first refresh there is no previous array, so every found joystick counts as
            // new.
            JoystickBase[] oldBaseJoysticks = _joysticks ?? new JoystickBase[0];
            List<JoystickBase> newJoysticks = new List<JoystickBase>();

            // Add new joysticks
            bool isNew;
            foreach (JoystickBase j in foundJoysticks) {
                isNew = true;
                for (int i = 0; i < oldBaseJoysticks.Length; i++) {
                    // Reference comparison works because FindJoysticks returns the existing
                    // instance for a device it matched.
                    if (oldBaseJoysticks[i] != j) continue;
                    isNew = false;
                    break;
                }
                // Only new joysticks get this manager as listener and start listening, so a reused
                // joystick is not registered twice.
                if (isNew) {
                    j.SetElementChangedDelegate(this);
                    j.StartListening();
                }
                newJoysticks.Add(j);
            }

            // Remove missing joysticks
            for (int i = 0; i < oldBaseJoysticks.Length; i++) {
                if (oldBaseJoysticks[i] == null) continue;
                bool found = false;
                foreach (JoystickBase j in newJoysticks) {
                    if (j == oldBaseJoysticks[i]) {
                        found = true;
                        break;
                    }
                }
                if (found) continue;
                // An old joystick missing from the new list is disposed here, before the array is
                // swapped.
                oldBaseJoysticks[i].Dispose();
            }

            newJoysticks.Sort(JoystickBase.CompareDevices);

            // Published last, so an exception above leaves the old array in place, although some
            // joysticks may already have been started or disposed.
            SetJoysticks(newJoysticks.ToArray());

        } catch (Exception) {
            Logger.LogError("Encountered an exception during joystick refresh!");
        }
    }

    public void UpdateJoystickValues() {
        // Polls each joystick up to _joystickCount and skips null entries.
        for (int i = 0; i < _joystickCount; i++) {
            JoystickBase j = _joysticks[i];
            if (j == null) continue;
            j.UpdateValueOfAllElements();
        }
    }

    public void RaiseJoystickAttached() {
        if (_joystickAttachedCallback != null) _joystickAttachedCallback();
    }

    public void RaiseJoystickDetached() {
        if (_joystickDetachedCallback != null) _joystickDetachedCallback();
    }

    // Axis element changed
    public void ElementValueChanged_XAxis(IJoystick joystick, int value, int time) {
        // Element kind 0; the second value slot is always 0 for axes.
        if (_joystickElementChangedCallback != null) _joystickElementChangedCallback(joystick, 0, value, 0, time);
    }

    // Axis element changed
    public void ElementValueChanged_YAxis(IJoystick joystick, int value, int time) {
        if (_joystickElementChangedCallback != null) _joystickElementChangedCallback(joystick, 1, value, 0, time);
    }

    // Axis element changed
    public void ElementValueChanged_OtherAxis(IJoystick joystick, int value, int otherValue, int time) {
        // Element kind 2 is the only axis kind that passes a second value.
        if (_joystickElementChangedCallback != null) _joystickElementChangedCallback(joystick, 2, value, otherValue, time);
    }

    // POV element changed
    public void ElementValueChanged_Pov(IJoystick joystick, int direction, int otherValue, int time) {
        // Element kind 3 carries the direction in the value slot.
        if (_joystickElementChangedCallback != null) _joystickElementChangedCallback(joystick, 3, direction, otherValue, time);
    }

    // Button element changed
    public void ElementValueChanged_Button(IJoystick joystick, int value, int time) {
        // Button, element kind 4, puts its value in the second slot and 0 in the first, the
        // reverse of the axis methods.
        if (_joystickElementChangedCallback != null) _joystickElementChangedCallback(joystick, 4, 0, value, time);
    }

    #endregion

    #region Private Methods

    private List<JoystickBase> FindJoysticks() {

        List<HidDevice> devices = FindUsageKVPs();

        List<JoystickBase> output = new List<JoystickBase>();

        // Iterates backwards so that RemoveAt does not shift entries that have not been visited
        // yet.
        for (int i = devices.Count - 1; i >= 0; i--) {
            HidDevice device = devices[i];
            if (device == null) continue;

            // A device matches a live joystick only when both the product GUID and LastUpdateTime
            // are equal.
            int index = Find(_joysticks, device.ProductGuid, device.LastUpdateTime);
            if (index >= 0) {
                // Dispose of the new device and use the existing joystick
                device.Dispose();
                devices.RemoveAt(i);
                output.Add(_joysticks[index]);
                continue;
            }

            JoystickBase joystick = CreateJoystick(device);
            if (joystick == null) {
                // A rejected device is released here because nothing else owns it.
                device.Dispose();
                devices.RemoveAt(i);
                continue;
            }
            output.Add(joystick);
        }

        // Sort our output list to make it more consistent
        output.Sort(JoystickBase.CompareDevices);
        return output;
    }

    private List<HidDevice> FindUsageKVPs() {

        // Initialized before the queries because AddServicesForDevice consults the ignore list.
        SdlDeviceFilter.Initialize();

        List<HidDevice> joysticks = FindServicesByUsage(kIOHIDDeviceUsagePageGenericDesktop, kIOHIDUsageGDJoystick, false);
        List<HidDevice> gamepads = FindServicesByUsage(kIOHIDDeviceUsagePageGenericDesktop, kIOHIDUsageGDGamePad, false);
        List<HidDevice> multiaxisControllers = FindServicesByUsage(kIOHIDDeviceUsagePageGenericDesktop, kIOHIDUsageGDMultiAxisController, false);

        // Deduplication runs in list order. Keys from the joystick list are stored first, so a
        // device also found as a gamepad or multi-axis controller keeps its joystick-list entry,
        // and the later copy is disposed and removed.
        var uuids = new List<DeviceKey>();
        AddServicesToUUIDList(joysticks, uuids);
        AddServicesToUUIDList(gamepads, uuids);
        AddServicesToUUIDList(multiaxisControllers, uuids);

        // Sized from the counts after duplicates are removed.
        List<HidDevice> output = new List<HidDevice>(joysticks.Count + gamepads.Count + multiaxisControllers.Count);

        for (int i = 0; i < joysticks.Count; i++) {
            if (joysticks[i] == null) continue;
            output.Add(joysticks[i]);
        }

        for (int i = 0; i < gamepads.Count; i++) {
            if (gamepads[i] == null) continue;
            output.Add(gamepads[i]);
        }

        for (int i = 0; i < multiaxisControllers.Count; i++) {
            if (multiaxisControllers[i] == null) continue;
            output.Add(multiaxisControllers[i]);
        }

        output.Sort(HidDevice.CompareDevices);

        return output;
    }

    private List<HidDevice> FindServicesByUsage(IntPtr matchingDictionary, uint usagePage, uint usage, bool uniqueOnly) {
        uint iterator = 0;
        List<HidDevice> output = new List<HidDevice>();

        try {
            // An iterator of 0 means the query yielded nothing, and an empty list is returned.
            IoKitNative.IOServiceGetMatchingServices(0, matchingDictionary, out iterator);
            if (iterator == 0) {
                return new List<HidDevice>();
            }

            uint deviceSvc;
            while ((deviceSvc = IoKitNative.IOIteratorNext(iterator)) != 0) {
                try {
                    // A failure on one device is swallowed, so the rest of the scan still runs,
                    // and the service handle is released either way.
                    AddServicesForDevice(deviceSvc, usagePage, usage, uniqueOnly, output);
                } catch { }
                IoKitNative.IOObjectRelease(deviceSvc);
            }

            output.Sort(HidDevice.CompareDevices);
        } finally {
            // The iterator is released even when processing throws.
            if (iterator != 0) IoKitNative.IOObjectRelease(iterator);
        }

        return output;
    }

    private void AddServicesForDevice(uint deviceSvc, uint usagePage, uint usage, bool uniqueOnly, List<HidDevice> services) {
        if (services == null) services = new List<HidDevice>();
        // Index -1 creates a probe of the whole device. It is used only for filtering and to count
        // elements, and it is always disposed in the finally block.
        HidDevice device = HidDevice.Create(deviceSvc, -1);
        if (device == null) return;
        try {
            // Kind 0 devices are filtered: with uniqueOnly, a LastUpdateTime of 0 is skipped, and
            // any vendor/product pair on the SDL ignore list is skipped.
            if (device.Kind == 0) {
                if (uniqueOnly && device.LastUpdateTime == 0L) {
                    return;
                }
                if (SdlDeviceFilter.IsIgnoredDevice((ushort)device.ProductId, (ushort)device.VendorId)) {
                    return;
                }
            }

            bool found = false;
            List<HidDevice> addServices = new List<HidDevice>();
            for (int i = 0; i < device.ElementCount; i++) {
                HidElement element = device.Elements[i];
                if (element.Usage.UsagePage != usagePage) continue;
                if (element.Usage.UsageId != usage) continue;
                // One HidDevice is created per element whose usage page and usage match, keyed by
                // that element's index.
                HidDevice addDevice = HidDevice.Create(deviceSvc, i);
                if (addDevice == null) continue;
                addServices.Add(addDevice);
                found |= addDevice.HasElements;
            }

            // If no candidate has elements, all candidates are disposed. Otherwise only the ones
            // with elements go into the list and become the caller's to dispose.
            if (!found) {
                foreach (HidDevice item in addServices) {
                    item.Dispose();
                }
                return;
            }

            foreach (HidDevice item in addServices) {
                if (!item.HasElements) {
                    item.Dispose();
                    continue;
                }
                services.Add(item);
            }
        } finally {
            device.Dispose();
        }
    }

    private JoystickBase CreateJoystick(HidDevice device) {
        if (device == null) return null;

        // Check if it's a valid usage type
        bool isInvalid = device.UsagePage != kIOHIDDeviceUsagePageGenericDesktop
                || !HidUsages.GenericDesktop.IsJoystick(device.Usage);
        // Without custom drivers, invalid devices are rejected at once.
        if (isInvalid && !_useCustomDrivers) return null;

        try { // wrapping all of this in a try/catch. Sometimes if a GUID isn't valid an exception is thrown
            if (_useCustomDrivers) {
                // Create the driver
                HIDDeviceDriver driver = null;
                HidOutputReportHandler outputHandler = null;
                HIDDeviceDriver.DriverType driverType = HIDDeviceDriver.FindDriverId(device.ProductId, device.VendorId);
                if (driverType != HIDDeviceDriver.DriverType.None) {
                    outputHandler = new HidOutputReportHandler(device.WriteOutputReport);
                    // Driver-backed devices use Reader mode; the generic path below switches to
                    // Queued.
                    device.Mode = HidDevice.DeviceMode.Reader;
                    // The final delegate lets the driver read feature reports through
                    // GetMultiFeature for this device.
                    driver = HIDDeviceDriver.GetDriver(driverType, new HIDDeviceDriver.InitArgs(ReInput.configVars.updateLoop, device.ConnectionType, 65535, -65535, -1, 4500, device.MaxInputReportSize, device.MaxOutputReportSize, device.WriteOutputReport, outputHandler.WriteReport, reportId => GetMultiFeature(device, reportId)));
                }

                if (driver != null) {
                    HidJoystick joystick = HidJoystick.Create(device, driver, outputHandler);
                    if (joystick == null) {
                        // Thrown so that the catch below skips to the generic queued path.
                        throw new Exception();
                    }
                    return joystick;
                }

                // With custom drivers on, an invalid-usage device with no driver is rejected here.
                if (isInvalid) return null; // unsupported device
            }
        } catch (Exception) {
        }

        // Generic joysticks from JoystickFactory use Queued mode; the mode is set only if it
        // differs.
        if (device.Mode != HidDevice.DeviceMode.Queued) {
            device.Mode = HidDevice.DeviceMode.Queued;
        }

        return JoystickFactory.Create(device);
    }

    private void SetJoysticks(JoystickBase[] joysticks) {
        // Only a reference check; _joystickCount always follows the new array's length.
        if (_joysticks == joysticks) return;
        _joysticks = joysticks;
        _joystickCount = _joysticks.Length;
    }

    private int GetIndex(IJoystick element) {
        if (_joysticks == null) return -1;
        // Matches by reference and returns -1 when nothing matches or no array exists.
        for (int i = 0; i < _joystickCount; i++) {
            if (_joysticks[i] == element) return i;
        }
        return -1;
    }

    /// <summary>
    /// Returns the index of the first non-null joystick whose LastUpdateTime and ProductGuid both
    /// match, or -1.
    /// </summary>
    private int Find(JoystickBase[] joysticks, Guid guid, long deviceLocationId) {
        if (joysticks == null) return -1;
        for (int i = 0; i < joysticks.Length; i++) {
            if (joysticks[i] == null) continue;
            if (joysticks[i].LastUpdateTime != deviceLocationId) continue;
            if (joysticks[i].ProductGuid != guid) continue;
            return i;
        }
        return -1;
    }

    private void ResetJoysticks() {
        // Disposes everything first, so the rescan creates a new joystick object for every device.
        RemoveAllJoysticks();
        RefreshJoysticks();
    }

    ~JoystickManager2() {
        // Dispose(false) only sets the flag; joysticks are released only through an explicit
        // Dispose.
        Dispose(false);
    }

    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing) {
        // Repeated calls do nothing after the first.
        if (_disposed) return;
        if (disposing) {
            RemoveAllJoysticks();
        }
        _disposed = true;
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Reads one feature report into an unmanaged buffer of MaxFeatureReportSize bytes and copies
    /// the byte count that GetReport returns. For example, a maximum of 64 with a 20-byte report
    /// yields a 20-byte array. It returns null on a zero buffer, a non-positive length or any
    /// exception, and the buffer is freed in every case.
    /// </summary>
    private static byte[] GetMultiFeature(HidDevice device, byte reportID) {
        byte[] output = null;
        int bufferSize = device.MaxFeatureReportSize;
        System.IntPtr buffer = IntPtr.Zero;

        try {
            buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(bufferSize);

            if (buffer == System.IntPtr.Zero) return null;

            bufferSize = device.GetReport(HidDictionaryKeys.ReportType.Feature, reportID, buffer, bufferSize);

            if (bufferSize <= 0) return null;

            output = new byte[bufferSize];

            System.Runtime.InteropServices.Marshal.Copy(buffer, output, 0, bufferSize);
            return output;

        } catch (System.Exception) {
            return null;
        } finally {
            if (buffer != System.IntPtr.Zero) System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Pairs a service value with a logical device index; AddServicesToUUIDList uses it as the
    /// deduplication key.
    /// </summary>
    private struct DeviceKey {
        public uint ServiceId;
        public int LogicalDeviceIndex;

        public DeviceKey(uint deviceSvc, int logicalDeviceIndex) {
            this.ServiceId = deviceSvc;
            this.LogicalDeviceIndex = logicalDeviceIndex;
        }
    }

    #endregion

    #region (Inner) Private Methods

    private static void AddServicesToUUIDList(List<HidDevice> services, List<DeviceKey> uuidList) {
        // Iterates backwards so removals do not skip entries. Within one list, the entry with the
        // highest index is kept and its earlier duplicates are disposed.
        for (int i = services.Count - 1; i >= 0; i--) {
            if (services[i] == null) continue;

            int index = uuidList.FindIndex(x => x.ServiceId == services[i].ProductVersion && x.LogicalDeviceIndex == services[i].LogicalDeviceIndex);
            if (index < 0) {
                uuidList.Add(new DeviceKey(services[i].ProductVersion, services[i].LogicalDeviceIndex));
                continue;
            }
            services[i].Dispose();
            services.RemoveAt(i);
        }
    }

    private void RemoveAllJoysticks() {
        // After this the array is null, so the next refresh treats every found device as new.
        for (int i = 0; i < _joystickCount; i++) {
            if (_joysticks[i] == null) continue;
            _joysticks[i].Dispose();
        }
        _joysticks = null;
        _joystickCount = 0;
    }

    #endregion
}
