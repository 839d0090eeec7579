/// <summary>
/// Two-value execution switch: synchronous is 0, asynchronous is 1, stored as int.
/// </summary>
internal enum ExecutionMode : int {
	Synchronous = 0,
	Asynchronous = 1,
}
