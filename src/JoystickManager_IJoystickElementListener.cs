/*
 * Keeps the list of connected HID game controllers on macOS by querying IOKit for generic-desktop
 * joystick, gamepad and multi-axis devices and wrapping each one in a controller object.
 * RefreshJoysticks goes through EnumerateJoysticks, GetDevices, FindMatchingDevices and AddDevices
 * to build device objects, then CreateJoystick picks a custom or generic driver for each.
 * Controllers already held in the joysticks array are matched by DeviceGuid and reused, so only
 * newly seen ones are hooked up and only vanished ones are disposed. Each controller reports input
 * back through the IJoystickElementListener methods, which forward it to a single callback with a
 * numeric element-type code.
 */
using System;
using System.Collections.Generic;
using Rewired;
using Rewired.Utils;
using Rewired.Utils.Interfaces;
using Rewired.Platforms.Custom;
using Rewired.Platforms;

internal sealed partial class JoystickManager : IDisposable, IJoystickElementListener {

    /// <summary>
    /// Current controllers sorted by index; null until the first successful refresh and again after
    /// disposal.
    /// </summary>
    HidController[] joysticks;
    /// <summary>
    /// Mirrors joysticks.Length; DisposeJoysticks loops up to this count, so it must be set
    /// together with the array.
    /// </summary>
    int joystickCount;
    readonly bool useCustomDrivers;
    ElementValueChangedHandler joystickElementChangedCallback;
    DeviceAttachedHandler joystickAttachedCallback;
    UpdateCallback joystickDetachedCallback;
    bool _didDispose;

    public HidController[] Joysticks {
        get {
            return joysticks;
        }
    }

    public int JoystickCount {
        get {
            return joystickCount;
        }
    }

    public JoystickManager(bool useCustomDrivers, ElementValueChangedHandler joystickElementChangedCallback, DeviceAttachedHandler joystickAttachedCallback, UpdateCallback joystickDetachedCallback) {
        this.useCustomDrivers = useCustomDrivers;
        this.joystickElementChangedCallback = joystickElementChangedCallback;
        this.joystickAttachedCallback = joystickAttachedCallback;
        this.joystickDetachedCallback = joystickDetachedCallback;
    }

    /// <summary>
    /// Exceptions are logged and swallowed; the previous array then stays in place. This method
    /// does not raise the attached or detached callbacks itself.
    /// </summary>
    public void RefreshJoysticks() {
        try {
            List<HidController> enumeratedJoysticks = EnumerateJoysticks();
            HidController[] currentJoysticks = joysticks;
            if (currentJoysticks == null) currentJoysticks = new HidController[0];

            HidController joystick;
			List<HidController> newJoysticks = new List<HidController>();
            foreach (HidController enumeratedJoystick in enumeratedJoysticks) {
				newJoysticks.Add(enumeratedJoystick);
                // Here found ends up true only when the controller is not already in the current
                // array, meaning it is new and still needs its listener and input started.
                bool found = true;
                for (int i = 0; i < currentJoysticks.Length; i++) {
                    joystick = currentJoysticks[i];
                    // Reference equality works because EnumerateJoysticks returns the existing
                    // object for a device it already knows, rather than a fresh one.
                    if (enumeratedJoystick == joystick) {
                        found = false;
                        break;
                    }
                }
                if (found) {
                    enumeratedJoystick.SetElementChangedDelegate(this);
                    enumeratedJoystick.StartListening();
                }
            }

            // Any old controller missing from the new enumeration has been unplugged and is
            // disposed here.
            for (int i = 0; i < currentJoysticks.Length; i++) {
                joystick = currentJoysticks[i];
                if (joystick == null) continue;

                bool found = false;
                foreach (HidController enumeratedJoystick in enumeratedJoysticks) {
                    if (enumeratedJoystick == joystick) {
                        found = true;
                        break;
                    }
                }
                if (found) continue;
                joystick.Dispose();
            }

			newJoysticks.Sort(new System.Comparison<HidController>(HidController.CompareByIndex));
            SetJoysticks(newJoysticks.ToArray());
        } catch(Exception) {
            Rewired.Logger.LogError("Encountered an exception during joystick refresh!");
        }
    }

