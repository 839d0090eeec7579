/*
 * Finds HID joysticks, gamepads and multi-axis controllers through IOKit and wraps each one as a
 * JoystickDevice. It reports element value changes, attaches and detaches to the callbacks given
 * to the constructor. Refresh drives the work: _GetAllMatchingDevices opens and dedupes the
 * services, _GetPluggedInDevices matches them against the current joysticks by UniqueGuid or
 * builds new ones, and then devices that disappeared are disposed. The _joysticks array and
 * _joystickCount are replaced together in _AssignJoysticks. The manager passes itself to each new
 * device as its ElementChangedDelegate, so device changes come back through the
 * ElementValueChanged_ methods.
 */
using System;
using System.Collections.Generic;

internal sealed partial class HidJoystickManager : IDisposable, ElementChangedDelegate
{
    /// <summary>
    /// Stays null until the first successful Refresh; readers check _joystickCount or null before
    /// indexing.
    /// </summary>
    JoystickDevice[] _joysticks;
    /// <summary>
    /// Always set from the array length in _AssignJoysticks, and reset to 0 with the array in
    /// _Dispose.
    /// </summary>
    int _joystickCount;

    readonly bool _useCustomDrivers; // option to use or ignore custom HID joystick drivers

    ElementChangedHandler _onElementChanged;
    DeviceAttachedHandler _onJoystickAttached;
    VoidAction _onJoystickDetached;

    /// <summary>
    /// Set only by _Dispose(bool) and guards it against running twice.
    /// </summary>
    bool _disposed;

    public JoystickDevice[] Joysticks { get { return _joysticks; } }
    public int JoystickCount { get { return _joystickCount; } }

    public HidJoystickManager(
        bool useCustomDrivers,
        ElementChangedHandler joystickElementChangedCallback,
        DeviceAttachedHandler joystickAttachedCallback,
        VoidAction joystickDetachedCallback
        ) {
        this._useCustomDrivers = useCustomDrivers;
        this._onElementChanged = joystickElementChangedCallback;
        this._onJoystickAttached = joystickAttachedCallback;
        this._onJoystickDetached = joystickDetachedCallback;
    }

    public void Refresh()
    {
        try
        {
            var pluggedInDevices = _GetPluggedInDevices();
            // A null array on the first run is treated as empty, so every device found counts as
            // new.
            var previousJoysticks = _joysticks ?? new JoystickDevice[0];
            var results = new List<JoystickDevice>();
            foreach (var device in pluggedInDevices)
            {
                results.Add(device);

                // is this an already plugged in device?
                bool newDevice = true;
                // Reference comparison works because _GetPluggedInDevices reuses the existing
                // JoystickDevice instance for a known UniqueGuid.
                foreach (var j in previousJoysticks)
                {
                    if (device != j) continue;
                    newDevice = false;
                    break;
                }
                if (!newDevice) continue;

                // a new device has to be told about the element callback
                device.SetElementChangedDelegate(this);
                device.StartListening();
            }

            // dispose of unused joystick devices
            for (int i = 0; i < previousJoysticks.Length; i++)
            {
                var previouslyPluggedIn = previousJoysticks[i];
                if (previouslyPluggedIn == null) continue;

                bool stillPluggedIn = false;
                foreach (var j in results)
                {
                    if (j != previouslyPluggedIn) continue;
                    stillPluggedIn = true;
                    break;
                }
                // A previous device whose instance is not in the new results is disposed here,
                // before the array is replaced.
                if (!stillPluggedIn) previouslyPluggedIn.Dispose();
            }

            results.Sort(JoystickDevice.CompareDevices);
            _AssignJoysticks(results.ToArray());
        }
        catch (Exception)
        {
            // Any exception leaves _joysticks and _joystickCount as they were before the call.
            Rewired.Logger.LogError("Encountered an exception during joystick refresh!");
        }
    }

    public void UpdatePolling()
    {
        // Before the first Refresh the count is 0, so nothing is indexed.
        for (int i = 0; i < _joystickCount; i++)
        {
            var j = _joysticks[i];
            if (j == null) continue;
            j.UpdateValueOfAllElements();
        }
    }

