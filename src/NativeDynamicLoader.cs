/*
 * Exposes the system dynamic loader functions dlopen, dlsym and dlclose, with helpers that resolve
 * a symbol's address or read the pointer stored at that address.
 */
using System;
using System.Runtime.InteropServices;

internal static class NativeDynamicLoader {

    [DllImport("/usr/lib/libSystem.dylib", EntryPoint = "dlopen")]
    public static extern IntPtr DlOpen(string p0, Int32 p1);

    [DllImport("/usr/lib/libSystem.dylib", EntryPoint = "dlsym")]
    public static extern IntPtr DlSym(IntPtr p0, string p1);

    [DllImport("/usr/lib/libSystem.dylib", EntryPoint = "dlclose")]
    public static extern Int32 DlClose(IntPtr p0);

    #region Helpers

    public static IntPtr GetSymbolAddress(IntPtr handle, string symbol) {
        return DlSym(handle, symbol);
    }

    public static IntPtr GetSymbolPointer(IntPtr handle, string symbol) {
        IntPtr symbolPtr = DlSym(handle, symbol);
        if(symbolPtr == IntPtr.Zero) return IntPtr.Zero;
        // Reads one pointer-sized value at the symbol's address, for symbols that are pointer
        // variables.
        return Marshal.ReadIntPtr(symbolPtr);
    }

    #endregion
}
