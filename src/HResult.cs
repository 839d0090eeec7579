/// <summary>
/// Result codes where S_OK and S_FALSE are non-negative and every failure code is negative, so a
/// value &gt;= 0 tests for success.
/// </summary>
internal enum HResult : int {
	S_OK = (int)0,
	S_FALSE = (int)1,
	E_UNEXPECTED = (int)-2147418113,
	E_NOTIMPL = unchecked((int)0x80000001),
	E_OUTOFMEMORY = unchecked((int)0x80000002),
	E_INVALIDARG = unchecked((int)0x80000003),
	E_NOINTERFACE = unchecked((int)0x80000004),
	E_POINTER = unchecked((int)0x80000005),
	E_HANDLE = unchecked((int)0x80000006),
	E_ABORT = unchecked((int)0x80000007),
	E_FAIL = unchecked((int)0x80000008),
	E_ACCESSDENIED = unchecked((int)0x80000009),
}
