/*
 * Declares layouts for HID element records: flag bits for primary and secondary usage, a struct
 * with a fixed serial buffer, and ByteQuad, four bytes kept as one opaque private value.
 */
using System;
using System.Runtime.InteropServices;

internal enum HidElementFlags : uint
{
    Primary = 1u,
    Secondary = 2u,
}

internal struct HidElementData
{
    public HidStructs.ByteQuad Identifier;
    public HidUsage2 PrimaryUsage;
    public HidUsage2 SecondaryUsage;
    public HidElementFlags Flags;
    public uint Version;
    /// <summary>
    /// Marshalled inline as exactly 32 one-byte elements rather than as a pointer to an array.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32, ArraySubType = UnmanagedType.U1)]
    public byte[] SerialBytes;
    public uint Location;
    public uint Capacity;
    public HidStructs.ByteQuad Vendor;
    public HidStructs.ByteQuad Product;
    public HidStructs.ByteQuad Revision;
}

internal static class HidStructs
{
    internal struct ByteQuad
    {
        private byte byte0;
        private byte byte1;
        private byte byte2;
        private byte byte3;
    }
}
