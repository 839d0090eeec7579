/*
 * Vendor, product and version numbers of a device, with its native handle.
 */
using System;

internal struct DeviceIdentity
{
	public uint VendorId;

	public uint ProductId;

	public uint VersionNumber;

	public IntPtr DeviceHandle;
}
