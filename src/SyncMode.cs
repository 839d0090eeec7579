/// <summary>
/// Three sync states stored as unsigned values from zero to two.
/// </summary>
internal enum SyncMode : uint
{
    Idle = 0,
    Active = 1,
    Stopped = 2
}
