/*
 * Declares IOKit entry points for finding registry services by class name and managing their
 * 32-bit object handles. The usual path is: IOServiceMatching builds a matching dictionary,
 * IOServiceGetMatchingServices turns it into an iterator, and IOIteratorNext yields each service
 * in turn. IOObjectRelease then drops each service handle and the iterator itself.
 */
using Rewired;
using System;
using System.Runtime.InteropServices;

internal static class IOKitNative
{
  [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = CallingConvention.Cdecl)]
  [CustomObfuscation(rename = false)]
  public static extern int IOObjectRetain(
  [In] uint obj
  )
  ;

  /// <summary>
  /// Every handle obtained from the iterator, and the iterator itself, needs one release here.
  /// </summary>
  [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = CallingConvention.Cdecl)]
  [CustomObfuscation(rename = false)]
  public static extern int IOObjectRelease(
  [In] uint obj
  )
  ;

  /// <summary>
  /// Returns a CFDictionary; passing it to IOServiceGetMatchingServices consumes that reference, so
  /// it is not CFReleased afterward.
  /// </summary>
  [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = CallingConvention.Cdecl)]
  [CustomObfuscation(rename = false)]
  public static extern IntPtr IOServiceMatching(
  [In] [MarshalAs(UnmanagedType.LPStr)] string c_StringName
  )
  ;

  /// <summary>
  /// A masterPort of 0 selects the default port. A return of 0 (KERN_SUCCESS) means existing holds
  /// a valid iterator.
  /// </summary>
  [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = CallingConvention.Cdecl)]
  [CustomObfuscation(rename = false)]
  public static extern int IOServiceGetMatchingServices(
  [In] uint masterPort,
  [In] IntPtr matching,
  out uint existing
  )
  ;

  /// <summary>
  /// Returns 0 once the iterator is exhausted, which ends the scan loop.
  /// </summary>
  [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = CallingConvention.Cdecl)]
  [CustomObfuscation(rename = false)]
  public static extern uint IOIteratorNext(
  [In] uint iterator
  )
  ;

  [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = CallingConvention.Cdecl)]
  [CustomObfuscation(rename = false)]
  public static extern bool IOObjectConformsTo(
  [In] uint @object,
  [In] [MarshalAs(UnmanagedType.LPStr)] string className
  )
  ;
}
