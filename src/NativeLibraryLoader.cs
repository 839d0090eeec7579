/// <summary>
/// Opens a native library by name, looks up one exported symbol, closes the library handle and
/// returns the pointer paired with its name; a failed open throws.
/// </summary>
internal static class CoreFoundationSymbols
{
    public static CoreFoundationSymbol GetSymbol(string libraryName, string functionName)
    {
        nint library = NativeDynamicLoader.DlOpen(libraryName, 0);

        if (library == System.IntPtr.Zero)
        {
            throw new System.Exception("Unable to open library: " + libraryName);
        }

        nint function;
        try
        {
            // The exported variables read this way (kCFRunLoopDefaultMode) hold the value the caller uses.
            function = NativeDynamicLoader.GetSymbolPointer(library, functionName);
        }
        finally
        {
            // Running in finally releases the handle even when the symbol lookup throws.
            NativeDynamicLoader.DlClose(library);
        }

        return new CoreFoundationSymbol(function, functionName);
    }
}
