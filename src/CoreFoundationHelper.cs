/*
 * Reads CoreFoundation strings and arrays into managed values, checking for null handles and, for
 * strings, the type ID first.
 */
using System;

internal static class CoreFoundationHelper {

    public static string ReadCfString(IntPtr cf) {
        if(cf == IntPtr.Zero || CFTypeId.ToInt(CoreFoundation.CFGetTypeID(cf)) != CFKeyResolver.CFStringGetTypeID())
            return string.Empty;

        return CFKeyResolver.CopyToString(cf);
    }

    /// <summary>
    /// Returns null for a null array reference; otherwise copies each element pointer in index
    /// order.
    /// </summary>
    public static IntPtr[] ReadCfArray(IntPtr cfArrayRef) {
        if(cfArrayRef == IntPtr.Zero)
            return null;

        IntPtr[] ret = new IntPtr[(int)CoreFoundation.CFArrayGetCount(cfArrayRef)];
        for(int i = 0; i < ret.Length; i++) ret[i] = CoreFoundation.CFArrayGetValueAtIndex(cfArrayRef, CfIndex.FromInt(i));
        return ret;
    }
}