    public void RaiseAttached() {
        if (joystickAttachedCallback != null) joystickAttachedCallback();
    }

    public void RaiseDetached() {
        if (joystickDetachedCallback != null) joystickDetachedCallback();
    }

    /// <summary>
    /// Each handler passes a fixed code as the second callback argument: 0 for X, 1 for Y, 2 for
    /// other axes, 3 for POV, 4 for buttons.
    /// </summary>
    public void ElementValueChanged_XAxis(HidDeviceReport element, int index, int value) {
        if (joystickElementChangedCallback != null) joystickElementChangedCallback(element, 0, index, 0, value);
    }

    public void ElementValueChanged_YAxis(HidDeviceReport element, int index, int value) {
        if(joystickElementChangedCallback != null) joystickElementChangedCallback(element, 1, index, 0, value);
    }

    public void ElementValueChanged_OtherAxis(HidDeviceReport element, int index, int axisIndex, int value) {
        if (joystickElementChangedCallback != null) joystickElementChangedCallback(element, 2, index, axisIndex, value);
    }

    public void ElementValueChanged_Pov(HidDeviceReport element, int index, int axisIndex, int value) {
        if (joystickElementChangedCallback != null) joystickElementChangedCallback(element, 3, index, axisIndex, value);
    }

    public void ElementValueChanged_Button(HidDeviceReport element, int index, int value) {
        // For buttons the index is passed in the fourth position, and the third argument is 0.
        if (joystickElementChangedCallback != null) joystickElementChangedCallback(element, 4, 0, index, value);
    }

    List<HidController> EnumerateJoysticks() {
        var retVal = new List<HidController>();

        List<MacHidDevice> hidDevices = GetDevices();

        // Walking backwards lets RemoveAt(j) run without shifting the entries that are still to be
        // visited.
        for (int j = hidDevices.Count - 1; j >= 0; j--) {
            var hidDevice = hidDevices[j];
            // Skip devices that could not be created
            if (hidDevice == null) {
                continue;
            }

            // Reuse the joystick already created for this device
            int index = FindJoystickIndex(joysticks, hidDevice.DeviceGuid);
            if (index >= 0) {
                // The freshly created device object is a duplicate of the one the existing
                // controller holds, so it is released and the old controller is kept.
                hidDevice.Dispose();
                hidDevices.RemoveAt(j);
                retVal.Add(joysticks[index]);
                continue;
            }

            HidController joy = CreateJoystick(hidDevice);
            if (joy != null) {
                retVal.Add(joy);
            } else {
                // Don't need the device any more
                hidDevice.Dispose();
                hidDevices.RemoveAt(j);
            }
        }

		retVal.Sort(new System.Comparison<HidController>(HidController.CompareByIndex));
        return retVal;
    }

