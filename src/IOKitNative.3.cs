using Rewired;
using System;
using System.Runtime.InteropServices;


/// <summary>
/// Calls IOKit by its absolute framework path; renaming is disabled because the entry-point names
/// must match the exported symbols.
/// </summary>
internal static class IOKitNative {
	#region Constants

	public const string IOKitLibraryPath = "/System/Library/Frameworks/IOKit.framework/IOKit";

	#endregion

	#region Functions

	#region IOKit Native

	/// <summary>
	/// Each successful retain must be matched by exactly one IOObjectRelease.
	/// </summary>
	[CustomObfuscation(rename = false)]
	[DllImport(IOKitLibraryPath, CallingConvention = CallingConvention.Cdecl)]
	public static extern int IOObjectRetain(IntPtr obj);

	[CustomObfuscation(rename = false)]
	[DllImport(IOKitLibraryPath, CallingConvention = CallingConvention.Cdecl)]
	public static extern int IOObjectRelease(IntPtr obj);

	/// <summary>
	/// The returned dictionary is given to IOServiceGetMatchingServices, which consumes one
	/// reference to it, so it must not be released afterwards.
	/// </summary>
	[CustomObfuscation(rename = false)]
	[DllImport(IOKitLibraryPath, CallingConvention = CallingConvention.Cdecl)]
	public static extern IntPtr IOServiceMatching(
		[MarshalAs(UnmanagedType.LPStr)] string c_StringName
		);

	/// <summary>
	/// A non-zero return means failure, in which case the iterator is not valid. A valid iterator
	/// must be released once finished.
	/// </summary>
	[CustomObfuscation(rename = false)]
	[DllImport(IOKitLibraryPath, CallingConvention = CallingConvention.Cdecl)]
	public static extern int IOServiceGetMatchingServices(
		[In] IntPtr masterPort,
		[In] IntPtr matching,
		out IntPtr existing
		);

	/// <summary>
	/// Each object returned must be released, and a zero handle marks the end of the iteration.
	/// </summary>
	[CustomObfuscation(rename = false)]
	[DllImport(IOKitLibraryPath, CallingConvention = CallingConvention.Cdecl)]
	public static extern IntPtr IOIteratorNext(
		IntPtr iterator
		);

	/// <summary>
	/// Follows the Create rule: a non-null result must be released with CFRelease.
	/// </summary>
	[CustomObfuscation(rename = false)]
	[DllImport(IOKitLibraryPath, CallingConvention = CallingConvention.Cdecl)]
	public static extern IntPtr IORegistryEntryCreateCFProperty(
		IntPtr entry,
		IntPtr key,
		IntPtr allocator,
		uint options
		);

	/// <summary>
	/// The properties dictionary follows the Create rule as well, and it is valid only when the
	/// function returns zero.
	/// </summary>
	[CustomObfuscation(rename = false)]
	[DllImport(IOKitLibraryPath, CallingConvention = CallingConvention.Cdecl)]
	public static extern int IORegistryEntryCreateCFProperties(
		IntPtr entry,
		out IntPtr properties,
		IntPtr allocator,
		uint options
		);

	[CustomObfuscation(rename = false)]
	[DllImport(IOKitLibraryPath, CallingConvention = CallingConvention.Cdecl)]
	public static extern int IORegistryEntryGetRegistryEntryID(
		IntPtr entry,
		ref ulong entryID
		);

	// IOKit

	/// <summary>
	/// Returns the current result an object's kernel retain count.
	/// </summary>
	[CustomObfuscation(rename = false)]
	[DllImport(IOKitLibraryPath, CallingConvention = CallingConvention.Cdecl)]
	public static extern uint IOObjectGetKernelRetainCount(
		IntPtr @object
		);

	/// <summary>
	/// Returns the current result an object's user level retain count.
	/// </summary>
	[CustomObfuscation(rename = false)]
	[DllImport(IOKitLibraryPath, CallingConvention = CallingConvention.Cdecl)]
	public static extern uint IOObjectGetUserRetainCount(
		IntPtr @object
		);

	/// <summary>
	/// Returns the sum of an object's user level and kernel retain counts.
	///
	///		Note that for most objects, their kernel retain count is equal to one, and a user space retain count
	///		of one is equal to a kernel retain count of two.
	/// </summary>
	[CustomObfuscation(rename = false)]
	[DllImport(IOKitLibraryPath, CallingConvention = CallingConvention.Cdecl)]
	public static extern uint IOObjectGetRetainCount(
		IntPtr @object
		);

	/// <summary>
	/// The class name is marshalled as an ANSI C string.
	/// </summary>
	[CustomObfuscation(rename = false)]
	[DllImport(IOKitLibraryPath, CallingConvention = CallingConvention.Cdecl)]
	public static extern bool IOObjectConformsTo(
		IntPtr @object,
		[MarshalAs(UnmanagedType.LPStr)] string className
		);

	#endregion

	#endregion
}
