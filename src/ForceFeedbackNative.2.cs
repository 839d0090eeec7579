/*
 * Declares P/Invoke entry points into the macOS ForceFeedback framework, each loaded from the
 * framework's fixed system path with the Cdecl convention and returning a ForceFeedbackResult
 * status rather than throwing. The calls form three tiers: probing and opening a device from a HID
 * service handle, device-level operations on the returned device reference, and effect-level
 * operations on effect references created from that device. A device reference must come from
 * FFCreateDevice before any device call, and effects must be created on that device before any
 * effect call. Raw pointer arguments refer to memory the caller allocates and keeps alive for the
 * whole call.
 */
using System;
using System.Runtime.InteropServices;
using Rewired;

internal static class ForceFeedbackNative
{
	private const string FrameworkPath = "/System/Library/Frameworks/ForceFeedback.framework/ForceFeedback";

	/// <summary>
	/// The HID service is passed as a 32-bit handle; on Success the device reference is written
	/// through the ref, and FFReleaseDevice must later free it.
	/// </summary>
	[DllImport("/System/Library/Frameworks/ForceFeedback.framework/ForceFeedback", CallingConvention = CallingConvention.Cdecl, EntryPoint = "FFCreateDevice")]
	[CustomObfuscation(rename = false)]
	public static extern ForceFeedbackResult FFCreateDevice(uint hidDevice, [In][Out] ref IntPtr pDeviceReference);

	[DllImport("/System/Library/Frameworks/ForceFeedback.framework/ForceFeedback", CallingConvention = CallingConvention.Cdecl, EntryPoint = "FFReleaseDevice")]
	[CustomObfuscation(rename = false)]
	public static extern ForceFeedbackResult FFReleaseDevice(IntPtr deviceReference);

	/// <summary>
	/// Support is reported through the status code: Success means the service can do force
	/// feedback.
	/// </summary>
	[DllImport("/System/Library/Frameworks/ForceFeedback.framework/ForceFeedback", CallingConvention = CallingConvention.Cdecl, EntryPoint = "FFIsForceFeedback")]
	[CustomObfuscation(rename = false)]
	public static extern ForceFeedbackResult FFIsForceFeedback(uint hidDevice);

	/// <summary>
	/// uuidRef names the effect type; on Success the effect reference is written back and belongs
	/// to this device until FFDeviceReleaseEffect.
	/// </summary>
	[DllImport("/System/Library/Frameworks/ForceFeedback.framework/ForceFeedback", CallingConvention = CallingConvention.Cdecl, EntryPoint = "FFDeviceCreateEffect")]
	[CustomObfuscation(rename = false)]
	public static extern ForceFeedbackResult FFDeviceCreateEffect(IntPtr deviceReference, IntPtr uuidRef, ref EffectDefinition pEffectDefinition, [In][Out] ref IntPtr pEffectReference);

	[DllImport("/System/Library/Frameworks/ForceFeedback.framework/ForceFeedback", CallingConvention = CallingConvention.Cdecl, EntryPoint = "FFDeviceReleaseEffect")]
	[CustomObfuscation(rename = false)]
	public static extern ForceFeedbackResult FFDeviceReleaseEffect(IntPtr deviceReference, IntPtr effectReference);

	/// <summary>
	/// pFFEffectEscape points to a caller-built escape structure that the call may also write
	/// replies into.
	/// </summary>
	[DllImport("/System/Library/Frameworks/ForceFeedback.framework/ForceFeedback", CallingConvention = CallingConvention.Cdecl, EntryPoint = "FFDeviceEscape")]
	[CustomObfuscation(rename = false)]
	public static extern ForceFeedbackResult FFDeviceEscape(IntPtr deviceReference, IntPtr pFFEffectEscape);

	/// <summary>
	/// Device state is written into the caller-supplied buffer at pFFState.
	/// </summary>
	[DllImport("/System/Library/Frameworks/ForceFeedback.framework/ForceFeedback", CallingConvention = CallingConvention.Cdecl, EntryPoint = "FFDeviceGetForceFeedbackState")]
	[CustomObfuscation(rename = false)]
	public static extern ForceFeedbackResult FFDeviceGetForceFeedbackState(IntPtr deviceReference, IntPtr pFFState);

	[DllImport("/System/Library/Frameworks/ForceFeedback.framework/ForceFeedback", CallingConvention = CallingConvention.Cdecl, EntryPoint = "FFDeviceSendForceFeedbackCommand")]
	[CustomObfuscation(rename = false)]
	public static extern ForceFeedbackResult FFDeviceSendForceFeedbackCommand(IntPtr deviceReference, ForceFeedbackCommandFlags flags);

	[DllImport("/System/Library/Frameworks/ForceFeedback.framework/ForceFeedback", CallingConvention = CallingConvention.Cdecl, EntryPoint = "FFDeviceSetForceFeedbackProperty")]
	[CustomObfuscation(rename = false)]
	public static extern ForceFeedbackResult FFDeviceSetForceFeedbackProperty(IntPtr deviceReference, ForceFeedbackProperty property, IntPtr pValue);

