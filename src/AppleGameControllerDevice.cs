internal partial class AppleGameControllerDevice : ControllerDeviceBase, System.IDisposable {
	/// <summary>
	/// Native wrapper handle passed to every RWController_* call. DisposeCore sets it to zero.
	/// </summary>
	private nint deviceHandle;
	/// <summary>
	/// Pointer read from deviceHandle at construction. It is used for the availability check and is
	/// mixed into the instance GUID string.
	/// </summary>
	private nint controllerHandle;
	/// <summary>
	/// Static properties read once in the constructor and never refreshed. The counts, flags and
	/// profile types reported by this device all come from this snapshot.
	/// </summary>
	private ControllerInfo info;
	/// <summary>
	/// Dynamic properties, replaced on each Update. The previous copy is compared with the new one
	/// to detect player-index changes.
	/// </summary>
	private ControllerStatus status;
	/// <summary>
	/// One entry per TouchpadCount, filled in the constructor and handed to the element map. It is
	/// empty when the count is zero.
	/// </summary>
	private readonly nint[] touchpadHandles;
	/// <summary>
	/// Null unless the controller reports DualSense adaptive triggers. When present, slot 0 is the
	/// left trigger and slot 1 is the right.
	/// </summary>
	private readonly DualSenseTriggerHandle[] adaptiveTriggers;
	/// <summary>
	/// Hash of the full description including the controller pointer. Two identical controllers
	/// therefore get different values while both are connected.
	/// </summary>
	private System.Guid deviceGuid;
	/// <summary>
	/// Hash of the three profile fields only, so every controller sharing those values gets the
	/// same GUID.
	/// </summary>
	private System.Guid layoutGuid;
	private string productCategory;
	private string vendorName;
	/// <summary>
	/// Holds one element collection per enabled update loop. The button and axis getters read from
	/// it.
	/// </summary>
	private AppleGameControllerDevice.UpdateLoopElementMap elementMap;
	/// <summary>
	/// Maps a dense motor index (0..MotorCount-1) to a native motor location. It is built by the
	/// flag walk in the constructor.
	/// </summary>
	private System.Collections.Generic.Dictionary<int,Rewired.Platforms.Apple.GameController.Native.RWControllerHapticsMotorLocation> motorLocationsByIndex;
	private ControllerColorHandle lightHandle;
	private ControllerStateHandle motionHandle;
	/// <summary>
	/// Set by Update when the player index changes and cleared by ConsumeIndexChanged. It is a
	/// polled signal alongside the callback.
	/// </summary>
	private bool indexChangedFlag;
	/// <summary>
	/// Multicast delegate invoked synchronously from Update with the new player index.
	/// </summary>
	private System.Action<int> indexChangedCallback;
	private Rewired.Platforms.Apple.GameController.GCControllerExtension extension;
	/// <summary>
	/// True only when both native pointers were non-zero at construction. Dispose sets it to false,
	/// and most public members return early when it is false.
	/// </summary>
	private bool isAvailable;
	/// <summary>
	/// Two-level cache keyed by the element identifier cast to int, then by element index. Entries
	/// are created lazily and never removed.
	/// </summary>
	private System.Collections.Generic.Dictionary<int,System.Collections.Generic.Dictionary<uint,AppleGameControllerDevice.ElementNameEntry>> elementNameCache;
	/// <summary>
	/// Same layout as elementNameCache. These entries are refilled from native dynamic properties
	/// on every lookup.
	/// </summary>
	private System.Collections.Generic.Dictionary<int,System.Collections.Generic.Dictionary<uint,AppleGameControllerDevice.ElementDataEntry>> elementDataCache;
	private bool disposed;
	/// <summary>
	/// Builds the wrapper around one native controller handle. The order matters: the touchpad
	/// handles must exist before the element map, and motor slots are assigned before the extension
	/// is created, which receives this device.
	/// </summary>
	public AppleGameControllerDevice(nint handle, Rewired.Config.UpdateLoopSetting updateLoops) {
		deviceHandle = handle;
		controllerHandle = GameControllerNative.RWController_GetGCControllerPointer(handle);
		// Both pointers must be non-zero. A zero controller pointer leaves the wrapper permanently
		// unavailable, even though the rest of the constructor still runs.
		isAvailable = deviceHandle != System.IntPtr.Zero && controllerHandle != System.IntPtr.Zero;
		elementNameCache = new System.Collections.Generic.Dictionary<int,System.Collections.Generic.Dictionary<uint,AppleGameControllerDevice.ElementNameEntry>>();
		elementDataCache = new System.Collections.Generic.Dictionary<int,System.Collections.Generic.Dictionary<uint,AppleGameControllerDevice.ElementDataEntry>>();
		info = GameControllerNative.RWController_GetStaticProperties(handle);
		status = GameControllerNative.RWController_GetDynamicProperties(handle);
		productCategory = info.ProductCategory;
		vendorName = info.ProductName;
		// One builder is reused for both GUID strings. Fields are joined with '_' so adjacent
		// numbers cannot run together; for example, counts 1 and 12 give "1_12" rather than "112".
		System.Text.StringBuilder builder = new System.Text.StringBuilder();
		builder.Append(vendorName);
		builder.Append('_');
		builder.Append(productCategory);
		builder.Append('_');
		builder.Append((uint)info.PrimaryProfileType);
		builder.Append('_');
		builder.Append((uint)info.ProfileSubType);
		builder.Append('_');
		builder.Append((uint)info.SupportedProfileTypes);
		builder.Append('_');
		builder.Append((uint)info.Capabilities);
		builder.Append('_');
		builder.Append((uint)info.SupportedMotors);
		builder.Append('_');
		builder.Append(info.ButtonCount);
		builder.Append('_');
		builder.Append(info.AxisCount);
		builder.Append('_');
		builder.Append(info.MotorCount);
		builder.Append('_');
		builder.Append(info.MotionCount);
		builder.Append('_');
		builder.Append(info.TouchpadCount);
		builder.Append('_');
		builder.Append((object)controllerHandle);
		deviceGuid = Rewired.Utils.MiscTools.CreateGuidHashSHA256(builder.ToString());
		// Clears the builder so the layout string does not start with the instance string.
		builder.Remove(0, builder.Length);
		builder.Append((uint)info.PrimaryProfileType);
		builder.Append('_');
		builder.Append((uint)info.ProfileSubType);
		builder.Append('_');
		builder.Append((uint)info.SupportedProfileTypes);
		layoutGuid = Rewired.Utils.MiscTools.CreateGuidHashSHA256(builder.ToString());
		// The lights handle is created only when the capability bit is set and the native call
		// returns a non-zero pointer. Otherwise it stays null and GetLightbar returns null.
		if ((info.Capabilities & Rewired.Platforms.Apple.GameController.Native.RWControllerCapabilitiesFlags.Lights) != 0) {
			nint light = GameControllerNative.RWController_GetLight(deviceHandle);
			if (light != System.IntPtr.Zero) {
				lightHandle = new ControllerColorHandle(light);
			}
		}
		// Follows the same rule as the lights handle. GetNativeController returns null when the
		// motion capability is absent or the pointer is zero.
		if ((info.Capabilities & Rewired.Platforms.Apple.GameController.Native.RWControllerCapabilitiesFlags.Motion) != 0) {
			nint motion = GameControllerNative.RWController_GetMotion(deviceHandle);
			if (motion != System.IntPtr.Zero) {
				motionHandle = new ControllerStateHandle(motion);
			}
		}
		// The returned touchpad pointers are stored without a zero check.
		touchpadHandles = new nint[(int)(info.TouchpadCount)];
		for (int i = 0; i < touchpadHandles.Length; i++) {
			touchpadHandles[i] = GameControllerNative.RWController_GetTouchPad(deviceHandle, (uint)i);
		}
		// Both trigger handles are created together from their native pointers. GetAdaptiveTrigger
		// relies on the array being null or exactly two long.
		if (info.HasDualSenseAdaptiveTriggers) {
			adaptiveTriggers = new DualSenseTriggerHandle[2];
			adaptiveTriggers[0] = new DualSenseTriggerHandle(GameControllerNative.RWController_GetDualSenseAdaptiveTrigger(deviceHandle,Rewired.Platforms.Apple.GameController.Native.RWDualSenseAdaptiveTriggerType.LeftTrigger));
			adaptiveTriggers[1] = new DualSenseTriggerHandle(GameControllerNative.RWController_GetDualSenseAdaptiveTrigger(deviceHandle,Rewired.Platforms.Apple.GameController.Native.RWDualSenseAdaptiveTriggerType.RightTrigger));
		}
		elementMap = new AppleGameControllerDevice.UpdateLoopElementMap(updateLoops, info, touchpadHandles);
		motorLocationsByIndex = new System.Collections.Generic.Dictionary<int,Rewired.Platforms.Apple.GameController.Native.RWControllerHapticsMotorLocation>();
		// Walks motor locations in a fixed order (left handle, right handle, left trigger, right
		// trigger, default), handing out indices until MotorCount is used up. Example: with
		// MotorCount 2 and flags LeftHandle|RightHandle|LeftTrigger, index 0 is LeftHandle, index
		// 1 is RightHandle, and LeftTrigger is skipped because remaining reaches 0. With fewer
		// matching flags than MotorCount, the higher indices get no entry.
		uint remaining = info.MotorCount;
		if (remaining > 0 && (info.SupportedMotors & Rewired.Platforms.Apple.GameController.Native.RWControllerHapticsMotorFlags.LeftHandle) != 0) {
			motorLocationsByIndex.Add((int)(info.MotorCount - remaining), Rewired.Platforms.Apple.GameController.Native.RWControllerHapticsMotorLocation.LeftHandle);
			remaining--;
		}
		if (remaining > 0 && (info.SupportedMotors & Rewired.Platforms.Apple.GameController.Native.RWControllerHapticsMotorFlags.RightHandle) != 0) {
			motorLocationsByIndex.Add((int)(info.MotorCount - remaining), Rewired.Platforms.Apple.GameController.Native.RWControllerHapticsMotorLocation.RightHandle);
			remaining--;
		}
		if (remaining > 0 && (info.SupportedMotors & Rewired.Platforms.Apple.GameController.Native.RWControllerHapticsMotorFlags.LeftTrigger) != 0) {
			motorLocationsByIndex.Add((int)(info.MotorCount - remaining), Rewired.Platforms.Apple.GameController.Native.RWControllerHapticsMotorLocation.LeftTrigger);
			remaining--;
		}
		if (remaining > 0 && (info.SupportedMotors & Rewired.Platforms.Apple.GameController.Native.RWControllerHapticsMotorFlags.RightTrigger) != 0) {
			motorLocationsByIndex.Add((int)(info.MotorCount - remaining), Rewired.Platforms.Apple.GameController.Native.RWControllerHapticsMotorLocation.RightTrigger);
			remaining--;
		}
		if (remaining > 0 && (info.SupportedMotors & Rewired.Platforms.Apple.GameController.Native.RWControllerHapticsMotorFlags.Default) != 0) {
			motorLocationsByIndex.Add((int)(info.MotorCount - remaining), Rewired.Platforms.Apple.GameController.Native.RWControllerHapticsMotorLocation.Unknown);
			remaining--;
		}
		// Chooses the extension by profile: extended gamepad with the DualSense subtype, then
		// extended gamepad with the DualShock subtype, otherwise the generic one. The extension
		// field is therefore always non-null after construction.
		if (info.PrimaryProfileType == Rewired.Platforms.Apple.GameController.Native.RWControllerProfileTypeFlags.ExtendedGamepad && info.ProfileSubType == Rewired.Platforms.Apple.GameController.Native.RWControllerProfileSubType.DualSense) {
			extension = new Rewired.Platforms.Apple.GameController.GCControllerDualSenseExtension((DualSenseBackend) new AppleDualSenseController(this));
		} else if (info.PrimaryProfileType == Rewired.Platforms.Apple.GameController.Native.RWControllerProfileTypeFlags.ExtendedGamepad && info.ProfileSubType == Rewired.Platforms.Apple.GameController.Native.RWControllerProfileSubType.DualShock) {
			extension = new Rewired.Platforms.Apple.GameController.GCControllerDualShock4Extension((DualShock4Backend) new AppleControllerExtension(this));
		} else {
			extension = new Rewired.Platforms.Apple.GameController.GCControllerGenericExtension((ExtensionUpdater) new NativeControllerAdapter(this));
		}
	}

	/// <summary>
	/// Finalizer path; DisposeCore is called with disposing false.
	/// </summary>
	~AppleGameControllerDevice() {
		DisposeCore(false);
	}

	public bool isConnected {
		get { return isAvailable; }
	}

	public Rewired.InputSource inputSourceType {
		get { return Rewired.InputSource.OSX_GC; }
	}

	public System.Guid instanceGuid {
		get { return deviceGuid; }
	}

	public bool IsVirtual() {
		return false;
	}

	public System.Guid hardwareGuid {
		get { return layoutGuid; }
	}

	public string productName {
		get { return vendorName; }
	}

	public string systemDeviceName {
		get { return productCategory; }
	}

	public bool HasAnalogInputs() {
		return info.MotionCount != 0;
	}

	public bool HasTouchpads() {
		return info.TouchpadCount != 0;
	}

	public uint DeviceId {
		get { return info.ControllerId; }
	}

	public nint NativeHandle {
		get { return deviceHandle; }
	}

	public nint NativeDevicePointer {
		get { return controllerHandle; }
	}

	/// <summary>
	/// Reads the cached status, so the value only changes after Update has fetched fresh dynamic
	/// properties.
	/// </summary>
	public int playerIndex {
		get { return status.GcControllerPlayerIndex; }
	}

	public Rewired.Controller.Extension Extension {
		get { return extension; }
	}

	public bool supportsVibration {
		get { return info.MotorCount != 0; }
	}

	public int buttonCount {
		get { return (int)info.ButtonCount; }
	}

	public int axisCount {
		get { return (int)info.AxisCount; }
	}

	public int vibrationMotorCount {
		get { return (int)info.MotorCount; }
	}

	public int ButtonCount() {
		return (int)info.MotionCount;
	}

	public int ElementCount() {
		return (int)info.TouchpadCount;
	}

	public Rewired.Platforms.Apple.GameController.Native.RWControllerProfileTypeFlags profileTypeFlags {
		get { return info.PrimaryProfileType; }
	}

	public Rewired.Platforms.Apple.GameController.Native.RWControllerProfileTypeFlags secondaryProfileFlags {
		get { return info.SupportedProfileTypes; }
	}

	public Rewired.Platforms.Apple.GameController.Native.RWControllerProfileSubType profileSubType {
		get { return info.ProfileSubType; }
	}

	public Rewired.Platforms.Apple.GameController.Native.RWControllerCapabilitiesFlags capabilitiesFlags {
		get { return info.Capabilities; }
	}

	public Rewired.Platforms.Apple.GameController.Native.RWControllerHapticsMotorFlags hapticsMotorFlags {
		get { return info.SupportedMotors; }
	}

	/// <summary>
	/// Uses delegate combination. Adding the same callback twice makes it run twice, and each
	/// remove takes out one occurrence.
	/// </summary>
	public void AddIndexChanged(System.Action<int> callback) {
		indexChangedCallback += callback;
	}

	public void RemoveIndexChanged(System.Action<int> callback) {
		indexChangedCallback -= callback;
	}

	/// <summary>
	/// Passes the event to every loop's collection, not just the current one, and then to the
	/// extension. Nothing happens while the device is unavailable.
	/// </summary>
	public void ApplyUpdate(ref ControllerElementEvent elementEvent) {
		if (!isAvailable) {
			return;
		}
		elementMap.ApplyUpdateToAll(ref elementEvent);
		if (extension != null) {
			extension.ProcessFrame(ref elementEvent);
		}
	}

	public void SetPlayerIndex(int playerIndex) {
		if (!isAvailable) {
			return;
		}
		GameControllerNative.RWController_SetPlayerIndex(deviceHandle,playerIndex);
	}

	/// <summary>
	/// Returns true once per detected change and then resets. Several changes between polls still
	/// produce a single true.
	/// </summary>
	public bool ConsumeIndexChanged() {
		if (indexChangedFlag) {
			indexChangedFlag = false;
			return true;
		}
		return false;
	}

	/// <summary>
	/// SetUpdateLoop must run first because RefreshStates and the later getters index the
	/// collection by the current loop. Status is replaced before the callback runs, so playerIndex
	/// already returns the new value inside the handler.
	/// </summary>
	public void Update(Rewired.UpdateLoopType updateLoop) {
		if (!isAvailable) {
			return;
		}
		elementMap.SetUpdateLoop(updateLoop);
		elementMap.RefreshStates();
		ControllerStatus previous = status;
		status = GameControllerNative.RWController_GetDynamicProperties(deviceHandle);
		if (previous.GcControllerPlayerIndex != status.GcControllerPlayerIndex) {
			indexChangedFlag = true;
			var handler = indexChangedCallback;
			if (handler != null) handler(status.GcControllerPlayerIndex);
		}
	}

	public void Touch() {
		if (!isAvailable) {
			return;
		}
	}

	/// <summary>
	/// The location is passed straight to native code without checking it against
	/// motorLocationsByIndex. When stopOthers is true, all motors are stopped before this one is
	/// set.
	/// </summary>
	public void SetHapticsLevel(Rewired.Platforms.Apple.GameController.Native.RWControllerHapticsMotorLocation location, float intensity, float duration, bool stopOthers) {
		if (!isAvailable) {
			return;
		}
		if (info.MotorCount == 0) {
			return;
		}
		if (stopOthers) {
			GameControllerNative.RWController_StopAllVibration(deviceHandle);
		}
		GameControllerNative.RWController_SetVibration(deviceHandle, location, intensity, duration);
	}

	/// <summary>
	/// Translates a dense index into a location through the constructor's mapping. In the example
	/// above, index 1 drives RightHandle, while an index with no mapped location is silently
	/// ignored.
	/// </summary>
	public void SetVibration(int motorIndex, float intensity, float duration, bool stopOthers) {
		if (!isAvailable) {
			return;
		}
		if (info.MotorCount == 0) {
			return;
		}
		if (motorIndex < 0 || motorIndex >= info.MotorCount) {
			return;
		}
		Rewired.Platforms.Apple.GameController.Native.RWControllerHapticsMotorLocation location;
		if (!motorLocationsByIndex.TryGetValue(motorIndex, out location)) {
			return;
		}
		SetHapticsLevel(location, intensity, duration, stopOthers);
	}

	/// <summary>
	/// Returns 0 when the device is unavailable or has no motors. Otherwise it returns the level
	/// read back from native code for that location.
	/// </summary>
	public float GetHapticsMotorLevel(Rewired.Platforms.Apple.GameController.Native.RWControllerHapticsMotorLocation location) {
		if (!isAvailable) {
			return 0.0f;
		}
		if (info.MotorCount == 0) {
			return 0.0f;
		}
		return GameControllerNative.RWController_GetVibration(deviceHandle, location);
	}

	/// <summary>
	/// Uses the same index checks and lookup as SetVibration, and returns 0 for any index that
	/// cannot be mapped.
	/// </summary>
	public float GetVibration(int motorIndex) {
		if (!isAvailable) {
			return 0.0f;
		}
		if (info.MotorCount == 0) {
			return 0.0f;
		}
		if (motorIndex < 0 || motorIndex >= info.MotorCount) {
			return 0.0f;
		}
		Rewired.Platforms.Apple.GameController.Native.RWControllerHapticsMotorLocation location;
		if (!motorLocationsByIndex.TryGetValue(motorIndex, out location)) {
			return 0.0f;
		}
		return GetHapticsMotorLevel(location);
	}

	public void StopVibration() {
		if (!isAvailable) {
			return;
		}
		if (info.MotorCount == 0) {
			return;
		}
		GameControllerNative.RWController_StopAllVibration(deviceHandle);
	}

	/// <summary>
	/// Not gated by isAvailable: it reads whatever the current loop's collection last sampled. An
	/// element that is not tracked yields false.
	/// </summary>
	public bool GetButton(Rewired.Platforms.Apple.GameController.Native.RWControllerElementIdentifier identifier, int index) {
		ControllerSampleState state = elementMap.GetButtonState(identifier, index);
		if (state == null) {
			return false;
		}
		return state.IsActive;
	}

	/// <summary>
	/// Returns the sampled magnitude of the button, or 0 when the element is not tracked.
	/// </summary>
	public float GetButtonValue(Rewired.Platforms.Apple.GameController.Native.RWControllerElementIdentifier identifier, int index) {
		ControllerSampleState state = elementMap.GetButtonState(identifier, index);
		if (state == null) {
			return 0.0f;
		}
		return state.Magnitude;
	}

	/// <summary>
	/// Axis lookup through the current loop's collection. An unsupported axis yields 0 rather than
	/// an error.
	/// </summary>
	public float GetAxisValue(Rewired.Platforms.Apple.GameController.Native.RWControllerElementIdentifier identifier, int index) {
		AxisElement axis = elementMap.GetAxisState(identifier, index);
		if (axis == null) {
			return 0.0f;
		}
		return axis.axisValue;
	}

	/// <summary>
	/// Reports the axis element's hasSignal flag, or false when the axis is not tracked.
	/// </summary>
	public bool GetAxisHasBeenPressed(Rewired.Platforms.Apple.GameController.Native.RWControllerElementIdentifier identifier, int index) {
		AxisElement axis = elementMap.GetAxisState(identifier, index);
		if (axis == null) {
			return false;
		}
		return axis.hasSignal;
	}

	public MotionPoseState GetMotionElement(int index) {
		MotionPoseState state = elementMap.GetLightState(index);
		if (state == null) {
			return null;
		}
		return state;
	}

	public TouchpadState GetTouchpadElement(int index) {
		TouchpadState state = elementMap.GetMotionState(index);
		if (state == null) {
			return null;
		}
		return state;
	}

	/// <summary>
	/// Returns null when the lights capability was missing or the native pointer was zero at
	/// construction.
	/// </summary>
	public ControllerColorHandle GetLightbar() {
		return lightHandle;
	}

	public ControllerStateHandle GetNativeController() {
		return motionHandle;
	}

	/// <summary>
	/// Returns null for controllers without adaptive triggers. Any trigger type other than left or
	/// right throws ArgumentOutOfRangeException.
	/// </summary>
	public DualSenseTriggerHandle GetAdaptiveTrigger(Rewired.Platforms.Apple.GameController.Native.RWDualSenseAdaptiveTriggerType triggerType) {
		switch (triggerType) {
			case Rewired.Platforms.Apple.GameController.Native.RWDualSenseAdaptiveTriggerType.LeftTrigger: {
				if (adaptiveTriggers == null || adaptiveTriggers.Length == 0) {
					return null;
				}
				return adaptiveTriggers[0];
			}

			case Rewired.Platforms.Apple.GameController.Native.RWDualSenseAdaptiveTriggerType.RightTrigger: {
				if (adaptiveTriggers == null || adaptiveTriggers.Length <= 1) {
					return null;
				}
				return adaptiveTriggers[1];
			}

			default: {
				throw new System.ArgumentOutOfRangeException(nameof(triggerType));
			}
		}
	}

	/// <summary>
	/// Clears sampled state in every loop's collection. The extension is cleared as well only when
	/// enabled is false.
	/// </summary>
	public void ResetState(bool enabled) {
		if (!isAvailable) {
			return;
		}
		elementMap.ClearStates();
		if (!enabled) {
			extension.Clear();
		}
	}

	/// <summary>
	/// Goes through GetElementDataEntry, so the name is re-read from native code on every call. It
	/// returns an empty string when the element is missing or the native read fails.
	/// </summary>
	public string GetElementName(Rewired.Platforms.Apple.GameController.Native.RWControllerElementIdentifier identifier, uint index) {
		AppleGameControllerDevice.ElementDataEntry entry = GetElementDataEntry(identifier, index);
		if (entry == null) {
			return string.Empty;
		}
		return entry.Data.SfSymbolsName;
	}

	/// <summary>
	/// The unmapped name is read from the static properties once and then cached per entry. Later
	/// calls return the stored string even if native data changes.
	/// </summary>
	public string GetElementNameFromSource(Rewired.Platforms.Apple.GameController.Native.RWControllerElementIdentifier identifier, uint index) {
		AppleGameControllerDevice.ElementNameEntry entry = GetElementNameEntry(identifier, index);
		if (entry == null) {
			return string.Empty;
		}
		if (!entry.HasCachedName) {
			entry.CachedName = entry.NameSource.UnmappedSfSymbolsName;
			entry.HasCachedName = true;
		}
		return entry.CachedName;
	}

	/// <summary>
	/// Returns the localized name from freshly read dynamic properties, or an empty string when
	/// there is no element or the read fails.
	/// </summary>
	public string GetElementDisplayName(Rewired.Platforms.Apple.GameController.Native.RWControllerElementIdentifier identifier, uint index) {
		AppleGameControllerDevice.ElementDataEntry entry = GetElementDataEntry(identifier, index);
		if (entry == null) {
			return string.Empty;
		}
		return entry.Data.LocalizedName;
	}

	/// <summary>
	/// Lazily caches the unmapped localized name, in the same way that GetElementNameFromSource
	/// caches the symbol name.
	/// </summary>
	public string GetElementDisplayNameFromSource(Rewired.Platforms.Apple.GameController.Native.RWControllerElementIdentifier identifier, uint index) {
		AppleGameControllerDevice.ElementNameEntry entry = GetElementNameEntry(identifier, index);
		if (entry == null) {
			return string.Empty;
		}
		if (!entry.HasCachedDisplayName) {
			entry.CachedDisplayName = entry.NameSource.UnmappedLocalizedName;
			entry.HasCachedDisplayName = true;
		}
		return entry.CachedDisplayName;
	}

	/// <summary>
	/// Queries native code for the element pointer on every call, even when a cache entry exists. A
	/// zero pointer returns null without adding to the cache. A new entry's static properties are
	/// fetched only once, when it is created.
	/// </summary>
	private AppleGameControllerDevice.ElementNameEntry GetElementNameEntry(Rewired.Platforms.Apple.GameController.Native.RWControllerElementIdentifier identifier, uint index) {
		nint element = GameControllerNative.RWController_GetElementById(deviceHandle, identifier, index);
		if (element == System.IntPtr.Zero) {
			return null;
		}
		System.Collections.Generic.Dictionary<uint,AppleGameControllerDevice.ElementNameEntry> entries;
		AppleGameControllerDevice.ElementNameEntry existing;
		// The condition is true when either the identifier bucket or the index inside it is
		// missing. The inner check then creates the bucket only if it was the bucket that was
		// missing.
		if (!elementNameCache.TryGetValue((int)identifier, out entries) || !entries.TryGetValue(index, out existing)) {
			if (!elementNameCache.TryGetValue((int)identifier, out entries)) {
				entries = new System.Collections.Generic.Dictionary<uint,AppleGameControllerDevice.ElementNameEntry>();
				elementNameCache.Add((int)identifier, entries);
			}
			AppleGameControllerDevice.ElementNameEntry entry = new AppleGameControllerDevice.ElementNameEntry();
			entry.NameSource = GameControllerNative.RWControllerElement_GetStaticProperties(element);
			entries.Add(index, entry);
		}
		return entries[index];
	}

	/// <summary>
	/// Reuses one cached entry per element so its name buffers are allocated once. The dynamic
	/// properties are refilled into those buffers on every call.
	/// </summary>
	private AppleGameControllerDevice.ElementDataEntry GetElementDataEntry(Rewired.Platforms.Apple.GameController.Native.RWControllerElementIdentifier identifier, uint index) {
		nint element = GameControllerNative.RWController_GetElementById(deviceHandle, identifier, index);
		if (element == System.IntPtr.Zero) {
			return null;
		}
		System.Collections.Generic.Dictionary<uint,AppleGameControllerDevice.ElementDataEntry> entries;
		AppleGameControllerDevice.ElementDataEntry entry;
		if (!elementDataCache.TryGetValue((int)identifier, out entries) || !entries.TryGetValue(index, out entry)) {
			if (!elementDataCache.TryGetValue((int)identifier, out entries)) {
				entries = new System.Collections.Generic.Dictionary<uint,AppleGameControllerDevice.ElementDataEntry>();
				elementDataCache.Add((int)identifier, entries);
			}
			entries.Add(index, new AppleGameControllerDevice.ElementDataEntry());
		}
		entry = entries[index];
		// The struct is passed by ref so native code writes into the existing buffers. On failure
		// the method returns null, but the entry stays cached for the next attempt.
		if (!GameControllerNative.RWControllerElement_GetDynamicProperties(element, ref entry.Data)) {
			return null;
		}
		return entry;
	}

	/// <summary>
	/// Runs the shared cleanup, then suppresses the finalizer so DisposeCore is not called again
	/// from the GC thread.
	/// </summary>
	public void Dispose() {
		DisposeCore(true);
		System.GC.SuppressFinalize(this);
	}

	/// <summary>
	/// Idempotent because of the disposed flag. It only zeroes the handles and marks the device
	/// unavailable; the disposing argument does not change what happens. Members gated by
	/// isAvailable then return early, while the element getters still read the existing element
	/// map.
	/// </summary>
	protected virtual void DisposeCore(bool disposing) {
		if (disposed) {
			return;
		}
		deviceHandle = System.IntPtr.Zero;
		controllerHandle = System.IntPtr.Zero;
		isAvailable = false;
		disposed = true;
	}

	/// <summary>
	/// Keeps a separate element collection per enabled update loop, so each loop reads state
	/// sampled in that loop.
	/// </summary>
	private class UpdateLoopElementMap {
		private ElementCollection[] collections;
		/// <summary>
		/// Indexed by UpdateLoopType value and gives the collection slot for that loop. Loop types
		/// that are not enabled keep the default 0.
		/// </summary>
		private readonly int[] loopIndices;
		private Rewired.UpdateLoopType currentLoop;
		public UpdateLoopElementMap(Rewired.Config.UpdateLoopSetting updateLoops, ControllerInfo info, nint[] touchpadHandles) {
			loopIndices = new int[3];
			int loopCount = 0;
			System.Collections.Generic.Dictionary<int,int> axisIndices, buttonIndices;
			using (Rewired.Utils.TempListPool.TList<Rewired.UpdateLoopType> pooled = Rewired.Utils.TempListPool.GetTList<Rewired.UpdateLoopType>(3)) {
				var loops = pooled.list;
				// Slots are assigned in list order. Example: if the enabled loops have enum values
				// 0 and 2, loopIndices becomes [0, 0, 1] and loopCount is 2.
				Rewired.EnumConverter.ToUpdateLoopTypes(updateLoops, loops);
				for (int i = 0; i < loops.Count; i++) {
					loopIndices[(int)loops[i]] = loopCount;
					loopCount++;
				}
			}
			// Identifiers get dense positions in a fixed order, counting only supported elements.
			// Example: if LeftStickY is unsupported, LeftStickX is 0, RightStickX is 1 and
			// RightStickY is 2.
			axisIndices = new System.Collections.Generic.Dictionary<int,int>();
			buttonIndices = new System.Collections.Generic.Dictionary<int,int>();
			{
				int axisIndex = 0;
				AddIfSupported(axisIndices, Rewired.Platforms.Apple.GameController.Native.RWControllerElementIdentifier.LeftStickX, info.SupportedElements, ref axisIndex);
				AddIfSupported(axisIndices, Rewired.Platforms.Apple.GameController.Native.RWControllerElementIdentifier.LeftStickY, info.SupportedElements, ref axisIndex);
				AddIfSupported(axisIndices, Rewired.Platforms.Apple.GameController.Native.RWControllerElementIdentifier.RightStickX, info.SupportedElements, ref axisIndex);
				AddIfSupported(axisIndices, Rewired.Platforms.Apple.GameController.Native.RWControllerElementIdentifier.RightStickY, info.SupportedElements, ref axisIndex);
				{
					int buttonIndex = 0;
					AddIfSupported(buttonIndices, Rewired.Platforms.Apple.GameController.Native.RWControllerElementIdentifier.A, info.SupportedElements, ref buttonIndex);
					AddIfSupported(buttonIndices, Rewired.Platforms.Apple.GameController.Native.RWControllerElementIdentifier.B, info.SupportedElements, ref buttonIndex);
					AddIfSupported(buttonIndices, Rewired.Platforms.Apple.GameController.Native.RWControllerElementIdentifier.X, info.SupportedElements, ref buttonIndex);
					AddIfSupported(buttonIndices, Rewired.Platforms.Apple.GameController.Native.RWControllerElementIdentifier.Y, info.SupportedElements, ref buttonIndex);
					AddIfSupported(buttonIndices, Rewired.Platforms.Apple.GameController.Native.RWControllerElementIdentifier.LeftShoulder, info.SupportedElements, ref buttonIndex);
					AddIfSupported(buttonIndices, Rewired.Platforms.Apple.GameController.Native.RWControllerElementIdentifier.RightShoulder, info.SupportedElements, ref buttonIndex);
					AddIfSupported(buttonIndices, Rewired.Platforms.Apple.GameController.Native.RWControllerElementIdentifier.LeftTrigger, info.SupportedElements, ref buttonIndex);
					AddIfSupported(buttonIndices, Rewired.Platforms.Apple.GameController.Native.RWControllerElementIdentifier.RightTrigger, info.SupportedElements, ref buttonIndex);
					AddIfSupported(buttonIndices, Rewired.Platforms.Apple.GameController.Native.RWControllerElementIdentifier.Menu, info.SupportedElements, ref buttonIndex);
					AddIfSupported(buttonIndices, Rewired.Platforms.Apple.GameController.Native.RWControllerElementIdentifier.Options, info.SupportedElements, ref buttonIndex);
					AddIfSupported(buttonIndices, Rewired.Platforms.Apple.GameController.Native.RWControllerElementIdentifier.Home, info.SupportedElements, ref buttonIndex);
					AddIfSupported(buttonIndices, Rewired.Platforms.Apple.GameController.Native.RWControllerElementIdentifier.LeftStickButton, info.SupportedElements, ref buttonIndex);
					AddIfSupported(buttonIndices, Rewired.Platforms.Apple.GameController.Native.RWControllerElementIdentifier.RightStickButton, info.SupportedElements, ref buttonIndex);
					AddIfSupported(buttonIndices, Rewired.Platforms.Apple.GameController.Native.RWControllerElementIdentifier.DPadUp, info.SupportedElements, ref buttonIndex);
					AddIfSupported(buttonIndices, Rewired.Platforms.Apple.GameController.Native.RWControllerElementIdentifier.DPadRight, info.SupportedElements, ref buttonIndex);
					AddIfSupported(buttonIndices, Rewired.Platforms.Apple.GameController.Native.RWControllerElementIdentifier.DPadDown, info.SupportedElements, ref buttonIndex);
					AddIfSupported(buttonIndices, Rewired.Platforms.Apple.GameController.Native.RWControllerElementIdentifier.DPadLeft, info.SupportedElements, ref buttonIndex);
					AddIfSupported(buttonIndices, Rewired.Platforms.Apple.GameController.Native.RWControllerElementIdentifier.TouchpadButton, info.SupportedElements, ref buttonIndex);
					AddIfSupported(buttonIndices, Rewired.Platforms.Apple.GameController.Native.RWControllerElementIdentifier.Paddle1, info.SupportedElements, ref buttonIndex);
					AddIfSupported(buttonIndices, Rewired.Platforms.Apple.GameController.Native.RWControllerElementIdentifier.Paddle2, info.SupportedElements, ref buttonIndex);
					AddIfSupported(buttonIndices, Rewired.Platforms.Apple.GameController.Native.RWControllerElementIdentifier.Paddle3, info.SupportedElements, ref buttonIndex);
					AddIfSupported(buttonIndices, Rewired.Platforms.Apple.GameController.Native.RWControllerElementIdentifier.Paddle4, info.SupportedElements, ref buttonIndex);
					// Every collection receives the same dictionary instances and touchpad array.
					collections = new ElementCollection[loopCount];
					for (int i = 0; i < loopIndices.Length; i++) {
						collections[loopIndices[i]] = new ElementCollection(info, axisIndices, buttonIndices, touchpadHandles);
					}
				}
			}
		}

		/// <summary>
		/// Linear scan of the supported list. A supported identifier takes nextIndex and advances
		/// it; an unsupported one leaves no gap. Adding the same identifier twice would make
		/// Dictionary.Add throw, but each identifier is passed only once.
		/// </summary>
		private static void AddIfSupported(System.Collections.Generic.Dictionary<int,int> indices, Rewired.Platforms.Apple.GameController.Native.RWControllerElementIdentifier identifier, Rewired.Platforms.Apple.GameController.Native.RWControllerElementIdentifier[] supported, ref int nextIndex) {
			for (int i = 0; i < supported.Length; i++) {
				if (supported[i] == identifier) {
					indices.Add((int)identifier, nextIndex);
					nextIndex++;
					return;
				}
			}
		}

		public void SetUpdateLoop(Rewired.UpdateLoopType updateLoop) {
			currentLoop = updateLoop;
		}

		/// <summary>
		/// Samples only the collection of the loop last set by SetUpdateLoop.
		/// </summary>
		public void RefreshStates() {
			collections[loopIndices[(int)currentLoop]].UpdateAll();
		}

		/// <summary>
		/// Events are applied to every collection so that loops not currently running still see the
		/// change.
		/// </summary>
		public void ApplyUpdateToAll(ref ControllerElementEvent elementEvent) {
			for (int i = 0; i < collections.Length; i++) {
				collections[i].DispatchEvent(ref elementEvent);
			}
		}

		/// <summary>
		/// The element getters all resolve the collection through currentLoop, so they must be
		/// called after SetUpdateLoop for the intended loop.
		/// </summary>
		public ControllerSampleState GetButtonState(Rewired.Platforms.Apple.GameController.Native.RWControllerElementIdentifier identifier, int index) {
			return collections[loopIndices[(int)currentLoop]].GetButtonElement(identifier, index);
		}

		public AxisElement GetAxisState(Rewired.Platforms.Apple.GameController.Native.RWControllerElementIdentifier identifier, int index) {
			return collections[loopIndices[(int)currentLoop]].GetAxisElement(identifier, index);
		}

		public MotionPoseState GetLightState(int index) {
			return collections[loopIndices[(int)currentLoop]].GetMotionElement(index);
		}

		public TouchpadState GetMotionState(int index) {
			return collections[loopIndices[(int)currentLoop]].GetTouchpadElement(index);
		}

		public void ClearStates() {
			for (int i = 0; i < loopIndices.Length; i++) {
				collections[loopIndices[i]].ResetAll();
			}
		}
	}

	/// <summary>
	/// Static element properties are captured when the entry is created. The Has* flags separate
	/// "not read yet" from a cached null or empty name.
	/// </summary>
	private class ElementNameEntry {
		public ElementInfo NameSource;
		public bool HasCachedDisplayName;
		public string CachedDisplayName;
		public bool HasCachedName;
		public string CachedName;
	}

	/// <summary>
	/// Each entry owns two 256-byte buffers that native code fills on every dynamic-property read.
	/// They are allocated once here and then reused.
	/// </summary>
	private class ElementDataEntry {
		public ElementNames Data;

		public ElementDataEntry() {
			Data.LocalizedNameBuffer = new byte[256];
			Data.SfSymbolsNameBuffer = new byte[256];
		}
	}
}
