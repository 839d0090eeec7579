/*
 * Declares the P/Invoke surface of a native controller library, loaded under LibraryName with
 * cdecl calls, plus one enum-cast helper. Managed code registers a log callback, starts the
 * library with Initialize by passing a time value and connect/disconnect callbacks, and shuts it
 * down with Dispose. Controllers are reached as opaque IntPtr handles, by index, by id or through
 * the callbacks. Those handles are passed back to get elements, touch pads, lights, motion and
 * adaptive triggers, and each of these is again an IntPtr used by its own function group. Structs
 * such as ControllerInfo and ElementInfo are returned by value, so their layouts must match the
 * native ones.
 */
using System;
using System.Runtime.InteropServices;

internal static class GameControllerNative {
	#region Constants

	/// <summary>
	/// Every DllImport in this class uses this name, so renaming the native binary means changing
	/// only this value.
	/// </summary>
	public const string LibraryName = "Rewired_MacOS";

	/// <summary>
	/// Every import here uses this calling convention, and it must agree with how the native
	/// functions are exported or arguments and stack cleanup go wrong. The delegates below state
	/// Cdecl directly instead of using this constant.
	/// </summary>
	public const CallingConvention CallConvention = CallingConvention.Cdecl;

	public const int ControllerNameLength = 16;

	public const int EventBufferSize = 2048;

	public const int MaxControllers = 256;

	public const int MaxElementsPerController = 256;

	public const int MaxTouchPoints = 30;

	#endregion

	#region Delegates

	/// <summary>
	/// Signature of the connect and disconnect callbacks given to Initialize; the argument is a
	/// controller handle. A delegate passed to native code must stay referenced on the managed side
	/// for as long as native code may call it, or the garbage collector can reclaim it.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	public delegate void ControllerCallback(IntPtr pController);

	/// <summary>
	/// Log text arrives as a raw pointer plus a length in bytes, not characters, and is not
	/// marshaled to a string here, so the receiver must decode the bytes itself.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	public delegate void LogCallback(IntPtr pTextBuffer, uint byteLength);

	#endregion

	#region Functions

	#region Native

	/// <summary>
	/// The same lifetime rule as for ControllerCallback applies to the delegate passed here.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static extern void SetLogCallback(LogCallback callback);