    List<MacHidDevice> GetDevices() {
        GamepadIgnoreList.Initialize();

        // Get all known devices
        List<MacHidDevice> joystickDevices = FindDevicesByUsage(1u, 4u, true);
        // Usage page 1 is HID Generic Desktop; usages 4, 5 and 8 are joystick, gamepad and
        // multi-axis controller.
        List<MacHidDevice> gamepadDevices = FindDevicesByUsage(1u, 5u, true);
        List<MacHidDevice> multiAxisDevices = FindDevicesByUsage(1u, 8u, true);

        // Drop devices that were already found under another usage
        List<uint> serviceIds = new List<uint>();
        for (int i = joystickDevices.Count - 1; i >= 0; i--) {
            if (joystickDevices[i] == null) continue;
            if (serviceIds.Contains(joystickDevices[i].ServiceId)) {
                joystickDevices[i].Dispose();
                joystickDevices.RemoveAt(i);
                continue;
            }
            serviceIds.Add(joystickDevices[i].ServiceId);
        }
        for (int i = gamepadDevices.Count - 1; i >= 0; i--) {
            if (gamepadDevices[i] == null) continue;
            if (serviceIds.Contains(gamepadDevices[i].ServiceId)) {
                gamepadDevices[i].Dispose();
                gamepadDevices.RemoveAt(i);
                continue;
            }
            serviceIds.Add(gamepadDevices[i].ServiceId);
        }
        for (int i = multiAxisDevices.Count - 1; i >= 0; i--) {
            if (multiAxisDevices[i] == null) continue;
            if (serviceIds.Contains(multiAxisDevices[i].ServiceId)) {
                multiAxisDevices[i].Dispose();
                multiAxisDevices.RemoveAt(i);
                continue;
            }
            serviceIds.Add(multiAxisDevices[i].ServiceId);
        }

        List<MacHidDevice> retVal = new List<MacHidDevice>(joystickDevices.Count + gamepadDevices.Count + multiAxisDevices.Count);
        {
            for (int i = 0; i < joystickDevices.Count; i++) {
                if (joystickDevices[i] == null) continue;
                // First add joysticks
                retVal.Add(joystickDevices[i]);
            }
            for (int i = 0; i < gamepadDevices.Count; i++) {
                if (gamepadDevices[i] == null) continue;
                // Then gamepads
                retVal.Add(gamepadDevices[i]);
            }
            for (int i = 0; i < multiAxisDevices.Count; i++) {
                if (multiAxisDevices[i] == null) continue;
                // Then multi-axis controllers
                retVal.Add(multiAxisDevices[i]);
            }
        }
        // The final order comes from CompareDevices, not from the order in which the three lists
        // were appended.
        retVal.Sort(new System.Comparison<MacHidDevice>(MacHidDevice.CompareDevices));
        return retVal;
    }

    List<MacHidDevice> FindMatchingDevices(IntPtr matching, bool isJoystickSearch) {
        uint iOIteratorHandle = 0u; // IOIterator
        try {
            // A zero handle after this call means no iterator was obtained, and an empty list is
            // returned.
            MacIOKitNative.IOServiceGetMatchingServices(0u, matching, out iOIteratorHandle);
            if (iOIteratorHandle == 0u) return new List<MacHidDevice>();

            uint iOHIDUsage;
            List<MacHidDevice> deviceList = new List<MacHidDevice>();
            // IOIteratorNext returns 0 once the iterator is exhausted, which ends the loop.
            while ((iOHIDUsage = MacIOKitNative.IOIteratorNext(iOIteratorHandle)) > 0u) {
                try {
                    // A failure on one service is ignored so the rest are still enumerated, and
                    // the service object is still released below.
                    AddDevices(iOHIDUsage, isJoystickSearch, deviceList);
                } catch { }
                MacIOKitNative.IOObjectRelease(iOHIDUsage);
            }
            deviceList.Sort(new System.Comparison<MacHidDevice>(MacHidDevice.CompareDevices));
            return deviceList;
        } finally {
            // Released in finally so the iterator is freed on both the normal path and the
            // exception path.
            if (iOIteratorHandle != 0u) MacIOKitNative.IOObjectRelease(iOIteratorHandle);
        }
    }

    void AddDevices(uint hIDDeviceHandle, bool isJoystickSearch, List<MacHidDevice> results) {
        // A null list is swapped for a new local one, so the devices found are not returned to the
        // caller.
        if (results == null) results = new List<MacHidDevice>();

        MacHidDevice device1 = MacHidDevice.Create(hIDDeviceHandle, 0);
        if (device1 == null) return;

        // The location and ignore-list filters apply only when ControllerKind is 0.
        if (device1.ControllerKind == 0) {
            if (isJoystickSearch && device1.LocationId == 0) return;
            if (GamepadIgnoreList.IsIgnoredDevice((ushort)device1.VendorId, (ushort)device1.ProductId)) return;
        }

        List<MacHidDevice> list = new List<MacHidDevice>();
        bool hasElements = false;
        list.Add(device1);
        hasElements |= device1.HasElements;
        // Logical device 0 was created above; the loop adds the rest. Indexes whose Create returns
        // null are skipped.
        for (int i = 1; i < device1.LogicalDeviceCount; i++) {
            var device2 = MacHidDevice.Create(hIDDeviceHandle, i);
            if (device2 == null) continue;
            list.Add(device2);
            hasElements |= device2.HasElements;
        }
        // All logical devices are added together, or none if none of them has elements.
        if (hasElements) {
            foreach (var hIDDevice in list) {
                results.Add(hIDDevice);
            }
        }
    }

