/*
 * P/Invoke bindings to IOKit for finding services and managing io_object_t handles, which are
 * passed as uint. Matching follows IOKit's usual order: IOServiceMatching builds a dictionary from
 * a class name, and IOServiceGetMatchingServices turns it into an iterator. IOIteratorNext then
 * walks that iterator. The int returns are kern_return_t codes, where 0 means success.
 */
using System;
using System.Runtime.InteropServices;
using Object = UnityEngine.Object;

namespace Rewired.Platforms.OSX {
using Utils;

internal static class MacIOKitNative
{
	/// <summary>
	/// Retain and release adjust an IOKit object's reference count. Each object obtained from the
	/// iterator, and the iterator itself, needs a matching IOObjectRelease.
	/// </summary>
	[DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IOObjectRetain", CallingConvention = CallingConvention.Cdecl)]
	[CustomObfuscation(rename = false)]
	public static extern int IOObjectRetain(uint obj);

	[DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IOObjectRelease", CallingConvention = CallingConvention.Cdecl)]
	[CustomObfuscation(rename = false)]
	public static extern int IOObjectRelease(uint obj);

	[DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IOServiceMatching", CallingConvention = CallingConvention.Cdecl)]
	[CustomObfuscation(rename = false)]
	public static extern IntPtr IOServiceMatching([MarshalAs(UnmanagedType.LPStr)] string c_StringName);

	/// <summary>
	/// IOKit consumes one reference on the matching dictionary here, so the caller must not
	/// CFRelease it afterwards.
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

	[DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IOObjectConformsTo", CallingConvention = CallingConvention.Cdecl)]
	[CustomObfuscation(rename = false)]
	public static extern bool IOObjectConformsTo(uint @object, [MarshalAs(UnmanagedType.LPStr)] string className);
}
}
