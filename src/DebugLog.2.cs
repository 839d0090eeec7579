/*
 * Logging entry points marked Conditional("PDEBUG"), so calls to them, including evaluation of
 * their arguments, are removed unless the calling code is compiled with PDEBUG defined.
 */
using System.Diagnostics;

/// <summary>
/// Internal debug logging methods
/// </summary>
internal static class DebugLog
{
	[Conditional("PDEBUG")]
	public static void LogObject(object message)
	{
	}

	[Conditional("PDEBUG")]
	public static void LogMessage(object message)
	{
	}

	[Conditional("PDEBUG")]
	public static void LogDetails(object message)
	{
	}

	[Conditional("PDEBUG")]
	public static void LogKeyValue(string format, object arg0)
	{
	}

	[Conditional("PDEBUG")]
	public static void LogTaggedValue(string format, object arg0)
	{
	}

	[Conditional("PDEBUG")]
	public static void LogNamedValue(string format, object arg0)
	{
	}
}
