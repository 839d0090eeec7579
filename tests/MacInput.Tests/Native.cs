using MacStubs;

/// <summary>
/// Installs the native stand-ins for the plug-in once per test run.
/// </summary>
internal static class Native
{
    private static bool installed;

    public static void Ensure()
    {
        if (installed) return;
        Stubs.Install(typeof(AppleInputManager).Assembly);
        installed = true;
    }
}
