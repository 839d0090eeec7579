/// <summary>
/// Result codes where Success and Pending are non-negative. The members after Failed count upward
/// from its value.
/// </summary>
internal enum PlatformResult : int
{
    Success = 0,
    Pending = 1,
    AccessDenied = unchecked((int)0x8000FFFF),
    Failed = unchecked((int)0x80000001),
    NotImplemented,
    OutOfMemory,
    InvalidArgument,
    NoInterface,
    InvalidPointer,
    Aborted,
    InvalidHandle,
    Unexpected
}
