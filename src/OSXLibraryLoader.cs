/*
 * Resolves a native function's address by name. It opens the library with dlopen, looks up the
 * symbol with dlsym, closes the library in a finally block, and wraps the address with its name in
 * a NativeLibraryHandle that converts implicitly to IntPtr.
 */
using System;

internal static class NativeLibraryLoader
{
    public static NativeLibraryHandle LoadFunction(string libraryPath, string functionName)
    {
        // open the library
        var libraryHandle = DynamicLibrary.dlopen(libraryPath, 0);
        // Only a failed open throws; a missing symbol makes dlsym return zero, and that zero
        // handle is returned.
        if (libraryHandle == IntPtr.Zero) throw new Exception("Unable to open library: " + libraryPath);

        var functionHandle = IntPtr.Zero;
        try
        {
            // find the address of the function pointer
            functionHandle = DynamicLibrary.dlsym(
                libraryHandle, functionName);
        }
        finally
        {
            DynamicLibrary.dlclose(libraryHandle);
        }
        return new NativeLibraryHandle(functionHandle, functionName);
    }
}

internal struct NativeLibraryHandle
{
    IntPtr handle;
    string name;
    public NativeLibraryHandle(IntPtr handle, string csString)
    {
        this.handle = handle;
        name = csString;
    }
    public static implicit operator IntPtr(NativeLibraryHandle obj)
    {
        return obj.handle;
    }
}
