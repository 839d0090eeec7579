/*
 * Exposes CoreFoundation's CFRelease so managed code can drop its reference to a CoreFoundation
 * object it owns.
 */
using System;
using System.Runtime.InteropServices;

internal static class CoreFoundationNative
{
  [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFRelease")]
  internal static extern void CFRelease(IntPtr cf);
}
