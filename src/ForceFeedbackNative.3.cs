using System;

using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

// FFDeviceSendForceFeedbackCommand
internal enum ForceFeedbackCommand : uint
{
	/// <summary>
	/// Single-bit values passed as the command argument of FFDeviceSendForceFeedbackCommand.
	/// </summary>
	FFSFFC_RESET =  0x00000001,
	FFSFFC_STOPALL =  0x00000002,
	FFSFFC_PAUSE =  0x00000004,
	FFSFFC_CONTINUE =  0x00000008,
	FFSFFC_SETACTUATORSON =  0x00000010,
	FFSFFC_SETACTUATORSOFF =  0x00000020,			
}

/// <summary>
/// Bit flags saying which fields of FFEffectDefinition a get or set call reads or writes; they can
/// be OR-ed together.
/// </summary>
internal enum EffectParameterFlags : uint
{
	FFEP_DURATION				=	0x00000001,
	FFEP_SAMPLEPERIOD			=	0x00000002,
	FFEP_GAIN					=	0x00000004,
	FFEP_TRIGGERBUTTON			=	0x00000008,
	FFEP_TRIGGERREPEATINTERVAL	=	0x00000010,
	FFEP_AXES					=	0x00000020,
	FFEP_DIRECTION				=	0x00000040,
	FFEP_ENVELOPE				=	0x00000080,
	FFEP_TYPESPECIFICPARAMS		=	0x00000100,
	FFEP_STARTDELAY				=	0x00000200,
	/// <summary>
	/// Equals the OR of the ten field bits above (0x001 through 0x200), and excludes the START,
	/// NORESTART and NODOWNLOAD control bits.
	/// </summary>
	FFEP_ALLPARAMS				=   0x000003ff,
	FFEP_START					=	0x20000000,
	FFEP_NORESTART				=	0x40000000,
	FFEP_NODOWNLOAD				=	0x80000000,

	/// <summary>
	/// All bits set; this is a trigger-button value meaning no button, not a combinable flag.
	/// </summary>
	FFEB_NOTRIGGER				=	0xffffffff,
}

/// <summary>
/// Coordinate system bits; they are meant to be OR-ed into FFEffectDefinition.Flags.
/// </summary>
internal enum EffectCoordinateSystem : uint
{
	FFEFF_CARTESIAN		=	0x00000010,
	FFEFF_POLAR			=	0x00000020,
	FFEFF_SPHERICAL		=	0x00000040,
}

internal enum EffectStartFlags : uint
{ 
	FFES_SOLO		=	0x00000001,
	FFES_NODOWNLOAD	=	0x80000000,
}

internal enum EffectTypeCapabilities : uint
{
	FFCAP_ET_CONSTANTFORCE	=	0x00000001,
	FFCAP_ET_RAMPFORCE		=	0x00000002,
	FFCAP_ET_SQUARE			=	0x00000004,
	FFCAP_ET_SINE			=	0x00000008,
	FFCAP_ET_TRIANGLE		=	0x00000010,
	FFCAP_ET_SAWTOOTHUP		=	0x00000020,
	FFCAP_ET_SAWTOOTHDOWN	=	0x00000040,
	FFCAP_ET_SPRING			=	0x00000080,
	FFCAP_ET_DAMPER			=	0x00000100,
	FFCAP_ET_INERTIA		=	0x00000200,
	FFCAP_ET_FRICTION		=	0x00000400,	
	FFCAP_ET_CUSTOMFORCE	=	0x00000800,	
}

internal enum ActuatorCapabilities : uint
{
    FFCAP_ST_KINESTHETIC			=	0x00000001,
    FFCAP_ST_VIBRATION			=	0x00000002,		
}

internal enum EffectStatus : uint
{
    /// <summary>
    /// Zero means not playing, so a status check must test the PLAYING bit, not compare against
    /// zero.
    /// </summary>
    FFEGES_NOTPLAYING	=	0x00000000,
    FFEGES_PLAYING		=	0x00000001,
    FFEGES_EMULATED		=	0x00000002,
}

/// <summary>
/// The field order and types must match the native effect struct exactly, because it is passed by
/// ref to native code. IntPtr fields are 8 bytes in a 64-bit process, which places padding before
/// each pointer.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct FFEffectDefinition
{
	/// <summary>
	/// Set this to the byte size of the struct before any native call.
	/// </summary>
	public UInt32				Size;
	public UInt32				Flags;
	public UInt32				Duration;
	public UInt32				SamplePeriod;
	public UInt32				Gain;
	public UInt32				TriggerButton;
	public UInt32				TriggerRepeatInterval;
	public UInt32				AxisCount;
	public IntPtr				AxesPointer;
	public IntPtr				DirectionPointer;
	public IntPtr				EnvelopePointer;
	/// <summary>
	/// Byte length of the block that TypeSpecificParamsPointer points to; the two must agree.
	/// </summary>
	public UInt32				TypeSpecificSize;
	public IntPtr				TypeSpecificParamsPointer;
	public UInt32				StartDelay;
};

/// <summary>
/// Filled by FFDeviceGetForceFeedbackCapabilities through an out parameter. Field order and sizes
/// must stay as they are for the marshaller.
/// </summary>
internal struct FFDeviceCapabilities
{
    public FFConstants.ByteQuad Id;
    public EffectTypeCapabilities SupportedEffectTypes;
    public EffectTypeCapabilities SupportedEffectTypesCopy;
    public ActuatorCapabilities ActuatorCapabilities;
    public UInt32 numFfAxes;
    /// <summary>
    /// Fixed inline buffer of 32 bytes; the marshaller needs SizeConst to lay it out.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32, ArraySubType = UnmanagedType.U1)]
    public byte[] ProductName;
    public UInt32 FirmwareRevision;
    public UInt32 HardwareRevision;
    public FFConstants.ByteQuad FirstAxis;
    public FFConstants.ByteQuad SecondAxis;
    public FFConstants.ByteQuad ThirdAxis;
}

internal static class FFConstants
{
    public const uint NoneValue = 0u;

    /// <summary>
    /// Four raw bytes kept in order as they come from native memory, so four-byte identifiers copy
    /// in with no byte-order conversion.
    /// </summary>
    internal struct ByteQuad
    {
        private byte byte0;
        private byte byte1;
        private byte byte2;
        private byte byte3;
    }
}

#if OTHER_VERSIONS // copies of classes of other versions, left out of the build (see README)
/// <summary>
/// Negative values are failures, so callers can test for failure with "&lt; 0"; S_FALSE is a
/// success code that is not S_OK.
/// </summary>
internal enum HResult : int {
    S_OK = 0,               // The request was completed successfully.
    S_FALSE = 1,
    
    E_UNEXPECTED        = unchecked((int)0x8000FFFF),	// Catastrophic failure.
    E_NOTIMPL           = unchecked((int)0x80000001),   // Non-implemented function was called.
    E_OUTOFMEMORY       = unchecked((int)0x80000002),	// Failed to allocate necessary resources.
    E_INVALIDARG        = unchecked((int)0x80000003),	// One or more arguments are invalid.
    E_NOINTERFACE       = unchecked((int)0x80000004),   //	No such interface is supported.
    E_POINTER           = unchecked((int)0x80000005),   // Invalid pointer.
    E_HANDLE            = unchecked((int)0x80000006),   // Invalid handle.
    E_ABORT             = unchecked((int)0x80000007),   // Operation aborted.
    E_FAIL              = unchecked((int)0x80000008),   // Unspecified failure.
    E_ACCESSDENIED      = unchecked((int)0x80000009),	//	General access denied error.
}
#endif
