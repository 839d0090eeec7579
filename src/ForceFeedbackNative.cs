/*
 * Binds managed calls to the macOS ForceFeedback framework, whose state lives in two opaque
 * handles. FFCreateDevice turns a HID service handle into a device reference that the FFDevice
 * calls take, and FFDeviceCreateEffect derives from it an effect reference that the FFEffect calls
 * take. FFDeviceReleaseEffect needs the device reference, so effects are freed before
 * FFReleaseDevice. Errors come back in the returned PlatformResult, not as exceptions.
 */
using System;
using System.Runtime.InteropServices;
using Rewired;

internal static class ForceFeedbackNative {
	/// <summary>
	/// Matches the absolute path each DllImport below spells out, so the system framework loads
	/// directly rather than through a library search.
	/// </summary>
	private const string FrameworkPath = "/System/Library/Frameworks/ForceFeedback.framework/ForceFeedback";

	/// <summary>
	/// hidDevice is a 32-bit IOKit service handle, such as one from IoKitNative.IOIteratorNext. On
	/// success the new device reference is written back through pDeviceReference, and the caller
	/// owns it until FFReleaseDevice.
	/// </summary>
	[DllImport("/System/Library/Frameworks/ForceFeedback.framework/ForceFeedback", EntryPoint = "FFCreateDevice", CallingConvention = CallingConvention.Cdecl)]
	[CustomObfuscation(rename = false)]
	public static extern PlatformResult FFCreateDevice(uint hidDevice, [In] [Out] ref IntPtr pDeviceReference);


	/// <summary>
	/// Pass each reference from FFCreateDevice only once; it must not be used after this call.
	/// </summary>
	[DllImport("/System/Library/Frameworks/ForceFeedback.framework/ForceFeedback", EntryPoint = "FFReleaseDevice", CallingConvention = CallingConvention.Cdecl)]
	[CustomObfuscation(rename = false)]
	public static extern PlatformResult FFReleaseDevice(IntPtr deviceReference);
	
	/// <summary>
	/// Tests a service handle without opening it; the answer is the returned PlatformResult, not a
	/// bool.
	/// </summary>
	[DllImport("/System/Library/Frameworks/ForceFeedback.framework/ForceFeedback", EntryPoint = "FFIsForceFeedback", CallingConvention = CallingConvention.Cdecl)]
	[CustomObfuscation(rename = false)]
	public static extern PlatformResult FFIsForceFeedback(uint hidDevice);

	/// <summary>
	/// uuidRef is the effect type as a CFUUID, such as a constant from
	/// CoreFoundationUuid.CFUUIDGetConstantUUIDWithBytes. The definition is read in place by
	/// reference, and the new effect reference is written back through pEffectReference.
	/// </summary>
	[DllImport("/System/Library/Frameworks/ForceFeedback.framework/ForceFeedback", EntryPoint = "FFDeviceCreateEffect", CallingConvention = CallingConvention.Cdecl)]
	[CustomObfuscation(rename = false)]
    public static extern PlatformResult FFDeviceCreateEffect(IntPtr deviceReference,
                                                                        IntPtr uuidRef,
                                                                        ref EffectDefinition pEffectDefinition,
                                                                        [In] [Out] ref IntPtr pEffectReference);
	/// <summary>
	/// Frees the effect reference; no FFEffect call may use it afterwards.
	/// </summary>
	[DllImport("/System/Library/Frameworks/ForceFeedback.framework/ForceFeedback", EntryPoint = "FFDeviceReleaseEffect", CallingConvention = CallingConvention.Cdecl)]
	[CustomObfuscation(rename = false)]
	public static extern PlatformResult FFDeviceReleaseEffect(IntPtr deviceReference, IntPtr effectReference);
	
	/// <summary>
	/// pFFEffectEscape points to caller-allocated unmanaged memory that stays valid for the whole
	/// call.
	/// </summary>
	[DllImport("/System/Library/Frameworks/ForceFeedback.framework/ForceFeedback", EntryPoint = "FFDeviceEscape", CallingConvention = CallingConvention.Cdecl)]
	[CustomObfuscation(rename = false)]
	public static extern PlatformResult FFDeviceEscape(IntPtr deviceReference, IntPtr pFFEffectEscape);
	
	/// <summary>
	/// The framework writes the device state into the caller's unmanaged buffer at pFFState.
	/// </summary>
	[DllImport("/System/Library/Frameworks/ForceFeedback.framework/ForceFeedback", EntryPoint = "FFDeviceGetForceFeedbackState", CallingConvention = CallingConvention.Cdecl)]
	[CustomObfuscation(rename = false)]
	public static extern PlatformResult FFDeviceGetForceFeedbackState(IntPtr deviceReference, IntPtr pFFState);
	
	[DllImport("/System/Library/Frameworks/ForceFeedback.framework/ForceFeedback", EntryPoint = "FFDeviceSendForceFeedbackCommand", CallingConvention = CallingConvention.Cdecl)]
	[CustomObfuscation(rename = false)]
	public static extern PlatformResult FFDeviceSendForceFeedbackCommand(IntPtr deviceReference, DeviceCapabilities flags);


	/// <summary>
	/// pValue points to unmanaged memory holding the value for the given property key.
	/// </summary>
	[DllImport("/System/Library/Frameworks/ForceFeedback.framework/ForceFeedback", EntryPoint = "FFDeviceSetForceFeedbackProperty", CallingConvention = CallingConvention.Cdecl)]
	[CustomObfuscation(rename = false)]
	public static extern PlatformResult FFDeviceSetForceFeedbackProperty(IntPtr deviceReference, ForceFeedbackProperty property, IntPtr pValue);
	
