using System;
using System.Runtime.InteropServices;
using Rewired;

#if OTHER_VERSIONS // copies of classes of other versions, left out of the build (see README)
internal static class CoreFoundationNative2 {
	/// <summary>
	/// Each CFRelease must balance exactly one ownership from a Create or Copy call or from
	/// CFRetain. An extra release drops a reference that someone else holds.
	/// </summary>
	[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFRelease")]
	internal static extern void CFRelease(IntPtr cf);

	[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFRetain")]
	internal static extern IntPtr CFRetain(IntPtr cf);
}
#endif

internal static class CoreFoundationUuid {
	/// <summary>
	/// Returns a constant UUID that lives for the whole process and must never be released. The
	/// same 16 bytes always give back the same object.
	/// </summary>
	[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFUUIDGetConstantUUIDWithBytes", CallingConvention = CallingConvention.Cdecl)]
	[CustomObfuscation(rename = false)]
	public static extern IntPtr CFUUIDGetConstantUUIDWithBytes(IntPtr alloc, byte byte0, byte byte1, byte byte2, byte byte3, byte byte4, byte byte5, byte byte6, byte byte7, byte byte8, byte byte9, byte byte10, byte byte11, byte byte12, byte byte13, byte byte14, byte byte15);
}
