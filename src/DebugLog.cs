/*
 * Sends debug, warning and error messages to Rewired.Logger with a "[PDEBUG] " prefix; calls to
 * all three methods are dropped at compile time unless the PDEBUG symbol is defined.
 */
using System.Diagnostics;

internal static class DebugLog
{
    /// <summary>
    /// Without PDEBUG, call sites vanish and their argument expressions are never evaluated.
    /// </summary>
    [Conditional("PDEBUG")]
    public static void WriteDebug(object message)
    {
        // A null message logs as the bare prefix.
        if (message == null)
            message = string.Empty;
        Rewired.Logger.Log((object) ("[PDEBUG] " + message), true);
    }

    [Conditional("PDEBUG")]
    public static void WriteDebugWarning(object message)
    {
        if (message == null)
            message = string.Empty;
        Rewired.Logger.LogWarning((object) ("[PDEBUG] " + message), true);
    }

    [Conditional("PDEBUG")]
    public static void WriteDebugError(object message)
    {
        if (message == null)
            message = string.Empty;
        Rewired.Logger.LogError((object) ("[PDEBUG] " + message), true);
    }
}
