internal static class NativeLibraryLoader
{
    public static NativeFunction LoadNativeFunction(string libraryName, string functionName)
    {
        nint library = NativeLibrary.OpenLibrary(libraryName, 0);

        // A zero handle means the open failed.
        if (library == System.IntPtr.Zero)
        {
            throw new System.Exception("Unable to open library: " + libraryName);
        }

        nint function;
        try
        {
            function = NativeLibrary.GetSymbol(library, functionName);
        }
        finally
        {
            // Runs even if the symbol lookup throws, so the library handle is released on both
            // paths.
            NativeLibrary.CloseLibrary(library);
        }

        return new NativeFunction(function, functionName);
    }
}