	/// <summary>
	/// valueSize passes the size of the pValue buffer as a pointer-sized integer, not as a pointer.
	/// </summary>
	[DllImport("/System/Library/Frameworks/ForceFeedback.framework/ForceFeedback", EntryPoint = "FFDeviceGetForceFeedbackProperty", CallingConvention = CallingConvention.Cdecl)]
	[CustomObfuscation(rename = false)]
	public static extern PlatformResult FFDeviceGetForceFeedbackProperty(IntPtr deviceReference, ForceFeedbackProperty property, IntPtr pValue, IntPtr valueSize);

	/// <summary>
	/// flags combine CooperativeFlags bits; taskIdentifier is passed as an opaque pointer.
	/// </summary>
	[DllImport("/System/Library/Frameworks/ForceFeedback.framework/ForceFeedback", EntryPoint = "FFDeviceSetCooperativeLevel", CallingConvention = CallingConvention.Cdecl)]
	[CustomObfuscation(rename = false)]
	public static extern PlatformResult FFDeviceSetCooperativeLevel(IntPtr deviceReference, IntPtr taskIdentifier, CooperativeFlags flags);

	/// <summary>
	/// Lets a caller check supported effect types before FFDeviceCreateEffect without creating an
	/// effect.
	/// </summary>
	[DllImport("/System/Library/Frameworks/ForceFeedback.framework/ForceFeedback", EntryPoint = "FFDeviceGetForceFeedbackCapabilities", CallingConvention = CallingConvention.Cdecl)]
	[CustomObfuscation(rename = false)]
	public static extern PlatformResult FFDeviceGetForceFeedbackCapabilities(IntPtr deviceReference, out ForceFeedbackCapabilities pFFCapabilities);
	
	/// <summary>
	/// Loads the effect onto the hardware; FFEffectStart does this itself unless given
	/// EffectStartFlags.NoDownload.
	/// </summary>
	[DllImport("/System/Library/Frameworks/ForceFeedback.framework/ForceFeedback", EntryPoint = "FFEffectDownload", CallingConvention = CallingConvention.Cdecl)]
	[CustomObfuscation(rename = false)]
	public static extern PlatformResult FFEffectDownload(IntPtr effectReference);
	
	[DllImport("/System/Library/Frameworks/ForceFeedback.framework/ForceFeedback", EntryPoint = "FFEffectEscape", CallingConvention = CallingConvention.Cdecl)]
	[CustomObfuscation(rename = false)]
	public static extern PlatformResult FFEffectEscape(IntPtr effectReference, IntPtr pFFEffectEscape);
	
	/// <summary>
	/// pFlags is an unmanaged buffer that receives the effect's status bits.
	/// </summary>
	[DllImport("/System/Library/Frameworks/ForceFeedback.framework/ForceFeedback", EntryPoint = "FFEffectGetEffectStatus", CallingConvention = CallingConvention.Cdecl)]
	[CustomObfuscation(rename = false)]
	public static extern PlatformResult FFEffectGetEffectStatus(IntPtr effectReference, IntPtr pFlags);
	
	/// <summary>
	/// flags choose which parts of the effect structure at the caller-owned pFFEffect are filled.
	/// </summary>
	[DllImport("/System/Library/Frameworks/ForceFeedback.framework/ForceFeedback", EntryPoint = "FFEffectGetParameters", CallingConvention = CallingConvention.Cdecl)]
	[CustomObfuscation(rename = false)]
	public static extern PlatformResult FFEffectGetParameters(IntPtr effectReference,IntPtr pFFEffect, HidReportFlags flags);
	
	/// <summary>
	/// Counterpart of FFEffectGetParameters: flags choose which parts of pFFEffect are applied.
	/// </summary>
	[DllImport("/System/Library/Frameworks/ForceFeedback.framework/ForceFeedback", EntryPoint = "FFEffectSetParameters", CallingConvention = CallingConvention.Cdecl)]
	[CustomObfuscation(rename = false)]
	public static extern PlatformResult FFEffectSetParameters(IntPtr effectReference, IntPtr pFFEffect, HidReportFlags flags);

	/// <summary>
	/// iterations counts how many times the effect plays.
	/// </summary>
	[DllImport("/System/Library/Frameworks/ForceFeedback.framework/ForceFeedback", EntryPoint = "FFEffectStart", CallingConvention = CallingConvention.Cdecl)]
	[CustomObfuscation(rename = false)]
	public static extern PlatformResult FFEffectStart(IntPtr effectReference, uint iterations, EffectStartFlags flags);
	
	[DllImport("/System/Library/Frameworks/ForceFeedback.framework/ForceFeedback", EntryPoint = "FFEffectStop", CallingConvention = CallingConvention.Cdecl)]
	[CustomObfuscation(rename = false)]
	public static extern PlatformResult FFEffectStop(IntPtr effectReference);
	
	/// <summary>
	/// Takes the effect off the hardware but keeps the reference; FFDeviceReleaseEffect still frees
	/// it.
	/// </summary>
	[DllImport("/System/Library/Frameworks/ForceFeedback.framework/ForceFeedback", EntryPoint = "FFEffectUnload", CallingConvention = CallingConvention.Cdecl)]
	[CustomObfuscation(rename = false)]
	public static extern PlatformResult FFEffectUnload(IntPtr effectReference);
}
