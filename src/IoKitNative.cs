/*
 * Binds managed calls to macOS IOKit for finding devices and reading their registry properties.
 * IOServiceMatching builds a matching dictionary, IOServiceGetMatchingServices turns it into an
 * iterator, and IOIteratorNext yields one 32-bit handle per call; the iterator and each handle go
 * back through IOObjectRelease.
 */
using System;
using System.Runtime.InteropServices;
using Rewired;

internal static class IoKitNative {
	public const string FrameworkPath = "/System/Library/Frameworks/IOKit.framework/IOKit";

	/// <summary>
	/// Returns 0 on success, as do the other int results here.
	/// </summary>
	[DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IOObjectRetain", CallingConvention = CallingConvention.Cdecl)]
	[CustomObfuscation(rename = false)]
	public static extern int IOObjectRetain(uint obj);

	/// <summary>
	/// Balances one retain, or one handle from IOIteratorNext or IOServiceGetMatchingServices.
	/// </summary>
	[DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IOObjectRelease", CallingConvention = CallingConvention.Cdecl)]
	[CustomObfuscation(rename = false)]
	public static extern int IOObjectRelease(uint obj);

	/// <summary>
	/// The class name goes over as a null-terminated C string, and the returned dictionary is new.
	/// </summary>
	[DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IOServiceMatching", CallingConvention = CallingConvention.Cdecl)]
	[CustomObfuscation(rename = false)]
	public static extern IntPtr IOServiceMatching([MarshalAs(UnmanagedType.LPStr)]string c_StringName);

	/// <summary>
	/// Consumes one reference to matching, so the dictionary must not be released afterwards;
	/// masterPort 0 picks the default port.
	/// </summary>
	[DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IOServiceGetMatchingServices", CallingConvention = CallingConvention.Cdecl)]
	[CustomObfuscation(rename = false)]
	public static extern int IOServiceGetMatchingServices([In] uint masterPort, [In] IntPtr matching, out uint existing);

	/// <summary>
	/// Returns 0 once the iterator is exhausted.
	/// </summary>
	[DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IOIteratorNext", CallingConvention = CallingConvention.Cdecl)]
	[CustomObfuscation(rename = false)]
	public static extern uint IOIteratorNext(uint iterator);

	/// <summary>
	/// The caller owns the returned CF object and must CFRelease it; IntPtr.Zero means no such
	/// property.
	/// </summary>
	[DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IORegistryEntryCreateCFProperty", CallingConvention = CallingConvention.Cdecl)]
	[CustomObfuscation(rename = false)]
	public static extern IntPtr IORegistryEntryCreateCFProperty(uint entry, IntPtr key, IntPtr allocator, uint options);

	/// <summary>
	/// On success properties holds a new dictionary owned by the caller.
	/// </summary>
	[DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IORegistryEntryCreateCFProperties", CallingConvention = CallingConvention.Cdecl)]
	[CustomObfuscation(rename = false)]
	public static extern int IORegistryEntryCreateCFProperties(uint entry, out IntPtr properties, IntPtr allocator, uint options);

	/// <summary>
	/// These three getters only read retain counts and change nothing.
	/// </summary>
	[DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IOObjectGetKernelRetainCount", CallingConvention = CallingConvention.Cdecl)]
	[CustomObfuscation(rename = false)]
	public static extern uint IOObjectGetKernelRetainCount(uint @object);

	[DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IOObjectGetUserRetainCount", CallingConvention = CallingConvention.Cdecl)]
	[CustomObfuscation(rename = false)]
	public static extern uint IOObjectGetUserRetainCount(uint @object);

	[DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IOObjectGetRetainCount", CallingConvention = CallingConvention.Cdecl)]
	[CustomObfuscation(rename = false)]
	public static extern uint IOObjectGetRetainCount(uint @object);

	/// <summary>
	/// With no MarshalAs on the return, bool is read as a 4-byte value, nonzero meaning true.
	/// </summary>
	[DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IOObjectConformsTo", CallingConvention = CallingConvention.Cdecl)]
	[CustomObfuscation(rename = false)]
	public static extern bool IOObjectConformsTo(uint @object, [MarshalAs(UnmanagedType.LPStr)] string className);
}