    public void OnAttached()
    {
        if (_onJoystickAttached != null) _onJoystickAttached();
    }

    public void OnDetached()
    {
        if (_onJoystickDetached != null) _onJoystickDetached();
    }

    public void ElementValueChanged_XAxis(IDeviceControl joystick, int index, int value)
    {
        // Each handler passes a fixed code from 0 to 4 as the second argument to tell the element
        // types apart.
        if (_onElementChanged != null) _onElementChanged(joystick, 0, index, 0, value);
    }

    public void ElementValueChanged_YAxis(IDeviceControl joystick, int index, int value)
    {
        if (_onElementChanged != null) _onElementChanged(joystick, 1, index, 0, value);
    }

    public void ElementValueChanged_OtherAxis(IDeviceControl joystick, int index, int subIndex, int value)
    {
        if (_onElementChanged != null) _onElementChanged(joystick, 2, index, subIndex, value);
    }

    public void ElementValueChanged_Pov(IDeviceControl joystick, int index, int subIndex, int value)
    {
        if (_onElementChanged != null) _onElementChanged(joystick, 3, index, subIndex, value);
    }

    public void ElementValueChanged_Button(IDeviceControl joystick, int index, int value)
    {
        // Buttons pass 0 as the index and carry the button number in the subIndex slot.
        if (_onElementChanged != null) _onElementChanged(joystick, 4, 0, index, value);
    }

    List<JoystickDevice> _GetPluggedInDevices()
    {
        var devices = _GetAllMatchingDevices();

        var list = new List<JoystickDevice>();

        // Start index at end in order to remove from the end
        int i = devices.Count - 1;

        while (i > -1)
        {
            var axd = devices[i];
            if (axd != null)
            {
                int index = _FindDeviceIndex(_joysticks, axd.UniqueGuid);
                if (index >= 0)
                {
                    // keep the joystick that already exists for this device
                    axd.Dispose();
                    // The freshly opened HidDevice is discarded in favour of the joystick that
                    // already wraps this device.
                    devices.RemoveAt(i);
                    list.Add(_joysticks[index]);
                    i--;
                    continue;
                }

                // A null result means no joystick could be built, so the HidDevice is disposed and
                // dropped.
                var j = _GenerateActuallyExistingJoystick(axd);
                if (j == null)
                {
                    axd.Dispose();
                    devices.RemoveAt(i);
                }
                else
                {
                    list.Add(j);
                }
            }
            i--;
        }

        list.Sort(JoystickDevice.CompareDevices);
        return list;
    }

    List<HidDevice> _GetAllMatchingDevices()
    {
        HidDeviceFilter.Refresh();

        var joysticks = _GetMatchingServicesWithProperties(1u, 4u, false); // Generic Desktop: Joystick
        var gamepads = _GetMatchingServicesWithProperties(1u, 5u, false); // Generic Desktop: Game Pad
        var multiAxis = _GetMatchingServicesWithProperties(1u, 8u, false); // Generic Desktop: Multi-axis Controller

        // Remove duplicate entries.
        var uniques = new List<DeviceKey>();
        _RemoveDuplicates(joysticks, uniques);
        _RemoveDuplicates(gamepads, uniques);
        _RemoveDuplicates(multiAxis, uniques);

        var results = new List<HidDevice>(joysticks.Count + gamepads.Count + multiAxis.Count);
        for (int i = 0; i < joysticks.Count; i++)
        {
            if (joysticks[i] == null) continue;
            results.Add(joysticks[i]);
        }
        for (int i = 0; i < gamepads.Count; i++)
        {
            if (gamepads[i] == null) continue;
            results.Add(gamepads[i]);
        }
        for (int i = 0; i < multiAxis.Count; i++)
        {
            if (multiAxis[i] == null) continue;
            results.Add(multiAxis[i]);
        }

        results.Sort(HidDevice.CompareDevices);
        return results;
    }

