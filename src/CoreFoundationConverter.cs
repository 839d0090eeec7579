/*
 * Converts Core Foundation references into managed values: a CFString becomes a string, and a
 * CFArray becomes an array of its raw element pointers, which BuildElements then inspects.
 */
using System;

internal static class CoreFoundationConverter {

    public static string ConvertCfString(IntPtr cfStringRef) {
        // A null reference, or one whose type ID is not CFString, gives an empty string rather
        // than null.
        if (cfStringRef == IntPtr.Zero || (int)CoreFoundationNative.CFGetTypeID(cfStringRef) != CfStringNative.CFStringGetTypeID()) return String.Empty;

        var result = CfStringNative.ToManagedString(cfStringRef);
        return result;
    }

    public static IntPtr[] ConvertCfArray(IntPtr cfArrayRef) {
        if (cfArrayRef == IntPtr.Zero) return null;
        var count = (int)CoreFoundationNative.CFArrayGetCount(cfArrayRef);

        var result = new IntPtr[count];
        for (int i = 0; i < result.Length; i++) {
            result[i] = CoreFoundationNative.CFArrayGetValueAtIndex(cfArrayRef, (CfIndex)i);
        }

        return result;
    }
}
