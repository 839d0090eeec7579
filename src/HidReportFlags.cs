/// <summary>
/// Single-bit report flags: bits 0 to 9 are covered by LowBitsMask, and bits 29 to 31 stand alone.
/// AllBits sets every bit.
/// </summary>
internal enum HidReportFlags : uint
{
    Bit0 = 0x00000001,
    Bit1 = 0x00000002,
    Bit2 = 0x00000004,
    Bit3 = 0x00000008,
    Bit4 = 0x00000010,
    Bit5 = 0x00000020,
    Bit6 = 0x00000040,
    Bit7 = 0x00000080,
    Bit8 = 0x00000100,
    Bit9 = 0x00000200,
    LowBitsMask = 0x000003FF,
    Bit29 = 0x20000000,
    Bit30 = 0x40000000,
    Bit31 = 0x80000000,
    AllBits = 0xFFFFFFFF
}