    HidController CreateJoystick(MacHidDevice device) {
        if (device == null) return null;

        bool isJoystick = device.PrimaryUsagePage == 1 && UsageComparer.GenericDesktop.IsJoystick(device.PrimaryUsage);

        // A device that is not a joystick is only kept when a custom driver may claim it.
        if (!isJoystick && !useCustomDrivers) return null; // not a joystick and custom drivers are not in use

        // Create driver, if a custom driver exists for this device
        try {
            if (useCustomDrivers) {
                int driverId = Rewired.HID.Drivers.HIDDeviceDriver.FindDriverId(device.VendorId, device.ProductId);
                if (driverId >= 0) {
                    var outputReportHandler = new Rewired.HID.HidOutputReportHandler(device.WriteOutputReport);
                    // The device is put in Output mode before the driver is built; the generic
                    // path below switches it back to Input.
                    device.Mode = MacHidDevice.DeviceMode.Output;
                    var driver = Rewired.HID.Drivers.HIDDeviceDriver.GetDriver(driverId, new Rewired.HID.Drivers.HIDDeviceDriver.InitArgs(Rewired.ReInput.configVars.updateLoop, device.ConnectionType, 65535, -65535, -1, 4500, device.MaxInputReportSize, device.MaxOutputReportSize, device.WriteOutputReport, outputReportHandler.WriteReport));
                    if (driver != null) {
                        HidJoystickDriver joystick = HidJoystickDriver.Create(device, driver, outputReportHandler);
                        if (joystick != null) return joystick;
                    }
                }
                // Reached when there is no driver id, no driver or no wrapper. A joystick falls
                // through to the generic driver; anything else is rejected.
                if (!isJoystick) return null; // no custom driver found and driver device was not a joystick, so do not use this device
            }
        } catch { }
        // An exception inside the custom-driver block also ends up here, and then even a device
        // that is not a joystick gets a generic controller.
        if (device.Mode != MacHidDevice.DeviceMode.Input)
            device.Mode = MacHidDevice.DeviceMode.Input;

        // Create generic driver
        HidController joy = HidAxisJoystick.Create(device);
        return joy;
    }

    void SetJoysticks(HidController[] value) {
        // Assigning the same array again does nothing; otherwise the array and its count are
        // replaced together.
        if (joysticks == value) return;
        joysticks = value;
        joystickCount = joysticks.Length;
    }

    /// <summary>
    /// Linear search by DeviceGuid. Returns -1 for a null array or when there is no match, and null
    /// slots are skipped.
    /// </summary>
    int FindJoystickIndex(HidController[] joysticks, Guid hardwareGuid) {
        if (joysticks == null) return -1;
        for (int i = 0; i < joysticks.Length; i++) {
            if (joysticks[i] == null) continue;
            if (joysticks[i].DeviceGuid == hardwareGuid) return i;
        }
        return -1;
    }

    void DisposeJoysticks() {
        // Uses joystickCount rather than the array length, which is why SetJoysticks keeps the two
        // in sync.
        for (int i = 0; i < joystickCount; i++) {
            if (joysticks[i] == null) continue;
            joysticks[i].Dispose();
        }
        joysticks = null;
        joystickCount = 0;
    }

    // Dispose

    ~JoystickManager() {
        // The finalizer passes false, so it only sets the flag; controllers are disposed only
        // through an explicit Dispose call.
        Dispose(false);
    }

    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    void Dispose(bool disposing) {
        // The flag makes every later call a no-op, so calling Dispose twice will not dispose the
        // controllers twice.
        if (_didDispose) return;
        if (disposing) {
            DisposeJoysticks();
        }
        _didDispose = true;
    }
}
