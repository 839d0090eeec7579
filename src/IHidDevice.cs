/*
 * Contract for a HID device. It exposes identity and descriptor data such as ids, names, GUIDs,
 * path and usage, plus its driver and extension. It also has a lifecycle of start and stop
 * listening, updates per loop or plain, an update-finished step and disposal.
 */
using System;
using Rewired;
using Rewired.HID.Drivers;

internal interface IHidDevice
{
	uint ProductVersion { get; }
	Rewired.HID.DeviceConnectionType ConnectionType { get; }
	string ManufacturerName { get; }
	string ProductName { get; }
    int ProductId { get; }
    int VendorId { get; }
	System.Guid InstanceGuid { get; }
	System.Guid ProductGuid { get; }
	HIDDeviceDriver Driver { get; }
	Rewired.Controller.Extension Extension { get; }
	string DevicePath { get; }
	string SerialNumber { get; }
	long DeviceId { get; }
	ushort UsagePage { get; }
	ushort Usage { get; }
	long LastUpdateTime { get; }
	void Update(UpdateLoopType p0);
	void Update();
	void UpdateFinished();
	void StartListening();
	void StopListening();
	void Dispose();
}