	/// <summary>
	/// Both pValue and valueSize point to caller-owned memory; the size tells the framework how
	/// much of pValue it may fill.
	/// </summary>
	[DllImport("/System/Library/Frameworks/ForceFeedback.framework/ForceFeedback", CallingConvention = CallingConvention.Cdecl, EntryPoint = "FFDeviceGetForceFeedbackProperty")]
	[CustomObfuscation(rename = false)]
	public static extern ForceFeedbackResult FFDeviceGetForceFeedbackProperty(IntPtr deviceReference, ForceFeedbackProperty property, IntPtr pValue, IntPtr valueSize);

	/// <summary>
	/// Cooperative level is normally set before effects are created or started.
	/// </summary>
	[DllImport("/System/Library/Frameworks/ForceFeedback.framework/ForceFeedback", CallingConvention = CallingConvention.Cdecl, EntryPoint = "FFDeviceSetCooperativeLevel")]
	[CustomObfuscation(rename = false)]
	public static extern ForceFeedbackResult FFDeviceSetCooperativeLevel(IntPtr deviceReference, IntPtr taskIdentifier, CooperativeLevelFlags flags);

	/// <summary>
	/// The runtime marshals the capabilities structure back through the out parameter.
	/// </summary>
	[DllImport("/System/Library/Frameworks/ForceFeedback.framework/ForceFeedback", CallingConvention = CallingConvention.Cdecl, EntryPoint = "FFDeviceGetForceFeedbackCapabilities")]
	[CustomObfuscation(rename = false)]
	public static extern ForceFeedbackResult FFDeviceGetForceFeedbackCapabilities(IntPtr deviceReference, out ForceFeedbackCapabilities pFFCapabilities);

	[DllImport("/System/Library/Frameworks/ForceFeedback.framework/ForceFeedback", CallingConvention = CallingConvention.Cdecl, EntryPoint = "FFEffectDownload")]
	[CustomObfuscation(rename = false)]
	public static extern ForceFeedbackResult FFEffectDownload(IntPtr effectReference);

	[DllImport("/System/Library/Frameworks/ForceFeedback.framework/ForceFeedback", CallingConvention = CallingConvention.Cdecl, EntryPoint = "FFEffectEscape")]
	[CustomObfuscation(rename = false)]
	public static extern ForceFeedbackResult FFEffectEscape(IntPtr effectReference, IntPtr pFFEffectEscape);

	[DllImport("/System/Library/Frameworks/ForceFeedback.framework/ForceFeedback", CallingConvention = CallingConvention.Cdecl, EntryPoint = "FFEffectGetEffectStatus")]
	[CustomObfuscation(rename = false)]
	public static extern ForceFeedbackResult FFEffectGetEffectStatus(IntPtr effectReference, IntPtr pFlags);

	/// <summary>
	/// Only the fields selected by flags are copied into the effect structure at pFFEffect.
	/// </summary>
	[DllImport("/System/Library/Frameworks/ForceFeedback.framework/ForceFeedback", CallingConvention = CallingConvention.Cdecl, EntryPoint = "FFEffectGetParameters")]
	[CustomObfuscation(rename = false)]
	public static extern ForceFeedbackResult FFEffectGetParameters(IntPtr effectReference, IntPtr pFFEffect, EffectParameterFlags flags);

	/// <summary>
	/// Fields not selected by flags are left unchanged on the effect.
	/// </summary>
	[DllImport("/System/Library/Frameworks/ForceFeedback.framework/ForceFeedback", CallingConvention = CallingConvention.Cdecl, EntryPoint = "FFEffectSetParameters")]
	[CustomObfuscation(rename = false)]
	public static extern ForceFeedbackResult FFEffectSetParameters(IntPtr effectReference, IntPtr pFFEffect, EffectParameterFlags flags);

	/// <summary>
	/// iterations sets how many times the effect plays.
	/// </summary>
	[DllImport("/System/Library/Frameworks/ForceFeedback.framework/ForceFeedback", CallingConvention = CallingConvention.Cdecl, EntryPoint = "FFEffectStart")]
	[CustomObfuscation(rename = false)]
	public static extern ForceFeedbackResult FFEffectStart(IntPtr effectReference, uint iterations, EffectStartFlags flags);

	[DllImport("/System/Library/Frameworks/ForceFeedback.framework/ForceFeedback", CallingConvention = CallingConvention.Cdecl, EntryPoint = "FFEffectStop")]
	[CustomObfuscation(rename = false)]
	public static extern ForceFeedbackResult FFEffectStop(IntPtr effectReference);

	/// <summary>
	/// Unloading removes the effect from the device, but the reference stays valid until
	/// FFDeviceReleaseEffect.
	/// </summary>
	[DllImport("/System/Library/Frameworks/ForceFeedback.framework/ForceFeedback", CallingConvention = CallingConvention.Cdecl, EntryPoint = "FFEffectUnload")]
	[CustomObfuscation(rename = false)]
	public static extern ForceFeedbackResult FFEffectUnload(IntPtr effectReference);
}