    /// <summary>
    /// Keys are (ServiceId, LogicalDeviceIndex). Because of the backward walk, within one list the
    /// last entry wins; across calls, earlier lists win. Example: joysticks holds (7,0) and
    /// gamepads also holds (7,0), so the gamepad entry is disposed and removed.
    /// </summary>
    static void _RemoveDuplicates(List<HidDevice> devices, List<DeviceKey> uniques)
    {
        for (int i = devices.Count - 1; i >= 0; i--)
        {
            if (devices[i] == null) continue;

            int foundIndex = uniques.FindIndex(delegate (DeviceKey device)
            {
                return device.DeviceService == devices[i].ServiceId && device.LogicalDeviceIndex == devices[i].LogicalDeviceIndex;
            });

            if (foundIndex >= 0)
            {
                devices[i].Dispose();
                devices.RemoveAt(i);
            }
            else
            {
                uniques.Add(new DeviceKey(devices[i].ServiceId, devices[i].LogicalDeviceIndex));
            }
        }
    }

    List<HidDevice> _GetMatchingServices(IntPtr matchingDictionary, uint devicePage, uint deviceUsage, bool getProperties)
    {
        uint iterator = 0;
        var ms = new List<HidDevice>();

        try
        {
            // The iterator must be released in finally. A zero iterator means nothing matched, and
            // no release happens.
            IoKitNative.IOServiceGetMatchingServices(0, matchingDictionary, out iterator);
            if (iterator == 0) return new List<HidDevice>();

            uint next;
            while ((next = IoKitNative.IOIteratorNext(iterator)) != 0)
            {
                // Errors are swallowed per service, so one bad device doesn't stop the
                // enumeration. The service is still released after each attempt.
                try {
                    _GetMatchingServicesWithProperties(next, devicePage, deviceUsage, getProperties, ms);
                } catch {}
                IoKitNative.IOObjectRelease(next);
            }

            ms.Sort(HidDevice.CompareDevices);
            return ms;
        }
        finally
        {
            if (iterator != 0) IoKitNative.IOObjectRelease(iterator);
        }
    }

    void _GetMatchingServicesWithProperties(uint service, uint devicePage, uint deviceUsage, bool getProperties, List<HidDevice> outServices)
    {
        // When null is passed, results go into a local list that the caller never sees.
        if (outServices == null) outServices = new List<HidDevice>();

        // Index -1 opens the device as a whole; the children below are opened by element index.
        var parent = HidDevice.Open(service, -1);
        if (parent == null) return;

        try
        {
            if (parent.DeviceVariant == 0)
            {
                // These checks apply only when DeviceVariant is 0. A zero LocationId is rejected
                // only when getProperties is true.
                if (getProperties && parent.LocationId == 0) return;
                if (HidDeviceFilter.IsExcluded((ushort)parent.VendorId, (ushort)parent.ProductId)) return;
            }

            // Create a collection of all children matching the usage
            bool anyHasElements = false;
            var children = new List<HidDevice>();

            for (int i = 0; i < parent.ElementCount; i++)
            {
                var child = parent.Elements[i];
                // Only elements whose usage page and id match the requested pair become child
                // services.
                if (child.Usage.Page != devicePage || child.Usage.Id != deviceUsage) continue;

                var childService = HidDevice.Open(service, i);
                if (childService == null) continue;

                children.Add(childService);

                anyHasElements |= childService.HasElements;
            }

            // Children without elements are disposed either way. If no child has any elements, the
            // whole set is dropped.
            if (anyHasElements)
            {
                foreach (var childService in children)
                {
                    if (childService.HasElements) outServices.Add(childService);
                    else childService.Dispose();
                }
            }
            else // no child has elements, so none of them are usable
            {
                foreach (var childService in children)
                {
                    childService.Dispose();
                }
            }
        }
        finally
        {
            // The parent handle is always disposed; only the child services are handed out.
            parent.Dispose();
        }
    }

