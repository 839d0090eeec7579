/*
 * Binds the macOS ForceFeedback framework's C functions through P/Invoke, and each call returns an
 * HResult status. The usual path starts from a HID device handle, goes through FFCreateDevice to a
 * device reference, and then FFDeviceCreateEffect turns an FFEffectDefinition into an effect
 * reference that FFEffectStart and FFEffectStop drive. Effects are freed with
 * FFDeviceReleaseEffect before the device is freed with FFReleaseDevice, because an effect
 * reference belongs to its device. All references are raw IntPtr values, so nothing here frees
 * them automatically.
 */
using System;
using System.Runtime.InteropServices;
using Rewired;

internal static class ForceFeedbackNative
{
	/// <summary>
	/// Absolute path to the framework binary, so these imports resolve only where that path exists,
	/// which is on macOS.
	/// </summary>
	private const string ForceFeedbackFramework = "/System/Library/Frameworks/ForceFeedback.framework/ForceFeedback";

    /// <summary>
    /// On success the device reference is written back into pDeviceReference, and each reference
    /// obtained here must later be passed to FFReleaseDevice.
    /// </summary>
    [DllImport(ForceFeedbackFramework, CallingConvention= CallingConvention.Cdecl)]
    [CustomObfuscation(rename=false)]
    public static extern HResult FFCreateDevice( IntPtr hidDevice, [In, Out] ref IntPtr pDeviceReference );

    [DllImport(ForceFeedbackFramework, CallingConvention= CallingConvention.Cdecl)]
    [CustomObfuscation(rename=false)]
    public static extern HResult FFReleaseDevice( IntPtr deviceReference );

    /// <summary>
    /// Support is reported through the HResult rather than a bool, so callers compare the returned
    /// code.
    /// </summary>
    [DllImport(ForceFeedbackFramework, CallingConvention= CallingConvention.Cdecl)]
    [CustomObfuscation(rename=false)]
    public static extern HResult FFIsForceFeedback( IntPtr hidDevice );

    /// <summary>
    /// The definition is passed by ref and read in place, so its Size and pointer fields must be
    /// valid for the call; uuidRef selects the effect type.
    /// </summary>
    [DllImport(ForceFeedbackFramework, CallingConvention= CallingConvention.Cdecl)]
    [CustomObfuscation(rename=false)]
    public static extern HResult FFDeviceCreateEffect( IntPtr deviceReference, IntPtr uuidRef, ref FFEffectDefinition pEffectDefinition, [In, Out] ref IntPtr pEffectReference );

    [DllImport(ForceFeedbackFramework, CallingConvention= CallingConvention.Cdecl)]
    [CustomObfuscation(rename=false)]
    public static extern HResult FFDeviceReleaseEffect( IntPtr deviceReference, IntPtr effectReference );

    [DllImport(ForceFeedbackFramework, CallingConvention= CallingConvention.Cdecl)]
    [CustomObfuscation(rename=false)]
    public static extern HResult FFDeviceEscape( IntPtr deviceReference, IntPtr pFFEffectEscape );

    [DllImport(ForceFeedbackFramework, CallingConvention= CallingConvention.Cdecl)]
    [CustomObfuscation(rename=false)]
    public static extern HResult FFDeviceGetForceFeedbackState( IntPtr deviceReference, IntPtr pFFState );

    /// <summary>
    /// Takes a command from ForceFeedbackCommand, such as reset or stop-all.
    /// </summary>
    [DllImport(ForceFeedbackFramework, CallingConvention= CallingConvention.Cdecl)]
    [CustomObfuscation(rename=false)]
    public static extern HResult FFDeviceSendForceFeedbackCommand( IntPtr deviceReference, ForceFeedbackCommand flags );

    [DllImport(ForceFeedbackFramework, CallingConvention= CallingConvention.Cdecl)]
    [CustomObfuscation(rename=false)]
    public static extern HResult FFDeviceSetForceFeedbackProperty( IntPtr deviceReference, FFDeviceProperty property, IntPtr pValue );

    /// <summary>
    /// pValue points to caller-allocated memory of the size given in valueSize.
    /// </summary>
    [DllImport(ForceFeedbackFramework, CallingConvention= CallingConvention.Cdecl)]
    [CustomObfuscation(rename=false)]
    public static extern HResult FFDeviceGetForceFeedbackProperty( IntPtr deviceReference, FFDeviceProperty property, IntPtr pValue, IntPtr valueSize );

    [DllImport(ForceFeedbackFramework, CallingConvention= CallingConvention.Cdecl)]
    [CustomObfuscation(rename=false)]
    public static extern HResult FFDeviceSetCooperativeLevel( IntPtr deviceReference, IntPtr taskIdentifier, FF_CooperativeFlags flags );
        
    /// <summary>
    /// The marshaller fills the capabilities struct from native memory, including its fixed 32-byte
    /// product name buffer.
    /// </summary>
    [DllImport(ForceFeedbackFramework, CallingConvention= CallingConvention.Cdecl)]
    [CustomObfuscation(rename=false)]
    public static extern HResult FFDeviceGetForceFeedbackCapabilities( IntPtr deviceReference, out FFDeviceCapabilities pFFCapabilities );
    
    [DllImport(ForceFeedbackFramework, CallingConvention= CallingConvention.Cdecl)]
    [CustomObfuscation(rename=false)]
    public static extern HResult FFEffectDownload( IntPtr effectReference );
    
    [DllImport(ForceFeedbackFramework, CallingConvention= CallingConvention.Cdecl)]
    [CustomObfuscation(rename=false)]
    public static extern HResult FFEffectEscape( IntPtr effectReference, IntPtr pFFEffectEscape );
    
    [DllImport(ForceFeedbackFramework, CallingConvention= CallingConvention.Cdecl)]
    [CustomObfuscation(rename=false)]
    public static extern HResult FFEffectGetEffectStatus( IntPtr effectReference, IntPtr pFlags );
    
    /// <summary>
    /// flags selects which FFEffectDefinition fields move between the effect and pFFEffect; for
    /// example, FFEP_GAIN alone touches only the gain.
    /// </summary>
    [DllImport(ForceFeedbackFramework, CallingConvention= CallingConvention.Cdecl)]
    [CustomObfuscation(rename=false)]
    public static extern HResult FFEffectGetParameters( IntPtr effectReference, IntPtr pFFEffect, EffectParameterFlags flags );
    
    [DllImport(ForceFeedbackFramework, CallingConvention= CallingConvention.Cdecl)]
    [CustomObfuscation(rename=false)]
    public static extern HResult FFEffectSetParameters( IntPtr effectReference, IntPtr pFFEffect, EffectParameterFlags flags );

    /// <summary>
    /// iterations is the play count, and FFES_SOLO stops the device's other effects before this one
    /// starts.
    /// </summary>
    [DllImport(ForceFeedbackFramework, CallingConvention= CallingConvention.Cdecl)]
    [CustomObfuscation(rename=false)]
    public static extern HResult FFEffectStart( IntPtr effectReference, UInt32 iterations, EffectStartFlags flags );
    
    [DllImport(ForceFeedbackFramework, CallingConvention= CallingConvention.Cdecl)]
    [CustomObfuscation(rename=false)]
    public static extern HResult FFEffectStop( IntPtr effectReference );
    
    /// <summary>
    /// Unloading takes the effect off the device but keeps the reference, so FFEffectDownload can
    /// load it again.
    /// </summary>
    [DllImport(ForceFeedbackFramework, CallingConvention= CallingConvention.Cdecl)]
    [CustomObfuscation(rename=false)]
    public static extern HResult FFEffectUnload( IntPtr effectReference );
	
}
