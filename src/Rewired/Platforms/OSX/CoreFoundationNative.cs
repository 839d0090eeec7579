/*
 * Exposes CoreFoundation's CFRelease, which drops one retain on a CoreFoundation object; it must
 * never be passed IntPtr.Zero.
 */
using System;
using System.Runtime.InteropServices;
using Object = UnityEngine.Object;

namespace Rewired.Platforms.OSX {
using Utils;

internal static class CoreFoundationNative
{
	[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFRelease")]
	internal static extern void CFRelease(IntPtr cf);
}
}
