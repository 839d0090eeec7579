/*
 * Tracks the joysticks reported by a HID device monitor. It wraps each device in a
 * JoystickController, keeps each controller's ids stable across reconnects, and turns raw element
 * changes into mapped axis and button values that callers read through the data-update delegate.
 * Monitor callbacks either queue element changes under eventLock or mark a device refresh. Update
 * runs the refresh, sets button loops, drains the queue into the controllers, maps each controller
 * through its hardware map, and clears per-frame button flags, in that order. A
 * ControllerIdentityStore outlives each rebuild, so a device that returns can get its earlier ids
 * back. Initialize must run before the first Update.
 */
using System;
using System.Collections.Generic;
using Rewired.Utils;
using Rewired.Utils.Classes.Utility;
using Rewired;
using Rewired.Platforms;
using Rewired.Data;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.OSX;
/// <summary>
/// Joystick input manager that reports itself as its own primary manager and never supplies a
/// unified mouse or keyboard source.
/// </summary>
class JoystickInput : PlatformInputManager {
	private ConfigVars configVars;
	private HidDeviceMonitor deviceMonitor;
	/// <summary>
	/// Number of valid entries in joysticks, which every loop here uses as its bound.
	/// RebuildJoystickList sets it to the new device count.
	/// </summary>
	private int joystickCount;
	private List<JoystickController> joysticks;
	/// <summary>
	/// Created in Initialize and never replaced by a rebuild, so identities recorded for
	/// controllers that have gone away are still there when a device reconnects.
	/// </summary>
	private ControllerIdentityStore identityStore;
	/// <summary>
	/// Set by a system connect or disconnect and consumed at the start of the next Update, so the
	/// device list is only rebuilt on the update path.
	/// </summary>
	private bool refreshPending;
	/// <summary>
	/// Bound once in the constructor, so GetInputDataUpdateDelegate hands out the same delegate
	/// instance on every call.
	/// </summary>
	private Action<int, ControllerDataUpdater> inputDataUpdateDelegate;
	/// <summary>
	/// Holds raw element changes between the monitor callback and the next Update. Every access
	/// goes through eventLock.
	/// </summary>
	private Queue<PendingInputEvent> pendingEvents;
	/// <summary>
	/// While false, OnElementValueChanged drops incoming values. It is cleared on a system device
	/// change and set again once RefreshDevices has run.
	/// </summary>
	private bool devicesReady;
	private PlatformInputManager primaryManager;
	private SystemSleepHelper sleepHelper;
	private readonly object eventLock;
	private readonly bool deviceMonitorOption;
	/// <summary>
	/// Passed to every JoystickController, which calls it once while being constructed to get its
	/// hardware map.
	/// </summary>
	private Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareMap;
	/// <summary>
	/// Called only for controllers that match neither a previous controller nor a stored identity,
	/// to obtain a new rewired id.
	/// </summary>
	private Func<int> getNextRewiredId;
	/// <summary>
	/// Only stores dependencies. The device monitor, event queue and identity store are created in
	/// Initialize, and Update dereferences them.
	/// </summary>
	public JoystickInput(ConfigVars vars, bool monitorOption, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> hardwareMapProvider, Func<int> rewiredIdProvider, SystemSleepHelper sleep) {
		eventLock = new object();
		configVars = vars;
		getHardwareMap = hardwareMapProvider;
		getNextRewiredId = rewiredIdProvider;
		deviceMonitorOption = monitorOption;
		sleepHelper = sleep;
		primaryManager = this;
		inputDataUpdateDelegate = UpdateControllerData;
		joysticks = new List<JoystickController>();
	}
	[CustomObfuscation(rename = false)]
	public override int deviceCount { get { return joystickCount; } }
	[CustomObfuscation(rename = false)]
	public override PlatformInputManager primaryInputManager { get { return primaryManager; } }
	[CustomObfuscation(rename = false)]
	public override InputSource inputSourceType { get { return InputSource.Joystick; } }
	[CustomObfuscation(rename = false)]
	public override void Initialize() {
		identityStore = new ControllerIdentityStore();
		pendingEvents = new Queue<PendingInputEvent>(24);
		// Registers the three callbacks this manager relies on: element value changes, which feed
		// the queue, and system connect and disconnect, which schedule a refresh.
		deviceMonitor = new HidDeviceMonitor(true, configVars.GetPlatformVar_useEnhancedDeviceSupport(), deviceMonitorOption, OnElementValueChanged, OnSystemDeviceConnected, OnSystemDeviceDisconnected);
		// Subscribes so queued input can be dropped when focus is lost. OnDestroy removes this
		// handler.
		ReInput.ApplicationFocusChangedEvent += OnApplicationFocusChanged;
	}
	[CustomObfuscation(rename = false)]
	public override void Update(UpdateLoopType currentUpdateLoop) {
		if (refreshPending) { RefreshDevices(); }
		deviceMonitor.PollDevices();
		for (int i = 0; i < joystickCount; i++) {
			JoystickController joystick = joysticks[i];
			if (joystick != null) { joystick.UpdateButtonLoops(currentUpdateLoop); }
		}
		// Queued raw values must be in the stick and button state before UpdateJoysticks reads
		// them, or the mapped values would lag a frame behind.
		ProcessPendingEvents();
		UpdateJoysticks();
		// Cleared last, so the flags set while applying this frame's events stay visible during
		// the mapping step above.
		for (int i = 0; i < joystickCount; i++) {
			JoystickController joystick = joysticks[i];
			if (joystick != null) { joystick.ClearButtonFrameFlags(); }
		}
	}
	[CustomObfuscation(rename = false)]
	public override void OnDestroy() {
		if (deviceMonitor != null) {
			deviceMonitor.Dispose();
			deviceMonitor = null;
		}
		ReInput.ApplicationFocusChangedEvent -= OnApplicationFocusChanged;
	}
	[CustomObfuscation(rename = false)]
	public override Action<int, ControllerDataUpdater> GetInputDataUpdateDelegate() {
		return inputDataUpdateDelegate;
	}
	[CustomObfuscation(rename = false)]
	public override void UpdateControllerData(int inputManagerId, ControllerDataUpdater data) {
		for (int i = 0; i < joystickCount; i++) {
			if (joysticks[i].inputManagerId == inputManagerId) {
				joysticks[i].FillData(data);
				return;
			}
		}
		Rewired.Logger.LogError("Invalid joystick Id " + inputManagerId.ToString() + "!");
	}
	[CustomObfuscation(rename = false)]
	public override void SystemDeviceConnected() {
		refreshPending = true;
		devicesReady = false;
		if (_SystemDeviceConnectedEvent != null) { _SystemDeviceConnectedEvent(); }
	}
	[CustomObfuscation(rename = false)]
	public override void SystemDeviceDisconnected() {
		refreshPending = true;
		devicesReady = false;
		if (_SystemDeviceDisconnectedEvent != null) { _SystemDeviceDisconnectedEvent(); }
	}
	[CustomObfuscation(rename = false)]
	public override IUnifiedMouseSource GetUnifiedMouseSource() {
		return null;
	}
	[CustomObfuscation(rename = false)]
	public override IUnifiedKeyboardSource GetUnifiedKeyboardSource() {
		return null;
	}
	/// <summary>
	/// Replaces the whole controller list from a device snapshot. Inactive old controllers are
	/// pulled out and always reported as disconnected. A new controller is built per device, and
	/// ids are carried over or assigned. The new list is then compared with the remaining old one.
	/// For example, old [A, B] and devices [B', C], where B' is the same device as B, report A as
	/// disconnected and C as connected, and B' keeps B's ids.
	/// </summary>
	private void RebuildJoystickList(List<HidJoystickBase> devices) {
		List<JoystickController> previous = joysticks;
		int previousCount = joystickCount;
		joysticks = new List<JoystickController>();
		joystickCount = devices.Count;
		List<JoystickController> inactive = new List<JoystickController>();
		// Walks backward so that RemoveAt does not shift entries that have not been visited yet.
		for (int i = previousCount - 1; i >= 0; i--) {
			if (previous[i] != null && !previous[i].IsActive) {
				inactive.Add(previous[i]);
				previous.RemoveAt(i);
			}
		}
		// Recomputed after the removals, so later matching and diffing only look at old
		// controllers that are still active.
		previousCount = (previous != null) ? previous.Count : 0;
		for (int i = 0; i < joystickCount; i++) {
			// The device's position becomes SourceIndex, and sleepHelper.HadInput becomes the
			// callback that a controller invokes when one of its mapped values changes.
			JoystickController joystick = new JoystickController(devices[i], i, getHardwareMap, sleepHelper.HadInput);
			joysticks.Add(joystick);
		}
		// When AssignIds returns, joysticks is sorted by inputManagerId, so a list position no
		// longer equals the device's position in the snapshot.
		AssignIds(previousCount, joystickCount, previous, joysticks);
		for (int i = 0; i < joystickCount; i++) {
			if (_UpdateControllerInfoEvent != null) { _UpdateControllerInfoEvent(new UpdateControllerInfoEventArgs(joysticks[i])); }
		}
		List<JoystickController> connected = new List<JoystickController>();
		List<JoystickController> disconnected = new List<JoystickController>();
		disconnected.AddRange(inactive);
		for (int i = 0; i < joystickCount; i++) {
			bool found = false;
			for (int j = 0; j < previousCount; j++) {
				if (joysticks[i].rawDevice.IsSameDevice(previous[j].rawDevice, true)) {
					found = true;
					break;
				}
			}
			if (!found) { connected.Add(joysticks[i]); }
		}
		for (int i = 0; i < previousCount; i++) {
			bool found = false;
			for (int j = 0; j < joystickCount; j++) {
				if (previous[i].rawDevice.IsSameDevice(joysticks[j].rawDevice, true)) {
					found = true;
					break;
				}
			}
			if (!found) { disconnected.Add(previous[i]); }
		}
		// All disconnects are raised before any connect, so listeners see a controller that was
		// replaced go away before its replacement arrives.
		for (int i = 0; i < disconnected.Count; i++) {
			RaiseConnectionEvent(disconnected[i], false);
		}
		for (int i = 0; i < connected.Count; i++) {
			RaiseConnectionEvent(connected[i], true);
		}
		devicesReady = true;
	}
	/// <summary>
	/// Applies each queued value to the controller that owns the device and then returns the event
	/// to the pool. Events whose device is not in the list are discarded, but they are still
	/// released.
	/// </summary>
	private void ProcessPendingEvents() {
		lock (eventLock) {
			while (pendingEvents.Count > 0) {
				PendingInputEvent evt = pendingEvents.Dequeue();
				for (int i = 0; i < joystickCount; i++) {
					// The object casts force a reference comparison, so a value only goes to the
					// controller wrapping that exact device instance.
					if ((object)joysticks[i].rawDevice == (object)evt.Device) {
						joysticks[i].SetHardwareValue((ElementType)evt.ElementType, evt.StickIndex, evt.ElementIndex, evt.RawValue, evt.Time);
						break;
					}
				}
				PendingInputEvent.Release(evt);
			}
		}
	}
	private void UpdateJoysticks() {
		for (int i = 0; i < joystickCount; i++) {
			if (joysticks[i] != null) { joysticks[i].Update(); }
		}
	}
	/// <summary>
	/// Refreshes the monitor and copies its devices into a new list, which later changes to the
	/// monitor's collection do not alter.
	/// </summary>
	private List<HidJoystickBase> GetCurrentDevices() {
		deviceMonitor.RefreshAndGetDeviceCount();
		return new List<HidJoystickBase>(deviceMonitor.GetDevices());
	}
	/// <summary>
	/// Gives every new controller an inputManagerId and a rewiredId. Controllers are first sorted
	/// by device position, so earlier devices claim matches first. Matching then runs against the
	/// previous controllers, exact then approximate, and then against stored identities, exact then
	/// approximate. A controller that has an id is skipped by every later pass. Anything still
	/// unassigned gets the lowest free id and a new rewired id, and the list is finally sorted by
	/// id.
	/// </summary>
	private void AssignIds(int previousCount, int newCount, List<JoystickController> previous, List<JoystickController> current) {
		if (newCount > 0) { current.Sort(JoystickController.CompareBySourceIndex); }
		if (previousCount > 0 && newCount > 0) {
			MatchPreviousJoysticks(newCount, current, previousCount, previous, ControllerIdentityStore.MatchMode.Exact);
			MatchPreviousJoysticks(newCount, current, previousCount, previous, ControllerIdentityStore.MatchMode.Approximate);
		}
		MatchStoredIdentities(newCount, current, ControllerIdentityStore.MatchMode.Exact);
		MatchStoredIdentities(newCount, current, ControllerIdentityStore.MatchMode.Approximate);
		for (int i = 0; i < newCount; i++) {
			JoystickController joystick = current[i];
			if (joystick != null && joystick.inputManagerId < 0) {
				// GetFreeInputManagerId returns the smallest id that is not in use. With ids 0 and
				// 2 already taken, this controller gets 1.
				joystick.inputManagerId = GetFreeInputManagerId(current);
				joystick.rewiredId = getNextRewiredId();
				identityStore.AddIdentity(joystick);
			}
		}
		current.Sort(JoystickController.CompareByInputManagerId);
	}
	/// <summary>
	/// Entries that are null are skipped, so they never block an id.
	/// </summary>
	private bool IsInputManagerIdFree(List<JoystickController> list, int id) {
		for (int count = list.Count, i = 0; i < count; i++) {
			if (list[i] != null && list[i].inputManagerId == id) { return false; }
		}
		return true;
	}
	/// <summary>
	/// Counts upward from 0 until no entry in the list holds the id. With n entries, at most n ids
	/// can be in use, so the loop ends at an id no larger than n.
	/// </summary>
	private int GetFreeInputManagerId(List<JoystickController> list) {
		int id = 0;
		int count = list.Count;
		while (true) {
			bool used = false;
			for (int i = 0; i < count; i++) {
				if (list[i] != null && list[i].inputManagerId == id) {
					used = true;
					break;
				}
			}
			if (!used) { return id; }
			id++;
		}
	}
	/// <summary>
	/// Reports whether any controller in the list already uses this rewired id. A null list counts
	/// as none.
	/// </summary>
	private bool ContainsRewiredId(List<JoystickController> list, int rewiredId) {
		if (list == null) { return false; }
		for (int i = 0; i < list.Count; i++) {
			if (list[i].rewiredId == rewiredId) { return true; }
		}
		return false;
	}
	/// <summary>
	/// Gives each unassigned current controller the ids and input state of the first previous
	/// controller that matches it, provided that controller's rewiredId is not already in use. The
	/// exact pass needs a score of 2 with a strict device comparison. The approximate pass needs 1
	/// with a loose comparison. MatchScore only returns 0 or 2, so in practice the passes differ
	/// only in strictness.
	/// </summary>
	private void MatchPreviousJoysticks(int newCount, List<JoystickController> current, int previousCount, List<JoystickController> previous, ControllerIdentityStore.MatchMode mode) {
		int requiredScore = (mode == ControllerIdentityStore.MatchMode.Exact) ? 2 : 1;
		bool strict = mode == ControllerIdentityStore.MatchMode.Exact;
		for (int i = 0; i < newCount; i++) {
			JoystickController joystick = current[i];
			if (joystick != null && joystick.inputManagerId < 0) {
				for (int j = 0; j < previousCount; j++) {
					JoystickController old = previous[j];
					// The ContainsRewiredId check keeps one old rewiredId from being given to two
					// current controllers.
					if (old != null && !ContainsRewiredId(current, old.rewiredId) && joystick.MatchScore(old, strict) >= requiredScore) {
						// Copying the source's ids makes inputManagerId non-negative, which causes
						// later passes in AssignIds to skip this controller.
						joystick.CopyStateFrom(old);
						identityStore.AddOrUpdate(joystick);
						break;
					}
				}
			}
		}
	}
	/// <summary>
	/// Gives each unassigned controller the ids of the first matching stored identity. The
	/// identity's input manager id is kept when it is free among the current controllers. Otherwise
	/// a fresh id is taken and written back into the identity.
	/// </summary>
	private void MatchStoredIdentities(int count, List<JoystickController> current, ControllerIdentityStore.MatchMode mode) {
		for (int i = 0; i < count; i++) {
			JoystickController joystick = current[i];
			if (joystick != null && joystick.inputManagerId < 0) {
				ControllerIdentityStore.ControllerIdentity identity = FindIdentity(joystick, current, mode);
				// A controller that has no identity match is skipped and left for the next pass or
				// for a fresh ID. Later controllers in the list are still checked.
				if (identity == null) { continue; }
				int id = identity.InputManagerId;
				if (id >= 0) {
					// Example: the identity records 0, but another current controller already
					// holds 0. The controller receives the lowest free id, such as 1, and the
					// identity now records 1.
					if (!IsInputManagerIdFree(current, id)) {
						id = GetFreeInputManagerId(current);
						identity.InputManagerId = id;
					}
					joystick.inputManagerId = id;
					joystick.rewiredId = identity.RewiredId;
					identityStore.AddOrUpdate(joystick);
				}
			}
		}
	}
	/// <summary>
	/// Returns the first stored identity that has a non-negative input manager id, matches the
	/// controller's hardware under the given mode, and whose rewired id no current controller uses.
	/// It returns null when none qualifies.
	/// </summary>
	private ControllerIdentityStore.ControllerIdentity FindIdentity(JoystickController joystick, List<JoystickController> current, ControllerIdentityStore.MatchMode mode) {
		List<ControllerIdentityStore.ControllerIdentity> identities = identityStore.identities;
		for (int i = 0; i < identities.Count; i++) {
			if (identities[i].InputManagerId >= 0 && identities[i].IsMatch(joystick, mode, false) && !ContainsRewiredId(current, identities[i].RewiredId)) {
				return identities[i];
			}
		}
		return null;
	}
	/// <summary>
	/// Rebuilds only when the device set has actually changed. Otherwise the existing controllers
	/// keep their state. In both cases the pending flag is cleared and element events are accepted
	/// again.
	/// </summary>
	private void RefreshDevices() {
		List<HidJoystickBase> devices = GetCurrentDevices();
		if (HaveDevicesChanged(devices)) { RebuildJoystickList(devices); }
		refreshPending = false;
		devicesReady = true;
	}
	/// <summary>
	/// Reports a change when any controller is inactive, when any device has no matching
	/// controller, or when any controller has no matching device. Both directions are checked
	/// because equal counts can still hide a swap, such as A unplugged while C is plugged in.
	/// </summary>
	private bool HaveDevicesChanged(List<HidJoystickBase> devices) {
		for (int i = 0; i < joystickCount; i++) {
			if (joysticks[i] != null && !joysticks[i].IsActive) { return true; }
		}
		int deviceCount = devices.Count;
		for (int i = 0; i < deviceCount; i++) {
			bool found = false;
			for (int j = 0; j < joystickCount; j++) {
				if (devices[i].IsSameDevice(joysticks[j].rawDevice, true)) {
					found = true;
					break;
				}
			}
			if (!found) { return true; }
		}
		for (int i = 0; i < joystickCount; i++) {
			if (joysticks[i] != null) {
				bool found = false;
				for (int j = 0; j < deviceCount; j++) {
					if (joysticks[i].rawDevice.IsSameDevice(devices[j], true)) {
						found = true;
						break;
					}
				}
				if (!found) { return true; }
			}
		}
		return false;
	}
	/// <summary>
	/// The connect event carries a BridgedController, which is null if the controller is no longer
	/// active. The disconnect event carries only the rewired id.
	/// </summary>
	private void RaiseConnectionEvent(JoystickController joystick, bool connected) {
		if (connected) {
			if (_DeviceConnectedEvent != null) { _DeviceConnectedEvent(joystick.ToBridgedController()); }
		} else {
			if (_DeviceDisconnectedEvent != null) { _DeviceDisconnectedEvent(joystick.ToControllerDisconnectedEventArgs()); }
		}
	}
	/// <summary>
	/// Drops the value while devices are not ready, when no device is given, or when joystick input
	/// is not allowed while the application is in the background. The timestamp is ReInput.realTime
	/// at enqueue time, not the later time when the value is applied.
	/// </summary>
	private void OnElementValueChanged(Controller2 device, int elementType, int stickIndex, int elementIndex, int rawValue) {
		if (!devicesReady) { return; }
		if (device == null) { return; }
		if (!ReInput.applicationRunInBackground && !ReInput.IsInputAllowed(ControllerType.Joystick)) { return; }
		lock (eventLock) { pendingEvents.Enqueue(PendingInputEvent.Create(device, elementType, stickIndex, elementIndex, rawValue, ReInput.realTime)); }
	}
	/// <summary>
	/// Queued values belong to the device list that is about to be replaced, so they are released
	/// before the refresh is scheduled. OnSystemDeviceDisconnected does the same.
	/// </summary>
	private void OnSystemDeviceConnected() {
		ClearPendingEvents();
		SystemDeviceConnected();
	}
	private void OnSystemDeviceDisconnected() {
		ClearPendingEvents();
		SystemDeviceDisconnected();
	}
	private void ClearPendingEvents() {
		lock (eventLock) {
			while (pendingEvents.Count > 0) { PendingInputEvent.Release(pendingEvents.Dequeue()); }
		}
	}
	/// <summary>
	/// On focus loss, queued input is discarded only when background input is off and joystick
	/// input is currently disallowed.
	/// </summary>
	private void OnApplicationFocusChanged(bool hasFocus) {
		if (!hasFocus && !ReInput.applicationRunInBackground && !ReInput.IsInputAllowed(ControllerType.Joystick)) {
			lock (eventLock) { ClearPendingEvents(); }
		}
	}
	/// <summary>
	/// Wraps one device. Raw state (sticks, hardware buttons, and the axis and hat arrays for the
	/// custom driver) is written by SetHardwareValue or ReadCustomDriverValues. Update maps that
	/// raw state through the hardware map into axisValues and buttons, which FillData copies out.
	/// Hardware counts come from the device. axisCount and buttonCount are replaced by the map's
	/// counts.
	/// </summary>
	private class JoystickController : IInputManagerJoystickPublic, IDisposable {
		private int _rewiredId;
		private int _inputManagerId;
		private int _systemId;
		public readonly int SourceIndex;
		public Guid controllerGuid;
		public string controllerName;
		public readonly HidJoystickBase rawDevice;
		public readonly int stickCount;
		/// <summary>
		/// Begins as the device's count and is replaced by the hardware map's count in
		/// LoadHardwareMap. buttonCount below works the same way.
		/// </summary>
		public int axisCount;
		public int buttonCount;
		public readonly int hardwareAxisCount;
		public readonly int hardwareButtonCount;
		public readonly int hardwareHatCount;
		/// <summary>
		/// Sized for the custom driver only. Under the HID report kind it is empty.
		/// hardwareHatValues follows the same rule.
		/// </summary>
		public readonly float[] hardwareAxisValues;
		public readonly int[] hardwareHatValues;
		public readonly ButtonState[] hardwareButtons;
		/// <summary>
		/// One entry per HID collection under the HID report kind. Otherwise it is empty.
		/// </summary>
		public readonly StickData[] sticks;
		public readonly SimpleButtonState[] buttons;
		public readonly float[] axisValues;
		/// <summary>
		/// Once a mapped axis reads nonzero, its entry latches to true. CopyStateFrom carries it
		/// over to a replacement controller.
		/// </summary>
		private readonly bool[] axisHasBeenActive;
		private HardwareJoystickMap_InputManager hardwareMap;
		private Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareMap;
		private readonly Action onInput;
		private bool isUnknownController;
		private bool hasReceivedInput;
		/// <summary>
		/// Holds the ReInput.absFrame in which onInput last fired, which limits the callback to
		/// once per frame across all axes and buttons.
		/// </summary>
		private uint lastInputFrame;
		private bool disposed;
		[CustomObfuscation(rename = false)]
		public int rewiredId { get { return _rewiredId; } set { _rewiredId = value; } }
		[CustomObfuscation(rename = false)]
		public int inputManagerId { get { return _inputManagerId; } set { _inputManagerId = value; } }
		[CustomObfuscation(rename = false)]
		public string name { get { return (controllerName != "Unknown Controller") ? controllerName : rawDevice.ProductName; } }
		[CustomObfuscation(rename = false)]
		public long? systemId { get { return _systemId; } }
		[CustomObfuscation(rename = false)]
		public int unityId { get { return 0; } }
		[CustomObfuscation(rename = false)]
		public Guid instanceGuid { get { return IsActive ? rawDevice.InstanceGuid : Guid.Empty; } }
		[CustomObfuscation(rename = false)]
		public Guid persistentGuid { get { return instanceGuid; } }
		[CustomObfuscation(rename = false)]
		public Controller.Extension extension { get { return IsActive ? rawDevice.Extension : null; } }
		[CustomObfuscation(rename = false)]
		public void SetVibration(float amount, int motorIndex) {
			if (!IsActive) { return; }
			if (rawDevice != null && rawDevice.SupportsVibration) { rawDevice.SetVibration(motorIndex, amount, false); }
		}
		[CustomObfuscation(rename = false)]
		public void StopVibration() {
			if (!IsActive) { return; }
			if (rawDevice != null && rawDevice.SupportsVibration) { rawDevice.StopVibration(); }
		}
		/// <summary>
		/// The order matters. Device counts are read first. LoadHardwareMap then builds hardware
		/// info from those counts and may replace axisCount and buttonCount. The map's guid and
		/// name are read next. Finally, the arrays are sized: hardwareButtons by the device's
		/// count, and buttons and axisValues by the map's counts. Report kinds other than HID and
		/// the custom driver throw.
		/// </summary>
		public JoystickController(HidJoystickBase device, int sourceIndex, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> hardwareMapProvider, Action inputCallback) {
			rawDevice = device;
			getHardwareMap = hardwareMapProvider;
			onInput = inputCallback;
			// Only the HID report kind exposes collections, so a custom-driver controller has no
			// sticks.
			stickCount = (device.CurrentReport == FeedbackDriverKind.Hid) ? (device as HidJoystick).CollectionCount : 0;
			axisCount = device.AxisCount;
			buttonCount = device.ButtonCount;
			hardwareAxisCount = axisCount;
			hardwareButtonCount = buttonCount;
			hardwareHatCount = device.HatCount;
			// -1 marks the ids as unassigned. Every matching pass in AssignIds tests for a
			// negative inputManagerId.
			_inputManagerId = -1;
			_rewiredId = -1;
			_systemId = device.SystemId;
			SourceIndex = sourceIndex;
			LoadHardwareMap();
			controllerGuid = hardwareMap.hardwareMapIdentifier.guid;
			controllerName = hardwareMap.controllerName;
			// An empty map guid marks the controller as unknown, which makes
			// CreateUnknownControllerHats produce hat definitions.
			isUnknownController = (controllerGuid == Guid.Empty);
			sticks = new StickData[stickCount];
			switch (device.CurrentReport) {
				case FeedbackDriverKind.Hid: {
				for (int i = 0; i < stickCount; i++) { sticks[i] = new StickData((device as HidJoystick).GetCollection(i)); }
				hardwareAxisValues = new float[0];
				hardwareHatValues = new int[0];
				ArrayTools.Fill<float>(hardwareAxisValues, -1.0f);
			}
			break;

				case FeedbackDriverKind.HidCustomDriver: {
				hardwareAxisValues = new float[hardwareAxisCount];
				hardwareHatValues = new int[hardwareHatCount];
			}
			break;

				default: throw new NotImplementedException();
			}
			hardwareButtons = CreateHardwareButtons(hardwareButtonCount);
			buttons = CreateButtons(buttonCount);
			axisValues = new float[axisCount];
			axisHasBeenActive = new bool[axisCount];
			// Seeds calibrated stick axes with their zero values before any hardware event
			// arrives.
			CalibrateAxes();
		}
		public bool IsActive { get { return !disposed && rawDevice != null && rawDevice.IsAvailable; } }
		/// <summary>
		/// Returns 0 when this controller is inactive. It returns 2 when both share a rewired id or
		/// wrap the same device, and 0 otherwise. Nothing in between is possible.
		/// </summary>
		public int MatchScore(JoystickController other, bool strict) {
			if (!IsActive) { return 0; }
			return (other._rewiredId == _rewiredId || other.rawDevice.IsSameDevice(rawDevice, strict)) ? 2 : 0;
		}
		/// <summary>
		/// stickIndex is validated before the element type is examined, so even a Button event
		/// needs 0 ≤ stickIndex &lt; stickCount. An X or Y value for a stick without that axis
		/// throws, as does an unknown element type.
		/// </summary>
		public void SetHardwareValue(ElementType elementType, int stickIndex, int elementIndex, int rawValue, double time) {
			if (!IsActive) { return; }
			if (stickIndex < 0 || stickIndex >= stickCount) { throw new ArgumentOutOfRangeException("stickIndex"); }
			StickData stick = sticks[stickIndex];
			switch (elementType) {
				case ElementType.XAxis: {
				if (!stick.HasXAxis) { throw new Exception("Stick " + stickIndex.ToString() + " has no X-Axis but a value was assigned to it!"); }
				stick.XAxis2 = new TimedAxisValue(rawValue, time);
			}
			break;

				case ElementType.YAxis: {
				if (!stick.HasYAxis) { throw new Exception("Stick " + stickIndex.ToString() + " has no Y-Axis but a value was assigned to it!"); }
				stick.YAxis2 = new TimedAxisValue(rawValue, time);
			}
			break;

				case ElementType.OtherAxis: { stick.SetOtherAxis(elementIndex, rawValue, time); }
				break;

				case ElementType.POV: { stick.SetHat(elementIndex, rawValue, time); }
				break;

				case ElementType.Button: { SetHardwareButtonValue(elementIndex, rawValue, time); }
				break;

				default: throw new NotImplementedException();
			}
		}
		private void SetHardwareButtonValue(int hardwareButtonIndex, int rawValue, double time) {
			if (!IsActive) { return; }
			if (hardwareButtonIndex < 0 || hardwareButtonIndex >= hardwareButtonCount) { throw new ArgumentOutOfRangeException("hardwareButtonIndex"); }
			// Passing true stores the press together with its timestamp through the button's loop
			// set.
			hardwareButtons[hardwareButtonIndex].SetRawValue(rawValue, time, true);
		}
		/// <summary>
		/// Takes over the ids and every piece of input state from the source. Each array is copied
		/// element by element, up to the shorter of the two lengths, so controllers of different
		/// sizes can still inherit what overlaps. Nothing is copied when this controller is
		/// inactive or the source is null.
		/// </summary>
		public void CopyStateFrom(JoystickController source) {
			if (!IsActive) { return; }
			if (source == null) { return; }
			_inputManagerId = source._inputManagerId;
			_rewiredId = source._rewiredId;
			for (int i = 0; i < MathTools.Min(hardwareButtons.Length, source.hardwareButtons.Length); i++) { hardwareButtons[i].CopyFrom(source.hardwareButtons[i]); }
			for (int i = 0; i < MathTools.Min(sticks.Length, source.sticks.Length); i++) { sticks[i].CopyFrom(source.sticks[i]); }
			for (int i = 0; i < MathTools.Min(hardwareAxisValues.Length, source.hardwareAxisValues.Length); i++) { hardwareAxisValues[i] = source.hardwareAxisValues[i]; }
			for (int i = 0; i < MathTools.Min(hardwareHatValues.Length, source.hardwareHatValues.Length); i++) { hardwareHatValues[i] = source.hardwareHatValues[i]; }
			for (int i = 0; i < MathTools.Min(buttons.Length, source.buttons.Length); i++) { buttons[i].CopyFrom(source.buttons[i]); }
			for (int i = 0; i < MathTools.Min(axisValues.Length, source.axisValues.Length); i++) { axisValues[i] = source.axisValues[i]; }
			for (int i = 0; i < MathTools.Min(axisHasBeenActive.Length, source.axisHasBeenActive.Length); i++) { axisHasBeenActive[i] = source.axisHasBeenActive[i]; }
			hasReceivedInput = source.hasReceivedInput;
		}
		public void UpdateButtonLoops(UpdateLoopType updateLoop) {
			if (!IsActive) { return; }
			for (int i = 0; i < hardwareButtonCount; i++) {
				if (hardwareButtons[i] != null) { hardwareButtons[i].SetUpdateLoop2(updateLoop); }
			}
		}
		[CustomObfuscation(rename = false)]
		public void Update() {
			if (!IsActive) { return; }
			rawDevice.Update3();
			if (rawDevice.CurrentReport == FeedbackDriverKind.HidCustomDriver) { ReadCustomDriverValues(); }
			UpdateAxes();
			UpdateButtons();
		}
		public void ClearButtonFrameFlags() {
			if (!IsActive) { return; }
			rawDevice.Initialize();
			for (int i = 0; i < hardwareButtonCount; i++) {
				if (hardwareButtons[i] != null) { hardwareButtons[i].ClearFrameFlag(); }
			}
		}
		[CustomObfuscation(rename = false)]
		public void FillData(ControllerDataUpdater dataUpdater) {
			if (!IsActive) { return; }
			if (axisCount != dataUpdater.axisCount || buttonCount != dataUpdater.buttonCount) { throw new Exception("This controller signature does not match the data object!"); }
			for (int i = 0; i < axisCount; i++) {
				dataUpdater.axisValues[i] = axisValues[i];
				dataUpdater.axisHasBeenPressedOSXLinux[i] = axisHasBeenActive[i];
			}
			for (int i = 0; i < buttonCount; i++) {
				if (buttons[i].IsPressureSensitive) { dataUpdater.buttonPressureValues[i] = buttons[i].Value; } else { dataUpdater.buttonValues[i] = buttons[i].Value > 0.0f; }
			}
			if (hasReceivedInput && !dataUpdater.hasReceivedInput) { dataUpdater.hasReceivedInput = true; }
		}
		/// <summary>
		/// Returns null when the controller is inactive. During construction, LoadHardwareMap
		/// passes this result to the map provider.
		/// </summary>
		public BridgedControllerHWInfo CreateHwInfo() {
			if (!IsActive) { return null; }
			BridgedControllerHWInfo info = new BridgedControllerHWInfo();
			FillInfo(info);
			return info;
		}
		[CustomObfuscation(rename = false)]
		public BridgedController ToBridgedController() {
			if (!IsActive) { return null; }
			BridgedController controller = new BridgedController();
			FillInfo(controller);
			return controller;
		}
		[CustomObfuscation(rename = false)]
		public ControllerDisconnectedEventArgs ToControllerDisconnectedEventArgs() { return new ControllerDisconnectedEventArgs(_rewiredId); }
		/// <summary>
		/// Map axis i feeds axisValues[i], and the method throws if the map lists more axes than
		/// axisCount. onInput fires at most once per frame, and only for a change of at least 0.01.
		/// A move from 0.30 to 0.305 does not fire it, while a move from 0.30 to 0.32 does.
		/// Platforms other than OSX and the internal driver throw.
		/// </summary>
		private void UpdateAxes() {
			if (axisCount <= 0) { return; }
			InputPlatform platform = hardwareMap.map.platform;
			if (platform == InputPlatform.OSX) {
				HardwareJoystickMap.Platform_OSX_Base.Axis[] axes = (hardwareMap.map as HardwareJoystickMap.Platform_OSX_Base).Axes_orig;
				if (axes == null) { return; }
				for (int i = 0; i < axes.Length; i++) {
					if (i >= axisCount) { throw new Exception("Number of axes in hardware map does not match number of axes found in controller!"); }
					float value = GetAxisValue(axes[i]);
					if (lastInputFrame != ReInput.absFrame && HasSignificantChange(axisValues[i], value)) {
						if (onInput != null) { onInput(); }
						lastInputFrame = ReInput.absFrame;
					}
					axisValues[i] = value;
					if (!axisHasBeenActive[i] && value != 0.0f) { axisHasBeenActive[i] = true; }
					if (!hasReceivedInput && value != 0.0f) { hasReceivedInput = true; }
				}
			} else if (platform == InputPlatform.InternalDriver) {
				HardwareJoystickMap.Platform_InternalDriver_Base.Axis[] axes = (hardwareMap.map as HardwareJoystickMap.Platform_InternalDriver_Base).Axes_orig;
				if (axes == null) { return; }
				for (int i = 0; i < axes.Length; i++) {
					if (i >= axisCount) { throw new Exception("Number of axes in hardware map does not match number of axes found in controller!"); }
					float value = GetInternalAxisValue(axes[i]);
					if (lastInputFrame != ReInput.absFrame && HasSignificantChange(axisValues[i], value)) {
						if (onInput != null) { onInput(); }
						lastInputFrame = ReInput.absFrame;
					}
					axisValues[i] = value;
					if (!axisHasBeenActive[i] && value != 0.0f) { axisHasBeenActive[i] = true; }
					if (!hasReceivedInput && value != 0.0f) { hasReceivedInput = true; }
				}
			} else { throw new ArgumentNullException(); }
		}
		/// <summary>
		/// Works the same way as UpdateAxes, except that onInput fires only when a button's pressed
		/// state flips. A change in pressure that keeps the button pressed does not count.
		/// </summary>
		private void UpdateButtons() {
			if (buttonCount <= 0) { return; }
			InputPlatform platform = hardwareMap.map.platform;
			if (platform == InputPlatform.OSX) {
				HardwareJoystickMap.Platform_OSX_Base.Button[] mapButtons = (hardwareMap.map as HardwareJoystickMap.Platform_OSX_Base).Buttons_orig;
				if (mapButtons == null) { return; }
				for (int i = 0; i < mapButtons.Length; i++) {
					if (i >= buttonCount) { throw new Exception("Number of buttons in hardware map does not match number of buttons found in controller!"); }
					float value = GetButtonValue(mapButtons[i]);
					if (lastInputFrame != ReInput.absFrame && buttons[i].Value > 0.0f != value > 0.0f) {
						if (onInput != null) { onInput(); }
						lastInputFrame = ReInput.absFrame;
					}
					buttons[i].Value = value;
					if (!hasReceivedInput && buttons[i].Value > 0.0f) { hasReceivedInput = true; }
				}
			} else if (platform == InputPlatform.InternalDriver) {
				HardwareJoystickMap.Platform_InternalDriver_Base.Button[] mapButtons = (hardwareMap.map as HardwareJoystickMap.Platform_InternalDriver_Base).Buttons_orig;
				if (mapButtons == null) { return; }
				for (int i = 0; i < mapButtons.Length; i++) {
					if (i >= buttonCount) { throw new Exception("Number of buttons in hardware map does not match number of buttons found in controller!"); }
					// Buttons from the internal driver are all-or-nothing, 0 or 1.
					float value = GetInternalButtonValue(mapButtons[i]) ? 1.0f : 0.0f;
					if (lastInputFrame != ReInput.absFrame && buttons[i].Value > 0.0f != value > 0.0f) {
						if (onInput != null) { onInput(); }
						lastInputFrame = ReInput.absFrame;
					}
					buttons[i].Value = value;
					if (!hasReceivedInput && buttons[i].Value > 0.0f) { hasReceivedInput = true; }
				}
			} else { throw new ArgumentNullException(); }
		}
		/// <summary>
		/// Resolves one OSX map axis from a stick axis, a hardware button or a hat. A button source
		/// returns the button's value and negates it for a negative contribution, so a pressure of
		/// 0.6 becomes -0.6. A hat source yields -1, 0 or 1, is clipped to the axis range, and can
		/// then be inverted.
		/// </summary>
		private float GetAxisValue(HardwareJoystickMap.Platform_OSX_Base.Axis axis) {
			if (axis == null) { return 0.0f; }
			if (axis.sourceType == HardwareElementSourceTypeWithHat.Axis) {
				if (axis.sourceAxis == OSXAxis.None) { return 0.0f; }
				StickData stick = GetStick(axis.sourceStick);
				if (stick == null) { return 0.0f; }
				return GetAxisValue(stick, axis.sourceAxis, axis.sourceOtherAxis);
			} else if (axis.sourceType == HardwareElementSourceTypeWithHat.Button) {
				int buttonIndex = axis.sourceButton;
				if (buttonIndex < 0 || buttonIndex >= hardwareButtonCount || buttonIndex >= 128) { return 0.0f; }
				float value = hardwareButtons[buttonIndex].Value;
				if (MathTools.Approximately(value, 0.0f)) { return 0.0f; }
				if (axis.buttonAxisContribution == Pole.Negative) { value *= -1.0f; }
				return value;
			} else if (axis.sourceType == HardwareElementSourceTypeWithHat.Hat) {
				StickData stick = GetStick(axis.sourceStick);
				if (stick == null) { return 0.0f; }
				int hatIndex = axis.sourceHat;
				if (hatIndex < 0 || hatIndex >= stick.HatCount || hatIndex >= 4) { return 0.0f; }
				int hatValue = stick.Hats[hatIndex].RawValue;
				if (hatValue < 0) { return 0.0f; }
				float value;
				if (axis.sourceHatDirection == AxisDirection.Negative) {
					value = GetHatAxisValue(hatValue, AxisDirection.Negative);
					// A Positive range discards negative values. Any other range that is not Full
					// discards positive values.
					if (axis.sourceHatRange != AxisRange.Full) {
						if (axis.sourceHatRange == AxisRange.Positive) { if (value < 0.0f) { return 0.0f; } } else { if (value > 0.0f) { return 0.0f; } }
					}
				} else {
					value = GetHatAxisValue(hatValue, AxisDirection.Positive);
					if (axis.sourceHatRange != AxisRange.Full) {
						if (axis.sourceHatRange == AxisRange.Positive) { if (value < 0.0f) { return 0.0f; } } else { if (value > 0.0f) { return 0.0f; } }
					}
				}
				if (axis.invert) { value *= -1.0f; }
				return value;
			}
			return 0.0f;
		}
		/// <summary>
		/// Axis1 reads the stick's X axis, Axis2 its Y axis, and Axis3 the other axis at the given
		/// index. Any other choice, or an index out of range, gives 0.
		/// </summary>
		private float GetAxisValue(StickData stick, OSXAxis axis, int otherAxisIndex) {
			if (stick == null) { return 0.0f; }
			switch (axis) {
				case OSXAxis.Axis1:
				return NormalizeAxis(stick.XAxis2.RawValue);

				case OSXAxis.Axis2:
				return NormalizeAxis(stick.YAxis2.RawValue);

				case OSXAxis.Axis3: if (otherAxisIndex < 0 || otherAxisIndex >= stick.AxisCount || otherAxisIndex >= 14) { return 0.0f; }
				return NormalizeAxis(stick.OtherAxes[otherAxisIndex].RawValue);

				default: return 0;
			}
		}
		/// <summary>
		/// A button source returns 0 when any button on the ignore list is pressed. A combination
		/// returns 1 only if the required list is non-empty and every button on it is pressed. An
		/// axis source returns 1 beyond the dead zone on the chosen pole: with a dead zone of 0.2,
		/// a value of -0.5 on the Negative pole gives 1. A hat source tests one of eight
		/// directions.
		/// </summary>
		private float GetButtonValue(HardwareJoystickMap.Platform_OSX_Base.Button button) {
			if (button == null) { return 0.0f; }
			if (button.sourceType == HardwareElementSourceTypeWithHat.Button) {
				if (button.ignoreIfButtonsActive) {
					for (int i = 0; i < button.ignoreIfButtonsActiveButtons.Length; i++) { if (hardwareButtons[button.ignoreIfButtonsActiveButtons[i]].IsPressed) { return 0.0f; } }
				}
				if (button.requireMultipleButtons) {
					bool anyRequired = false;
					for (int i = 0; i < button.requiredButtons.Length; i++) {
						if (!hardwareButtons[button.requiredButtons[i]].IsPressed) { return 0.0f; }
						anyRequired = true;
					}
					if (anyRequired) { return 1.0f; }
					return 0.0f;
				}
				int buttonIndex = button.sourceButton;
				if (buttonIndex < 0 || buttonIndex >= hardwareButtonCount || buttonIndex >= 128) { return 0.0f; }
				return hardwareButtons[buttonIndex].Value;
			} else if (button.sourceType == HardwareElementSourceTypeWithHat.Axis) {
				if (button.sourceAxis == OSXAxis.None) { return 0.0f; }
				StickData stick = GetStick(button.sourceStick);
				if (stick == null) { return 0.0f; }
				float value = GetAxisValue(stick, button.sourceAxis, button.sourceOtherAxis);
				if (MathTools.Abs(value) <= button.axisDeadZone) { return 0.0f; }
				if (button.sourceAxisPole == Pole.Positive) {
					if (value < 0.0f) { return 0.0f; }
				} else {
					if (value > 0.0f) { return 0.0f; }
				}
				return 1.0f;
			} else if (button.sourceType == HardwareElementSourceTypeWithHat.Hat) {
				StickData stick = GetStick(button.sourceStick);
				if (stick == null) { return 0.0f; }
				int hatIndex = button.sourceHat;
				if (hatIndex < 0 || hatIndex >= stick.HatCount || hatIndex >= 4) { return 0.0f; }
				int hatValue = stick.Hats[hatIndex].RawValue;
				switch (button.sourceHatDirection) {
					case HatDirection.Up: return GetHatButtonValue(hatValue, 0, button.sourceHatType);

					case HatDirection.UpRight: return GetHatButtonValue(hatValue, 1, button.sourceHatType);

					case HatDirection.Right: return GetHatButtonValue(hatValue, 2, button.sourceHatType);

					case HatDirection.DownRight: return GetHatButtonValue(hatValue, 3, button.sourceHatType);

					case HatDirection.Down: return GetHatButtonValue(hatValue, 4, button.sourceHatType);

					case HatDirection.DownLeft: return GetHatButtonValue(hatValue, 5, button.sourceHatType);

					case HatDirection.Left: return GetHatButtonValue(hatValue, 6, button.sourceHatType);

					case HatDirection.UpLeft: return GetHatButtonValue(hatValue, 7, button.sourceHatType);
				}
			}
			return 0f;
		}
		/// <summary>
		/// The direction index 0 to 7 sets center = 4500 × direction, so Right (2) gives 9000. A
		/// 4-way hat must equal the center exactly. An 8-way hat accepts values strictly between
		/// center − 9000 and center + 9000, so Right accepts 1 to 17999. For Up, values above 27000
		/// are shifted down by 36000, so 31500 becomes -4500 and counts. Negative values always
		/// give 0.
		/// </summary>
		private float GetHatButtonValue(int hatValue, int direction, HatType hatType) {
			if (hatValue < 0) { return 0.0f; }
			// For an unknown controller, this helper can veto the direction, and through ref it
			// can change hatType before the tests below.
			if (hardwareMap.isUnknownController && !InputTools.HandleForced4WayHatsOnUnknownControllers(direction, ref hatType)) { return 0.0f; }
			int center = 4500 * direction;
			if (hatType == HatType.Hat_4_Way && hatValue != center) { return 0.0f; }
			int wrapThreshold, halfRange;
			if (hatType == HatType.Hat_4_Way) { wrapThreshold = 31500; halfRange = 4500; } else { wrapThreshold = 27000; halfRange = 9000; }
			if (direction == 0 && hatValue > wrapThreshold) { hatValue -= 36000; }
			if (hatValue < center + halfRange && hatValue > center - halfRange) { return 1.0f; }
			return 0.0f;
		}
		/// <summary>
		/// Negative values give 0. In the positive direction, values above 27000 or below 9000 give
		/// 1, values strictly between give -1, and exactly 9000 or 27000 give 0. In the negative
		/// direction, values in (0, 18000) give 1, values above 18000 give -1, and exactly 0 or
		/// 18000 give 0.
		/// </summary>
		private float GetHatAxisValue(int hatValue, AxisDirection direction) {
			if (hatValue < 0) { return 0.0f; }
			if (direction == AxisDirection.Positive) {
				if (hatValue > 27000 || hatValue < 9000) { return 1.0f; }
				if (hatValue < 27000 && hatValue > 9000) { return -1.0f; }
			} else {
				if (hatValue > 0 && hatValue < 18000) { return 1.0f; }
				if (hatValue > 18000) { return -1.0f; }
			}
			return 0.0f;
		}
		/// <summary>
		/// Divides by 65536, keeps the sign and clamps to [-1, 1]. A raw value of 32768 becomes
		/// 0.5, and -70000 becomes -1.
		/// </summary>
		private float NormalizeAxis(int rawValue) {
			if (rawValue == 0) { return 0.0f; }
			return MathTools.Clamp((MathTools.Abs(rawValue) / 65536.0f) * MathTools.Sign(rawValue), -1.0f, 1.0f);
		}
		/// <summary>
		/// Returns null for an index outside the stick array or one of 4 or more, and callers then
		/// treat the value as 0.
		/// </summary>
		private StickData GetStick(int index) {
			if (index < 0 || index >= stickCount || index >= 4) { return null; }
			return sticks[index];
		}
		/// <summary>
		/// Each hardware button is marked pressure-sensitive according to rawDevice.IsElementActive
		/// at its own index.
		/// </summary>
		private ButtonState[] CreateHardwareButtons(int count) {
			ButtonState[] result = new ButtonState[count];
			for (int i = 0; i < count; i++) { result[i] = new ButtonState(rawDevice.IsElementActive(i)); }
			return result;
		}
		/// <summary>
		/// Without an OSX map, no button is pressure-sensitive. With one, a mapped button is
		/// pressure-sensitive only if it reads a single in-range hardware button, with no
		/// combination, whose element reports active.
		/// </summary>
		private SimpleButtonState[] CreateButtons(int count) {
			SimpleButtonState[] result = new SimpleButtonState[count];
			HardwareJoystickMap.Platform_OSX_Base osxMap = hardwareMap.map as HardwareJoystickMap.Platform_OSX_Base;
			if (osxMap == null) { for (int i = 0; i < count; i++) { result[i] = new SimpleButtonState(false); } return result; }
			for (int i = 0; i < count; i++) {
				bool pressureSensitive;
				HardwareJoystickMap.Platform_OSX_Base.Button button = osxMap.Buttons_orig[i];
				if (button == null || button.sourceType != HardwareElementSourceTypeWithHat.Button || button.requireMultipleButtons || button.sourceButton < 0 || button.sourceButton >= hardwareButtonCount) { pressureSensitive = false; } else { pressureSensitive = rawDevice.IsElementActive(button.sourceButton); }
				result[i] = new SimpleButtonState(pressureSensitive);
			}
			return result;
		}
		/// <summary>
		/// For each OSX axis flagged for calibration, writes axisZero × 65536 into the stick's raw
		/// slot, so the first normalized reading equals axisZero. An axisZero of 0.5 stores 32768,
		/// which normalizes back to 0.5. The continue statements move on to the next map axis.
		/// </summary>
		private void CalibrateAxes() {
			if (axisCount <= 0) { return; }
			if (hardwareMap.map.platform == InputPlatform.OSX) {
				HardwareJoystickMap.Platform_OSX_Base.Axis[] axes = (hardwareMap.map as HardwareJoystickMap.Platform_OSX_Base).Axes_orig;
				if (axes == null) { return; }
				for (int i = 0; i < axes.Length; i++) {
					HardwareJoystickMap.Platform_OSX_Base.Axis axis = axes[i];
					if (axis.sourceType == HardwareElementSourceTypeWithHat.Axis && axis.calibrateAxis) {
						StickData stick = GetStick(axis.sourceStick);
						if (stick != null) {
							int zeroValue = (int)(axis.axisZero * 65536.0f);
							double time = ReInput.realTime;
							switch (axis.sourceAxis) {
								case OSXAxis.Axis1: {
								stick.XAxis2 = new TimedAxisValue(zeroValue, time);
								continue;
							}
							case OSXAxis.Axis2: {
								stick.YAxis2 = new TimedAxisValue(zeroValue, time);
								continue;
							}
							case OSXAxis.Axis3: {
								if (axis.sourceOtherAxis >= 0 && axis.sourceOtherAxis < stick.AxisCount) { stick.OtherAxes[axis.sourceOtherAxis] = new TimedAxisValue(zeroValue, time); }
							}
							break;
							}
						}
					}
				}
			}
		}
		/// <summary>
		/// If no map is found, the error is logged and the counts stay at the device's values.
		/// </summary>
		private void LoadHardwareMap() {
			hardwareMap = getHardwareMap(CreateHwInfo());
			if (hardwareMap == null) { Rewired.Logger.LogError("Default hardware map not found!"); return; }
			axisCount = hardwareMap.axisCount;
			buttonCount = hardwareMap.buttonCount;
		}
		/// <summary>
		/// Reports the device's own counts, not the hardware map's. The vibration motor count falls
		/// back to 0 when there is no device.
		/// </summary>
		private void FillInfo(BridgedControllerHWInfo info) {
			info.inputManagerSource = InputSource.Joystick;
			info.inputSource = rawDevice.InputSource;
			info.deviceType = ControlDeviceType.Joystick;
			info.hardwareIdentifier = rawDevice.HardwareIdentifier;
			info.hardwareAxisCount = hardwareAxisCount;
			info.hardwareButtonCount = hardwareButtonCount;
			info.hardwareHatCount = hardwareHatCount;
			info.hw_productName = rawDevice.ProductName;
			info.hw_productId = rawDevice.ProductId;
			info.hw_manufacturer = rawDevice.ManufacturerName;
			info.hw_serialNumber = rawDevice.SerialNumber;
			info.hw_vendorId = rawDevice.VendorId;
			info.hw_version = (int)rawDevice.Version;
			info.hw_supportsVibration = rawDevice.SupportsVibration;
			info.hw_localVibrationMotorCount = (rawDevice != null) ? rawDevice.VibrationMotorCount : 0;
		}
		/// <summary>
		/// Adds the map-level data to the hardware info. It reads buttons, so it works only on a
		/// fully constructed controller. During construction, only the base overload runs.
		/// </summary>
		private void FillInfo(BridgedController controller) {
			FillInfo(controller as BridgedControllerHWInfo);
			controller.sourceJoystick = this;
			controller.gameHardwareMap = hardwareMap.ToGameHardwareControllerMap();
			controller.instanceName = rawDevice.ProductName;
			controller.productName = rawDevice.ProductName;
			controller.isXInputDevice = false;
			controller.axisCount = axisCount;
			controller.buttonCount = buttonCount;
			controller.isButtonPressureSensitive = new bool[buttonCount];
			for (int i = 0; i < buttonCount; i++) { controller.isButtonPressureSensitive[i] = buttons[i].IsPressureSensitive; }
			controller.unknownControllerHats = CreateUnknownControllerHats();
			controller.controllerTypeGuid = controllerGuid;
			controller.controllerExtension = @extension;
		}
		/// <summary>
		/// Only unknown controllers get these. There are 16 hats, and each uses eight consecutive
		/// button indices starting at 128: hat 0 uses 128 to 135, hat 1 uses 136 to 143, and hat 15
		/// uses 248 to 255.
		/// </summary>
		private UnknownControllerHat[] CreateUnknownControllerHats() {
			if (!isUnknownController) { return null; }
			UnknownControllerHat[] hats = new UnknownControllerHat[16];
			for (int i = 0; i < 16; i++) {
				int idx = 128 + i * 8;
				UnknownControllerHat.HatButtons hatButtons = new UnknownControllerHat.HatButtons(new int[] { idx, idx + 1, idx + 2, idx + 3, idx + 4, idx + 5, idx + 6, idx + 7 });
				hats[i] = new UnknownControllerHat(hatButtons);
			}
			return hats;
		}
		/// <summary>
		/// Pulls polled values from a custom-driver device into the hardware arrays. Button presses
		/// are stored without a timestamp because recordTime is false.
		/// </summary>
		private void ReadCustomDriverValues() {
			CustomHidJoystick device = rawDevice as CustomHidJoystick;
			if (device == null) { return; }
			for (int i = 0; i < hardwareAxisCount; i++) { hardwareAxisValues[i] = device.GetAxisValue(i); }
			for (int i = 0; i < hardwareButtonCount; i++) { hardwareButtons[i].SetRawValue(device.GetButtonValue(i) ? 1 : 0, 0.0d, false); }
			for (int i = 0; i < hardwareHatValues.Length; i++) { hardwareHatValues[i] = device.GetHatValue(i); }
		}
		/// <summary>
		/// The internal-driver axis resolves by source type: 1 reads a hardware axis, 0 reads a
		/// button as a full -1 or 1 by its contribution, and 2 reads a hat as in the OSX path, with
		/// range clipping and optional inversion. Out-of-range indices and other types give 0.
		/// </summary>
		private float GetInternalAxisValue(HardwareJoystickMap.Platform_InternalDriver_Base.Axis axis) {
			if (axis.sourceType == 1) {
				int axisIndex = axis.sourceAxis;
				if (axisIndex < 0 || axisIndex >= hardwareAxisCount || axisIndex >= 56) { return 0.0f; }
				return GetInternalAxisValue(axisIndex);
			} else if (axis.sourceType == 0) {
				int buttonIndex = axis.sourceButton;
				if (buttonIndex < 0 || buttonIndex >= hardwareButtonCount || buttonIndex >= 256) { return 0.0f; }
				if (!hardwareButtons[buttonIndex].IsPressed) { return 0.0f; }
				float value;
				if (axis.buttonAxisContribution == Pole.Positive) { value = 1.0f; } else { value = -1.0f; }
				return value;
			} else if (axis.sourceType == 2) {
				int hatIndex = axis.sourceHat;
				if (hatIndex < 0 || hatIndex >= hardwareHatCount || hatIndex >= 4) { return 0.0f; }
				int hatValue = hardwareHatValues[hatIndex];
				if (hatValue < 0) { return 0.0f; }
				float value;
				if (axis.sourceHatDirection == AxisDirection.Negative) {
					value = GetHatAxisValue(hatValue, AxisDirection.Negative);
					if (axis.sourceHatRange != AxisRange.Full) {
						if (axis.sourceHatRange == AxisRange.Positive) { if (value < 0.0f) { return 0.0f; } } else { if (value > 0.0f) { return 0.0f; } }
					}
				} else {
					value = GetHatAxisValue(hatValue, AxisDirection.Positive);
					if (axis.sourceHatRange != AxisRange.Full) {
						if (axis.sourceHatRange == AxisRange.Positive) { if (value < 0.0f) { return 0.0f; } } else { if (value > 0.0f) { return 0.0f; } }
					}
				}
				if (axis.invert) { value *= -1.0f; }
				return value;
			}
			return 0.0f;
		}
		private float GetInternalAxisValue(int index) {
			if (index < 0 || index >= hardwareAxisCount) { return 0.0f; }
			return hardwareAxisValues[index];
		}
		/// <summary>
		/// Uses the same source type codes as GetInternalAxisValue. An axis source is pressed
		/// beyond the dead zone on the chosen pole, and a hat source uses IsHatDirectionActive.
		/// </summary>
		private bool GetInternalButtonValue(HardwareJoystickMap.Platform_InternalDriver_Base.Button button) {
			if (button.sourceType == 0) {
				int buttonIndex = button.sourceButton;
				if (buttonIndex < 0 || buttonIndex >= hardwareButtonCount || buttonIndex >= 256) { return false; }
				return hardwareButtons[buttonIndex].IsPressed;
			} else if (button.sourceType == 1) {
				int axisIndex = button.sourceAxis;
				if (axisIndex < 0 || axisIndex >= hardwareAxisCount || axisIndex >= 56) { return false; }
				float value = GetInternalAxisValue(axisIndex);
				if (MathTools.Abs(value) <= button.axisDeadZone) { return false; }
				if (button.sourceAxisPole == Pole.Positive) {
					if (value < 0.0f) { return false; }
				} else {
					if (value > 0.0f) { return false; }
				}
				return true;
			} else if (button.sourceType == 2) {
				int hatIndex = button.sourceHat;
				if (hatIndex < 0 || hatIndex >= hardwareHatCount || hatIndex >= 4) { return false; }
				switch (button.sourceHatDirection) {
					case HatDirection.Up: return IsHatDirectionActive(hardwareHatValues[hatIndex], 0, button.sourceHatType);

					case HatDirection.UpRight: return IsHatDirectionActive(hardwareHatValues[hatIndex], 1, button.sourceHatType);

					case HatDirection.Right: return IsHatDirectionActive(hardwareHatValues[hatIndex], 2, button.sourceHatType);

					case HatDirection.DownRight: return IsHatDirectionActive(hardwareHatValues[hatIndex], 3, button.sourceHatType);

					case HatDirection.Down: return IsHatDirectionActive(hardwareHatValues[hatIndex], 4, button.sourceHatType);

					case HatDirection.DownLeft: return IsHatDirectionActive(hardwareHatValues[hatIndex], 5, button.sourceHatType);

					case HatDirection.Left: return IsHatDirectionActive(hardwareHatValues[hatIndex], 6, button.sourceHatType);

					case HatDirection.UpLeft: return IsHatDirectionActive(hardwareHatValues[hatIndex], 7, button.sourceHatType);
				}
			}
			return false;
		}
		/// <summary>
		/// Applies the same window rule as GetHatButtonValue but returns a bool and has no special
		/// case for unknown controllers.
		/// </summary>
		private bool IsHatDirectionActive(int hatValue, int direction, HatType hatType) {
			if (hatValue < 0) { return false; }
			int center = 4500 * direction;
			if (hatType == HatType.Hat_4_Way && hatValue != center) { return false; }
			int wrapThreshold, halfRange;
			if (hatType == HatType.Hat_4_Way) { wrapThreshold = 31500; halfRange = 4500; } else { wrapThreshold = 27000; halfRange = 9000; }
			if (direction == 0 && hatValue > wrapThreshold) { hatValue -= 36000; }
			if (hatValue < center + halfRange && hatValue > center - halfRange) { return true; }
			return false;
		}
		~JoystickController() { ReleaseResources(false); }
		/// <summary>
		/// Disposal only sets the disposed flag. That makes IsActive false, after which every
		/// public operation here does nothing.
		/// </summary>
		public void Dispose() {
			ReleaseResources(true);
			GC.SuppressFinalize(this);
		}
		protected virtual void ReleaseResources(bool disposing) {
			if (disposed) { return; }
			disposed = true;
		}
		/// <summary>
		/// Orders controllers by input manager id, used for the final list order.
		/// CompareBySourceIndex orders them by device position, used before matching.
		/// </summary>
		public static int CompareByInputManagerId(JoystickController a, JoystickController b) {
			if (a._inputManagerId < b._inputManagerId) { return -1; }
			if (a._inputManagerId > b._inputManagerId) { return 1; }
			return 0;
		}
		public static int CompareBySourceIndex(JoystickController a, JoystickController b) {
			if (a.SourceIndex < b.SourceIndex) { return -1; }
			if (a.SourceIndex > b.SourceIndex) { return 1; }
			return 0;
		}
		private static bool HasSignificantChange(float previous, float current) { return MathTools.Abs(current - previous) >= 0.01f; }
		/// <summary>
		/// Raw state for one HID collection: X and Y values, other axes, and hats. OtherAxes and
		/// Hats stay null when their counts are zero.
		/// </summary>
		public class StickData {
			public readonly bool HasXAxis;
			public readonly bool HasYAxis;
			public readonly int AxisCount;
			public readonly int HatCount;
			public TimedAxisValue XAxis2;
			public TimedAxisValue YAxis2;
			public readonly TimedAxisValue[] OtherAxes;
			public readonly TimedHatValue[] Hats;
			public StickData(HidInputRouter router) {
				HasXAxis = router.XAxisElement != null;
				HasYAxis = router.YAxisElement != null;
				AxisCount = router.OtherElementCount;
				HatCount = router.FilteredElementCount;
				if (AxisCount > 0) { OtherAxes = new TimedAxisValue[AxisCount]; }
				if (HatCount > 0) {
					Hats = new TimedHatValue[HatCount];
					// Hats start at -1, which every reader treats as neutral, so a hat that has
					// not reported yet produces no input.
					for (int i = 0; i < HatCount; i++) { Hats[i].RawValue = -1; }
				}
			}
			public void SetOtherAxis(int index, int rawValue, double time) {
				if (index < 0 || index >= AxisCount) { throw new ArgumentOutOfRangeException("index"); }
				OtherAxes[index].RawValue = rawValue;
				OtherAxes[index].Time = time;
			}
			public void SetHat(int index, int rawValue, double time) {
				if (index < 0 || index >= HatCount) { throw new ArgumentOutOfRangeException("index"); }
				Hats[index].RawValue = rawValue;
				Hats[index].Time = time;
			}
			public void CopyFrom(StickData source) {
				if (source == null) { return; }
				XAxis2 = source.XAxis2;
				YAxis2 = source.YAxis2;
				if (OtherAxes != null && source.OtherAxes != null) { for (int i = 0; i < MathTools.Min(OtherAxes.Length, source.OtherAxes.Length); i++) { OtherAxes[i] = source.OtherAxes[i]; } }
				if (Hats != null && source.Hats != null) { for (int i = 0; i < MathTools.Min(Hats.Length, source.Hats.Length); i++) { Hats[i] = source.Hats[i]; } }
			}
		}
		/// <summary>
		/// Stores the press state in slot 0 of a ButtonLoopSet. Value returns pressureValue for
		/// pressure-sensitive buttons and 0 or 1 from the loop set otherwise.
		/// </summary>
		public class ButtonState {
			public readonly bool IsPressureSensitive;
			private int rawValue;
			public float pressureValue;
			private ButtonLoopSet loopSet;
			public float Value {
				get {
					if (IsPressureSensitive) { return pressureValue; }
					return loopSet.Current.effectiveValue[0] ? 1.0f : 0;
				}
			}
			public bool IsPressed { get { return loopSet.Current.effectiveValue[0]; } }
			public ButtonState(bool pressureSensitive) {
				IsPressureSensitive = pressureSensitive;
				loopSet = new ButtonLoopSet(ReInput.configVars.updateLoop, 1);
			}
			/// <summary>
			/// For a pressure-sensitive button, a raw 32768 gives pressure 0.5 and counts as
			/// pressed, and any value ≤ 0 gives 0 and released. For other buttons, any positive
			/// value is pressed with pressure 1.
			/// </summary>
			public void SetRawValue(int value, double time, bool recordTime) {
				rawValue = value;
				bool pressed;
				if (IsPressureSensitive) {
					if (value <= 0) {
						pressureValue = 0.0f;
						pressed = false;
					} else {
						pressureValue = MathTools.Clamp(value / 65536.0f, 0.0f, 1.0f);
						pressed = true;
					}
				} else {
					pressed = value > 0;
					pressureValue = pressed ? 1.0f : 0.0f;
				}
				if (recordTime) { loopSet.SetValue(0, pressed, time); } else { loopSet.Current.SetValue(0, pressed); }
			}
			public void CopyFrom(ButtonState source) {
				if (source == null) { return; }
				rawValue = source.rawValue;
				pressureValue = source.pressureValue;
				loopSet = source.loopSet;
			}
			public void SetUpdateLoop2(UpdateLoopType updateLoop) { loopSet.SetUpdateLoop(updateLoop); }
			public void ClearFrameFlag() { loopSet.Current.ClearWasTrueThisFrame(); }
		}
		/// <summary>
		/// Holds a mapped output value. IsPressureSensitive decides which FillData array receives
		/// it.
		/// </summary>
		public class SimpleButtonState {
			public float Value;
			public readonly bool IsPressureSensitive;
			public SimpleButtonState(bool pressureSensitive) { IsPressureSensitive = pressureSensitive; }
			public void CopyFrom(SimpleButtonState source) {
				if (source == null) { return; }
				Value = source.Value;
			}
		}
		public struct TimedAxisValue {
			public int RawValue;
			public double Time;
			public TimedAxisValue(int rawValue, double time) {
				RawValue = rawValue;
				Time = time;
			}
		}
		public struct TimedHatValue {
			public int RawValue;
			public double Time;
		}
	}
	/// <summary>
	/// Remembers controllers it has seen. AddIdentity and AddOrUpdate call RemoveDuplicates, which
	/// keeps at most one entry per rewired id.
	/// </summary>
	private class ControllerIdentityStore {
		public List<ControllerIdentity> identities;
		public ControllerIdentityStore() { identities = new List<ControllerIdentity>(); }
		/// <summary>
		/// Looks for an entry by rewired id only, because idOnly is true, and overwrites all of its
		/// fields from the controller. Without such an entry, it appends a new one.
		/// </summary>
		public void AddOrUpdate(JoystickController joystick) {
			if (joystick == null) { return; }
			for (int count = identities.Count, i = 0; i < count; i++) {
				if (identities[i].IsMatch(joystick, MatchMode.Exact, true)) {
					identities[i].RewiredId = joystick.rewiredId;
					identities[i].InputManagerId = joystick.inputManagerId;
					identities[i].StickCount = joystick.stickCount;
					identities[i].HardwareAxisCount = joystick.hardwareAxisCount;
					identities[i].HardwareButtonCount = joystick.hardwareButtonCount;
					identities[i].HardwareHatCount = joystick.hardwareHatCount;
					identities[i].ProductName = joystick.rawDevice.ProductName;
					identities[i].Manufacturer = joystick.rawDevice.ManufacturerName;
					identities[i].SerialNumber = joystick.rawDevice.SerialNumber;
					identities[i].VendorId = joystick.rawDevice.VendorId;
					identities[i].ProductId = joystick.rawDevice.ProductId;
					identities[i].Version = (long)joystick.rawDevice.Version;
					identities[i].SourceHandle = joystick.rawDevice.SourceHandle;
					identities[i].PlatformCode = joystick.rawDevice.InstanceIndex;
					RemoveDuplicates(joystick.rewiredId, i);
					return;
				}
			}
			AddIdentity(joystick);
		}
		public void AddIdentity(JoystickController joystick) {
			identities.Add(new ControllerIdentity {
				RewiredId = joystick.rewiredId, InputManagerId = joystick.inputManagerId, StickCount = joystick.stickCount, HardwareAxisCount = joystick.hardwareAxisCount, HardwareButtonCount = joystick.hardwareButtonCount, HardwareHatCount = joystick.hardwareHatCount, ProductName = joystick.rawDevice.ProductName, Manufacturer = joystick.rawDevice.ManufacturerName, SerialNumber = joystick.rawDevice.SerialNumber, VendorId = joystick.rawDevice.VendorId, ProductId = joystick.rawDevice.ProductId, Version = (long)joystick.rawDevice.Version, SourceHandle = joystick.rawDevice.SourceHandle, PlatformCode = joystick.rawDevice.InstanceIndex
			});
			RemoveDuplicates(joystick.rewiredId, identities.Count - 1);
		}
		/// <summary>
		/// Walks backward, so any removal shifts only entries that have already been checked, and
		/// keepIndex still points at the kept entry when it is compared.
		/// </summary>
		private void RemoveDuplicates(int rewiredId, int keepIndex) {
			for (int i = identities.Count - 1; i >= 0; i--) { if (i != keepIndex && identities[i].RewiredId == rewiredId) { identities.RemoveAt(i); } }
		}
		public class ControllerIdentity {
			public int RewiredId;
			public int InputManagerId;
			public int StickCount;
			public int HardwareAxisCount;
			public int HardwareButtonCount;
			public int HardwareHatCount;
			public string ProductName;
			public string Manufacturer;
			public string SerialNumber;
			public int VendorId;
			public int ProductId;
			public long Version;
			public long SourceHandle;
			public int PlatformCode;
			/// <summary>
			/// A shared rewired id always matches, and idOnly stops the comparison there. Otherwise
			/// the stick and hardware counts and the instance index must match. Exact also requires
			/// vendor, product, version, serial, product name and manufacturer. Approximate
			/// requires the same fields except the serial, so two identical pads that differ only
			/// in serial match approximately.
			/// </summary>
			public bool IsMatch(JoystickController joystick, MatchMode mode, bool idOnly) {
				if (joystick.rewiredId == RewiredId) { return true; }
				if (idOnly) { return false; }
				if (StickCount != joystick.stickCount) { return false; }
				if (HardwareButtonCount != joystick.hardwareButtonCount) { return false; }
				if (HardwareAxisCount != joystick.hardwareAxisCount) { return false; }
				if (HardwareHatCount != joystick.hardwareHatCount) { return false; }
				if (PlatformCode != joystick.rawDevice.InstanceIndex) { return false; }
				if (mode == MatchMode.Exact) {
					if (VendorId != joystick.rawDevice.VendorId) { return false; }
					if (ProductId != joystick.rawDevice.ProductId) { return false; }
					if (Version != joystick.rawDevice.Version) { return false; }
					if (SerialNumber != joystick.rawDevice.SerialNumber) { return false; }
					if (ProductName != joystick.rawDevice.ProductName) { return false; }
					if (Manufacturer != joystick.rawDevice.ManufacturerName) { return false; }
					return true;
				} else if (mode == MatchMode.Approximate) {
					if (VendorId != joystick.rawDevice.VendorId) { return false; }
					if (ProductId != joystick.rawDevice.ProductId) { return false; }
					if (Version != joystick.rawDevice.Version) { return false; }
					if (ProductName != joystick.rawDevice.ProductName) { return false; }
					if (Manufacturer != joystick.rawDevice.ManufacturerName) { return false; }
					return true;
				} else { throw new NotImplementedException(); }
			}
		}
		public enum MatchMode : int {
			Exact = 0,
			Approximate = 1
		}
	}
	/// <summary>
	/// Pooled holder for one queued element change, obtainable only through Create. After Release,
	/// the object can be handed out again by Create, so it must not be used once released.
	/// </summary>
	private class PendingInputEvent {
		public Controller2 Device;
		public int ElementType;
		public int StickIndex;
		public int ElementIndex;
		public int RawValue;
		public double Time;
		private static ObjectPool<PendingInputEvent> pool;
		private PendingInputEvent() { }
		static PendingInputEvent() { pool = new ObjectPool<PendingInputEvent>(24, () => { return new PendingInputEvent(); }, null); }
		public static PendingInputEvent Create(Controller2 device, int elementType, int stickIndex, int elementIndex, int rawValue, double time) {
			PendingInputEvent evt = pool.Get();
			evt.Device = device;
			evt.ElementType = elementType;
			evt.StickIndex = stickIndex;
			evt.ElementIndex = elementIndex;
			evt.RawValue = rawValue;
			evt.Time = time;
			return evt;
		}
		public static void Release(PendingInputEvent evt) {
			if (evt == null) { return; }
			pool.Return(evt);
		}
	}
	/// <summary>
	/// These values line up with the integer element types passed by the monitor, and
	/// ProcessPendingEvents casts the integers to this enum.
	/// </summary>
	private enum ElementType : int {
		XAxis = 0,
		YAxis = 1,
		OtherAxis = 2,
		POV = 3,
		Button = 4
	}
}
