/// <summary>
/// Status codes from each ForceFeedbackNative call: Success is zero, and every error except Failure
/// is negative.
/// </summary>
internal enum ForceFeedbackResult
{
	Success = 0,
	Failure = 1,
	DeviceNotFound = -2147418113,
	InvalidArgument = -2147483647,
	NotImplemented = -2147483646,
	OutOfMemory = -2147483645,
	InvalidPointer = -2147483644,
	Aborted = -2147483643,
	Unsuccessful = -2147483642,
	Unexpected = -2147483641,
	Busy = -2147483640,
	Timeout = -2147483639
}