    JoystickDevice _GenerateActuallyExistingJoystick(HidDevice d)
    {
        if (d == null) return null;
        // A device counts as a joystick only on usage page 1 with a usage that IsJoystick accepts.
        bool notJoystick = d.PrimaryUsagePage != 1 || !HidUsageTable.GenericDesktop.IsJoystick(d.PrimaryUsage);
        if (notJoystick && !_useCustomDrivers) return null;

        try
        {
            if (_useCustomDrivers)
            {
                // Test for supported custom driver
                int driverId = Rewired.HID.Drivers.HIDDeviceDriver.FindDriverId(d.VendorId, d.ProductId);
                if (driverId >= 0) {
                    var hidDevice = new Rewired.HID.HidOutputReportHandler(d.WriteOutputReport);
                    // The device is switched to report input for the driver. It is moved back to
                    // value input below if the generic path is taken.
                    d.Mode = HidDevice.InputMode.Reports;
                    var driver = Rewired.HID.Drivers.HIDDeviceDriver.GetDriver(driverId, new Rewired.HID.Drivers.HIDDeviceDriver.InitArgs(
                        Rewired.ReInput.configVars.updateLoop,
                        d.ConnectionType,
                        ushort.MaxValue,
                        -ushort.MaxValue,
                        -1,
                        4500,
                        d.InputReportSize,
                        d.OutputReportSize,
                        d.WriteOutputReport,
                        hidDevice.WriteReport
                        )
                    );
                    if (driver != null) {
                        var j = HidJoystick2.Create(d, driver, hidDevice);
                        // The throw lands in the empty catch, so the code falls through to the
                        // generic joystick path.
                        if (j == null) throw new Exception();
                        return j;
                    }
                }

                // No driver for this device.
                // Don't fall back to a generic joystick if the device is not a joystick.
                if (notJoystick) return null;
            }
        }
        catch { }

        // No custom driver is used, so read the device by its values.
        if (d.Mode != 0) {
            d.Mode = HidDevice.InputMode.Values;
        }

        return HidJoystick.TryCreate(d); // just use a generic device
    }

    void _AssignJoysticks(JoystickDevice[] joysticks)
    {
        // Keeps the count untouched when the same array is assigned again.
        if (this._joysticks == joysticks) return; // don't assign if reference is the same
        this._joysticks = joysticks;
        this._joystickCount = Joysticks.Length;
    }

    int _GetJoystickIndex(IDeviceControl joystick)
    {
        if (_joysticks == null) return -1;
        for (int i = 0; i < _joystickCount; i++)
        {
            // Matches by reference and returns -1 when the device is not present.
            if (_joysticks[i] == joystick) return i;
        }
        return -1;
    }

    int _FindDeviceIndex(JoystickDevice[] devices, Guid guid)
    {
        // Null entries are skipped; the result is -1 for a null array or no matching guid.
        if (devices == null) return -1;
        for (int i = 0; i < devices.Length; i++)
        {
            if (devices[i] == null) continue;
            if (devices[i].UniqueGuid == guid) return i;
        }
        return -1;
    }

    void _Reset()
    {
        // Clearing _joysticks first makes Refresh treat every device as new, so each one gets the
        // delegate and starts listening again.
        _Dispose();
        Refresh();
    }

    /// <summary>
    /// Disposes every held joystick and clears the array, but leaves _disposed alone, so _Reset can
    /// reuse the manager afterwards.
    /// </summary>
    void _Dispose()
    {
        for (int i = 0; i < _joystickCount; i++)
        {
            if (_joysticks[i] == null) continue;
            _joysticks[i].Dispose();
        }
        _joysticks = null;
        _joystickCount = 0;
    }

    ~HidJoystickManager()
    {
        // Passing false skips disposing the joysticks; only the flag is set during finalization.
        _Dispose(false);
    }

    public void Dispose()
    {
        _Dispose(true);
        // The finalizer is suppressed because the joysticks have already been released.
        GC.SuppressFinalize(this);
    }

    void _Dispose(bool managed)
    {
        if (_disposed) return; // prevent multiple dispose
        if (managed) _Dispose();
        _disposed = true;
    }

    /// <summary>
    /// The identity key used by _RemoveDuplicates: a service id paired with a logical device index.
    /// </summary>
    private struct DeviceKey
    {
        public uint DeviceService;
        public int LogicalDeviceIndex;

        public DeviceKey(uint deviceSvc, int logicalDeviceIndex)
        {
            DeviceService = deviceSvc;
            LogicalDeviceIndex = logicalDeviceIndex;
        }
    }
}
