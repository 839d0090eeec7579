/// <summary>
/// One native GameController device as the input source, the input manager and the extension
/// backends see it (AppleGameControllerDevice).
/// </summary>
internal interface ControllerDeviceBase : System.IDisposable {
	bool isConnected { get; }
	Rewired.InputSource inputSourceType { get; }
	System.Guid instanceGuid { get; }
	System.Guid hardwareGuid { get; }
	string productName { get; }
	string systemDeviceName { get; }
	uint DeviceId { get; }
	/// <summary>
	/// nint is pointer-sized, so these handles keep their full width in both 32-bit and 64-bit
	/// processes.
	/// </summary>
	nint NativeHandle { get; }
	nint NativeDevicePointer { get; }
	int playerIndex { get; }
	Rewired.Controller.Extension Extension { get; }
	bool supportsVibration { get; }
	int buttonCount { get; }
	int axisCount { get; }
	int vibrationMotorCount { get; }
	// The native controller info carries no USB ids and no hardware subtype.
	int productId { get { return 0; } }
	/// <summary>
	/// productId, vendorId and hardwareSubType have default interface bodies, so an implementing
	/// class may leave them out; then they are reachable only through a ControllerDeviceBase
	/// reference, not through the class's own type.
	/// </summary>
	int vendorId { get { return 0; } }
	int hardwareSubType { get { return 0; } }
	Rewired.Platforms.Apple.GameController.Native.RWControllerProfileTypeFlags profileTypeFlags { get; }
	Rewired.Platforms.Apple.GameController.Native.RWControllerProfileTypeFlags secondaryProfileFlags { get; }
	Rewired.Platforms.Apple.GameController.Native.RWControllerProfileSubType profileSubType { get; }
	Rewired.Platforms.Apple.GameController.Native.RWControllerCapabilitiesFlags capabilitiesFlags { get; }
	Rewired.Platforms.Apple.GameController.Native.RWControllerHapticsMotorFlags hapticsMotorFlags { get; }
	void Update(Rewired.UpdateLoopType updateLoop);
	/// <summary>
	/// The event is passed by reference, so the struct is not copied and any change the
	/// implementation makes is seen by the caller.
	/// </summary>
	void ApplyUpdate(ref ControllerElementEvent elementEvent);
	bool ConsumeIndexChanged();
	void Touch();
	void ResetState(bool enabled);
	/// <summary>
	/// Motors can be driven either by native motor location or by motor index, while GetVibration
	/// reads back by index only.
	/// </summary>
	void SetHapticsLevel(Rewired.Platforms.Apple.GameController.Native.RWControllerHapticsMotorLocation location, float intensity, float duration, bool stopOthers);
	void SetVibration(int motorIndex, float intensity, float duration, bool stopOthers);
	float GetVibration(int motorIndex);
	void StopVibration();
	/// <summary>
	/// Element reads pair a native element identifier with an int index, whereas the name getters
	/// below take a uint index.
	/// </summary>
	bool GetButton(Rewired.Platforms.Apple.GameController.Native.RWControllerElementIdentifier identifier, int index);
	float GetButtonValue(Rewired.Platforms.Apple.GameController.Native.RWControllerElementIdentifier identifier, int index);
	float GetAxisValue(Rewired.Platforms.Apple.GameController.Native.RWControllerElementIdentifier identifier, int index);
	bool GetAxisHasBeenPressed(Rewired.Platforms.Apple.GameController.Native.RWControllerElementIdentifier identifier, int index);
	MotionPoseState GetMotionElement(int index);
	TouchpadState GetTouchpadElement(int index);
	ControllerColorHandle GetLightbar();
	ControllerStateHandle GetNativeController();
	DualSenseTriggerHandle GetAdaptiveTrigger(Rewired.Platforms.Apple.GameController.Native.RWDualSenseAdaptiveTriggerType triggerType);
	/// <summary>
	/// There are four name getters: a plain name and a display name, each available directly or
	/// from the source.
	/// </summary>
	string GetElementName(Rewired.Platforms.Apple.GameController.Native.RWControllerElementIdentifier identifier, uint index);
	string GetElementNameFromSource(Rewired.Platforms.Apple.GameController.Native.RWControllerElementIdentifier identifier, uint index);
	string GetElementDisplayName(Rewired.Platforms.Apple.GameController.Native.RWControllerElementIdentifier identifier, uint index);
	string GetElementDisplayNameFromSource(Rewired.Platforms.Apple.GameController.Native.RWControllerElementIdentifier identifier, uint index);
}
