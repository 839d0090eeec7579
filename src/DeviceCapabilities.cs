/// <summary>
/// Six single-bit capability flags, so several can be combined with bitwise OR.
/// </summary>
internal enum DeviceCapabilities : uint
{
    Primary = 0x01,
    Secondary = 0x02,
    Tertiary = 0x04,
    Quaternary = 0x08,
    Quinary = 0x10,
    Senary = 0x20
}