	/// <summary>
	/// Takes a time value and both controller callbacks. The result is bool, which by default is
	/// marshaled as a 4-byte value, as are all bool returns and parameters in this class.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static extern bool Initialize(
		double currentTime,
		ControllerCallback connectedCallback,
		ControllerCallback disconnectedCallback
		);

	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static extern bool Dispose();

	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static extern void Update();

	/// <summary>
	/// Returns a uint count; together with RWController_GetAtIndex it allows enumeration by
	/// position.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static extern uint RWController_GetCount();

	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static extern IntPtr RWController_GetAtIndex(
		uint index
		);

	/// <summary>
	/// Looks up a controller handle by numeric id instead of by position.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static extern IntPtr RWController_GetAtId(
		uint id
		);

	/// <summary>
	/// ControllerInfo is returned by value and copied straight into the managed struct, so the
	/// native layout must match it.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static extern ControllerInfo RWController_GetStaticProperties(
		IntPtr controller
		);

	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static extern ControllerStatus RWController_GetDynamicProperties(
		IntPtr controller
		);

	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static extern bool RWController_SetPlayerIndex(
		IntPtr controller,
		int playerIndex
		);

	/// <summary>
	/// Gets an element handle by element type and per-type index. RWController_GetElementById below
	/// addresses elements by identifier instead, with its own index.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static extern IntPtr RWController_GetElement(
		IntPtr controller,
		Rewired.Platforms.Apple.GameController.Native.RWControllerElementType elementType,
		uint index
		);

	/// <summary>
	/// The identifier and uint index here match the outputs of
	/// IElementIdentifierLookup.TryGetElementIdentifier. ToNativeElementIdentifier can produce the
	/// identifier from a map-side value.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static extern IntPtr RWController_GetElementById(
		IntPtr controller,
		Rewired.Platforms.Apple.GameController.Native.RWControllerElementIdentifier identifier,
		uint index
		);

	/// <summary>
	/// Touch pads are selected by index, and the returned handle feeds
	/// RWTouchPad_GetStaticProperties.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static extern IntPtr RWController_GetTouchPad(
		IntPtr controller,
		uint index
		);

	/// <summary>
	/// Returns the handle used by RWDeviceLight_GetColor and RWDeviceLight_SetColor.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static extern IntPtr RWController_GetLight(
		IntPtr controller
		);

	/// <summary>
	/// Returns the handle used by the RWMotion_ functions.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static extern IntPtr RWController_GetMotion(
		IntPtr controller
		);

	/// <summary>
	/// Returns a handle for one trigger, chosen by trigger type, for the
	/// RWDualSenseAdaptiveTrigger_ functions.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static extern IntPtr RWController_GetDualSenseAdaptiveTrigger(
		IntPtr controller,
		Rewired.Platforms.Apple.GameController.Native.RWDualSenseAdaptiveTriggerType triggerType
		);

	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static extern float RWController_GetVibration(
		IntPtr controller,
		Rewired.Platforms.Apple.GameController.Native.RWControllerHapticsMotorLocation motorLocation
		);

	/// <summary>
	/// Vibration is set per motor location with both a strength and a duration, while
	/// RWController_GetVibration reads back only a float.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static extern void RWController_SetVibration(
		IntPtr controller,
		Rewired.Platforms.Apple.GameController.Native.RWControllerHapticsMotorLocation motorLocation,
		float strength,
		float duration
		);

	/// <summary>
	/// Stops one motor location, whereas RWController_StopAllVibration takes only the controller.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static extern void RWController_StopVibration(
		IntPtr controller,
		Rewired.Platforms.Apple.GameController.Native.RWControllerHapticsMotorLocation motorLocation
		);

	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static extern void RWController_StopAllVibration(IntPtr controller);

	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static extern void RWController_InitializeMotors(
		IntPtr controller
		);

	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static extern IntPtr RWController_GetGCControllerPointer(
		IntPtr controller
		);

	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static extern bool RWController_GetSupportsHidDevice(IntPtr controller);

	/// <summary>
	/// Takes no controller argument, so it reports one library-wide value rather than a
	/// per-controller one.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static extern bool RWController_GetHasRemappedElements();

	/// <summary>
	/// The controller handle is passed by address and the alias is written through a pointer, so
	/// the caller supplies storage for one identifier, for example the address of a local.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static unsafe extern bool RWController_TryGetMappedElementAliasForPhysicalInputElementIdentifier(
		IntPtr* controller,
		Rewired.Platforms.Apple.GameController.Native.RWControllerGCPhysicalInputIdentifier identifier, 
		Rewired.Platforms.Apple.GameController.Native.RWControllerGCPhysicalInputIdentifier* alias
		);

	/// <summary>
	/// Only the buffer pointer and maxCount cross the boundary, so the buffer must hold at least
	/// maxCount identifiers; for example, stackalloc 8 entries and pass maxCount 8. The uint result
	/// is a count.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static unsafe extern uint RWController_TryGetPhysicalInputElementIdentifiersForElementAlias(
		IntPtr* controller, 
		Rewired.Platforms.Apple.GameController.Native.RWControllerGCPhysicalInputIdentifier alias, 
		Rewired.Platforms.Apple.GameController.Native.RWControllerGCPhysicalInputIdentifier* identifiers,
		uint maxCount
		);

	/// <summary>
	/// Uses the same buffer pattern for element events: allocate maxCount ControllerElementEvent
	/// entries and pass the pointer with maxCount as the capacity.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static unsafe extern uint RWController_GetElementEvents(
		ControllerElementEvent* events,
		uint maxCount
		);

	/// <summary>
	/// Element static properties come back by value as ElementInfo.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static extern ElementInfo RWControllerElement_GetStaticProperties(
		IntPtr element
		);

	/// <summary>
	/// Dynamic properties are written into a caller-owned ElementNames passed by ref, with a bool
	/// result, rather than being returned as a struct.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static extern bool RWControllerElement_GetDynamicProperties(
		IntPtr element, 
		ref ElementNames properties
		);

	/// <summary>
	/// The reinitialize and mute calls take no controller, unlike RWController_InitializeMotors,
	/// which takes a handle.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static extern void RWController_ReinitializeMotors();

	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static extern bool RWController_GetMotorsMuted();

	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static extern void RWController_SetMotorsMuted(
		bool muted
		);

	#endregion

	#region Touchpad

	/// <summary>
	/// Returns TouchPadStaticProperties, a one-byte Flags struct, by value.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static extern TouchPadStaticProperties RWTouchPad_GetStaticProperties(
		IntPtr touchPad
		);

	#endregion

	#region Light

	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static extern RgbColor RWDeviceLight_GetColor(
		IntPtr deviceLight
		);

	/// <summary>
	/// The color travels by value as RgbColor in both directions.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static extern void RWDeviceLight_SetColor(
		IntPtr deviceLight,
		RgbColor color
		);

	#endregion

	#region Motion

	/// <summary>
	/// Pairs with RWMotion_SetSensorsActive and RWMotion_GetSensorsActive, which set and read the
	/// sensor state on the same handle.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static extern bool RWMotion_GetSensorsRequireManualActivation(
		IntPtr motion
		);

	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static extern bool RWMotion_GetSensorsActive(
		IntPtr motion
		);

	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static extern void RWMotion_SetSensorsActive(
		IntPtr motion,
		bool active
		);

	/// <summary>
	/// Has* queries sit beside the getters for gravity, user acceleration, attitude and rotation
	/// rate. RWMotion_GetAcceleration has no matching Has* query here.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static extern bool RWMotion_GetHasGravityAndUserAcceleration(
		IntPtr motion
		);

	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static extern MotionVector RWMotion_GetGravity(
		IntPtr motion
		);

	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static extern MotionVector RWMotion_GetUserAcceleration(
		IntPtr motion
		);

	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static extern MotionVector RWMotion_GetAcceleration(
		IntPtr motion
		);

	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static extern bool RWMotion_GetHasAttitude(
		IntPtr motion
		);

	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static extern bool RWMotion_GetHasRotationRate(
		IntPtr motion
		);

	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static extern ButtonStateData RWMotion_GetAttitude(
		IntPtr motion
		);

	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static extern MotionRotationRate RWMotion_GetRotationRate(
		IntPtr motion
		);

	#endregion

	#region Adaptive Trigger

	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static extern float RWDualSenseAdaptiveTrigger_GetArmPosition(
		IntPtr dualSenseAdaptiveTrigger
		);

	/// <summary>
	/// Reports a uint position count for the trigger handle.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static extern uint RWDualSenseAdaptiveTrigger_GetPositionCount(
		IntPtr dualSenseAdaptiveTrigger
		);

	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static extern Rewired.Platforms.Apple.GameController.Native.RWDualSenseAdaptiveTriggerStatus RWDualSenseAdaptiveTrigger_GetStatus(
		IntPtr dualSenseAdaptiveTrigger
		);

	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static extern Rewired.Platforms.Apple.GameController.Native.RWDualSenseAdaptiveTriggerMode RWDualSenseAdaptiveTrigger_GetMode(
		IntPtr dualSenseAdaptiveTrigger
		);

	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static extern void RWDualSenseAdaptiveTrigger_SetModeOff(
		IntPtr dualSenseAdaptiveTrigger
		);

	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static extern void RWDualSenseAdaptiveTrigger_SetModeFeedback(
		IntPtr dualSenseAdaptiveTrigger,
		float startPosition,
		float resistiveStrength
		);

	/// <summary>
	/// The float[] is passed as a pointer to its first element with no length, so the array must be
	/// as long as the native side reads.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static extern void RWDualSenseAdaptiveTrigger_SetModeMultiplePositionFeedback(
		IntPtr dualSenseAdaptiveTrigger,
		float[] resistiveStrengths
		);

	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static extern void RWDualSenseAdaptiveTrigger_SetModeWeapon(
		IntPtr dualSenseAdaptiveTrigger,
		float startPosition,
		float endPosition,
		float resistiveStrength
		);

	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static extern void RWDualSenseAdaptiveTrigger_SetModeVibration(
		IntPtr dualSenseAdaptiveTrigger,
		float startPosition,
		float amplitude,
		float frequency
		);

	/// <summary>
	/// The same array rule applies to amplitudes; frequency is a single scalar.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static extern void RWDualSenseAdaptiveTrigger_SetModeMultiplePositionVibration(
		IntPtr dualSenseAdaptiveTrigger,
		float[] amplitudes,
		float frequency
		);

	/// <summary>
	/// Slope mode takes start and end positions, with a strength at each end.
	/// </summary>
	[DllImport(LibraryName, CallingConvention = CallConvention)]
	public static extern void RWDualSenseAdaptiveTrigger_SetModeSlopeFeedback(
		IntPtr dualSenseAdaptiveTrigger,
		float startPosition,
		float endPosition,
		float startStrength,
		float endStrength
		);

	#endregion

	#region Helpers

	/// <summary>
	/// Plain enum cast with no range check. The numeric value carries over unchanged, so the two
	/// enums must keep matching numbers, and a value without a native counterpart passes through as
	/// an unnamed number.
	/// </summary>
	public static Rewired.Platforms.Apple.GameController.Native.RWControllerElementIdentifier ToNativeElementIdentifier(Rewired.Data.Mapping.HardwareJoystickMap.Platform_AppleGCController_Base.AppleGCControllerElementIdentifier identifier) {
		return (Rewired.Platforms.Apple.GameController.Native.RWControllerElementIdentifier)identifier;
	}

	#endregion

	#endregion
}
