/*
 * Declares P/Invoke bindings to IOKit for reference counting of io_object_t handles, passed as
 * uint, and for service matching. IOServiceMatching builds a matching dictionary from a class
 * name, and IOServiceGetMatchingServices turns it into an iterator. IOIteratorNext then steps
 * through that iterator, and each object it returns is released with IOObjectRelease.
 */
using System;
using System.Runtime.InteropServices;

internal static class IoKitInterop
{
    private const string IOKitLibrary = "/System/Library/Frameworks/IOKit.framework/IOKit";

    [DllImport(IOKitLibrary, EntryPoint = "IOObjectRetain", CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern int IOObjectRetain(uint obj);

    [DllImport(IOKitLibrary, EntryPoint = "IOObjectRelease", CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern int IOObjectRelease(uint obj);

    [DllImport(IOKitLibrary, EntryPoint = "IOServiceMatching", CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern IntPtr IOServiceMatching([MarshalAs(UnmanagedType.LPStr)] string c_StringName);

    /// <summary>
    /// IOKit consumes one reference to the matching dictionary, so the caller does not release it
    /// afterwards. The returned iterator is itself released with IOObjectRelease. The int result is
    /// a kern_return_t, where 0 means success.
    /// </summary>
    [DllImport(IOKitLibrary, EntryPoint = "IOServiceGetMatchingServices", CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern int IOServiceGetMatchingServices([In] uint masterPort, [In] IntPtr matching, out uint existing);

    /// <summary>
    /// Returns 0 once the iterator is exhausted.
    /// </summary>
    [DllImport(IOKitLibrary, EntryPoint = "IOIteratorNext", CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern uint IOIteratorNext(uint iterator);

    [DllImport(IOKitLibrary, EntryPoint = "IOObjectConformsTo", CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern bool IOObjectConformsTo(uint @object, [MarshalAs(UnmanagedType.LPStr)] string className);
}
