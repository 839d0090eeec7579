/*
 * Fixed-layout device record meant for marshalling from native memory; its FourBytes fields are
 * opaque four-byte blocks.
 */
using System;
using System.Runtime.InteropServices;
using Object = UnityEngine.Object;

namespace Rewired.Platforms.OSX {
using Utils;

internal struct HidDeviceInfo
{
	public BytePacking.FourBytes Header;

	public HidElementRef FirstElement;

	public HidElementRef LastElement;

	public ElementState Kind;

	public uint DeviceId;

	/// <summary>
	/// Marshalled inline as exactly 32 single bytes, so the array must have length 32 when
	/// converted to native form.
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 32, ArraySubType = UnmanagedType.U1)]
	public byte[] SerialNumber;

	public uint ProductId;

	public uint Revision;

	public BytePacking.FourBytes PrimaryBlock;

	public BytePacking.FourBytes SecondaryBlock;

	public BytePacking.FourBytes TertiaryBlock;
}
}
