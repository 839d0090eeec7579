/*
 * Binds CFRetain and CFRelease from CoreFoundation to adjust the reference counts of native
 * objects held as IntPtr.
 */
using System;
using System.Runtime.InteropServices;

internal static class CoreFoundationNative
{
	/// <summary>
	/// Each CFRetain, or each reference returned already retained, needs exactly one CFRelease.
	/// </summary>
	[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFRelease")]
	internal static extern void CFRelease(IntPtr cf);

	[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFRetain")]
	internal static extern IntPtr CFRetain(IntPtr cf);
}
