/*
 * Keeps the current set of HID game controllers and forwards their input changes to callbacks
 * supplied by the owner. RefreshJoysticks runs the discovery path: FindHidDevices gathers and
 * de-duplicates joystick, gamepad and multi-axis devices, BuildJoystickList reuses devices it
 * already holds or wraps new ones via CreateJoystick, and SetJoysticks stores the sorted result.
 * Each new device reports changes back through the ElementValueChanged_ methods, which pass them
 * to the element callback with a numeric kind code. The joysticks array and joystickCount are
 * updated together, and ClearJoysticks disposes every held device on explicit disposal.
 */
using System;
using System.Collections.Generic;
sealed partial class HidJoystickManager : IDisposable, IJoystickValueListener {
/// <summary>
/// Identifies one logical device within an IOKit service, so one service can contribute several
/// devices without being counted twice.
/// </summary>
struct DeviceServiceEntry {
public uint ServiceId;
public int DeviceIndex;
public DeviceServiceEntry (uint deviceSvc, int logicalDeviceIndex) { ServiceId = deviceSvc;
DeviceIndex = logicalDeviceIndex; } }
Device[] joysticks;
public Device[] Joysticks { get { return joysticks;
} }
int joystickCount;
public int JoystickCount { get { return joystickCount;
} }
readonly bool useCustomDrivers;
/// <summary>
/// Only stores the flag and callbacks; devices are found on the first RefreshJoysticks call, so
/// Joysticks stays null until then.
/// </summary>
public HidJoystickManager (bool useCustomDrivers, ElementValueChangedHandler joystickElementChangedCallback, AttachedCallback joystickAttachedCallback, UpdateCallback joystickDetachedCallback) { 
this.useCustomDrivers = useCustomDrivers;
elementChangedCallback = joystickElementChangedCallback;
attachedCallback = joystickAttachedCallback;
detachedCallback = joystickDetachedCallback; }
ElementValueChangedHandler elementChangedCallback;
AttachedCallback attachedCallback;
UpdateCallback detachedCallback;
public void RefreshJoysticks () { try {
List<Device> deviceList = BuildJoystickList ();
Device[] listToUpdate = joysticks != null ? joysticks : new Device[0];
List<Device> updatedList = new List<Device>();
// A device found in the previous array already listens for input; only new ones are given this
// manager as listener and started.
foreach (Device i in deviceList) { Device joy = i;
bool exists = false; foreach (Device b in listToUpdate) {
if ((object) joy == (object) b) { exists = true; break; } }
if (!exists) { joy.SetElementChangedDelegate (this);
joy.StartListening (); }
updatedList.Add (joy); }
// Any previous device missing from the fresh list is treated as removed and disposed here, before
// the new array replaces the old one.
for (int joySlotIndex = 0;
joySlotIndex < listToUpdate.Length;
joySlotIndex++) { Device joy = listToUpdate[joySlotIndex];
if (joy == null) continue;
bool found = false; foreach (Device j in updatedList) {
if ((object) j == (object) joy) {
found = true;
break; } }
if (!found) { joy.Dispose (); } }
updatedList.Sort (Device.CompareDevices);
// Any exception ends the refresh and is only logged, so the previous joystick array stays as it
// was.
SetJoysticks (updatedList.ToArray ()); } catch (Exception) { Rewired.Logger.LogError ("Encountered an exception during joystick refresh!");
} }
/// <summary>
/// Bounded by joystickCount, which SetJoysticks keeps equal to the array length, so null slots are
/// the only gaps to skip.
/// </summary>
public void UpdateJoystickValues () { for (int i = 0;
i < joystickCount;
i++) { Device d = joysticks[i];
if (d == null) continue;
d.UpdateValueOfAllElements (); }
}
public void RaiseJoystickAttached () { var del = attachedCallback;
if (del != null) del (); }
public void RaiseJoystickDetached () { var del = detachedCallback;
if (del != null) del (); }
/// <summary>
/// Kind codes sent to the callback are 0 for X, 1 for Y, 2 for other axes, 3 for POV and 4 for
/// buttons; for X and Y the value sits in the third argument, while for the rest the index comes
/// third and the value fourth.
/// </summary>
public void ElementValueChanged_XAxis(HidElement2 sender, int value, int time) { var del = elementChangedCallback;
if (del != null) del (sender, 0, value, 0, time); }
public void ElementValueChanged_YAxis(HidElement2 sender, int value, int time) { var del = elementChangedCallback;
if (del != null) del (sender, 1, value, 0, time); }
public void ElementValueChanged_OtherAxis(HidElement2 sender, int axisIndex, int value, int time) { var del = elementChangedCallback;
if (del != null) del (sender, 2, axisIndex, value, time); }
public void ElementValueChanged_Pov(HidElement2 sender, int povIndex, int value, int time) { var del = elementChangedCallback;
if (del != null) del (sender, 3, povIndex, value, time); }
public void ElementValueChanged_Button(HidElement2 sender, int buttonIndex, int time) { var del = elementChangedCallback;
if (del != null) del (sender, 4, 0, buttonIndex, time); }
/// <summary>
/// Matches on InstanceGuid: a device already held is kept as the same object, and the freshly
/// opened native handle for it is disposed so it is not held twice.
/// </summary>
List<Device> BuildJoystickList () { List<Device> deviceList = new List<Device>();
List<NativeHidDevice> foundDevices = FindHidDevices ();
for (int i = foundDevices.Count-1;
i >= 0;
--i) { NativeHidDevice hidDevice = foundDevices[i];
if (hidDevice == null) continue;
int deviceListIndex = IndexOfJoystick (joysticks, hidDevice.InstanceGuid);
if (deviceListIndex >= 0) { hidDevice.Dispose ();
foundDevices.RemoveAt (i);
deviceList.Add (joysticks[deviceListIndex]);
continue; }
Device device = CreateJoystick (hidDevice);
if (device != null) { deviceList.Add (device);
continue; }
// Reached when CreateJoystick returns null, so unsupported devices release their native handle
// straight away.
hidDevice.Dispose ();
foundDevices.RemoveAt (i); }
deviceList.Sort (Device.CompareDevices);
return deviceList;
}
List<NativeHidDevice> FindHidDevices () {
// Uses HID usage page 1 (Generic Desktop) with usages 4, 5 and 8, the standard joystick, gamepad
// and multi-axis controller usages.
ControllerIgnoreList.TriggerInitialization ();
List<NativeHidDevice> joystickDevices = GetDevicesByUsage (1u, 4u, false);
List<NativeHidDevice> gamepadDevices = GetDevicesByUsage (1u, 5u, false);
List<NativeHidDevice> multiAxisDevices = GetDevicesByUsage (1u, 8u, false);
List<NativeHidDevice> foundDevices = new List<NativeHidDevice> (joystickDevices.Count + gamepadDevices.Count + multiAxisDevices.Count);
List<DeviceServiceEntry> deviceIds = new List<DeviceServiceEntry>();
// The same deviceIds list is shared across the three calls, in this order, so a device reported
// under several usages is kept only in the first list it appears in, joystick before gamepad
// before multi-axis.
RemoveDuplicateDevices (joystickDevices, deviceIds);
RemoveDuplicateDevices (gamepadDevices, deviceIds);
RemoveDuplicateDevices (multiAxisDevices, deviceIds);
for (int i = 0;
i < joystickDevices.Count;
i++) { if (joystickDevices[i] == null) continue;
foundDevices.Add (joystickDevices[i]); }
for (int i = 0;
i < gamepadDevices.Count;
i++) { if (gamepadDevices[i] == null) continue;
foundDevices.Add (gamepadDevices[i]); }
for (int i = 0;
i < multiAxisDevices.Count;
i++) { if (multiAxisDevices[i] == null) continue;
foundDevices.Add (multiAxisDevices[i]); }
foundDevices.Sort (NativeHidDevice.CompareDevices);
return foundDevices;
}
/// <summary>
/// Runs from the end, so within one list the entry with the highest index is recorded first and any
/// lower-index entry with the same ServiceId and LogicalIndex is disposed and removed; for example,
/// indices 0 and 2 matching keeps 2.
/// </summary>
static void RemoveDuplicateDevices (List<NativeHidDevice> deviceList, List<DeviceServiceEntry> deviceIds) { for (int i = deviceList.Count - 1;
i >= 0;
--i) { if (deviceList[i] == null) continue;
if (deviceIds.FindIndex(entry => entry.ServiceId == deviceList[i].ServiceId && entry.DeviceIndex == deviceList[i].LogicalIndex) >=
0) { deviceList[i].Dispose ();
deviceList.RemoveAt (i); continue;
}
deviceIds.Add (new DeviceServiceEntry (deviceList[i].ServiceId, deviceList[i].LogicalIndex)); } }
List<NativeHidDevice> GetMatchingDevices (IntPtr mainPort, uint vendorId, uint productId, bool strictProductIdCheck) { uint searchIterator = 0;
List<NativeHidDevice> result = new List<NativeHidDevice>();
try {
IoKitInterop.IOServiceGetMatchingServices (0, mainPort, out searchIterator);
if (searchIterator == 0) return new List<NativeHidDevice>();
uint deviceIter;
while ((deviceIter = IoKitInterop.IOIteratorNext (searchIterator)) != 0) { try { AddServiceDevices (deviceIter, vendorId, productId, strictProductIdCheck, result);
} catch { }
IoKitInterop.IOObjectRelease (deviceIter);
}
result.Sort (NativeHidDevice.CompareDevices); } finally { if (searchIterator != 0) IoKitInterop.IOObjectRelease (searchIterator);
}
return result; }
void AddServiceDevices (uint service, uint usagePage, uint usage, bool strict, List<NativeHidDevice> results) { if (results == null) results = new List<NativeHidDevice>();
// Index -1 opens the service as a whole; it is used only to filter and list elements, and the
// finally block always disposes it.
NativeHidDevice device = NativeHidDevice.Create (service, -1);
if (device == null) return;
try {
if (device.Kind == 0) {
if (strict && device.LocationId == 0) return;
if (ControllerIgnoreList.IsIgnoredDevice ((ushort) device.VendorId, (ushort) device.ProductId)) return;
}
bool anyUsable = false;
List<NativeHidDevice> children = new List<NativeHidDevice>();
for (int index = 0;
index < device.ElementCount;
index++) { HidElement element = device.Elements[index];
if (element.Usage.UsagePage != usagePage) continue;
if (element.Usage.Usage != usage) continue;
NativeHidDevice child = NativeHidDevice.Create (service, index);
if (child == null) continue;
children.Add (child);
anyUsable |= child.IsUsable; }
// Children are kept only if at least one is usable, and then only the usable ones; unusable
// children are disposed either way.
if (anyUsable) { foreach (NativeHidDevice c in children) {
if (c.IsUsable) results.Add (c);
else c.Dispose ();
}
} else { foreach (NativeHidDevice c in children) {
c.Dispose (); }
}
} finally { device.Dispose ();
}
}
Device CreateJoystick (NativeHidDevice hidDevice) { if (hidDevice == null) return null;
// A device counts as a joystick when its primary usage page is 1 and the Generic Desktop filter
// accepts its primary usage; anything else is only tried through a custom driver.
bool notJoystick = !(hidDevice.PrimaryUsagePage == 1 && HidUsageFilter.GenericDesktop.IsJoystick (hidDevice.PrimaryUsage));
if (notJoystick && !useCustomDrivers) return null;
try {
if (useCustomDrivers) { var driverId = Rewired.HID.Drivers.HIDDeviceDriver.FindDriverId (hidDevice.VendorId, hidDevice.ProductId);
if (driverId >= 0) { Rewired.HID.HidOutputReportHandler outputReportHandler = new Rewired.HID.HidOutputReportHandler (hidDevice.WriteOutputReport);
hidDevice.Mode = NativeHidDevice.DeviceMode.Output;
var driver = Rewired.HID.Drivers.HIDDeviceDriver.GetDriver (driverId, new Rewired.HID.Drivers.HIDDeviceDriver.InitArgs (Rewired.ReInput.configVars.updateLoop, hidDevice.ConnectionType, 65535, -65535, -1, 4500, hidDevice.InputReportSize, hidDevice.OutputReportSize, hidDevice.WriteOutputReport, outputReportHandler.WriteReport));
if (driver != null) { AnalogJoystick dv = AnalogJoystick.Create (hidDevice, driver, outputReportHandler);
if (dv != null) return dv;
// Failing to wrap a device that has a driver is thrown into the empty catch below, so the code
// falls back to a driverless ExtendedJoystick.
throw new Exception (); } }
if (notJoystick) return null;
}
} catch { }
// Output mode was set only for the driver path; if that path did not return, the device is put
// back into input mode before the plain wrapper is built.
if (hidDevice.Mode == NativeHidDevice.DeviceMode.Output) { hidDevice.Mode = NativeHidDevice.DeviceMode.Input;
}
ExtendedJoystick driverlessDevice = ExtendedJoystick.Create (hidDevice);
return driverlessDevice;
}
void SetJoysticks (Device[] list) {
// Compares references only, so passing the same array again leaves joystickCount unchanged.
if (joysticks == list) return;
joysticks = list;
joystickCount = Joysticks.Length;
}
int IndexOfJoystick (Device[] list, Guid instanceGuid) { if (list == null) return -1;
for (int i = 0;
i < list.Length;
i++) {
if (list[i] != null && list[i].InstanceGuid == instanceGuid) return i; }
return -1;
}
void ClearJoysticks () { for (int i = 0;
i < joystickCount;
i++) { if (joysticks[i] != null) {
joysticks[i].Dispose ();
} }
joysticks = null;
joystickCount = 0;
}
~HidJoystickManager () { Dispose (false); }
public void Dispose () { Dispose (true);
GC.SuppressFinalize(this); }
bool disposed;
/// <summary>
/// The finalizer passes false, so held devices are disposed only through the public Dispose; either
/// way the flag makes later calls return at once.
/// </summary>
void Dispose (bool disposing) { if (disposed) return;
if (disposing) { ClearJoysticks (); }
disposed = true; }
}
