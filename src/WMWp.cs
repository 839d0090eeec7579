/*
 * Declares ForceFeedback framework calls plus the result codes and small enums used with them. A
 * caller checks a HID service handle with FFIsForceFeedback, opens a device reference with
 * FFCreateDevice, queries capabilities or sends escape commands through that reference, and
 * finally gives it back with FFReleaseDevice. Results follow COM HRESULT conventions: zero and
 * positive values mean success, negative values mean failure.
 */
using Rewired;
using System;
using System.Runtime.InteropServices;

internal static class ForceFeedbackNative
{
  /// <summary>
  /// On success pDeviceReference receives the device reference that every other call here takes; it
  /// must be released exactly once with FFReleaseDevice.
  /// </summary>
  [DllImport("/System/Library/Frameworks/ForceFeedback.framework/ForceFeedback", CallingConvention = CallingConvention.Cdecl)]
  [CustomObfuscation(rename = false)]
  public static extern ForceFeedbackResult FFCreateDevice(
  uint hidDevice,
  [In] [Out] ref IntPtr pDeviceReference
  )
  ;

  [DllImport("/System/Library/Frameworks/ForceFeedback.framework/ForceFeedback", CallingConvention = CallingConvention.Cdecl)]
  [CustomObfuscation(rename = false)]
  public static extern ForceFeedbackResult FFReleaseDevice(
  IntPtr deviceReference
  )
  ;

  /// <summary>
  /// Returns S_OK when the HID service supports force feedback.
  /// </summary>
  [DllImport("/System/Library/Frameworks/ForceFeedback.framework/ForceFeedback", CallingConvention = CallingConvention.Cdecl)]
  [CustomObfuscation(rename = false)]
  public static extern ForceFeedbackResult FFIsForceFeedback(
  uint hidDevice
  )
  ;

  /// <summary>
  /// The second argument points to an escape block in unmanaged memory that the caller allocates,
  /// fills, and frees.
  /// </summary>
  [DllImport("/System/Library/Frameworks/ForceFeedback.framework/ForceFeedback", CallingConvention = CallingConvention.Cdecl)]
  [CustomObfuscation(rename = false)]
  public static extern ForceFeedbackResult FFDeviceEscape(
  IntPtr deviceReference,
  IntPtr pFFEffectEscape
  )
  ;

  [DllImport("/System/Library/Frameworks/ForceFeedback.framework/ForceFeedback", CallingConvention = CallingConvention.Cdecl)]
  [CustomObfuscation(rename = false)]
  public static extern ForceFeedbackResult FFDeviceGetForceFeedbackCapabilities(
  IntPtr deviceReference,
  out FFDeviceCapabilities pFFCapabilities
  )
  ;
}

/// <summary>
/// Test for failure by sign rather than by equality with S_OK, because S_FALSE is also a success.
/// </summary>
internal enum ForceFeedbackResult : int
{
  S_OK = 0,
  S_FALSE = 1,
  E_UNEXPECTED = -2147418113,
  E_NOTIMPL = -2147483647,
  E_OUTOFMEMORY = -2147483646,
  E_INVALIDARG = -2147483645,
  E_NOINTERFACE = -2147483644,
  E_POINTER = -2147483643,
  E_HANDLE = -2147483642,
  E_ABORT = -2147483641,
  E_FAIL = -2147483640,
  E_ACCESSDENIED = -2147483639,
}

internal interface IDeviceFeedback
{
  void SetMagnitude(int motorIndex, float value, bool stopOthers);
  void Stop();
}

internal enum FeedbackMode : int
{
  None = 0,
  Normal = 1,
  Streaming = 2,
}

internal enum FeedbackDriverKind : int
{
  Hid = 0,
  HidCustomDriver = 1,
}
