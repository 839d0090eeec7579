/*
 * Holds three unsigned sizes and a native handle in sequential, interop-ready field order.
 */
using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
internal struct EffectDescriptor {
	public uint Width;
	public uint Height;
	public uint Depth;
	public IntPtr Handle;
}
