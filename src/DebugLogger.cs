using System.Diagnostics;

/// <summary>
/// Logging class.
/// </summary>
internal static class DebugLogger
{
    /// <summary>
    /// Without SDLDEBUG defined, calls and their argument evaluation are removed at compile time.
    /// </summary>
    [Conditional("SDLDEBUG")]
	public static void Log(object b)
	{
		UnityEngine.Debug.Log(b);
	}

	//Debug lumping for useful simple switch
	[Conditional("SDLDEBUG")]
	public static void LogIf(object b, bool g)
	{
		// Message is dropped when the condition is false.
		if (g)
		{
			UnityEngine.Debug.Log(b);
		}
	}

}
