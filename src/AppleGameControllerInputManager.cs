/*
 * Bridges controllers reported by an AppleInputSource into the input system. Each native
 * ControllerDeviceBase is wrapped in an AppleJoystick that reads its axes and buttons through a
 * hardware map and hands them to ControllerDataUpdater objects, looked up by input-manager id.
 * Device connect and disconnect callbacks only set a flag, and the next Update rescans the system
 * list. When that list differs from the tracked wrappers, every wrapper is rebuilt, ids and state
 * are carried over from the previous wrappers or from a JoystickRecordRegistry history, fresh ids
 * go to the rest, and connected and disconnected events are raised. Initialize must run before the
 * first Update, because it creates the registry that each rebuild writes to.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Rewired;
using Rewired.Data;
using Rewired.Interfaces;
using Rewired.Data.Mapping;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;
using Rewired.Platforms;
using Rewired.Platforms.Apple.GameController;
using Rewired.Platforms.Apple.GameController.Native;

using HardwareElementSourceType = Rewired.Data.Mapping.HardwareElementSourceType;
using Platform_AppleGCController_Base = Rewired.Data.Mapping.HardwareJoystickMap.Platform_AppleGCController_Base;
using Platform_Custom = Rewired.Data.Mapping.HardwareJoystickMap.Platform_Custom;

/// <summary>
/// Platform input manager for the Apple GameController source; it acts as its own primary input
/// manager and passes on the source's unified mouse and keyboard.
/// </summary>
internal class AppleGameControllerInputManager : PlatformInputManager {

    private ConfigVars configVars;

    /// <summary>
    /// Owns the native device list; every Update step drives it, and OnDestroy disposes it.
    /// </summary>
    private AppleInputSource gameControllerManager;
    /// <summary>
    /// Number of entries of _controllers in use; RefreshControllers sets it to the new list's
    /// count, and UpdateControllerData and UpdateAllJoysticksState loop only up to it.
    /// </summary>
    private int _joystickCount;
    /// <summary>
    /// Wrappers ordered by inputManagerId after each refresh; every refresh replaces this list with
    /// a new one instead of editing it in place.
    /// </summary>
    private List<AppleJoystick> _controllers;
    /// <summary>
    /// History of every controller that received ids, created in Initialize; a reappearing device
    /// gets its ids back from here, so it must exist before any refresh runs.
    /// </summary>
    private JoystickRecordRegistry _controllerIdTracker;

    /// <summary>
    /// Set by the system connect and disconnect callbacks and cleared by
    /// UpdateControllerConnections, so any number of callbacks between two Updates leads to a
    /// single rescan.
    /// </summary>
    private bool _receivedControllerConnectedEvent;

    #region Construct

    /// <summary>
    /// Handed out by GetInputDataUpdateDelegate; the caller passes an inputManagerId and a data
    /// object for the matching wrapper to fill.
    /// </summary>
    private Action<int, ControllerDataUpdater> _updateControllerDataDelegate;
    private PlatformInputManager _inputManager;

    /// <summary>
    /// Its HadInput method becomes each wrapper's input callback.
    /// </summary>
    private Rewired.OSX.SystemSleepHelper controllerExtensionSource;
    /// <summary>
    /// Returns the hardware map for a controller description, or null when none applies; each
    /// wrapper calls it once while initializing.
    /// </summary>
    private Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> defaultSDL2MapProvider;
    /// <summary>
    /// Supplies the rewiredId for controllers that neither a previous wrapper nor the registry
    /// could match.
    /// </summary>
    private Func<int> getNextJoystickInstanceId;

    /// <summary>
    /// Only stores dependencies, creates the input source and subscribes to its device-change
    /// event; no controller is enumerated until Initialize.
    /// </summary>
    public AppleGameControllerInputManager(ConfigVars configVars, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> defaultSDL2MapProvider, Func<int> nextJoystickInstanceIdProvider, Rewired.Platforms.Platform platform, Rewired.OSX.SystemSleepHelper controllerExtensionSource) {
        this.configVars = configVars;
        this.defaultSDL2MapProvider = defaultSDL2MapProvider;
        this.getNextJoystickInstanceId = nextJoystickInstanceIdProvider;

        _inputManager = this;
        _updateControllerDataDelegate = UpdateControllerData; // cache delegate so it doesn't have to recreate it every update

        _controllers = new List<AppleJoystick>();

        this.controllerExtensionSource = controllerExtensionSource;
        this.gameControllerManager = new AppleInputSource(configVars, platform);

        // The handler only raises the rescan flag, so the event can fire at any time without
        // touching _controllers.
        gameControllerManager.DeviceChangedEvent += SystemDeviceConnected;
    }

    #endregion

    #region Platform Initialization

    [CustomObfuscation(rename=false)]
    public override void Initialize() {
        // Must exist before the first refresh, because FindAndHandleNewDevices records every id it
        // assigns here.
        _controllerIdTracker = new JoystickRecordRegistry();
        gameControllerManager.PollUpdate();
        RefreshControllers();
    }

    #endregion

    #region Parameters

    [CustomObfuscation(rename=false)]
    public override int deviceCount {
        get { return _joystickCount; }
    }

    [CustomObfuscation(rename=false)]
    public override PlatformInputManager primaryInputManager {
        // Returns this instance; the manager has no separate primary.
        get { return _inputManager; }
    }

    [CustomObfuscation(rename=false)]
    public override IInputSource inputSource {
        get { return gameControllerManager; }
    }

    [CustomObfuscation(rename=false)]
    public override InputSource inputSourceType {
        get { return InputSource.AppleGCController; }
    }

    #endregion

    #region Update Methods

    [CustomObfuscation(rename=false)]
    public override void Update(UpdateLoopType updateLoop) {
        // The order matters: the source updates first, then a pending rescan may replace the
        // wrappers, then the devices update, and only then does each wrapper read its state, so
        // this frame's values come from the wrappers that survived the rescan.
        gameControllerManager.Update();
        UpdateControllerConnections();

        gameControllerManager.UpdateDevices(updateLoop);

        UpdateAllJoysticksState();

        gameControllerManager.UpdateFinished();
    }

    [CustomObfuscation(rename=false)]
    public override void OnDestroy() {

        // Disposing a wrapper only sets its disposed flag, which makes IsUsable false for any code
        // still holding it.
        if(_controllers != null) {
            int cCount = _controllers.Count;
            for(int i = 0; i < cCount; i++) {
                if(_controllers[i] == null) continue;
                _controllers[i].Dispose();

            }
        }

        if(gameControllerManager != null) {
            gameControllerManager.Dispose();
        }
        ReInput.EarlyUpdateEvent -= ReInput_EarlyUpdateEvent;
    }

    [CustomObfuscation(rename=false)]
    public override Action<int, ControllerDataUpdater> GetInputDataUpdateDelegate() {
        return _updateControllerDataDelegate;
    }

    /// <summary>
    /// Searches the active wrappers in order by inputManagerId; the first match fills the data and
    /// returns. A match that is no longer usable returns from FillData without writing anything.
    /// </summary>
    [CustomObfuscation(rename=false)]
    public override void UpdateControllerData(int inputManagerId, ControllerDataUpdater data) {
        for(int i = 0; i < _joystickCount; i++) {
            if(_controllers[i].inputManagerId == inputManagerId) {
                _controllers[i].FillData(data);
                return;
            }
        }
        // An unknown id is logged rather than thrown, and the data object keeps whatever it held
        // before.
        Logger.LogError("Invalid joystick Id " + inputManagerId + "!");
    }

    [CustomObfuscation(rename=false)]
    public override void SystemDeviceConnected() {
        // Connect and disconnect set the same flag, because both are handled by one full
        // comparison of the system list against the wrappers on the next Update.
        _receivedControllerConnectedEvent = true;
    }

    [CustomObfuscation(rename=false)]
    public override void SystemDeviceDisconnected() {
        _receivedControllerConnectedEvent = true;
    }

    #endregion Update Methods

    [CustomObfuscation(rename=false)]
    public override void SetUnityJoystickId(int joystickId, int unityJoystickId) {
        // do nothing since this platform does not require it to function
    }

    [CustomObfuscation(rename=false)]
    public override IUnifiedMouseSource GetUnifiedMouseSource() {
        // Pass-throughs to the source's unified mouse and keyboard objects.
        return gameControllerManager.UnifiedMouse;
    }

    [CustomObfuscation(rename=false)]
    public override IUnifiedKeyboardSource GetUnifiedKeyboardSource() {
        return gameControllerManager.UnifiedKeyboard;
    }

    #region Private Functions

    /// <summary>
    /// Enumerates the system's devices and rebuilds from them. Initialize calls it directly, while
    /// Update rebuilds only after ControllersChanged reports a difference.
    /// </summary>
    private void RefreshControllers() {
        RefreshControllers(GetSystemControllers());
    }

    /// <summary>
    /// Rebuilds the wrapper list from scratch: a new AppleJoystick is made for every active device,
    /// including ones already tracked, and identity is carried across by the id restoration in
    /// FindAndHandleNewDevices. Old wrappers that are no longer usable are split off first, so they
    /// are reported as disconnected and cannot hand their ids to a new wrapper.
    /// </summary>
    private void RefreshControllers(IList<ControllerDeviceBase> activeControllers) {

        int count = 0;
        List<AppleJoystick> oldControllers = _controllers;
        int oldJoystickCount = _joystickCount;

        _controllers = new List<AppleJoystick>();
        List<AppleJoystick> disconnectedControllers = new List<AppleJoystick>();

        // First find all controllers that have been removed
        for(int i = oldJoystickCount - 1; i >= 0; i--) {
            if(oldControllers[i] == null) continue; // skip this one
            if(oldControllers[i].IsUsable) continue; // it's still connected

            disconnectedControllers.Add(oldControllers[i]);
            oldControllers.RemoveAt(i);
        }

        // Counted after the removals above, so only still-usable old wrappers can donate ids.
        int oldCount = oldControllers != null ? oldControllers.Count : 0;
        int numActiveControllers = activeControllers.Count;
        for(int i = 0; i < numActiveControllers; i++) {
            if(activeControllers[i] == null) continue;
            // Instantiate a new controller instance

            var gameController = activeControllers[i];
            if(gameController == null) continue;

            // HadInput becomes the wrapper's input callback, which the wrapper calls at most once
            // per frame when its device shows input.
            var pc = new AppleJoystick(gameControllerManager, gameController, defaultSDL2MapProvider, controllerExtensionSource.HadInput);

            // Picks the hardware map, sizes the state arrays and takes a first reading; both ids
            // stay at -1 until FindAndHandleNewDevices.
            pc.InitializeFromHardwareMap();

            // Add to the list
            _controllers.Add(pc);

            count++;
        }

        // Update the joystick count
        _joystickCount = count;

        // Ids must be settled before the events below: the info and connected events expose the
        // wrappers themselves, and the disconnect arguments carry rewiredId.
        FindAndHandleNewDevices(oldCount, count, oldControllers, _controllers);

        for(int i = 0; i < count; i++) {
            // Raised for every current wrapper, new or carried over, in inputManagerId order.
            if(_UpdateControllerInfoEvent != null) _UpdateControllerInfoEvent(new UpdateControllerInfoEventArgs((IInputManagerJoystickPublic)_controllers[i]));
        }

        // Notifiy of all device changes
        disconnectedControllers.ForEach(HandleDeviceDisconnected);
        // Previous wrappers that are still usable but whose instanceGuid is missing among the new
        // wrappers get a disconnect; unusable ones were already reported on the line above.
        HandleDeviceChangeEvents(oldControllers, _controllers, false);
        // New wrappers whose instanceGuid is missing among the previous usable wrappers get a
        // connect. A device that stayed connected matches by guid and raises nothing, even though
        // its wrapper object is new. A device that dropped and came back between scans with the
        // same guid raises both a disconnect and a connect.
        HandleDeviceChangeEvents(_controllers, oldControllers, true);
    }

    /// <summary>
    /// Polls each active wrapper; an unusable wrapper returns from Update at once.
    /// </summary>
    private void UpdateAllJoysticksState() {
        for(int i = 0; i < _joystickCount; i++) {
            AppleJoystick joystick = _controllers[i];
            if(joystick == null) continue;
            joystick.Update();
        }
    }

    /// <summary>
    /// Asks the source for its current devices on each call; ControllersChanged compares the
    /// results to the wrappers by reference.
    /// </summary>
    private IList<ControllerDeviceBase> GetSystemControllers() {
        return gameControllerManager.GetJoysticks<ControllerDeviceBase>();
    }

    /// <summary>
    /// Gives each new wrapper an inputManagerId and rewiredId in four passes of decreasing
    /// strictness, then numbers whatever remains. Sorting by native device index first means the
    /// system's device order decides which wrapper reaches a contested id first.
    /// </summary>
    private void FindAndHandleNewDevices(int oldCount, int newCount, List<AppleJoystick> oldControllers, List<AppleJoystick> newControllers) {
        if(newCount > 0) {
            newControllers.Sort(AppleJoystick.CompareByNativeSortIndex);
        }

        // Try to take over the ids of controllers that were already present
        if(oldCount > 0 && newCount > 0) {
            // The exact pass runs before the approximate one, so a device with the same
            // instanceGuid claims its old ids before a merely similar device of the same hardware
            // can take them.
            RestoreFromPreviousControllers(newCount, newControllers, oldCount, oldControllers, JoystickRecordRegistry.MatchMode.Exact);
            RestoreFromPreviousControllers(newCount, newControllers, oldCount, oldControllers, JoystickRecordRegistry.MatchMode.Approximate);
        }

        // Try to restore the ids of controllers that were connected before
        FindAndRestoreFromCache(newCount, newControllers, JoystickRecordRegistry.MatchMode.Exact);
        FindAndRestoreFromCache(newCount, newControllers, JoystickRecordRegistry.MatchMode.Approximate);

        // Assign new ids to all remaining controllers
        for(int i = 0; i < newCount; i++) {
            AppleJoystick joystick = newControllers[i];
            if(joystick == null || joystick.inputManagerId >= 0) continue;
            joystick.inputManagerId = FindNextInputManagerId(newControllers);
            joystick.rewiredId = getNextJoystickInstanceId();
            _controllerIdTracker.AddOrUpdateRecord(joystick);
        }

        // Final order is by inputManagerId; List.Sort is not stable, so wrappers with equal keys
        // have no guaranteed relative order.
        newControllers.Sort(AppleJoystick.CompareByInputManagerId);
    }

    /// <summary>
    /// Resets to -1 the inputManagerId of every other wrapper holding the given id, which puts them
    /// back up for assignment; the entry at excludeIndex keeps the id.
    /// </summary>
    private void RemoveReusedInputManagerIds(List<AppleJoystick> controllers, int excludeIndex, int inputManagerId) {

        // check all controllers to see if any have conflicting ids

        var count = controllers.Count;
        for(int i = 0; i < count; i++) {
            if(i == excludeIndex) continue; // skip self
            if(controllers[i] == null) continue;

            if(controllers[i].inputManagerId == inputManagerId) {
                controllers[i].inputManagerId = -1;
            }
        }
    }

    /// <summary>
    /// Checks that no controller is using the inputManagerId
    /// </summary>
    private bool InputManagerIdsAreValid(List<AppleJoystick> controllers, int inputManagerId) {
        // A true result means the id can be taken without a clash; null entries are ignored.
        var count = controllers.Count;
        for(int i = 0; i < count; i++) {
            if(controllers[i] == null) continue;
            if(controllers[i].inputManagerId == inputManagerId) return false;
        }
        return true;
    }

    /// <summary>
    /// Returns the smallest non-negative id that no wrapper holds, rescanning the list for each
    /// candidate. For example, held ids 0, 1 and 3 give 2. The loop always ends because a list of
    /// Count wrappers can hold at most Count ids.
    /// </summary>
    private int FindNextInputManagerId(List<AppleJoystick> controllers) {
        int inputManagerId = 0;
        for(;;) {

            bool idTaken = false;
            int count = controllers.Count;
            for(int i = 0; i < count; i++) {
                if (controllers[i] == null) continue;
                if (controllers[i].inputManagerId == inputManagerId) {
                    idTaken = true;
                    break; // id already taken, stop checking
                }
            }
            if(!idTaken) { // no conflict found, return this id
                return inputManagerId;
            }
            inputManagerId++;
        }
    }

    /// <summary>
    /// A null list means no id is in use.
    /// </summary>
    private bool RewiredIdIsUsed(List<AppleJoystick> controllers, int rewiredId) {
        if(controllers == null) return false;
        for(int i = 0; i < controllers.Count; i++) {
            if(controllers[i].rewiredId == rewiredId) return true;
        }

        return false;
    }

    /// <summary>
    /// For each new wrapper still without ids, takes ids and input state from the first previous
    /// wrapper whose match score reaches the mode's minimum: 2 for Exact, 1 for Approximate. A
    /// previous wrapper whose rewiredId already sits on a new wrapper is skipped, so an old id is
    /// not handed to two devices.
    /// </summary>
    private void RestoreFromPreviousControllers(int newCount, List<AppleJoystick> newControllers, int oldCount, List<AppleJoystick> oldControllers, JoystickRecordRegistry.MatchMode matchMode) {
        int minScore = matchMode == JoystickRecordRegistry.MatchMode.Exact ? 2 : 1;
        for(int i = 0; i < newCount; i++) {
            AppleJoystick joystick = newControllers[i];
            if(joystick == null || joystick.inputManagerId >= 0) continue;

            for(int j = 0; j < oldCount; j++) {
                AppleJoystick oldJoystick = oldControllers[j];
                if(oldJoystick == null) continue;
                if(RewiredIdIsUsed(newControllers, oldJoystick.rewiredId)) continue;
                // Example: the same instanceGuid with equal counts and ids scores 2 and passes
                // both modes, while only the same hardwareGuid scores 1 and passes only the
                // Approximate pass.
                if(joystick.GetMatchScore(oldJoystick) < minScore) continue;
                joystick.CopyStateFrom(oldJoystick);
                // Recorded so that the registry entry follows the wrapper's ids.
                _controllerIdTracker.AddOrUpdateRecord(joystick);
                break;
            }
        }
    }

    /// <summary>
    /// For each wrapper still without ids, takes the first registry record that matches under the
    /// mode, whose rewiredId is not already held and whose inputManagerId is set. The rewiredId is
    /// reused as stored; if the stored inputManagerId is held by another wrapper, the lowest free
    /// one is taken and written back into the record.
    /// </summary>
    private void FindAndRestoreFromCache(int count, List<AppleJoystick> controllers, JoystickRecordRegistry.MatchMode matchMode) {
        for(int i = 0; i < count; i++) {
            AppleJoystick joystick = controllers[i];
            if(joystick == null || joystick.inputManagerId >= 0) continue;

            JoystickRecordRegistry.JoystickRecord cachedController = null;
            // MatchingRecords is lazy; the record list and the chosen record are only changed
            // after this loop ends, which keeps the enumeration valid.
            foreach(var cachedJoyInfo in _controllerIdTracker.MatchingRecords(joystick, matchMode)) {
                if(RewiredIdIsUsed(controllers, cachedJoyInfo.rewiredId)) continue; // this controller already exists so don't recover it 
                if(cachedJoyInfo.inputManagerId < 0) continue; // has an invalid inputManagerId
                cachedController = cachedJoyInfo;
                break;
            }

            if(cachedController != null) {
                int newInputManagerId = cachedController.inputManagerId;
                if(!InputManagerIdsAreValid(controllers, newInputManagerId)) {
                    newInputManagerId = FindNextInputManagerId(controllers);
                    cachedController.inputManagerId = newInputManagerId; // update the inputManagerId in the cache
                }
                joystick.inputManagerId = newInputManagerId;
                joystick.rewiredId = cachedController.rewiredId;
                _controllerIdTracker.AddOrUpdateRecord(joystick); // cache it again with the same ids because we used it
            }
        }
    }

    /// <summary>
    /// Does nothing unless a connect or disconnect callback fired since the last call. The flag is
    /// cleared before the rescan, so a callback arriving later sets it again for the next Update.
    /// </summary>
    private void UpdateControllerConnections() {
        if(!_receivedControllerConnectedEvent) return;
        _receivedControllerConnectedEvent = false;

        IList<ControllerDeviceBase> systemControllers = GetSystemControllers();
        // A rebuild replaces every wrapper and may raise events, so it is skipped when the system
        // list still matches the tracked set.
        if(ControllersChanged(systemControllers)) {
            RefreshControllers(systemControllers);
        }
    }

    /// <summary>
    /// Reports a change when any tracked wrapper is unusable, any system device has no wrapper, or
    /// any wrapper's device is gone from the system list. Devices are compared by reference, so a
    /// new device object counts as a change even for the same hardware.
    /// </summary>
    private bool ControllersChanged(IList<ControllerDeviceBase> systemControllers) {
        for(int i = 0; i < _controllers.Count; i++) {
            if(_controllers[i] != null && !_controllers[i].IsUsable) return true;
        }

        int systemCount = systemControllers.Count;
        for(int i = 0; i < systemCount; i++) {
            if(systemControllers[i] != null && !IsTrackedDevice(systemControllers[i])) return true;
        }

        int count = _controllers.Count;
        for(int i = 0; i < count; i++) {
            if(_controllers[i] != null && !ContainsDevice(systemControllers, _controllers[i].nativeController)) return true;
        }
        return false;
    }

    private bool IsTrackedDevice(ControllerDeviceBase device) {
        int count = _controllers.Count;
        for(int i = 0; i < count; i++) {
            // The cast to object forces a reference comparison and bypasses any == overload on the
            // device type.
            if(_controllers[i] != null && (object)_controllers[i].nativeController == (object)device) return true;
        }
        return false;
    }

    private bool ContainsDevice(IList<ControllerDeviceBase> devices, ControllerDeviceBase device) {
        int count = devices.Count;
        for(int i = 0; i < count; i++) {
            // Same reference comparison as IsTrackedDevice, this time searching the system list.
            if(devices[i] != null && (object)devices[i] == (object)device) return true;
        }
        return false;
    }

    /// <summary>
    /// Raises a change for each wrapper in controllers whose instanceGuid has no equal in
    /// otherControllers. The comparison uses the guid rather than the reference because every
    /// refresh creates new wrapper objects.
    /// </summary>
    private void HandleDeviceChangeEvents(List<AppleJoystick> controllers, List<AppleJoystick> otherControllers, bool connected) {
        if(controllers == null) return;
        int count = controllers.Count;
        int otherCount = otherControllers != null ? otherControllers.Count : 0;
        for(int i = 0; i < count; i++) {
            AppleJoystick joystick = controllers[i];
            if(joystick == null) continue;

            bool found = false;
            for(int j = 0; j < otherCount; j++) {
                AppleJoystick other = otherControllers[j];
                if(other != null && joystick.instanceGuid == other.instanceGuid) {
                    found = true;
                    break;
                }
            }
            if(!found) HandleDeviceChange(joystick, connected);
        }
    }

    /// <summary>
    /// The connect event receives a BridgedController built from the wrapper, which is null when
    /// the wrapper is unusable; the disconnect event carries only rewiredId.
    /// </summary>
    private void HandleDeviceChange(AppleJoystick joystick, bool connected) {
        if(connected) {
            if(_DeviceConnectedEvent != null) _DeviceConnectedEvent(joystick.ToBridgedController());
        } else {
            if(_DeviceDisconnectedEvent != null) _DeviceDisconnectedEvent(joystick.ToControllerDisconnectedEventArgs());
        }
    }

    /// <summary>
    /// Has the single-argument shape that List.ForEach expects.
    /// </summary>
    private void HandleDeviceDisconnected(AppleJoystick joystick) {
        HandleDeviceChange(joystick, false);
    }

    /// <summary>
    /// Calls to this method are removed at compile time unless the DEBUGTHIS symbol is defined.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUGTHIS")]
    private void DebugLog(string message) {
        Logger.Log(message);
    }

    #endregion

    #region Misc

    private void ReInput_EarlyUpdateEvent() {
    }

    #endregion

    /// <summary>
    /// Wraps one native device. It holds the ids the manager assigns, picks a hardware map on
    /// initialization, polls each mapped axis and button into its own arrays, and copies them out
    /// in FillData. It also serves as the element mapper for a GCControllerExtension, translating
    /// mapped element indexes into native identifiers.
    /// </summary>
    private class AppleJoystick : IInputManagerJoystick, IInputManagerJoystickPublic, IElementIdentifierLookup {

        /// <summary>
        /// Example: an axis moving from 0.30 to 0.32 fires the input callback, while one moving
        /// from 0.300 to 0.305 does not.
        /// </summary>
        private const float EPS_FireDeviceEvent = 0.01f; // filter detection threshold to avoid false positives from noise
        /// <summary>
        /// Upper bounds for indexed axis and button sources, checked alongside the device's own
        /// counts before any native read.
        /// </summary>
        private const int MaxAxes = 32;
        private const int MaxButtons = 128;
        /// <summary>
        /// The sourceType value that marks an element as computed by its customCalculation from
        /// several sources.
        /// </summary>
        private const int SourceType_CustomCalculation = 100;

        #region Private Fields

        private int _rewiredId;
        private int _inputManagerId;
        /// <summary>
        /// Native handle captured at construction and reported as systemId while the wrapper is
        /// usable.
        /// </summary>
        private readonly IntPtr _sdlInstanceId;
        public Guid controllerTypeGuid;
        public string controllerName;
        private readonly AppleInputSource _physicalDeviceManager;

        public readonly ControllerDeviceBase nativeController;

        /// <summary>
        /// Native device id, used only to order wrappers before ids are assigned.
        /// </summary>
        public uint nativeSortIndex;

        /// <summary>
        /// axisCount and buttonCount are the map's logical counts and size the state arrays; the
        /// hardware counts are the device's own and bound indexed sources.
        /// </summary>
        public int axisCount;
        public int buttonCount;
        public int hardwareAxisCount;
        public int hardwareButtonCount;
        public int vibrationMotorCount;
        public int hardwareProductId;
        public int hardwareVendorId;

        /// <summary>
        /// Per-element state written by Update and read by FillData. InitializeFromHardwareMap
        /// sizes them only once a map is found, so they stay null otherwise.
        /// </summary>
        private float[] _axisValues;
        private bool[] _buttonValues;
        private bool[] _buttonPressureSensitiveCache;
        /// <summary>
        /// An entry becomes true the first time its axis reads nonzero and is never reset.
        /// </summary>
        private bool[] _axisHasBeenPressed;

        private HardwareJoystickMap_InputManager joystickMap; // the HardwareJoystickMap for the type of device this is configured with
        private Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> defaultSDL2MapProvider;
        /// <summary>
        /// Becomes true on the first nonzero axis or pressed button and stays true; FillData passes
        /// it on to the data object.
        /// </summary>
        private bool _receivedInput;

        /// <summary>
        /// Called when the device shows input, at most once per ReInput.absFrame.
        /// </summary>
        private readonly Action equalityTestDelegate;
        private uint _deviceFiredLastFrameCount; // track which frame the generic input event fired for. Only fire 1 per frame.

        private Controller.Extension _controllerExtension;
        /// <summary>
        /// Once set, IsUsable is false and every polling, vibration and copy method returns early.
        /// </summary>
        private bool _disposed;

        #endregion

        #region IJoystickSource Properties

        [CustomObfuscation(rename=false)]
        public int rewiredId {
            get { return _rewiredId; }
            set { _rewiredId = value; }
        }
        [CustomObfuscation(rename=false)]
        public int inputManagerId {
            get { return _inputManagerId; }
            set { _inputManagerId = value; }
        }
        [CustomObfuscation(rename=false)]
        public string name {
            // Falls back to the native product name when the map reports the literal name "Unknown
            // Controller".
            get { return (controllerName != "Unknown Controller") ? controllerName : nativeController.productName; }
        }
        [CustomObfuscation(rename=false)]
        public long? systemId {
            // Null once the device disconnects or the wrapper is disposed.
            get { return IsUsable ? (long?)_sdlInstanceId.ToInt64() : null; }
        }
        [CustomObfuscation(rename=false)]
        public int unityId {
            get { return 0; /* not supported by old Input Manager */ }
        }
        [CustomObfuscation(rename=false)]
        public Controller.Extension extension {
            get { return _controllerExtension; }
            set { _controllerExtension = value; }
        }
        #endregion

        #region IGUIDObject Properties

        [CustomObfuscation(rename=false)]
        public Guid instanceGuid {
            get { return nativeController.instanceGuid; }
        }
        [CustomObfuscation(rename=false)]
        public Guid persistentGuid {
            // Same as instanceGuid, so persistence follows the native instance id rather than the
            // hardware type.
            get { return instanceGuid; }
        }

        #endregion

        #region IVibration Properties

        [CustomObfuscation(rename=false)]
        public void SetVibration(float amount, int motorIndex) {
            // Vibration calls are dropped while the wrapper is unusable; motorIndex and amount
            // pass straight through to the device.
            if(!IsUsable) return;

            nativeController.SetVibration(motorIndex, amount, 0f, false);
        }

        [CustomObfuscation(rename=false)]
        public void StopVibration() {
            if(!IsUsable) return;

            nativeController.StopVibration();
        }

        #endregion

        /// <summary>
        /// Three conditions: not disposed, a device present, and the device reporting itself
        /// connected. RefreshControllers drops wrappers that fail this test.
        /// </summary>
        public bool IsUsable {
            get { return !_disposed && nativeController != null && nativeController.isConnected; }
        }

        #region Construct

        /// <summary>
        /// Captures the device's hardware counts and ids; no map is chosen and no state arrays
        /// exist until InitializeFromHardwareMap runs.
        /// </summary>
        public AppleJoystick(AppleInputSource physicalDeviceManager, ControllerDeviceBase nativeController, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> defaultSDL2MapProvider, Action equalityTestDelegate) {

            this._physicalDeviceManager = physicalDeviceManager;
            this.nativeController = nativeController;

            // Registers this wrapper as the extension's element mapper, so the extension calls
            // TryGetElementIdentifier on it.
            if(nativeController.Extension is GCControllerExtension) {
                ((GCControllerExtension)nativeController.Extension).ElementMapper = this;
            }

            this.defaultSDL2MapProvider = defaultSDL2MapProvider;
            this.equalityTestDelegate = equalityTestDelegate;

            // -1 marks both ids as unassigned; the manager's id passes treat only values of zero
            // or more as taken.
            this._inputManagerId = -1;
            this._rewiredId = -1;
            this._sdlInstanceId = nativeController.NativeHandle;
            this.nativeSortIndex = nativeController.DeviceId;
            this.hardwareAxisCount = nativeController.axisCount;
            this.hardwareButtonCount = nativeController.buttonCount;
            this.vibrationMotorCount = nativeController.vibrationMotorCount;
            this.hardwareProductId = nativeController.productId;
            this.hardwareVendorId = nativeController.vendorId;

            // Kept in the extension property and passed on in each BridgedController.
            this.extension = nativeController.Extension;
        }

        /// <summary>
        /// The hardware counts are applied first and then replaced by the map's counts inside
        /// GenerateJoystickIdentification. If no map is found, the hardware counts remain and the
        /// wrapper is disposed.
        /// </summary>
        public void InitializeFromHardwareMap() {
            if(!IsUsable) return;

            axisCount = hardwareAxisCount;
            buttonCount = hardwareButtonCount;
            GenerateJoystickIdentification();
            if(joystickMap == null) {
                // Without a map nothing can be read, so the wrapper is marked unusable.
                Dispose();
                return;
            }

            controllerTypeGuid = joystickMap.hardwareMapIdentifier.guid;
            controllerName = joystickMap.controllerName;
            // For MFi devices the map's generic name is replaced by the product name, and two
            // localization parent keys are placed before the map's first key: the master key plus
            // the product name at position 0, then the master key plus the system device name at
            // position 1.
            if( // first see if the GameController framework knows the controller type (if MFi device)
                controllerTypeGuid == Consts.joystickGuid_appleMFiController
                && nativeController != null && !string.IsNullOrEmpty(nativeController.productName)
                ) {
                controllerName = nativeController.productName; // replace name with the name from the framework
                if(joystickMap.deviceLocalizationInfo.parentKeys.Count > 0 
                    && !string.IsNullOrEmpty(joystickMap.deviceLocalizationInfo.parentKeys[0])
                    ) {
                    string masterParentKey = joystickMap.deviceLocalizationInfo.parentKeys[0];
                    if (!string.IsNullOrEmpty(nativeController.productName)) {
                        joystickMap.deviceLocalizationInfo.InsertParentKey(0, Rewired.Internal.Localization.LocalizationManager.AppendToKeyAsPath(masterParentKey, nativeController.productName));
                    }
                    if(!string.IsNullOrEmpty(nativeController.systemDeviceName)) {
                        joystickMap.deviceLocalizationInfo.InsertParentKey(1, Rewired.Internal.Localization.LocalizationManager.AppendToKeyAsPath(masterParentKey, nativeController.systemDeviceName));
                    }
                    // Example: system name "A" and product "B" give "A/B"; if one part is missing,
                    // only the other is written, with no slash.
                    var additionalIdentifyingInformationBuilder = new StringBuilder();
                    if(!string.IsNullOrEmpty(nativeController.systemDeviceName)) {
                        additionalIdentifyingInformationBuilder.Append(nativeController.systemDeviceName);
                    }
                    if(!string.IsNullOrEmpty(nativeController.productName)) {
                        if(additionalIdentifyingInformationBuilder.Length > 0) additionalIdentifyingInformationBuilder.Append('/');
                        additionalIdentifyingInformationBuilder.Append(nativeController.productName);
                    }
                    joystickMap.deviceLocalizationInfo.additionalIdentifyingInformation = additionalIdentifyingInformationBuilder.ToString();
                }
            }

            // Sized from the map's counts, the same counts reported in BridgedController and
            // checked by FillData.
            _axisValues = new float[axisCount];
            _axisHasBeenPressed = new bool[axisCount];
            _buttonValues = new bool[buttonCount];
            _buttonPressureSensitiveCache = new bool[buttonCount];

            // Read button pressure-sensitivity information
            Platform_AppleGCController_Base.Button[] buttonDefinitions = ((Platform_AppleGCController_Base)joystickMap.map).Buttons_orig;
            if(buttonDefinitions != null) {
                int count = buttonDefinitions.Length;
                for(int i = 0; i< count; i++) {
                    _buttonPressureSensitiveCache[i] = buttonDefinitions[i].buttonInfo.isPressureSensitive;
                }
            }

            // Take an initial reading of the controller axis/button state
            Update();
        }

        /// <summary>
        /// Moves ids and last-read state from the previous wrapper of the same device. Only the
        /// overlapping prefix of each array is copied when the two maps differ in size, and copied
        /// pressure flags overwrite those read from this map. Nothing happens if this wrapper is
        /// unusable.
        /// </summary>
        public void CopyStateFrom(AppleJoystick other) {
            if(!IsUsable) return;
            if(other == null) return;
            this._inputManagerId = other._inputManagerId;
            this._rewiredId = other._rewiredId;
            for(int i = 0; i < Math.Min(_buttonValues.Length, other._buttonValues.Length); i++) {
                this._buttonValues[i] = other._buttonValues[i];
                this._buttonPressureSensitiveCache[i] = other._buttonPressureSensitiveCache[i];
            }
            for(int i = 0; i < Math.Min(_axisValues.Length, other._axisValues.Length); i++) {
                this._axisValues[i] = other._axisValues[i];
            }
            for(int i = 0; i < Math.Min(_axisHasBeenPressed.Length, other._axisHasBeenPressed.Length); i++) {
                this._axisHasBeenPressed[i] = other._axisHasBeenPressed[i];
            }
            this._receivedInput = other._receivedInput;
        }

        [CustomObfuscation(rename=false)]
        public void Update() {
            if(!IsUsable) return;
            UpdateAxes();
            UpdateButtons();
        }

        #endregion

        #region Protected Methods

        [CustomObfuscation(rename=false)]
        public void FillData(ControllerDataUpdater dataUpdater) {
            if(!IsUsable) return;
            if(axisCount != dataUpdater.axisCount || buttonCount != dataUpdater.buttonCount) throw new Exception("This controller signature does not match the data object!");
            for(int i = 0; i < axisCount; i++) {
                dataUpdater.axisValues[i] = _axisValues[i];
                dataUpdater.axisHasBeenPressedOSXLinux[i] = _axisHasBeenPressed[i];
            }
            for(int i = 0; i < buttonCount; i++) {
                if(_buttonPressureSensitiveCache[i]) {
                    dataUpdater.buttonPressureValues[i] = _buttonValues[i] ? 1.0f : 0.0f;
                } else {
                    dataUpdater.buttonValues[i] = _buttonValues[i];
                }
            }
            if(_receivedInput && !dataUpdater.hasReceivedInput) dataUpdater.hasReceivedInput = true; // received first input
        }

        /// <summary>
        /// Returns 2, 1 or 0. Equal rewiredIds score 2 at once. Otherwise any difference in
        /// hardware counts, vibration motors, product id or vendor id scores 0; then an equal
        /// instanceGuid scores 2 and an equal hardwareGuid 1. A new wrapper holds rewiredId -1, so
        /// the first test only matches an old wrapper that also still holds -1.
        /// </summary>
        public int GetMatchScore(AppleJoystick other) {
            if(!IsUsable) return 0;

            if(other._rewiredId == this._rewiredId) return 2;

            if(this.hardwareAxisCount != other.hardwareAxisCount) return 0;
            if(this.hardwareButtonCount != other.hardwareButtonCount) return 0;
            if(this.vibrationMotorCount != other.vibrationMotorCount) return 0;
            if(this.hardwareProductId != other.hardwareProductId) return 0;
            if(this.hardwareVendorId != other.hardwareVendorId) return 0;
            if(other.nativeController.instanceGuid == this.nativeController.instanceGuid) return 2;
            if(other.nativeController.hardwareGuid == this.nativeController.hardwareGuid) return 1;
            return 0;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Builds the base description handed to the map provider. It reads no state arrays, so it
        /// can run before they exist.
        /// </summary>
        private BridgedControllerHWInfo CreateControllerInfo() {
            BridgedControllerHWInfo controllerInfo = new BridgedControllerHWInfo();
            PopulateControllerInfo(controllerInfo);
            return controllerInfo;
        }

        [CustomObfuscation(rename=false)]
        public BridgedController ToBridgedController() {
            if(!IsUsable) return null;
            BridgedController controller = new BridgedController();
            PopulateControllerInfo(controller);
            return controller;
        }

        [CustomObfuscation(rename=false)]
        public ControllerDisconnectedEventArgs ToControllerDisconnectedEventArgs() {
            return new ControllerDisconnectedEventArgs(_rewiredId);
        }

        /// <summary>
        /// Translates a mapped element index into the native element identifier and, for indexed
        /// sources, the native index. IndexedButton uses sourceButton, IndexedAxis uses sourceAxis,
        /// IndexedDPad and IndexedStick use sourceElementIndex, and anything else gives 0. An index
        /// past the end or a None source breaks out of the switch to the false result with None and
        /// 0.
        /// </summary>
        bool IElementIdentifierLookup.TryGetElementIdentifier(ControllerElementType controllerElementType, int controllerElementIndex, out RWControllerElementIdentifier hardwareElementIdentifier, out uint hardwareElementIndex) {
            var map = (Platform_AppleGCController_Base)joystickMap.map;
            switch(controllerElementType) {
                case ControllerElementType.Axis: {
                    var axes = map.Axes_orig;
                    if(controllerElementIndex >= axes.Length) break;
                    var element = axes[controllerElementIndex];
                    hardwareElementIdentifier = (RWControllerElementIdentifier)element.sourceElementId;
                    if(hardwareElementIdentifier == RWControllerElementIdentifier.None) break;
                    switch(hardwareElementIdentifier) {
                        case RWControllerElementIdentifier.IndexedButton:
                            hardwareElementIndex = (uint)element.sourceButton;
                            break;
                        case RWControllerElementIdentifier.IndexedAxis:
                            hardwareElementIndex = (uint)element.sourceAxis;
                            break;
                        default:
                            hardwareElementIndex = 0;
                            break;
                    }
                    return true;
                }
                case ControllerElementType.Button: {
                    var buttons = map.Buttons_orig;
                    if(controllerElementIndex >= buttons.Length) break;
                    var element = buttons[controllerElementIndex];
                    hardwareElementIdentifier = (RWControllerElementIdentifier)element.sourceElementId;
                    if(hardwareElementIdentifier == RWControllerElementIdentifier.None) break;
                    switch(hardwareElementIdentifier) {
                        case RWControllerElementIdentifier.IndexedButton:
                            hardwareElementIndex = (uint)element.sourceButton;
                            break;
                        case RWControllerElementIdentifier.IndexedAxis:
                            hardwareElementIndex = (uint)element.sourceAxis;
                            break;
                        default:
                            hardwareElementIndex = 0;
                            break;
                    }
                    return true;
                }
                case ControllerElementType.CompoundElement: {
                    var elements = map.CompoundElements_orig;
                    if(controllerElementIndex >= elements.Length) break;
                    var element = elements[controllerElementIndex];
                    hardwareElementIdentifier = (RWControllerElementIdentifier)element.sourceElementId;
                    if(hardwareElementIdentifier == RWControllerElementIdentifier.None) break;
                    switch(hardwareElementIdentifier) {
                        case RWControllerElementIdentifier.IndexedDPad:
                        case RWControllerElementIdentifier.IndexedStick:
                            hardwareElementIndex = (uint)element.sourceElementIndex;
                            break;
                        default:
                            hardwareElementIndex = 0;
                            break;
                    }
                    return true;
                }
            }
            hardwareElementIdentifier = RWControllerElementIdentifier.None;
            hardwareElementIndex = 0;
            return false;
        }

        private void UpdateAxes() { // polls hardware to update all axis values
            if(axisCount <= 0) return;

            // Iterates the map's axis list rather than axisCount; UpdateAxis throws if that list
            // is longer than the state arrays.
            var axes = ((Platform_AppleGCController_Base)joystickMap.map).Axes_orig;
            if(axes == null) return;
            for(int i = 0; i< axes.Length; i++) {
                UpdateAxis(axes[i], i);
            }
        }

        private void UpdateButtons() { // polls hardware to update all button values
            if(buttonCount <= 0) return;

            // Iterates the map's button list; UpdateButton throws if it is longer than the state
            // arrays.
            var buttons = ((Platform_AppleGCController_Base)joystickMap.map).Buttons_orig;
            if(buttons == null) return;
            int count = buttons.Length;
            for(int i = 0; i< count; i++) {
                UpdateButton(buttons[i], i);
            }
        }

        /// <summary>
        /// Stores the new value, sets the sticky pressed and received-input flags on any nonzero
        /// reading, and fires the input callback when the change from the previous value reaches
        /// the threshold and the callback has not fired this frame.
        /// </summary>
        private void UpdateAxis(Platform_AppleGCController_Base.Axis axisInfo, int index) {

            if(index >= axisCount) {
                throw new Exception("Number of axes in hardware map does not match number of axes found in controller!");
            }

            float previousValue = _axisValues[index];
            float value = GetAxis(axisInfo);
            _axisValues[index] = value;

            if(!_axisHasBeenPressed[index] && value != 0.0f) _axisHasBeenPressed[index] = true;
            if(!_receivedInput && _axisValues[index] != 0.0f) _receivedInput = true; // received first input

            if(this._deviceFiredLastFrameCount != ReInput.absFrame && IsSignificantAxisMovement(previousValue, value)) { // axis was moved
                if(equalityTestDelegate != null) equalityTestDelegate();
                this._deviceFiredLastFrameCount = ReInput.absFrame;
            }
        }

        /// <summary>
        /// Unlike an axis, a button fires the callback on every frame it is held, not only on the
        /// press, though still at most once per frame.
        /// </summary>
        private void UpdateButton(Platform_AppleGCController_Base.Button element, int index) {

            if(index >= buttonCount) {
                throw new Exception("Number of buttons in hardware map does not match number of buttons found in controller!");
            }

            _buttonValues[index] = GetButton(element);

            if(!_receivedInput && _buttonValues[index]) _receivedInput = true; // received first input

            if(this._deviceFiredLastFrameCount != ReInput.absFrame && _buttonValues[index]) {
                if(equalityTestDelegate != null) equalityTestDelegate(); // generic input detected
                this._deviceFiredLastFrameCount = ReInput.absFrame;
            }
        }

        /// <summary>
        /// Reads one logical axis from its source. A direct axis source returns the native value. A
        /// button source returns its value signed by buttonAxisContribution, so 0.6 with a negative
        /// contribution gives -0.6. A custom calculation feeds its sources in order and returns the
        /// float result. An unknown source type, a failed bounds check or a non-float result yields
        /// 0.
        /// </summary>
        private float GetAxis(Platform_AppleGCController_Base.Axis element) {

            RWControllerElementIdentifier elementIdentifier = GameControllerNative.ToNativeElementIdentifier(element.sourceElementId);

            if(element.sourceType == (int)HardwareElementSourceType.Axis) {

                int axis = element.sourceAxis;
                // Only IndexedAxis sources are bounds-checked; other identifiers are read with
                // sourceAxis as given.
                if (elementIdentifier == RWControllerElementIdentifier.IndexedAxis) {
                    // Verify axis source bounds
                    if (axis < 0 || axis >= hardwareAxisCount || axis >= MaxAxes) return 0.0f;
                }

                return nativeController.GetAxisValue(GameControllerNative.ToNativeElementIdentifier(element.sourceElementId), element.sourceAxis);
            }

            if(element.sourceType == (int)HardwareElementSourceType.Button) {

                int button = element.sourceButton;
                if (elementIdentifier == RWControllerElementIdentifier.IndexedButton) {
                    // Verify button source bounds
                    if (button < 0 || button >= hardwareButtonCount || button >= MaxButtons) return 0.0f;
                }

                float v = nativeController.GetButtonValue(GameControllerNative.ToNativeElementIdentifier(element.sourceElementId), element.sourceButton);
                if(v == 0.0f) return 0.0f;
                if(element.buttonAxisContribution == Pole.Positive) {
                    v *= +1.0f;
                } else {
                    v *= -1.0f;
                }
                return v;
            }

            if(element.sourceType == SourceType_CustomCalculation) {
                var calc = element.customCalculation;
                if(calc == null) return 0.0f;
                if(calc.ResultType != TypeWrapper.DataType.Float) return 0.0f;
                var sources = element.customCalculationSourceData;
                if(sources == null) return 0.0f;
                // A source whose type is neither Button nor Axis, or whose read fails, adds no
                // data, so the calculation sees fewer inputs rather than a zero.
                for(int i = 0; i < sources.Length; i++) {

                    if(sources[i] == null) continue;
                    switch((HardwareElementSourceType)sources[i].sourceType) {
                        case HardwareElementSourceType.Button:
                            bool value;
                            if(!TryGetButtonValue(sources[i], i, out value)) continue;
                            calc.AddData(value ? 1.0f : 0.0f);
                            break;
                        case HardwareElementSourceType.Axis:{
                            float axisValue;
                            if(!TryGetAxisValue(sources[i], i, out axisValue)) continue;
                            calc.AddData(axisValue);
                            break;}
                    }
                }
                if(!calc.Process()) return 0.0f;
                if(calc.Result.type != TypeWrapper.DataType.Float) return 0.0f;
                return (float)calc.Result; // return result data value, converted to a float
            }
            return 0.0f;
        }

        /// <summary>
        /// Evaluate if the button should be considered "pressed" or not.
        /// </summary>
        private bool GetButton(Platform_AppleGCController_Base.Button element) {

            RWControllerElementIdentifier elementIdentifier = GameControllerNative.ToNativeElementIdentifier(element.sourceElementId);

            if(element.sourceType == (int)HardwareElementSourceType.Button) {

                // A button source with ignoreIfButtonsActive or requireMultipleButtons set always
                // reads as released here.
                if(element.ignoreIfButtonsActive) return false;
                if(element.requireMultipleButtons) return false;

                int button = element.sourceButton;
                if(elementIdentifier == RWControllerElementIdentifier.IndexedButton) {
                    // Verify button source bounds
                    if(button < 0 || button >= hardwareButtonCount || button >= MaxButtons) return false;
                }

                return nativeController.GetButton(elementIdentifier, button);
            }

            if(element.sourceType == (int)HardwareElementSourceType.Axis) {

                int axis = element.sourceAxis;
                if (elementIdentifier == RWControllerElementIdentifier.IndexedAxis) {
                    // Verify axis source bounds
                    if (axis < 0 || axis >= hardwareAxisCount || axis >= MaxAxes) return false;
                }

                float axisValue = nativeController.GetAxisValue(elementIdentifier, axis);
                // check axis zero threshold
                if(MathTools.Abs(axisValue) <= element.axisDeadZone) return false;
                if(element.sourceAxisPole == Pole.Positive) {
                    if(axisValue < 0.0f) return false;
                } else {
                    if(axisValue > 0.0f) return false;
                }

                return axisValue != 0.0f;
            }

            // A custom calculation counts as pressed only when its float result is above zero.
            if(element.sourceType == SourceType_CustomCalculation) {
                var calc = element.customCalculation;
                if(calc == null) return false;
                if(calc.ResultType != TypeWrapper.DataType.Float) return false;
                var sources = element.customCalculationSourceData;
                if(sources == null) return false;
                for(int i = 0; i < sources.Length; i++) {

                    if(sources[i] == null) continue;
                    switch((HardwareElementSourceType)sources[i].sourceType) {
                        case HardwareElementSourceType.Button:
                            bool value;
                            if(!TryGetButtonValue(sources[i], i, out value)) continue;
                            calc.AddData(value ? 1.0f : 0.0f);
                            break;
                        case HardwareElementSourceType.Axis:{
                            float axisValue;
                            if(!TryGetAxisValue(sources[i], i, out axisValue)) continue;
                            calc.AddData(axisValue);
                            break;}
                    }
                }
                if(!calc.Process()) return false;
                if(calc.Result.type != TypeWrapper.DataType.Float) return false;
                return ((float)calc.Result) > 0.0f; // return result data value, converted to a float
            }
            return false;
        }

        /// <summary>
        /// Returns false, leaving value false, when the source is not a button or an indexed button
        /// is out of bounds; the element identifier comes from sourceOtherAxis.
        /// </summary>
        private bool TryGetButtonValue(Platform_Custom.CustomCalculationSourceData sourceData, int sourceDataIndex, out bool value) {
            value = false;
            if(sourceData.sourceType != (int)HardwareElementSourceType.Button) return false;
            var sourceOtherAxis = GameControllerNative.ToNativeElementIdentifier((Platform_AppleGCController_Base.AppleGCControllerElementIdentifier)sourceData.sourceOtherAxis);
            int button = sourceData.sourceButton;
            if(sourceOtherAxis == RWControllerElementIdentifier.IndexedButton) {
                // Verify button source bounds
                if(button < 0 || button >= hardwareButtonCount || button >= MaxButtons) return false;
            }

            value = nativeController.GetButton(sourceOtherAxis, button);
            return true;
        }

        /// <summary>
        /// An axis that has never been pressed returns true with 0, so it still contributes a zero.
        /// Otherwise the raw value is clamped to the configured half range and then calibrated.
        /// Default maps against -1..1 using the source's zero, dead zone and invert; Raw uses the
        /// source's own min and max; Linear only zeroes readings inside the dead zone; any other
        /// type leaves the value as clamped.
        /// </summary>
        private bool TryGetAxisValue(Platform_Custom.CustomCalculationSourceData sourceData, int sourceDataIndex, out float value) {
            value = 0.0f;
            if(sourceData.sourceType != (int)HardwareElementSourceType.Axis) return false;
            var controllerElementIdentifier = GameControllerNative.ToNativeElementIdentifier((Platform_AppleGCController_Base.AppleGCControllerElementIdentifier)sourceData.sourceOtherAxis);
            int axis = sourceData.sourceAxis;
            if(controllerElementIdentifier == RWControllerElementIdentifier.IndexedAxis) {
                // Verify axis source bounds
                if(axis < 0 || axis >= hardwareAxisCount || axis >= MaxAxes) return false;
            }

            bool axisHasBeenPressed = nativeController.GetAxisHasBeenPressed(controllerElementIdentifier, axis);
            if(!axisHasBeenPressed) return true; // axis value should be considered 0 because the input hasn't been pressed yet

            value = nativeController.GetAxisValue(controllerElementIdentifier, axis);
            AxisRange axisRange = sourceData.sourceAxisRange;
            switch(axisRange) {
                case AxisRange.Positive:
                    if(value < 0f) value = 0f;
                    break;
                case AxisRange.Negative:
                    if(value > 0f) value = 0f;
                    break;
            }
            if(sourceData.axisCalibrationType == AxisCalibrationType.Default) {
                value = InputTools.GetCalibratedAxisValueClamped(value, sourceData.axisZero, -1f, 1f, sourceData.axisDeadZone, sourceData.invert);
            } else if(sourceData.axisCalibrationType == AxisCalibrationType.Raw) {
                value = InputTools.GetCalibratedAxisValueClamped(value, sourceData.axisZero, sourceData.axisMin, sourceData.axisMax, sourceData.axisDeadZone, sourceData.invert);
            } else if(sourceData.axisCalibrationType == AxisCalibrationType.Linear) {
                // Example: a dead zone of 0.1 turns 0.05 into 0 and leaves 0.3 unchanged.
                if(sourceData.axisDeadZone > 0.0f && MathTools.Abs(value) <= sourceData.axisDeadZone) value = 0.0f;
            } 
            return true;
        }

        /// <summary>
        /// Asks the provider for a map built from this device's description; on success the map's
        /// counts replace the hardware counts. A map carrying the unknown-controller guid is set to
        /// use the system name.
        /// </summary>
        private void GenerateJoystickIdentification() {

            joystickMap = defaultSDL2MapProvider(CreateControllerInfo());
            if(joystickMap == null) {
                Logger.LogError("Default hardware map not found!");
                return;
            }
            if(joystickMap.hardwareMapIdentifier.guid == AppleControllerIds.unknownControllerGuid) {
                joystickMap.useSystemName = true;
            }

            axisCount = joystickMap.axisCount;
            buttonCount = joystickMap.buttonCount;
        }

        /// <summary>
        /// Concatenates source type, profile flags, subtype and whichever names are non-empty, with
        /// no separators, then normalizes the result through InputTools.
        /// </summary>
        private string FormatHardwareIdentifierString() {
            StringBuilder identifierBuilder = new StringBuilder();
            identifierBuilder.Append(nativeController.inputSourceType);
            identifierBuilder.Append(nativeController.profileTypeFlags);
            identifierBuilder.Append(nativeController.profileSubType);
            if(!string.IsNullOrEmpty(nativeController.systemDeviceName)) {
                identifierBuilder.Append(nativeController.systemDeviceName);
            }
            if(!string.IsNullOrEmpty(nativeController.productName)) {
                identifierBuilder.Append(nativeController.productName);
            }
            return InputTools.FormatHardwareIdentifierString(identifierBuilder.ToString());
        }

        /// <summary>
        /// deviceType and hw_xInputSubType are filled by casting the profile flags and the profile
        /// subtype.
        /// </summary>
        private void PopulateControllerInfo(BridgedControllerHWInfo controllerInfo) {
            controllerInfo.inputManagerSource = _physicalDeviceManager.SourceType;
            controllerInfo.inputSource = nativeController.inputSourceType;
            controllerInfo.hardwareIdentifier = FormatHardwareIdentifierString();
            controllerInfo.hardwareAxisCount = hardwareAxisCount;
            controllerInfo.hardwareButtonCount = hardwareButtonCount;
            controllerInfo.hw_productName = nativeController.productName;
            controllerInfo.hw_systemDeviceName = nativeController.systemDeviceName;
            controllerInfo.deviceType = (ControlDeviceType)nativeController.profileTypeFlags;
            controllerInfo.hw_xInputSubType = (int)nativeController.profileSubType;
            controllerInfo.hw_deviceGuid = this.instanceGuid;
            controllerInfo.hw_supportsVibration = nativeController.supportsVibration;
            controllerInfo.hw_localVibrationMotorCount = nativeController.vibrationMotorCount;
            controllerInfo.definitionMatchTag = string.Empty;
        }

        private void PopulateControllerInfo(BridgedController bridgedController) {
            // The cast selects the base-description overload; without it the call would resolve
            // back to this method.
            PopulateControllerInfo((BridgedControllerHWInfo)bridgedController);
            bridgedController.sourceJoystick = this;
            // Needs joystickMap and the pressure cache, so it only works after
            // InitializeFromHardwareMap has found a map.
            bridgedController.gameHardwareMap = joystickMap.ToGameHardwareControllerMap();
            bridgedController.instanceName = nativeController.productName;
            bridgedController.productName = nativeController.productName;
            bridgedController.axisCount = axisCount;
            bridgedController.buttonCount = buttonCount;
            bridgedController.isButtonPressureSensitive = new bool[buttonCount];
            // A copy, so the bridged controller's flags do not change with later writes to the
            // cache.
            Array.Copy(_buttonPressureSensitiveCache, bridgedController.isButtonPressureSensitive, buttonCount);
            bridgedController.controllerTypeGuid = controllerTypeGuid;
            bridgedController.controllerExtension = this.extension;
        }

        /// <summary>
        /// Clears the button and axis values without touching the sticky pressed and received-input
        /// flags.
        /// </summary>
        private void InitializeControllerStateData() {
            for(int i = 0; i< buttonCount; i++) {
                _buttonValues[i] = false;
            }

            for(int i = 0; i< axisCount; i++) {
                _axisValues[i] = 0.0f;
            }
        }

        #endregion

        #region Dispose

        /// <summary>
        /// Disposal only sets the flag; this method releases no native resources.
        /// </summary>
        public void Dispose() {
            DisposeCore(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs only when Dispose was never called, because Dispose suppresses finalization.
        /// </summary>
        ~AppleJoystick() {
            DisposeCore(false);
        }

        protected virtual void DisposeCore(bool disposing) {
            if(_disposed) return;
            _disposed = true;
        }

        #endregion

        /// <summary>
        /// Ascending inputManagerId; used after id assignment so that _controllers lists wrappers
        /// in id order.
        /// </summary>
        public static int CompareByInputManagerId(AppleJoystick a, AppleJoystick b) {
            if(a._inputManagerId < b._inputManagerId) return -1;
            if(a._inputManagerId > b._inputManagerId) return 1;
            return 0;
        }

        /// <summary>
        /// Ascending native device id, used to order wrappers before id assignment.
        /// </summary>
        public static int CompareByNativeSortIndex(AppleJoystick a, AppleJoystick b) {
            if(a.nativeSortIndex < b.nativeSortIndex) return -1;
            if(a.nativeSortIndex > b.nativeSortIndex) return 1;
            return 0;
        }

        /// <summary>
        /// Compares the absolute change, and the threshold is inclusive.
        /// </summary>
        private static bool IsSignificantAxisMovement(float previousValue, float value) {
            return MathTools.Abs(value - previousValue) >= EPS_FireDeviceEvent;
        }
    }

    /// <summary>
    /// Remembers every controller that received ids, together with its hardware description, so a
    /// reconnecting device can get back its inputManagerId and rewiredId. A record is removed only
    /// when a newer one takes the same rewiredId or instanceGuid.
    /// </summary>
    private class JoystickRecordRegistry {

        private List<JoystickRecord> _records;

        public JoystickRecordRegistry() {
            _records = new List<JoystickRecord>();
        }

        /// <summary>
        /// Overwrites the first record that exactly matches the joystick, or appends a new one.
        /// Either way, any other record sharing its rewiredId or instanceGuid is then dropped, so
        /// no two records keep the same rewiredId or the same instanceGuid.
        /// </summary>
        public void AddOrUpdateRecord(AppleJoystick joystick) {
            if(joystick == null) return;

            int count = _records.Count;
            for(int i = 0; i < count; i++) {
                JoystickRecord record = _records[i];
                if(!record.MatchesJoystick(joystick, MatchMode.Exact)) continue;
                record.rewiredId = joystick.rewiredId;
                record.instanceGuid = joystick.instanceGuid;
                record.hardwareGuid = joystick.nativeController.hardwareGuid;
                record.inputManagerId = joystick.inputManagerId;
                record.hardwareAxisCount = joystick.hardwareAxisCount;
                record.hardwareButtonCount = joystick.hardwareButtonCount;
                record.vibrationMotorCount = joystick.nativeController.vibrationMotorCount;
                record.hardwareProductId = joystick.nativeController.productId;
                record.hardwareVendorId = joystick.nativeController.vendorId;
                record.systemDeviceName = joystick.nativeController.systemDeviceName;
                record.productName = joystick.nativeController.productName;
                record.hardwareSubType = joystick.nativeController.hardwareSubType;
                record.profileTypeFlags = joystick.nativeController.profileTypeFlags;
                record.secondaryProfileFlags = joystick.nativeController.secondaryProfileFlags;
                record.profileSubType = joystick.nativeController.profileSubType;
                record.capabilitiesFlags = joystick.nativeController.capabilitiesFlags;
                record.hapticsMotorFlags = joystick.nativeController.hapticsMotorFlags;
                record.buttonCount = joystick.buttonCount;
                record.axisCount = joystick.axisCount;
                RemoveConflictingRecords(joystick.rewiredId, joystick.instanceGuid, i);
                return;
            }

            _records.Add(new JoystickRecord() {
                rewiredId = joystick.rewiredId,
                instanceGuid = joystick.instanceGuid,
                hardwareGuid = joystick.nativeController.hardwareGuid,
                inputManagerId = joystick.inputManagerId,
                hardwareAxisCount = joystick.hardwareAxisCount,
                hardwareButtonCount = joystick.hardwareButtonCount,
                vibrationMotorCount = joystick.nativeController.vibrationMotorCount,
                hardwareProductId = joystick.nativeController.productId,
                hardwareVendorId = joystick.nativeController.vendorId,
                systemDeviceName = joystick.nativeController.systemDeviceName,
                productName = joystick.nativeController.productName,
                hardwareSubType = joystick.nativeController.hardwareSubType,
                profileTypeFlags = joystick.nativeController.profileTypeFlags,
                secondaryProfileFlags = joystick.nativeController.secondaryProfileFlags,
                profileSubType = joystick.nativeController.profileSubType,
                capabilitiesFlags = joystick.nativeController.capabilitiesFlags,
                hapticsMotorFlags = joystick.nativeController.hapticsMotorFlags,
                buttonCount = joystick.buttonCount,
                axisCount = joystick.axisCount
            });
            RemoveConflictingRecords(joystick.rewiredId, joystick.instanceGuid, _records.Count - 1);
        }

        /// <summary>
        /// True as soon as any record matches under the given mode.
        /// </summary>
        public bool HasMatchingRecord(AppleJoystick joystick, MatchMode matchMode) {
            int count = _records.Count;
            for(int i = 0; i < count; i++) {
                if(_records[i].MatchesJoystick(joystick, matchMode)) return true;
            }
            return false;
        }

        /// <summary>
        /// Lazy: records are tested as the caller iterates, and the count is read once at the
        /// start, so the list must not change during iteration.
        /// </summary>
        public IEnumerable<JoystickRecord> MatchingRecords(AppleJoystick joystick, MatchMode matchMode) {
            int count = _records.Count;
            for(int i = 0; i < count; i++) {
                if(!_records[i].MatchesJoystick(joystick, matchMode)) continue;
                yield return _records[i];
            }
        }

        /// <summary>
        /// Walks backward so a removal never shifts entries still to be checked. Removing an entry
        /// above keepIndex leaves keepIndex valid, and entries below it are reached only after it
        /// has been passed.
        /// </summary>
        private void RemoveConflictingRecords(int rewiredId, Guid instanceGuid, int keepIndex) {
            for(int i = _records.Count - 1; i >= 0; i--) {
                if(i == keepIndex) continue;
                if(_records[i].rewiredId == rewiredId || _records[i].instanceGuid == instanceGuid) {
                    _records.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Snapshot of one controller's ids and hardware description at the time it was last
        /// recorded.
        /// </summary>
        public class JoystickRecord {
            public int rewiredId;
            public Guid instanceGuid;
            public Guid hardwareGuid;
            public int inputManagerId;
            public string systemDeviceName;
            public string productName;
            public int hardwareSubType;
            public int hardwareAxisCount;
            public int hardwareButtonCount;
            public int vibrationMotorCount;
            public int hardwareProductId;
            public int hardwareVendorId;
            public int buttonCount;
            public int axisCount;
            public RWControllerProfileTypeFlags profileTypeFlags;
            public RWControllerProfileTypeFlags secondaryProfileFlags;
            public RWControllerProfileSubType profileSubType;
            public RWControllerCapabilitiesFlags capabilitiesFlags;
            public RWControllerHapticsMotorFlags hapticsMotorFlags;

            /// <summary>
            /// Every hardware field must match first. After that, an equal rewiredId matches in
            /// either mode; otherwise both names must match, and then Exact also needs the same
            /// hardwareSubType and instanceGuid, while Approximate needs only the same
            /// hardwareGuid. Any other mode value throws.
            /// </summary>
            public bool MatchesJoystick(AppleJoystick joystick, MatchMode matchMode) {
                ControllerDeviceBase device = joystick.nativeController;
                if(hardwareAxisCount != joystick.hardwareAxisCount) return false;
                if(hardwareButtonCount != joystick.hardwareButtonCount) return false;
                if(vibrationMotorCount != device.vibrationMotorCount) return false;
                if(hardwareProductId != device.productId) return false;
                if(hardwareVendorId != device.vendorId) return false;
                if(profileTypeFlags != device.profileTypeFlags) return false;
                if(secondaryProfileFlags != device.secondaryProfileFlags) return false;
                if(profileSubType != device.profileSubType) return false;
                if(capabilitiesFlags != device.capabilitiesFlags) return false;
                if(hapticsMotorFlags != device.hapticsMotorFlags) return false;
                if(buttonCount != joystick.buttonCount) return false;
                if(axisCount != joystick.axisCount) return false;
                // Example: a record for a device whose system device name has since changed still
                // matches if the joystick already holds the record's rewiredId.
                if(joystick.rewiredId == rewiredId) return true;
                if(systemDeviceName != device.systemDeviceName) return false;
                if(productName != device.productName) return false;

                if(matchMode == MatchMode.Exact) {
                    if(hardwareSubType != device.hardwareSubType) return false;
                    return instanceGuid == joystick.instanceGuid;
                }
                if(matchMode == MatchMode.Approximate) {
                    return hardwareGuid == device.hardwareGuid;
                }
                throw new ArgumentOutOfRangeException("matchMode");
            }
        }

        public enum MatchMode {
            Exact = 0,
            Approximate = 1,
        }
    }
}
