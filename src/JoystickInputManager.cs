/*
 * Turns native HID joystick devices into controllers for the input system. Initialize creates a
 * device monitor. Its callbacks queue element changes under a lock and flag device connects and
 * disconnects. Each Update runs any requested device check, pumps the monitor, applies queued
 * events to the matching Joystick, recomputes mapped axes and buttons, and clears per-frame button
 * flags. When the device set changes, RebuildJoysticks replaces every Joystick wrapper and carries
 * ids and state over from old wrappers or from the JoystickRegistry. It then raises all disconnect
 * events before any connect events.
 */
using System;
using System.Collections.Generic;
using Rewired;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.Platforms;
using Rewired.Utils;

/// <summary>
/// Native joystick input manager for OS X.
/// </summary>
internal class JoystickInputManager : PlatformInputManager {

    public const bool DebugEnabled = false;
    public const bool SafeEnumeration = true;

    /// <summary>
    /// Configuration source, read in Initialize to choose whether the device monitor uses enhanced
    /// device support.
    /// </summary>
    private Rewired.Data.ConfigVars _configVars;

    /// <summary>
    /// Created in Initialize and pumped on every Update, so Update must not run before Initialize.
    /// OnDestroy disposes it and sets it to null.
    /// </summary>
    private HidDeviceMonitor _deviceMonitor;
    /// <summary>
    /// Number of live entries in _joysticks, set by RebuildJoysticks to the number of enumerated
    /// devices. Every loop over the list stops at this count rather than at the list's own Count.
    /// </summary>
    private int _joystickCount;

    /// <summary>
    /// Current wrappers. After each rebuild the list is sorted by inputManagerId, so position i is
    /// not the device's hardware index.
    /// </summary>
    private List<Joystick> _joysticks;
    /// <summary>
    /// Outlives rebuilds, so a device that is unplugged and later returns can get its earlier
    /// inputManagerId and rewiredId back.
    /// </summary>
    private JoystickRegistry _registry;

    /// <summary>
    /// Set by SystemDeviceConnected and SystemDeviceDisconnected and consumed at the start of the
    /// next Update. Enumeration and rebuilding therefore happen on the update path, not inside the
    /// notification.
    /// </summary>
    private bool _requestedSystemDeviceCheck;
    /// <summary>
    /// Built once so GetInputDataUpdateDelegate hands out the same delegate instance on every call.
    /// </summary>
    private Action<int, ControllerDataUpdater> _updateControllerDataDelegate;

    /// <summary>
    /// Element events written by OnElementChanged and drained by ProcessEvents. Every access goes
    /// through _lockObj.
    /// </summary>
    private Queue<PendingEvent> _events;
    /// <summary>
    /// Gate checked by OnElementChanged. It is false from construction until the first device check
    /// completes. It is also false between a connect or disconnect notice and the check that
    /// follows, so events aimed at a device set about to be rebuilt are dropped.
    /// </summary>
    private bool _devicesReady;

    private PlatformInputManager _inputManager;

    private Rewired.OSX.SystemSleepHelper _systemSleepHelper;

    private readonly object _lockObj = new object(); // object for use in locking - avoids using the identity of the current class instance as the lock, which is discouraged

    /// <summary>
    /// Hardware map lookup handed to every Joystick, which calls it once from its constructor
    /// through LoadHardwareMap.
    /// </summary>
    private Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> _getHardwareJoysickMap_InputManager;
    /// <summary>
    /// Supplies a rewiredId for a wrapper that neither an old wrapper nor a registry record could
    /// match.
    /// </summary>
    private Func<int> _getNewJoystickId;

    #region Constructors

    /// <summary>
    /// Only stores collaborators and allocates the joystick list and sleep helper. The registry,
    /// event queue and device monitor are created later in Initialize.
    /// </summary>
    public JoystickInputManager(Rewired.Data.ConfigVars configVars, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager, Func<int> getNewJoystickId) : base() {

        _configVars = configVars;
        _getHardwareJoysickMap_InputManager = getHardwareJoystickMap_InputManager;
        _getNewJoystickId = getNewJoystickId;

        // primaryInputManager reports this same instance.
        _inputManager = this;

        _updateControllerDataDelegate = new Action<int, ControllerDataUpdater>(UpdateControllerData);

        _joysticks = new List<Joystick>();

        _systemSleepHelper = new Rewired.OSX.SystemSleepHelper();
    }

    #endregion

    #region Abstract Members

    [Rewired.CustomObfuscation(rename = false)]
    public override int deviceCount {
        // Count from the last rebuild. It can include wrappers whose device has since become
        // unavailable, until the next device check rebuilds the list.
        get { return _joystickCount; }
    }

    [Rewired.CustomObfuscation(rename = false)]
    public override PlatformInputManager primaryInputManager {
        get {
            return _inputManager;
        }
    }

    /// <summary>
    /// IInputSource to use for inputs. If null, current IInputSource will be used.
    /// </summary>
    [Rewired.CustomObfuscation(rename = false)]
    public override Rewired.Interfaces.IInputSource inputSource {
        get { return null; }
    }

    [Rewired.CustomObfuscation(rename = false)]
    public override InputSource inputSourceType {
        get { return (InputSource)3; }
    }

    /// <summary>
    /// Creates the registry and queue before the monitor whose callbacks write to them. It then
    /// subscribes to focus changes so queued events can be flushed when focus is lost.
    /// </summary>
    [Rewired.CustomObfuscation(rename = false)]
    public override void Initialize() {
        _registry = new JoystickRegistry();

        // Initial capacity equals the PendingEvent pool size of 24. The queue still grows if more
        // events arrive before the next ProcessEvents.
        _events = new Queue<PendingEvent>(24); // Create event queue

        _deviceMonitor = new HidDeviceMonitor(
            true,
            _configVars.GetPlatformVar_useEnhancedDeviceSupport(),
            new JoystickElementChangedCallback(OnElementChanged),
            new NotificationCallback(OnDeviceConnected),
            new VoidCallback(OnDeviceDisconnected)
        );

        ReInput.ApplicationFocusChangedEvent += OnApplicationFocusChanged;
    }

    /// <summary>
    /// Per-frame order matters. The device check runs first, so queued events and updates target
    /// the rebuilt list. Each hardware button's update loop is set before ProcessEvents writes
    /// timestamped button values. FinishUpdate clears this frame's was-true flags only after the
    /// mapped values have been recomputed.
    /// </summary>
    [Rewired.CustomObfuscation(rename = false)]
    public override void Update(UpdateLoopType currentUpdateLoop) {

        if (_requestedSystemDeviceCheck) {
            ProcessSystemDeviceCheck();
        }

        _deviceMonitor.PumpEvents();

        for (int i = 0; i < _joystickCount; i++) {
            if (_joysticks[i] == null) continue;
            _joysticks[i].SetUpdateLoop2(currentUpdateLoop);
        }

        ProcessEvents();
        UpdateJoysticks();

        for (int i = 0; i < _joystickCount; i++) {
            if (_joysticks[i] == null) continue;
            _joysticks[i].FinishUpdate();
        }

        // Runs after every joystick has updated, so it follows any HadInput calls made by
        // UpdateAxes or UpdateButtons in this frame.
        _systemSleepHelper.Update();
    }

    /// <summary>
    /// Each resource is set to null after disposal, so a second call skips both Dispose calls. The
    /// focus handler is removed either way.
    /// </summary>
    [Rewired.CustomObfuscation(rename = false)]
    public override void OnDestroy() {
        if (_deviceMonitor != null) {
            _deviceMonitor.Dispose();
            _deviceMonitor = null;
        }
        if (_systemSleepHelper != null) {
            _systemSleepHelper.Dispose();
            _systemSleepHelper = null;
        }
        ReInput.ApplicationFocusChangedEvent -= OnApplicationFocusChanged;
    }

    #endregion

    #region Public Functions

    [Rewired.CustomObfuscation(rename = false)]
    public override Action<int, ControllerDataUpdater> GetInputDataUpdateDelegate() {
        return _updateControllerDataDelegate;
    }

    [Rewired.CustomObfuscation(rename = false)]
    public override void UpdateControllerData(int inputManagerId, ControllerDataUpdater data) {
        for (int i = 0; i < _joystickCount; i++) {
            if (_joysticks[i].inputManagerId != inputManagerId) continue;
            _joysticks[i].FillData(data);
            return;
        }

        Logger.LogError("Invalid joystick Id " + inputManagerId + "!");
    }

    [Rewired.CustomObfuscation(rename = false)]
    public override void SystemDeviceConnected() {
        // Only raises the flag; enumeration happens in ProcessSystemDeviceCheck on the next
        // Update. Clearing _devicesReady makes OnElementChanged drop events until that check has
        // run.
        _requestedSystemDeviceCheck = true;
        _devicesReady = false;
        if (_SystemDeviceConnectedEvent != null) _SystemDeviceConnectedEvent();
    }

    [Rewired.CustomObfuscation(rename = false)]
    public override void SystemDeviceDisconnected() {
        // A disconnect is handled the same way as a connect: it triggers a full re-enumeration
        // rather than removing one device.
        _requestedSystemDeviceCheck = true;
        _devicesReady = false;
        if (_SystemDeviceDisconnectedEvent != null) _SystemDeviceDisconnectedEvent();
    }

    [Rewired.CustomObfuscation(rename = false)]
    public override void SetUnityJoystickId(int joystickId, int unityJoystickId) {

    }

    /// <summary>
    /// Neither a unified mouse source nor a unified keyboard source is offered here, so both
    /// getters return null.
    /// </summary>
    [Rewired.CustomObfuscation(rename = false)]
    public override Rewired.Interfaces.IUnifiedMouseSource GetUnifiedMouseSource() {
        return null;
    }

    [Rewired.CustomObfuscation(rename = false)]
    public override Rewired.Interfaces.IUnifiedKeyboardSource GetUnifiedKeyboardSource() {
        return null;
    }

    #endregion

    #region Private Functions

    /// <summary>
    /// Takes a fresh device snapshot and rebuilds only when it differs from the current wrappers.
    /// In both cases it clears the request flag and reopens the event gate.
    /// </summary>
    private void ProcessSystemDeviceCheck() {
        List<JoystickBase> devices = GetCurrentDevices();
        if (HaveDevicesChanged(devices)) {
            RebuildJoysticks(devices);
        }
        _requestedSystemDeviceCheck = false;
        _devicesReady = true;
    }

    /// <summary>
    /// Replaces every wrapper with a new one per enumerated device, including devices that stayed
    /// connected. AssignJoystickIds moves ids and state from the old wrappers to the new ones.
    /// Connect and disconnect events come from comparing old and new source devices, not wrapper
    /// identity.
    /// </summary>
    private void RebuildJoysticks(List<JoystickBase> devices) {

        // The previous list is kept only for matching and is changed below, since _joysticks now
        // points to a new list.
        List<Joystick> oldJoysticks = _joysticks;
        int numOldJoysticks = _joystickCount;

        _joysticks = new List<Joystick>();
        // Set before the creation loop, which runs up to this count.
        _joystickCount = devices.Count;

        List<Joystick> removedJoysticks = new List<Joystick>();

        // Remove joysticks that are no longer available from the old list
        for (int i = numOldJoysticks - 1; i >= 0; i--) {
            // Walks backward so RemoveAt does not shift entries still to be visited. Wrappers
            // whose device is no longer available are moved into removedJoysticks. They then
            // neither donate ids or state nor count as still present, and are reported as
            // disconnected below.
            if (oldJoysticks[i] == null) continue;
            if (oldJoysticks[i].IsReady) continue;
            removedJoysticks.Add(oldJoysticks[i]);
            oldJoysticks.RemoveAt(i);
        }

        // Recounted after removals; every later loop indexes oldJoysticks only up to this value.
        numOldJoysticks = oldJoysticks != null ? oldJoysticks.Count : 0;

        for (int i = 0; i < _joystickCount; i++) {
            // Device position i becomes the wrapper's HardwareIndex. The sleep helper's HadInput
            // serves as the wake callback, and the constructor loads the hardware map for the
            // device.
            Joystick joystick = new Joystick(devices[i], i, _getHardwareJoysickMap_InputManager, new Action(_systemSleepHelper.HadInput));
            _joysticks.Add(joystick);
        }

        // Fills in inputManagerId and rewiredId and re-sorts _joysticks by inputManagerId, so the
        // loops below see the final order.
        AssignJoystickIds(numOldJoysticks, _joystickCount, oldJoysticks, _joysticks);

        for (int i = 0; i < _joystickCount; i++) {
            // Raised for every wrapper, carried over or new, and only after ids are assigned so
            // the event sees final ids.
            if (_UpdateControllerInfoEvent != null) _UpdateControllerInfoEvent(new UpdateControllerInfoEventArgs(_joysticks[i]));
        }

        // Find newly connected joysticks
        List<Joystick> connectedJoysticks = new List<Joystick>();
        // A new wrapper counts as connected only when no surviving old wrapper's source matches
        // its source. A device present in both snapshots is therefore neither connected nor
        // disconnected, even though its wrapper object was replaced.
        for (int i = 0; i < _joystickCount; i++) {
            bool found = false;
            for (int j = 0; j < numOldJoysticks; j++) {
                if (!_joysticks[i].SourceJoystick.Matches(oldJoysticks[j].SourceJoystick, true)) continue;
                found = true;
                break;
            }
            if (found) continue;
            connectedJoysticks.Add(_joysticks[i]);
        }

        // Find disconnected joysticks
        List<Joystick> disconnectedJoysticks = new List<Joystick>();
        // Wrappers removed above for being unavailable come first. Surviving old wrappers whose
        // source matches no new source are appended after them.
        disconnectedJoysticks.AddRange(removedJoysticks);
        for (int i = 0; i < numOldJoysticks; i++) {
            bool found = false;
            for (int j = 0; j < _joystickCount; j++) {
                if (!oldJoysticks[i].SourceJoystick.Matches(_joysticks[j].SourceJoystick, true)) continue;
                found = true;
                break;
            }
            if (found) continue;
            disconnectedJoysticks.Add(oldJoysticks[i]);
        }

        // Raise the disconnected and connected events
        for (int i = 0; i < disconnectedJoysticks.Count; i++) {
            // All disconnect events are raised before any connect event.
            RaiseDeviceEvent(disconnectedJoysticks[i], false);
        }
        for (int i = 0; i < connectedJoysticks.Count; i++) {
            RaiseDeviceEvent(connectedJoysticks[i], true);
        }

        // Also set by ProcessSystemDeviceCheck; here it covers the rebuild path on its own.
        _devicesReady = true;
    }

    /// <summary>
    /// Drains the whole queue under the lock. Each event goes to the first wrapper whose
    /// SourceJoystick is the event's source. Index becomes the StickInputKind, SubIndex the stick
    /// index, Kind the element index and Data the value. Events with no matching wrapper are
    /// dropped, and every event goes back to the pool.
    /// </summary>
    private void ProcessEvents() {
        lock (_lockObj) {
            while (_events.Count > 0) {
                PendingEvent e = _events.Dequeue();
                for (int i = 0; i < _joystickCount; i++) {
                    // A reference comparison, so a wrapper built around a different source object
                    // never receives events queued for another.
                    if (_joysticks[i].SourceJoystick != e.Source) continue;
                    _joysticks[i].SetStickValue((StickInputKind)e.Index, e.SubIndex, e.Kind, e.Data, e.Timestamp);
                    break;
                }
                PendingEvent.Release(e);
            }
        }
    }

    /// <summary>
    /// Updates each non-null wrapper in list order; the order carries no meaning because each
    /// wrapper reads only its own device.
    /// </summary>
    private void UpdateJoysticks() {
        for (int i = 0; i < _joystickCount; i++) {
            if (_joysticks[i] == null) continue;
            _joysticks[i].Update();
        }
    }

    /// <summary>
    /// Refreshes the monitor before reading its devices. The result goes into a new list, so the
    /// snapshot stays fixed while it is compared and used for the rebuild.
    /// </summary>
    private List<JoystickBase> GetCurrentDevices() {
        _deviceMonitor.RefreshAndCount();
        return new List<JoystickBase>(_deviceMonitor.GetDevices());
    }

    /// <summary>
    /// Sorting by HardwareIndex first lets lower-index devices claim matches first. Four matching
    /// passes follow, then fresh ids for the rest. Each pass only touches wrappers whose
    /// inputManagerId is still negative, so a wrapper keeps the first match it gets. The final sort
    /// restores inputManagerId order.
    /// </summary>
    private void AssignJoystickIds(int numOldJoysticks, int numNewJoysticks, List<Joystick> oldJoysticks, List<Joystick> newJoysticks) {
        if (numNewJoysticks > 0) {
            newJoysticks.Sort(Joystick.CompareByHardwareIndex);
        }

        // Carry over state and ids from joysticks that were already connected
        if (numOldJoysticks > 0 && numNewJoysticks > 0) {
            // The Loose pass calls MatchScore with hardwareIndexInclusive true and runs before the
            // Strict pass, which passes false. Wrappers matched by the first pass are skipped by
            // the second.
            CopyStateFromOldJoysticks(numNewJoysticks, newJoysticks, numOldJoysticks, oldJoysticks, JoystickRegistry.MatchMode.Loose);
            CopyStateFromOldJoysticks(numNewJoysticks, newJoysticks, numOldJoysticks, oldJoysticks, JoystickRegistry.MatchMode.Strict);
        }

        // Restore ids of joysticks that were connected before
        AssignIdsFromRegistry(numNewJoysticks, newJoysticks, JoystickRegistry.MatchMode.Loose);
        AssignIdsFromRegistry(numNewJoysticks, newJoysticks, JoystickRegistry.MatchMode.Strict);

        // Give new ids to the rest
        for (int i = 0; i < numNewJoysticks; i++) {
            Joystick joystick = newJoysticks[i];
            if (joystick == null) continue;
            if (joystick.inputManagerId >= 0) continue;
            // The search runs over newJoysticks, which already holds the ids set by the passes
            // above, so a fresh id never collides with a carried-over one.
            joystick.inputManagerId = GetNewInputManagerId(newJoysticks);
            joystick.rewiredId = _getNewJoystickId();
            _registry.AddRecord(joystick);
        }

        // Restores the rule that _joysticks is ordered by inputManagerId.
        newJoysticks.Sort(Joystick.CompareByInputManagerId);
    }

    /// <summary>
    /// True when no non-null wrapper in the list holds the id; unassigned wrappers hold -1.
    /// </summary>
    private bool IsInputManagerIdAvailable(List<Joystick> joysticks, int inputManagerId) {
        int count = joysticks.Count;
        for (int i = 0; i < count; i++) {
            if (joysticks[i] != null && joysticks[i].inputManagerId == inputManagerId) return false;
        }
        return true;
    }

    /// <summary>
    /// Returns the smallest non-negative id held by no non-null wrapper in the list. For example,
    /// with ids 0, 1 and 3 in use it tries 0, 1 and 2 and returns 2. Unassigned wrappers hold -1,
    /// which never blocks a candidate.
    /// </summary>
    private int GetNewInputManagerId(List<Joystick> joysticks) {
        int id = 0;
        while (true) {
            int count = joysticks.Count;
            bool inUse = false;
            for (int i = 0; i < count; i++) {
                if (joysticks[i] == null) continue;
                if (joysticks[i].inputManagerId != id) continue;
                inUse = true;
                break;
            }
            if (!inUse) return id;
            id++;
        }
    }

    /// <summary>
    /// False for a null list; otherwise true when any entry carries the rewiredId.
    /// </summary>
    private bool ContainsRewiredId(List<Joystick> joysticks, int rewiredId) {
        if (joysticks == null) return false;
        for (int i = 0; i < joysticks.Count; i++) {
            if (joysticks[i].rewiredId == rewiredId) return true;
        }
        return false;
    }

    /// <summary>
    /// Gives each unassigned new wrapper the ids and state of the first old wrapper that scores
    /// high enough. An old wrapper whose rewiredId already appears among the new wrappers is
    /// skipped, so one old wrapper is never copied into two new ones.
    /// </summary>
    private void CopyStateFromOldJoysticks(int numNewJoysticks, List<Joystick> newJoysticks, int numOldJoysticks, List<Joystick> oldJoysticks, JoystickRegistry.MatchMode mode) {
        // MatchScore only returns 0 or 2, so both thresholds let exactly the same pairs through.
        // The two modes differ in effect only through hardwareIndexInclusive.
        int minScore = mode == JoystickRegistry.MatchMode.Loose ? 2 : 1;
        bool hardwareIndexInclusive = mode == JoystickRegistry.MatchMode.Loose;

        for (int i = 0; i < numNewJoysticks; i++) {
            Joystick joystick = newJoysticks[i];
            if (joystick == null) continue;
            if (joystick.inputManagerId >= 0) continue;

            for (int j = 0; j < numOldJoysticks; j++) {
                Joystick oldJoystick = oldJoysticks[j];
                if (oldJoystick == null) continue;
                if (ContainsRewiredId(newJoysticks, oldJoystick.rewiredId)) continue;
                if (joystick.MatchScore(oldJoystick, hardwareIndexInclusive) < minScore) continue;
                // CopyFrom takes over both ids, so later iterations find this rewiredId through
                // ContainsRewiredId. The registry record for it is then refreshed from the new
                // device.
                joystick.CopyFrom(oldJoystick);
                _registry.UpdateRecord(joystick);
                break;
            }
        }
    }

    /// <summary>
    /// Restores ids for wrappers that no old wrapper matched, such as a device that dropped out in
    /// an earlier rebuild and is now back.
    /// </summary>
    private void AssignIdsFromRegistry(int numJoysticks, List<Joystick> joysticks, JoystickRegistry.MatchMode mode) {
        for (int i = 0; i < numJoysticks; i++) {
            Joystick joystick = joysticks[i];
            if (joystick == null) continue;
            if (joystick.inputManagerId >= 0) continue;

            // Only records with a non-negative InputManagerId whose RewiredId no wrapper in the
            // list already holds are eligible.
            JoystickRegistry.JoystickRecord record = FindRegistryRecord(joystick, joysticks, mode);
            if (record == null) continue;

            int inputManagerId = record.InputManagerId;
            if (inputManagerId < 0) continue;

            // If another wrapper already holds the recorded inputManagerId, the smallest free id
            // is used and written back to the record; the rewiredId is still restored. For
            // example, a record saying 1 while the list holds 0 and 1 gives the wrapper 2 and
            // updates the record to 2.
            if (!IsInputManagerIdAvailable(joysticks, inputManagerId)) {
                inputManagerId = GetNewInputManagerId(joysticks);
                record.InputManagerId = inputManagerId;
            }

            joystick.inputManagerId = inputManagerId;
            joystick.rewiredId = record.RewiredId;
            _registry.UpdateRecord(joystick);
        }
    }

    /// <summary>
    /// Returns the first eligible record in insertion order. Older records therefore win when
    /// several describe identical devices.
    /// </summary>
    private JoystickRegistry.JoystickRecord FindRegistryRecord(Joystick joystick, List<Joystick> joysticks, JoystickRegistry.MatchMode mode) {
        List<JoystickRegistry.JoystickRecord> records = _registry.Records;
        for (int i = 0; i < records.Count; i++) {
            if (records[i].InputManagerId < 0) continue;
            if (!records[i].Matches2(joystick, mode, false)) continue;
            if (ContainsRewiredId(joysticks, records[i].RewiredId)) continue;
            return records[i];
        }
        return null;
    }

    /// <summary>
    /// Returns true at the first difference found. First, any current wrapper whose device became
    /// unavailable counts as a change even when the snapshot looks the same. Second, any device
    /// with no matching wrapper. Third, any wrapper with no matching device.
    /// </summary>
    private bool HaveDevicesChanged(List<JoystickBase> devices) {
        for (int i = 0; i < _joystickCount; i++) {
            if (_joysticks[i] != null && !_joysticks[i].IsReady) return true;
        }

        int count = devices.Count;

        // Any new devices?
        for (int i = 0; i < count; i++) {
            bool found = false;
            for (int j = 0; j < _joystickCount; j++) {
                if (!devices[i].Matches(_joysticks[j].SourceJoystick, true)) continue;
                found = true;
                break;
            }
            if (!found) return true;
        }

        // Any devices gone?
        for (int i = 0; i < _joystickCount; i++) {
            if (_joysticks[i] == null) continue;
            bool found = false;
            for (int j = 0; j < count; j++) {
                if (!_joysticks[i].SourceJoystick.Matches(devices[j], true)) continue;
                found = true;
                break;
            }
            if (!found) return true;
        }

        return false;
    }

    /// <summary>
    /// Connect events carry a BridgedController built from the wrapper. Disconnect events carry
    /// only the rewiredId, which can still be produced for a wrapper that is no longer ready.
    /// </summary>
    private void RaiseDeviceEvent(Joystick joystick, bool connected) {
        if (connected) {
            if (_DeviceConnectedEvent != null) _DeviceConnectedEvent(joystick.ToBridgedController());
            return;
        }
        if (_DeviceDisconnectedEvent != null) _DeviceDisconnectedEvent(joystick.ToControllerDisconnectedEventArgs());
    }

    /// <summary>
    /// Monitor callback that queues one event under the lock, timestamped with ReInput.realTime
    /// when queued rather than when applied. It drops the event while devices are changing, when
    /// the joystick is null, or when the app does not run in background and joystick input is not
    /// allowed.
    /// </summary>
    private void OnElementChanged(IJoystick joystick, int index, int subIndex, int kind, int data) {
        if (!_devicesReady) return;
        if (joystick == null) return;
        if (!ReInput.applicationRunInBackground && !ReInput.IsInputAllowed(ControllerType.Joystick)) return;

        lock (_lockObj) {
            _events.Enqueue(PendingEvent.Create(joystick, index, subIndex, kind, data, ReInput.realTime));
        }
    }

    /// <summary>
    /// Queued events target sources that the coming rebuild may replace, so they are discarded
    /// before the device check is requested.
    /// </summary>
    private void OnDeviceConnected() {
        ClearEvents();
        SystemDeviceConnected();
    }

    private void OnDeviceDisconnected() {
        ClearEvents();
        SystemDeviceDisconnected();
    }

    /// <summary>
    /// Each dequeued event is returned to the pool rather than dropped.
    /// </summary>
    private void ClearEvents() {
        lock (_lockObj) {
            while (_events.Count > 0) PendingEvent.Release(_events.Dequeue());
        }
    }

    /// <summary>
    /// Flushes only on focus loss when background running is off and joystick input is not allowed;
    /// gaining focus does nothing.
    /// </summary>
    private void OnApplicationFocusChanged(bool state) {
        if (!state && !ReInput.applicationRunInBackground && !ReInput.IsInputAllowed(ControllerType.Joystick)) { // if not allowed to get joysticks
            lock (_lockObj) { // lock the thread
                ClearEvents(); // flush the event queue
            }
        }
    }

    #endregion

    #region Classes

    /// <summary>
    /// A single joystick controller device.
    /// </summary>
    private class Joystick : IDisposable, IInputManagerJoystick, IInputManagerJoystickPublic {

        /// <summary>
        /// Minimum change, in normalized axis units, that HasChanged treats as movement for the
        /// wake callback. Going from 0.50 to 0.505 does not count; going from 0.50 to 0.52 does.
        /// </summary>
        const float inputResolution = 0.01f; // 1%

        /// <summary>
        /// Compared with the hardware map's platform to choose which map element types UpdateAxes,
        /// UpdateButtons and CalibrateAxes read.
        /// </summary>
        private const Rewired.InputPlatform PlatformOSX = (Rewired.InputPlatform)7;
        private const Rewired.InputPlatform PlatformInternalDriver = (Rewired.InputPlatform)36;

        /// <summary>
        /// Source kinds of OSX map elements. The int constants below are the internal-driver
        /// counterparts, compared after casting sourceType to int.
        /// </summary>
        private const Rewired.Data.Mapping.HardwareElementSourceTypeWithHat SourceTypeButton = (Rewired.Data.Mapping.HardwareElementSourceTypeWithHat)0;
        private const Rewired.Data.Mapping.HardwareElementSourceTypeWithHat SourceTypeAxis = (Rewired.Data.Mapping.HardwareElementSourceTypeWithHat)1;
        private const Rewired.Data.Mapping.HardwareElementSourceTypeWithHat SourceTypeHat = (Rewired.Data.Mapping.HardwareElementSourceTypeWithHat)2;

        private const int InternalSourceTypeButton = 0;
        private const int InternalSourceTypeAxis = 1;
        private const int InternalSourceTypeHat = 2;

        private const OSXAxis OSXAxisNone = (OSXAxis)0;
        private const OSXAxis OSXAxisX = (OSXAxis)1;
        private const OSXAxis OSXAxisY = (OSXAxis)2;
        private const OSXAxis OSXAxisOther = (OSXAxis)3;

        /// <summary>
        /// Select which component HatToAxisValue returns for a hat.
        /// </summary>
        private const Rewired.Data.Mapping.AxisDirection HatAxisVertical = (Rewired.Data.Mapping.AxisDirection)0;
        private const Rewired.Data.Mapping.AxisDirection HatAxisHorizontal = (Rewired.Data.Mapping.AxisDirection)1;

        private const Rewired.Data.Mapping.HatType HatTypeFourWay = (Rewired.Data.Mapping.HatType)1;

        // Hat direction value to 45 degree step index
        private static readonly int[] hatDirectionIndices = new int[] { 0, 2, 4, 6, 1, 3, 5, 7 };

        /// <summary>
        /// Both ids start at -1 in the constructor. The manager's matching passes treat any
        /// negative inputManagerId as not yet assigned.
        /// </summary>
        int _rewiredId;
        int _inputManagerId;
        int _systemId;

        /// <summary>
        /// The device's position in the enumeration that created this wrapper, used by
        /// CompareByHardwareIndex.
        /// </summary>
        public readonly int HardwareIndex;

        public Guid ControllerTypeGuid; // guid of the controller type
        public string ControllerName; // controller name as defined on the controller map

        public readonly JoystickBase SourceJoystick;

        public readonly int StickCount;

        /// <summary>
        /// Start as the device's counts and are replaced by the hardware map's counts in
        /// LoadHardwareMap. FillData checks against these mapped sizes, while the Hardware counts
        /// below keep the device's own counts.
        /// </summary>
        public int AxisCount; // axis count
        public int ButtonCount; // button count

        public readonly int HardwareAxisCount;
        public readonly int HardwareButtonCount;
        public readonly int HardwareHatCount;

        /// <summary>
        /// Raw values for devices whose Elements is On, refreshed by UpdateFromHidDevice. For
        /// stick-based devices both arrays are empty.
        /// </summary>
        public readonly float[] HardwareAxisValues;
        public readonly int[] HardwareHatValues;

        /// <summary>
        /// One entry per raw hardware button, written by events or HID polling; Buttons holds the
        /// mapped results built from these.
        /// </summary>
        public readonly ButtonState[] HardwareButtons; // buttons orig
        public readonly Stick[] Sticks; // sticks orig
        public readonly ButtonReading[] Buttons; // buttons

        public readonly float[] AxisValues; // axes
        /// <summary>
        /// An entry becomes true the first time its axis reads nonzero. Apart from CopyFrom,
        /// nothing here resets it.
        /// </summary>
        readonly bool[] _axisHasBeenPressed; // axes have been pressed

        HardwareJoystickMap_InputManager _hardwareMap;
        Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> _getHardwareJoystickMap;
        /// <summary>
        /// The manager's sleep helper callback, invoked at most once per frame when an axis or
        /// button changes.
        /// </summary>
        readonly Action _wakeSystemDelegate;

        /// <summary>
        /// True when the hardware map's guid is empty; such controllers get generated hats in
        /// FillControllerInfo.
        /// </summary>
        bool _isUnknownController;

        bool _hasReceivedInput;
        /// <summary>
        /// Frame of the last wake call, shared by axes and buttons so the callback fires at most
        /// once per ReInput.absFrame.
        /// </summary>
        uint _lastUpdateFrame;

        bool _disposed;

        #region Public Properties

        [Rewired.CustomObfuscation(rename = false)]
        public int rewiredId {
            get { return _rewiredId; }
            set { _rewiredId = value; }
        }

        [Rewired.CustomObfuscation(rename = false)]
        public int inputManagerId {
            get { return _inputManagerId; }
            set { _inputManagerId = value; }
        }

        [Rewired.CustomObfuscation(rename = false)]
        public string name {
            get {
                // Falls back to the source's ManufacturerName when the map supplies the
                // placeholder name "Unknown Controller".
                return (ControllerName != "Unknown Controller" ? ControllerName : SourceJoystick.ManufacturerName);
            }
        }

        [Rewired.CustomObfuscation(rename = false)]
        public long? systemId {
            // Reports the value taken from SourceJoystick.ElementCount in the constructor.
            get { return (long?)_systemId; }
        }

        [Rewired.CustomObfuscation(rename = false)]
        public int unityId {
            get { return 0; }
        }

        [Rewired.CustomObfuscation(rename = false)]
        public Guid instanceGuid {
            // Guid.Empty once the wrapper is not ready; persistentGuid returns this same value.
            get { return IsReady ? SourceJoystick.ProductGuid : Guid.Empty; }
        }

        [Rewired.CustomObfuscation(rename = false)]
        public Guid persistentGuid {
            get { return instanceGuid; }
        }

        [Rewired.CustomObfuscation(rename = false)]
        public Rewired.Controller.Extension extension {
            get {
                if (!IsReady) return null;
                return SourceJoystick.Extension;
            }
        }

        #endregion

        /// <summary>
        /// Only reaches the device when the wrapper is ready and the source supports force
        /// feedback. The source call takes the motor index first, then the amount.
        /// </summary>
        [Rewired.CustomObfuscation(rename = false)]
        public void SetVibration(float amount, int motorIndex) {
            if (!IsReady) return;
            if (SourceJoystick == null) return;
            if (!SourceJoystick.IsForceFeedbackCapable) return;
            SourceJoystick.SetVibration(motorIndex, amount, false);
        }

        [Rewired.CustomObfuscation(rename = false)]
        public void StopVibration() {
            if (!IsReady) return;
            if (SourceJoystick == null) return;
            if (!SourceJoystick.IsForceFeedbackCapable) return;
            SourceJoystick.StopVibration();
        }

        /// <summary>
        /// Order matters here. The hardware counts must be set before LoadHardwareMap, since the
        /// map lookup describes the device through them. CreateButtons needs the loaded map.
        /// CalibrateAxes needs Sticks already built.
        /// </summary>
        public Joystick(JoystickBase joystick, int hardwareIndex, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager, Action wakeSystemDelegate) {
            SourceJoystick = joystick;
            _getHardwareJoystickMap = getHardwareJoystickMap_InputManager;
            _wakeSystemDelegate = wakeSystemDelegate;
            // StickCount comes from the JoystickFactory only when Elements converts to 0.
            // Otherwise the device is read through the HID arrays and has no sticks.
            StickCount = (int)joystick.Elements == 0 ? (joystick as JoystickFactory).StickCount : 0;
            AxisCount = joystick.AxisCount;
            ButtonCount = joystick.ButtonCount;
            HardwareAxisCount = AxisCount;
            HardwareButtonCount = ButtonCount;
            HardwareHatCount = joystick.PovCount;
            _inputManagerId = -1;
            _rewiredId = -1;
            _systemId = joystick.ElementCount;
            HardwareIndex = hardwareIndex;
            LoadHardwareMap();
            ControllerTypeGuid = _hardwareMap.hardwareMapIdentifier.guid;
            ControllerName = _hardwareMap.controllerName;
            // An empty controller type guid marks the unknown-controller path.
            _isUnknownController = ControllerTypeGuid == Guid.Empty;

            Sticks = new Stick[StickCount];

            // Stick-based devices (Off) get one Stick per collection and empty hardware arrays, so
            // the Fill call has nothing to write. HID-polled devices (On) get raw arrays sized to
            // their hardware counts.
            switch (joystick.Elements) {
                case ToggleState.Off:
                    for (int i = 0; i < StickCount; i++) {
                        Sticks[i] = new Stick((joystick as JoystickFactory).GetStick(i)); // get the i-th stick from the device
                    }
                    HardwareAxisValues = new float[0];
                    HardwareHatValues = new int[0];
                    ArrayTools.Fill(HardwareAxisValues, -1.0f);
                    break;
                case ToggleState.On:
                    HardwareAxisValues = new float[HardwareAxisCount];
                    HardwareHatValues = new int[HardwareHatCount];
                    break;
            }

            HardwareButtons = CreateHardwareButtons(HardwareButtonCount);
            Buttons = CreateButtons(ButtonCount);
            AxisValues = new float[AxisCount];
            _axisHasBeenPressed = new bool[AxisCount];
            // Runs last because it overwrites stick samples that the Stick constructors have just
            // created.
            CalibrateAxes();
        }

        /// <summary>
        /// Checked first by almost every operation. Once disposed, or once the source reports
        /// itself unavailable, the wrapper ignores input and output, and the manager's next device
        /// check treats it as gone.
        /// </summary>
        public bool IsReady {
            get { return !_disposed && SourceJoystick != null && SourceJoystick.IsAvailable; }
        }

        /// <summary>
        /// The score is always 0 or 2. An unready wrapper scores 0. An equal rewiredId scores 2
        /// without comparing devices. Otherwise the score is 2 only when the other source matches
        /// this one.
        /// </summary>
        public int MatchScore(Joystick other, bool hardwareIndexInclusive) {
            if (!IsReady) return 0;
            if (other._rewiredId != _rewiredId) {
                if (!other.SourceJoystick.Matches(SourceJoystick, hardwareIndexInclusive)) return 0;
            }
            return 2;
        }

        /// <summary>
        /// Applies one queued event. stickIndex must name an existing stick even for Button events,
        /// whose index is a hardware button index rather than a stick element. X and Y throw when
        /// the stick lacks them; Hat and Axis throw through Stick on a bad index.
        /// </summary>
        public void SetStickValue(StickInputKind kind, int stickIndex, int index, int value, double timestamp) {
            if (!IsReady) return;
            if (stickIndex < 0 || stickIndex >= StickCount) throw new ArgumentOutOfRangeException("stickIndex");

            Stick stick = Sticks[stickIndex];
            switch (kind) {
                case StickInputKind.XAxis:
                    if (!stick.HasX) throw new Exception("Stick " + stickIndex + " has no X-Axis but a value was assigned to it!");
                    stick.XAxis = new AxisSample(value, timestamp);
                    return;
                case StickInputKind.YAxis:
                    if (!stick.HasY) throw new Exception("Stick " + stickIndex + " has no Y-Axis but a value was assigned to it!");
                    stick.YAxis = new AxisSample(value, timestamp);
                    return;
                case StickInputKind.Hat:
                    stick.SetHat(index, value, timestamp);
                    return;
                case StickInputKind.Axis:
                    stick.SetAxis(index, value, timestamp);
                    return;
                case StickInputKind.Button:
                    SetButtonValue(index, value, timestamp);
                    return;
            }
        }

        /// <summary>
        /// Uses the timestamped path, so the button's loop set records when the event was queued.
        /// </summary>
        private void SetButtonValue(int hardwareButtonIndex, int value, double timestamp) {
            if (!IsReady) return;
            if (hardwareButtonIndex < 0) throw new ArgumentOutOfRangeException("hardwareButtonIndex");
            if (hardwareButtonIndex >= HardwareButtonCount) throw new ArgumentOutOfRangeException("hardwareButtonIndex");
            HardwareButtons[hardwareButtonIndex].SetValue(value, timestamp, true);
        }

        /// <summary>
        /// Takes over another wrapper's ids and input state. Each array is copied only up to the
        /// shorter of the two lengths, so when element counts differ the overlap carries over and
        /// the rest keeps its defaults. Nothing happens when this wrapper is not ready.
        /// </summary>
        public void CopyFrom(Joystick other) {
            if (!IsReady) return;
            if (other == null) return;

            // Copy the data we want to keep
            this._inputManagerId = other._inputManagerId;
            this._rewiredId = other._rewiredId;

            // Copy state data from the other joystick
            for (int i = 0; i < MathTools.Min(HardwareButtons.Length, other.HardwareButtons.Length); i++) { // copy buttons orig
                HardwareButtons[i].CopyFrom(other.HardwareButtons[i]);
            }
            for (int i = 0; i < MathTools.Min(Sticks.Length, other.Sticks.Length); i++) { // copy sticks
                Sticks[i].CopyFrom(other.Sticks[i]);
            }
            Array.Copy(other.HardwareAxisValues, HardwareAxisValues, MathTools.Min(HardwareAxisValues.Length, other.HardwareAxisValues.Length)); // copy hardware axes
            Array.Copy(other.HardwareHatValues, HardwareHatValues, MathTools.Min(HardwareHatValues.Length, other.HardwareHatValues.Length)); // copy hats
            for (int i = 0; i < MathTools.Min(Buttons.Length, other.Buttons.Length); i++) { // copy buttons
                Buttons[i].CopyFrom(other.Buttons[i]);
            }
            Array.Copy(other.AxisValues, AxisValues, MathTools.Min(AxisValues.Length, other.AxisValues.Length)); // copy axes
            Array.Copy(other._axisHasBeenPressed, _axisHasBeenPressed, MathTools.Min(_axisHasBeenPressed.Length, other._axisHasBeenPressed.Length)); // copy axes confirmed
            _hasReceivedInput = other._hasReceivedInput;
        }

        /// <summary>
        /// Points each hardware button's loop set at the current update loop before ProcessEvents
        /// writes timestamped values.
        /// </summary>
        public void SetUpdateLoop2(UpdateLoopType updateLoop) {
            if (!IsReady) return;
            for (int i = 0; i < HardwareButtonCount; i++) {
                if (HardwareButtons[i] == null) continue;
                HardwareButtons[i].SetUpdateLoop3(updateLoop);
            }
        }

        [Rewired.CustomObfuscation(rename = false)]
        public void Update() {
            if (!IsReady) return;
            SourceJoystick.Update();
            if (SourceJoystick.Elements == ToggleState.On) {
                UpdateFromHidDevice();
            }
            UpdateAxes();
            UpdateButtons();
        }

        /// <summary>
        /// Lets the source finish its frame, then clears the current loop's was-true flag on each
        /// hardware button. ClearButtonsWasTrue clears it on every loop instead.
        /// </summary>
        public void FinishUpdate() {
            if (!IsReady) return;
            SourceJoystick.UpdateFinished();
            for (int i = 0; i < HardwareButtonCount; i++) {
                if (HardwareButtons[i] == null) continue;
                HardwareButtons[i].ClearWasTrueThisFrame2();
            }
        }

        public void ClearButtonsWasTrue() {
            for (int i = 0; i < HardwareButtonCount; i++) {
                if (HardwareButtons[i] == null) continue;
                HardwareButtons[i].ClearAllLoopWasTrue();
            }
        }

        [Rewired.CustomObfuscation(rename = false)]
        public void FillData(ControllerDataUpdater dataUpdater) {
            if (!IsReady) return;

            if (AxisCount != dataUpdater.axisCount) throw new Exception("This controller signature does not match the data object!");
            if (ButtonCount != dataUpdater.buttonCount) throw new Exception("This controller signature does not match the data object!");

            // Update axes
            for (int i = 0; i < AxisCount; i++) {
                dataUpdater.axisValues[i] = AxisValues[i];
                dataUpdater.axisHasBeenPressedOSXLinux[i] = _axisHasBeenPressed[i];
            }

            // Update buttons
            for (int i = 0; i < ButtonCount; i++) {
                if (Buttons[i].IsPressureSensitive) { // has pressure
                    dataUpdater.buttonPressureValues[i] = Buttons[i].Value;
                    continue;
                }
                dataUpdater.buttonValues[i] = Buttons[i].Value > 0.0f;
            }

            if (_hasReceivedInput && !dataUpdater.hasReceivedInput) {
                dataUpdater.hasReceivedInput = true;
            }
        }

        /// <summary>
        /// Both conversions return null for a wrapper that is not ready.
        /// </summary>
        public BridgedControllerHWInfo ToBridgedControllerHWInfo() {
            if (!IsReady) return null;
            var bridgedControllerHWInfo = new BridgedControllerHWInfo();
            FillControllerInfo(bridgedControllerHWInfo);
            return bridgedControllerHWInfo;
        }

        [Rewired.CustomObfuscation(rename = false)]
        public BridgedController ToBridgedController() {
            if (!IsReady) return null;
            var bridgedController = new BridgedController();
            FillControllerInfo(bridgedController);
            return bridgedController;
        }

        /// <summary>
        /// Has no readiness check, so an unavailable wrapper can still report its disconnect.
        /// </summary>
        [Rewired.CustomObfuscation(rename = false)]
        public ControllerDisconnectedEventArgs ToControllerDisconnectedEventArgs() {
            return new ControllerDisconnectedEventArgs(_rewiredId);
        }

        /// <summary>
        /// Recomputes each mapped axis listed by the hardware map. It throws when the map lists
        /// more axes than AxisCount, and for platforms other than the two handled. A move of at
        /// least inputResolution triggers the wake callback, at most once per frame. The first
        /// nonzero reading marks the axis as pressed and the wrapper as having received input.
        /// </summary>
        private void UpdateAxes() {
            if (AxisCount <= 0) return;

            Rewired.InputPlatform platform = _hardwareMap.map.platform;

            if (platform == PlatformOSX) {

                HardwareJoystickMap.Platform_OSX_Base.Axis[] elements = ((HardwareJoystickMap.Platform_OSX_Base)_hardwareMap.map).Axes_orig;
                if (elements == null) return;

                for (int i = 0; i < elements.Length; i++) {
                    if (i >= AxisCount) throw new Exception("Number of axes in hardware map does not match number of axes found in controller!");
                    float value = GetAxisValue(elements[i]);
                    if (_lastUpdateFrame != ReInput.absFrame && HasChanged(AxisValues[i], value)) {
                        if (_wakeSystemDelegate != null) _wakeSystemDelegate();
                        _lastUpdateFrame = ReInput.absFrame;
                    }
                    AxisValues[i] = value;
                    if (!_axisHasBeenPressed[i] && value != 0.0f) _axisHasBeenPressed[i] = true;
                    if (!_hasReceivedInput && value != 0.0f) _hasReceivedInput = true;
                }

            } else if (platform == PlatformInternalDriver) {

                HardwareJoystickMap.Platform_InternalDriver_Base.Axis[] elements = ((HardwareJoystickMap.Platform_InternalDriver_Base)_hardwareMap.map).Axes_orig;
                if (elements == null) return;

                for (int i = 0; i < elements.Length; i++) {
                    if (i >= AxisCount) throw new Exception("Number of axes in hardware map does not match number of axes found in controller!");
                    float value = GetInternalAxisValue(elements[i]);
                    if (_lastUpdateFrame != ReInput.absFrame && HasChanged(AxisValues[i], value)) {
                        if (_wakeSystemDelegate != null) _wakeSystemDelegate();
                        _lastUpdateFrame = ReInput.absFrame;
                    }
                    AxisValues[i] = value;
                    if (!_axisHasBeenPressed[i] && value != 0.0f) _axisHasBeenPressed[i] = true;
                    if (!_hasReceivedInput && value != 0.0f) _hasReceivedInput = true;
                }

            } else {
                throw new ArgumentNullException();
            }
        }

        /// <summary>
        /// Same pattern for buttons, but a wake needs the pressed state to flip across 0. A
        /// pressure button moving from 0.3 to 0.6 updates its value without a wake call.
        /// </summary>
        private void UpdateButtons() {
            if (ButtonCount <= 0) return;

            Rewired.InputPlatform platform = _hardwareMap.map.platform;

            if (platform == PlatformOSX) {

                HardwareJoystickMap.Platform_OSX_Base.Button[] elements = ((HardwareJoystickMap.Platform_OSX_Base)_hardwareMap.map).Buttons_orig;
                if (elements == null) return;

                for (int i = 0; i < elements.Length; i++) {
                    if (i >= ButtonCount) throw new Exception("Number of buttons in hardware map does not match number of buttons found in controller!");
                    float value = GetButtonValue(elements[i]);
                    if (_lastUpdateFrame != ReInput.absFrame && (Buttons[i].Value > 0.0f) != (value > 0.0f)) {
                        if (_wakeSystemDelegate != null) _wakeSystemDelegate();
                        _lastUpdateFrame = ReInput.absFrame;
                    }
                    Buttons[i].Value = value;
                    if (!_hasReceivedInput && Buttons[i].Value > 0.0f) _hasReceivedInput = true;
                }

            } else if (platform == PlatformInternalDriver) {

                HardwareJoystickMap.Platform_InternalDriver_Base.Button[] elements = ((HardwareJoystickMap.Platform_InternalDriver_Base)_hardwareMap.map).Buttons_orig;
                if (elements == null) return;

                for (int i = 0; i < elements.Length; i++) {
                    if (i >= ButtonCount) throw new Exception("Number of buttons in hardware map does not match number of buttons found in controller!");
                    // Internal-driver buttons are digital, so the mapped value is always 1 or 0.
                    float value = GetInternalButtonValue(elements[i]) ? 1.0f : 0.0f;
                    if (_lastUpdateFrame != ReInput.absFrame && (Buttons[i].Value > 0.0f) != (value > 0.0f)) {
                        if (_wakeSystemDelegate != null) _wakeSystemDelegate();
                        _lastUpdateFrame = ReInput.absFrame;
                    }
                    Buttons[i].Value = value;
                    if (!_hasReceivedInput && Buttons[i].Value > 0.0f) _hasReceivedInput = true;
                }

            } else {
                throw new ArgumentNullException();
            }
        }

        /// <summary>
        /// Resolves one OSX map axis from a stick axis, a hardware button or a hat. A null element
        /// or any other source kind gives 0.
        /// </summary>
        private float GetAxisValue(HardwareJoystickMap.Platform_OSX_Base.Axis a) {
            if (a == null) return 0.0f;

            if (a.sourceType == SourceTypeAxis) {

                if (a.sourceAxis == OSXAxisNone) return 0.0f;
                Stick stick = GetStick(a.sourceStick);
                if (stick == null) return 0.0f;
                return GetAxisValue(stick, a.sourceAxis, a.sourceOtherAxis);

            } else if (a.sourceType == SourceTypeButton) {

                // Button source: indexes outside the hardware range or from 128 up give 0. The
                // button's value (pressure or 0/1) is negated for a Negative contribution, so
                // pressure 0.4 becomes -0.4.
                int buttonIndex = a.sourceButton;
                if (buttonIndex < 0 || buttonIndex >= HardwareButtonCount) return 0.0f;
                if (buttonIndex >= 128) return 0.0f;

                float value = HardwareButtons[buttonIndex].Value;
                if (MathTools.Approximately(value, 0.0f)) return 0.0f;
                if (a.buttonAxisContribution == Rewired.Pole.Negative) value *= -1.0f;
                return value;

            } else if (a.sourceType == SourceTypeHat) {

                // Hat source: the hat becomes -1, 0 or 1 on the chosen component. The range then
                // filters it: Positive keeps values of 0 or more, Full keeps all, and any other
                // range keeps values of 0 or less. invert flips the result after filtering.
                Stick stick = GetStick(a.sourceStick);
                if (stick == null) return 0.0f;

                int hatIndex = a.sourceHat;
                if (hatIndex < 0 || hatIndex >= stick.HatCount) return 0.0f;
                if (hatIndex >= 4) return 0.0f; // we only support 4 hat pads at this time

                int hatValue = stick.HatValues[hatIndex].Value;
                // A negative hat value means centered; Stick initializes every hat to -1.
                if (hatValue < 0) return 0.0f;

                float value;
                if (a.sourceHatDirection == HatAxisHorizontal) {
                    value = HatToAxisValue(hatValue, HatAxisHorizontal);
                } else {
                    value = HatToAxisValue(hatValue, HatAxisVertical);
                }

                if (a.sourceHatRange == Rewired.AxisRange.Positive) {
                    if (value < 0.0f) return 0.0f;
                } else if (a.sourceHatRange != Rewired.AxisRange.Full) {
                    if (value > 0.0f) return 0.0f;
                }

                if (a.invert) value *= -1.0f;
                return value;
            }

            return 0.0f;
        }

        /// <summary>
        /// X and Y read the stick's main samples, while Other reads AxisValues by index, limited to
        /// 14. Raw ints are normalized by ToAxisValue; any other axis kind gives 0.
        /// </summary>
        private float GetAxisValue(Stick stick, OSXAxis axis, int otherAxisIndex) {
            if (stick == null) return 0.0f;

            switch (axis) {
                case OSXAxisX: return ToAxisValue(stick.XAxis.Value);
                case OSXAxisY: return ToAxisValue(stick.YAxis.Value);
                case OSXAxisOther:
                    if (otherAxisIndex >= 0 && otherAxisIndex < stick.AxisCount && otherAxisIndex < 14) {
                        return ToAxisValue(stick.AxisValues[otherAxisIndex].Value);
                    }
                    return 0.0f;
                default: return 0.0f;
            }
        }

        /// <summary>
        /// Before the plain lookup, two modifiers apply. Any listed ignore button held forces 0.
        /// With requireMultipleButtons, the result is 1 only when every listed button is held and 0
        /// for an empty list, and sourceButton is not consulted.
        /// </summary>
        private float GetButtonValue(HardwareJoystickMap.Platform_OSX_Base.Button a) {
            if (a == null) return 0.0f;

            if (a.sourceType == SourceTypeButton) {

                if (a.ignoreIfButtonsActive) {
                    for (int i = 0; i < a.ignoreIfButtonsActiveButtons.Length; i++) {
                        if (HardwareButtons[a.ignoreIfButtonsActiveButtons[i]].IsPressed) return 0.0f;
                    }
                }

                if (a.requireMultipleButtons) {
                    bool requiredButtonsActive = false;
                    for (int i = 0; i < a.requiredButtons.Length; i++) {
                        if (!HardwareButtons[a.requiredButtons[i]].IsPressed) return 0.0f;
                        requiredButtonsActive = true;
                    }
                    return requiredButtonsActive ? 1.0f : 0.0f;
                }

                int buttonIndex = a.sourceButton;
                if (buttonIndex < 0 || buttonIndex >= HardwareButtonCount) return 0.0f;
                if (buttonIndex >= 128) return 0.0f;
                return HardwareButtons[buttonIndex].Value;

            } else if (a.sourceType == SourceTypeAxis) {

                if (a.sourceAxis == OSXAxisNone) return 0.0f;
                Stick stick = GetStick(a.sourceStick);
                if (stick == null) return 0.0f;
                float value = GetAxisValue(stick, a.sourceAxis, a.sourceOtherAxis);

                // Axis as button: the magnitude must exceed axisDeadZone and the sign must match
                // the pole. With dead zone 0.5 and a Negative pole, -0.7 gives 1 while -0.3 gives
                // 0.
                if (MathTools.Abs(value) <= a.axisDeadZone) return 0.0f;

                if (a.sourceAxisPole == Rewired.Pole.Positive) {
                    if (value < 0.0f) return 0.0f;
                } else {
                    if (value > 0.0f) return 0.0f;
                }
                return 1.0f;

            } else if (a.sourceType == SourceTypeHat) {

                Stick stick = GetStick(a.sourceStick);
                if (stick == null) return 0.0f;

                int hatIndex = a.sourceHat;
                if (hatIndex < 0 || hatIndex >= stick.HatCount) return 0.0f;
                if (hatIndex >= 4) return 0.0f; // we only support 4 hat pads at this time

                int hatValue = stick.HatValues[hatIndex].Value;
                // The map's direction indexes hatDirectionIndices; a value outside 0 to 7 gives 0.
                int direction = (int)a.sourceHatDirection;
                if (direction < 0 || direction >= hatDirectionIndices.Length) return 0.0f;
                return GetHatDirectionValue(hatValue, hatDirectionIndices[direction], a.sourceHatType);
            }

            return 0.0f;
        }

        /// <summary>
        /// Returns 1 when the hat angle lies inside the window around the direction. An eight-way
        /// window spans 9000 either side, exclusive, so direction 0 accepts 31500 (after wrapping
        /// to -4500), 0 and 4500 but not 9000. Four-way requires exact equality, after which the
        /// window test always passes.
        /// </summary>
        private float GetHatDirectionValue(int hatValue, int directionIndex, Rewired.Data.Mapping.HatType hatType) {

            if (hatValue < 0) return 0.0f;
            // For unknown-controller maps, InputTools may change hatType through the ref argument.
            // A false result zeroes this direction.
            if (_hardwareMap.isUnknownController && !InputTools.HandleForced4WayHatsOnUnknownControllers(directionIndex, ref hatType)) return 0.0f; // handle 4 way forcing for unknown controllers

            int directionValue = 4500 * directionIndex;
            if (hatType == HatTypeFourWay && hatValue != directionValue) return 0.0f;

            int wrapThreshold, halfRange;
            if (hatType == HatTypeFourWay) {
                wrapThreshold = 31500;
                halfRange = 4500;
            } else {
                wrapThreshold = 27000;
                halfRange = 9000;
            }

            // Only direction 0 wraps. Values above the threshold are shifted down by 36000, so
            // 31500 becomes -4500 and falls inside the window around 0.
            if (directionIndex == 0 && hatValue > wrapThreshold) {
                hatValue -= 36000;
            }
            if (hatValue >= directionValue + halfRange) return 0.0f;
            if (hatValue <= directionValue - halfRange) return 0.0f;
            return 1.0f;
        }

        /// <summary>
        /// The same window test as GetHatDirectionValue, returning a bool and without
        /// unknown-controller forcing. The internal-driver path uses it with raw HardwareHatValues.
        /// </summary>
        private bool IsHatDirectionActive(int hatValue, int directionIndex, Rewired.Data.Mapping.HatType hatType) {

            if (hatValue < 0) return false;

            int directionValue = 4500 * directionIndex;
            if (hatType == HatTypeFourWay && hatValue != directionValue) return false;

            int wrapThreshold, halfRange;
            if (hatType == HatTypeFourWay) {
                wrapThreshold = 31500;
                halfRange = 4500;
            } else {
                wrapThreshold = 27000;
                halfRange = 9000;
            }

            if (directionIndex == 0 && hatValue > wrapThreshold) {
                hatValue -= 36000;
            }
            if (hatValue >= directionValue + halfRange) return false;
            return hatValue > directionValue - halfRange;
        }

        /// <summary>
        /// Vertical gives 1 above 27000 or below 9000 (so 0 gives 1), -1 strictly between 9000 and
        /// 27000, and 0 at exactly 9000 or 27000. Horizontal gives 1 strictly between 0 and 18000,
        /// -1 above 18000, and 0 at 0 or 18000. For example, 13500 gives -1 vertically and 1
        /// horizontally.
        /// </summary>
        private float HatToAxisValue(int hatValue, Rewired.Data.Mapping.AxisDirection direction) {
            if (hatValue < 0) return 0.0f;
            if (direction == HatAxisVertical) {
                if (hatValue > 27000 || hatValue < 9000) return 1.0f;
                if (hatValue < 27000 && hatValue > 9000) return -1.0f;
                return 0.0f;
            }
            if (hatValue > 0 && hatValue < 18000) return 1.0f;
            if (hatValue > 18000) return -1.0f;
            return 0.0f;
        }

        /// <summary>
        /// Raw 65536 maps to 1.0: 32768 gives 0.5, and -98304 gives -1.5, clamped to -1.
        /// </summary>
        private float ToAxisValue(int a) {
            if (a == 0) return 0.0f;
            return MathTools.Clamp((MathTools.Abs(a) / 65536.0f) * MathTools.Sign(a), -1.0f, 1.0f);
        }

        /// <summary>
        /// Returns null for indexes outside StickCount or from 4 up; every caller turns null into a
        /// zero reading.
        /// </summary>
        private Stick GetStick(int index) {
            if (index < 0 || index >= StickCount) return null;
            if (index >= 4) return null; // we only support 4 sticks at this time
            return Sticks[index];
        }

        /// <summary>
        /// One ButtonState per raw button, pressure-sensitive when the source reports that button
        /// as such.
        /// </summary>
        private ButtonState[] CreateHardwareButtons(int count) {
            var elements = new ButtonState[count];
            for (int i = 0; i < count; i++) {
                elements[i] = new ButtonState(SourceJoystick.IsButtonPressureSensitive(i));
            }
            return elements;
        }

        /// <summary>
        /// A mapped button is pressure-sensitive only on OSX maps, and only when it maps straight
        /// to one in-range hardware button that the source reports as pressure-sensitive. Every
        /// other case, including all internal-driver maps, gives digital buttons. Buttons_orig is
        /// read for every index below count, which LoadHardwareMap took from the map.
        /// </summary>
        private ButtonReading[] CreateButtons(int count) {

            var elements = new ButtonReading[count];

            HardwareJoystickMap.Platform_OSX_Base standalone_map = _hardwareMap.map as HardwareJoystickMap.Platform_OSX_Base;
            if (standalone_map != null) {
                for (int i = 0; i < count; i++) {
                    HardwareJoystickMap.Platform_OSX_Base.Button el = standalone_map.Buttons_orig[i];
                    bool isPressureSensitive = false;
                    if (el != null &&
                        el.sourceType == SourceTypeButton &&
                        !el.requireMultipleButtons &&
                        el.sourceButton >= 0 &&
                        el.sourceButton < HardwareButtonCount) {
                        isPressureSensitive = SourceJoystick.IsButtonPressureSensitive(el.sourceButton);
                    }
                    elements[i] = new ButtonReading(isPressureSensitive);
                }

                return elements;

            }

            for (int i = 0; i < count; i++) {
                elements[i] = new ButtonReading(false);
            }

            return elements;
        }

        /// <summary>
        /// Applies to OSX maps only. Each stick-axis element with calibrateAxis gets its raw sample
        /// seeded with axisZero times 65536 at the current time. Until the first event the axis
        /// then reads about axisZero: -1 gives -65536, which ToAxisValue returns as -1.
        /// </summary>
        private void CalibrateAxes() {
            if (AxisCount <= 0) return;
            if (_hardwareMap.map.platform != PlatformOSX) return;

            HardwareJoystickMap.Platform_OSX_Base.Axis[] elements = ((HardwareJoystickMap.Platform_OSX_Base)_hardwareMap.map).Axes_orig;
            if (elements == null) return;

            for (int i = 0; i < elements.Length; i++) {

                HardwareJoystickMap.Platform_OSX_Base.Axis a = elements[i];
                if (a.sourceType != SourceTypeAxis || !a.calibrateAxis) continue;

                Stick stick = GetStick(a.sourceStick);
                if (stick == null) continue;

                float axisZeroValue = a.axisZero;
                int calIntZero = (int)(axisZeroValue * 65536f);
                double curTime = ReInput.realTime;

                switch (a.sourceAxis) {
                    case OSXAxisX:
                        stick.XAxis = new AxisSample(calIntZero, curTime);
                        break;
                    case OSXAxisY:
                        stick.YAxis = new AxisSample(calIntZero, curTime);
                        break;
                    case OSXAxisOther:
                        if (a.sourceOtherAxis >= 0 && a.sourceOtherAxis < stick.AxisCount) {
                            stick.AxisValues[a.sourceOtherAxis] = new AxisSample(calIntZero, curTime);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Looks up the map using this wrapper's hardware description. On success the mapped counts
        /// come from the map; on null it only logs and leaves the device counts in place.
        /// </summary>
        private void LoadHardwareMap() {
            _hardwareMap = _getHardwareJoystickMap(ToBridgedControllerHWInfo());
            if (_hardwareMap == null) { // can't load a joystick map for this device
                Logger.LogError("Default hardware map not found!");
                return;
            }

            AxisCount = _hardwareMap.axisCount;
            ButtonCount = _hardwareMap.buttonCount;
        }

        /// <summary>
        /// Fills the hardware description from SourceJoystick and the hardware counts. These are
        /// all set in the constructor before LoadHardwareMap calls this through
        /// ToBridgedControllerHWInfo.
        /// </summary>
        private void FillControllerInfo(BridgedControllerHWInfo a) {
            a.inputManagerSource = SourceJoystick.Source;
            a.inputSource = a.inputManagerSource;
            a.deviceType = (ControlDeviceType)2;
            a.hardwareIdentifier = SourceJoystick.DeviceName;
            a.hardwareAxisCount = HardwareAxisCount;
            a.hardwareButtonCount = HardwareButtonCount;
            a.hardwareHatCount = HardwareHatCount;
            a.hw_productName = SourceJoystick.ManufacturerName;
            a.hw_productId = SourceJoystick.VendorId;
            a.hw_manufacturer = SourceJoystick.ProductName;
            a.hw_serialNumber = SourceJoystick.DevicePath;
            a.hw_vendorId = SourceJoystick.ProductId;
            a.hw_version = (int)SourceJoystick.DeviceId;
            a.hw_supportsVibration = SourceJoystick.IsForceFeedbackCapable;
            // Reports 0 motors when there is no source.
            a.hw_localVibrationMotorCount = SourceJoystick != null ? SourceJoystick.ActuatorCount : 0;
        }

        /// <summary>
        /// Extends the hardware description with mapped data: this wrapper as the source, the game
        /// map, the mapped counts, per-button pressure flags taken from Buttons, and generated hats
        /// for unknown controllers.
        /// </summary>
        private void FillControllerInfo(BridgedController a) {
            FillControllerInfo((BridgedControllerHWInfo)a);
            a.sourceJoystick = this;
            a.gameHardwareMap = _hardwareMap.ToGameHardwareControllerMap();
            a.instanceName = SourceJoystick.ManufacturerName;
            a.productName = SourceJoystick.ManufacturerName;
            a.isXInputDevice = false;
            a.axisCount = AxisCount;
            a.buttonCount = ButtonCount;
            a.isButtonPressureSensitive = new bool[ButtonCount];
            for (int i = 0; i < ButtonCount; i++) {
                a.isButtonPressureSensitive[i] = Buttons[i].IsPressureSensitive;
            }
            a.unknownControllerHats = CreateUnknownControllerHats();
            a.controllerTypeGuid = ControllerTypeGuid;
            a.controllerExtension = extension;
        }

        /// <summary>
        /// Returns null unless the controller is unknown. Builds 16 hats over consecutive element
        /// ids starting at 128, eight per hat: hat 0 covers 128 to 135, hat 1 covers 136 to 143,
        /// and hat 15 covers 248 to 255.
        /// </summary>
        private UnknownControllerHat[] CreateUnknownControllerHats() {
            if (!_isUnknownController) return null;
            var hatsArray = new UnknownControllerHat[16];
            for (int i = 0; i < 16; i++) {
                int offset = 128 + (i * 8);
                var elements = new int[8];
                elements[0] = offset;
                elements[1] = offset + 1;
                elements[2] = offset + 2;
                elements[3] = offset + 3;
                elements[4] = offset + 4;
                elements[5] = offset + 5;
                elements[6] = offset + 6;
                elements[7] = offset + 7;
                var buttons = new UnknownControllerHat.HatButtons(elements);
                hatsArray[i] = new UnknownControllerHat(buttons);
            }
            return hatsArray;
        }

        /// <summary>
        /// Polls raw values only when the source is a HidJoystick. Button writes pass useTimestamp
        /// false, so only the current loop entry changes and no event time is recorded.
        /// </summary>
        private void UpdateFromHidDevice() {
            HidJoystick hidDevice = SourceJoystick as HidJoystick;
            if (hidDevice == null) return;
            for (int i = 0; i < HardwareAxisCount; i++) {
                HardwareAxisValues[i] = hidDevice.GetAxisValue(i);
            }
            for (int i = 0; i < HardwareButtonCount; i++) {
                HardwareButtons[i].SetValue(hidDevice.GetButtonValue(i) ? 1 : 0, 0.0d, false);
            }
            for (int i = 0; i < HardwareHatValues.Length; i++) {
                HardwareHatValues[i] = hidDevice.GetHatValue(i);
            }
        }

        /// <summary>
        /// Internal-driver axis. Axis sources are limited to index 56, buttons to 256 and hats to
        /// 4. A held button gives a full 1 or -1 by its contribution; hats follow the OSX hat logic
        /// but read HardwareHatValues.
        /// </summary>
        private float GetInternalAxisValue(HardwareJoystickMap.Platform_InternalDriver_Base.Axis a) {
            var element = (HardwareJoystickMap.Platform_Custom.Element)a;

            if ((int)element.sourceType == InternalSourceTypeAxis) {

                int axisIndex = element.sourceAxis;
                if (axisIndex < 0 || axisIndex >= HardwareAxisCount) return 0.0f;
                if (axisIndex >= 56) return 0.0f;
                return GetHardwareAxisValue(axisIndex);

            } else if ((int)element.sourceType == InternalSourceTypeButton) {

                int buttonIndex = element.sourceButton;
                if (buttonIndex < 0 || buttonIndex >= HardwareButtonCount) return 0.0f;
                if (buttonIndex >= 256) return 0.0f;
                if (!HardwareButtons[buttonIndex].IsPressed) return 0.0f;
                return ((HardwareJoystickMap.Platform_Custom.Axis)a).buttonAxisContribution == Rewired.Pole.Positive ? 1.0f : -1.0f;

            } else if ((int)element.sourceType == InternalSourceTypeHat) {

                int hatIndex = a.sourceHat;
                if (hatIndex < 0 || hatIndex >= HardwareHatCount) return 0.0f; // hat not available
                if (hatIndex >= 4) return 0.0f;

                int hatValue = HardwareHatValues[hatIndex];
                if (hatValue < 0) return 0.0f;

                float value;
                if (a.sourceHatDirection == HatAxisHorizontal) {
                    value = HatToAxisValue(hatValue, HatAxisHorizontal);
                } else {
                    value = HatToAxisValue(hatValue, HatAxisVertical);
                }

                if (a.sourceHatRange == Rewired.AxisRange.Positive) {
                    if (value < 0.0f) return 0.0f;
                } else if (a.sourceHatRange != Rewired.AxisRange.Full) {
                    if (value > 0.0f) return 0.0f;
                }

                if (((HardwareJoystickMap.Platform_Custom.Axis)a).invert) value *= -1.0f;
                return value;
            }
            return 0.0f;
        }

        private float GetHardwareAxisValue(int axisIndex) {
            if (axisIndex < 0) return 0.0f;
            if (axisIndex >= HardwareAxisCount) return 0.0f;
            return HardwareAxisValues[axisIndex];
        }

        /// <summary>
        /// Bool form for internal-driver buttons. Axis sources need the magnitude above
        /// axisDeadZone and a sign matching the pole; hats go through IsHatDirectionActive.
        /// </summary>
        private bool GetInternalButtonValue(HardwareJoystickMap.Platform_InternalDriver_Base.Button a) {
            var element = (HardwareJoystickMap.Platform_Custom.Element)a;

            if ((int)element.sourceType == InternalSourceTypeButton) {

                int buttonIndex = element.sourceButton;
                if (buttonIndex < 0 || buttonIndex >= HardwareButtonCount) return false; // button not available
                if (buttonIndex >= 256) return false;

                return HardwareButtons[buttonIndex].IsPressed;

            } else if ((int)element.sourceType == InternalSourceTypeAxis) {

                int axisIndex = element.sourceAxis;
                if (axisIndex < 0 || axisIndex >= HardwareAxisCount) return false; // axis not available
                if (axisIndex >= 56) return false;

                float val = GetHardwareAxisValue(axisIndex);
                if (MathTools.Abs(val) <= element.axisDeadZone) return false;
                if (((HardwareJoystickMap.Platform_Custom.Button)a).sourceAxisPole == Rewired.Pole.Positive) {
                    if (val < 0.0f) return false;
                } else {
                    if (val > 0.0f) return false;
                }
                return true;

            } else if ((int)element.sourceType == InternalSourceTypeHat) {

                int hatIndex = a.sourceHat;
                if (hatIndex < 0 || hatIndex >= HardwareHatCount) return false; // hat not available
                if (hatIndex >= 4) return false;

                int direction = (int)a.sourceHatDirection;
                if (direction < 0 || direction >= hatDirectionIndices.Length) return false;
                return IsHatDirectionActive(HardwareHatValues[hatIndex], hatDirectionIndices[direction], a.sourceHatType);
            }
            return false;
        }

        /// <summary>
        /// Both the finalizer and Dispose only set _disposed, which makes IsReady false for good;
        /// nothing else is released here.
        /// </summary>
        ~Joystick() {
            Dispose3(false);
        }

        public void Dispose() {
            Dispose3(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose3(bool disposing) {
            if (_disposed) return;
            _disposed = true;
        }

        /// <summary>
        /// Comparison for List.Sort, ascending by inputManagerId; CompareByHardwareIndex below does
        /// the same by HardwareIndex.
        /// </summary>
        public static int CompareByInputManagerId(Joystick a, Joystick b) {
            if (a._inputManagerId < b._inputManagerId) return -1;
            if (a._inputManagerId > b._inputManagerId) return 1;
            return 0;
        }

        public static int CompareByHardwareIndex(Joystick a, Joystick b) {
            if (a.HardwareIndex < b.HardwareIndex) return -1;
            if (a.HardwareIndex > b.HardwareIndex) return 1;
            return 0;
        }

        /// <summary>
        /// True when the values differ by at least inputResolution, for example 0.10 against 0.12.
        /// </summary>
        private static bool HasChanged(float a, float b) {
            return MathTools.Abs(b - a) >= inputResolution;
        }

        /// <summary>
        /// Raw state of one HID collection on a stick-based device. Samples stay integers until
        /// ToAxisValue normalizes them.
        /// </summary>
        public class Stick {

            public readonly bool HasX;
            public readonly bool HasY;
            public readonly int AxisCount; // axisValues.Count
            public readonly int HatCount; // hatValues.Count
            public AxisSample XAxis;
            public AxisSample YAxis;
            public readonly AxisSample[] AxisValues; // axisValues
            public readonly HatSample[] HatValues; // hatValues

            /// <summary>
            /// The axis and hat arrays are allocated only when their count is above zero and are
            /// null otherwise. CopyFrom checks for null, and readers check AxisCount or HatCount
            /// before indexing.
            /// </summary>
            public Stick(HidCollection stick) {
                HasX = stick.XAxis != null;
                HasY = stick.YAxis != null;
                AxisCount = stick.OtherAxisCount;
                HatCount = stick.PovCount;
                if (AxisCount > 0) {
                    AxisValues = new AxisSample[AxisCount];
                }
                if (HatCount > 0) {
                    HatValues = new HatSample[HatCount];
                    for (int i = 0; i < HatCount; i++) {
                        // -1 marks a centered hat, which every hat reader treats as no direction.
                        HatValues[i].Value = -1; // null direction
                    }
                }
            }

            /// <summary>
            /// Throws on a bad index rather than ignoring it, which aborts ProcessEvents for that
            /// event.
            /// </summary>
            public void SetHat(int index, int value, double timestamp) {
                if (index < 0 || index >= HatCount) {
                    throw new ArgumentOutOfRangeException("index");
                }
                HatValues[index].Value = value;
                HatValues[index].Timestamp = timestamp;
            }

            public void SetAxis(int index, int value, double timestamp) {
                if (index < 0 || index >= AxisCount) {
                    throw new ArgumentOutOfRangeException("index");
                }
                AxisValues[index].Value = value;
                AxisValues[index].Timestamp = timestamp;
            }

            /// <summary>
            /// XAxis and YAxis are always taken, even when this stick lacks them. Extra axes and
            /// hats are copied up to the shorter length.
            /// </summary>
            public void CopyFrom(Stick other) {
                if (other == null) return;

                // Copy state data from the other stick
                XAxis = other.XAxis;
                YAxis = other.YAxis;
                if (AxisValues != null && other.AxisValues != null) { // copy axis state data
                    for (int i = 0; i < MathTools.Min(AxisValues.Length, other.AxisValues.Length); i++) {
                        AxisValues[i] = other.AxisValues[i];
                    }
                }
                if (HatValues != null && other.HatValues != null) { // copy hat data
                    for (int i = 0; i < MathTools.Min(HatValues.Length, other.HatValues.Length); i++) {
                        HatValues[i] = other.HatValues[i];
                    }
                }
            }
        }

        /// <summary>
        /// Raw state of one hardware button. The pressed flag lives at index 0 of the current entry
        /// of a ButtonLoopSet created with a count of 1 for the configured update loop.
        /// </summary>
        public class ButtonState {
            public readonly bool IsPressureSensitive; // pressure-sensitive

            private int _rawValue;

            public float PressureValue;

            private ButtonLoopSet _buttonLoopSet;

            public int RawValue {
                get { return _rawValue; }
            }

            /// <summary>
            /// Pressure-sensitive buttons report PressureValue; others report 1 or 0 from the
            /// current loop's pressed flag.
            /// </summary>
            public float Value {
                get {
                    if (IsPressureSensitive) {
                        return PressureValue;
                    }
                    return _buttonLoopSet.Current.effectiveValue[0] ? 1.0f : 0.0f;
                }
            }

            public bool IsPressed { get { return _buttonLoopSet.Current.effectiveValue[0]; } }

            public ButtonState(bool isPressureSensitive) {
                IsPressureSensitive = isPressureSensitive;
                _buttonLoopSet = new ButtonLoopSet(ReInput.configVars.updateLoop, 1);
            }

            /// <summary>
            /// For pressure-sensitive buttons a positive raw value is scaled by 65536 and clamped:
            /// 32768 gives 0.5 and 100000 gives 1, while anything else gives 0 and not pressed.
            /// Digital buttons are pressed when above 0. The timestamped path goes through the loop
            /// set; the other path sets only the current loop entry.
            /// </summary>
            public void SetValue(int value, double timestamp, bool useTimestamp) {
                _rawValue = value;
                bool pressed;
                if (IsPressureSensitive) {
                    if (value > 0) {
                        PressureValue = MathTools.Clamp(value / 65536f, 0.0f, 1.0f);
                        pressed = true;
                    } else {
                        PressureValue = 0.0f;
                        pressed = false;
                    }
                } else {
                    pressed = value > 0;
                    PressureValue = pressed ? 1.0f : 0.0f;
                }
                if (useTimestamp) {
                    _buttonLoopSet.SetValue(0, pressed, timestamp);
                    return;
                }
                _buttonLoopSet.Current.SetValue(0, pressed);
            }

            // Copies value from another joystick state
            public void CopyFrom(ButtonState srcState) {
                // Takes the raw value, pressure and loop set from the source state; a null source
                // leaves this state unchanged.
                if (srcState == null) return;
                _rawValue = srcState._rawValue;
                PressureValue = srcState.PressureValue;
                _buttonLoopSet = srcState._buttonLoopSet;
            }

            public void SetUpdateLoop3(UpdateLoopType updateLoop) {
                _buttonLoopSet.SetUpdateLoop(updateLoop);
            }

            public void ClearWasTrueThisFrame2() {
                _buttonLoopSet.Current.ClearWasTrueThisFrame();
            }

            public void ClearAllLoopWasTrue() {
                for (int i = 0; i < _buttonLoopSet.Count; i++) {
                    _buttonLoopSet[i].ClearWasTrueThisFrame();
                }
            }
        }

        /// <summary>
        /// Mapped button result. Value is rewritten by each UpdateButtons and read by FillData.
        /// </summary>
        public class ButtonReading {
            public float Value;
            public readonly bool IsPressureSensitive; // pressure-sensitive

            public ButtonReading(bool isPressureSensitive) {
                IsPressureSensitive = isPressureSensitive;
            }

            // Copies value from another joystick state
            public void CopyFrom(ButtonReading srcState) {
                if (srcState == null) return;
                Value = srcState.Value;
            }
        }

        /// <summary>
        /// Raw integer sample with its time; a Value of 65536 stands for 1.0 after ToAxisValue.
        /// </summary>
        public struct AxisSample {
            public int Value;
            public double Timestamp;
            public AxisSample(int value, double timestamp) {
                Value = value;
                Timestamp = timestamp;
            }
        }

        public struct HatSample {
            public int Value;
            public double Timestamp;
            public HatSample(int value, double timestamp) {
                Value = value;
                Timestamp = timestamp;
            }
        }
    }

    /// <summary>
    /// Remembers joysticks that have been connected so their ids can be restored on reconnection.
    /// </summary>
    private class JoystickRegistry {

        /// <summary>
        /// Kept in insertion order. FindRegistryRecord returns the first eligible record, so older
        /// records win ties.
        /// </summary>
        public List<JoystickRecord> Records;

        public JoystickRegistry() {
            Records = new List<JoystickRecord>();
        }

        /// <summary>
        /// Finds a record by rewiredId alone, because idOnly is true, and overwrites every field
        /// from the wrapper and its source. It then drops other records carrying the same
        /// rewiredId. Without a match it appends a new record.
        /// </summary>
        public void UpdateRecord(Joystick joystick) {
            if (joystick == null) return;

            int count = Records.Count;
            for (int i = 0; i < count; i++) {
                if (!Records[i].Matches2(joystick, MatchMode.Loose, true)) continue;

                JoystickRecord record = Records[i];
                record.RewiredId = joystick.rewiredId;
                record.InputManagerId = joystick.inputManagerId;
                record.StickCount = joystick.StickCount;
                record.HardwareAxisCount = joystick.HardwareAxisCount;
                record.HardwareButtonCount = joystick.HardwareButtonCount;
                record.HardwareHatCount = joystick.HardwareHatCount;
                record.ControllerName = joystick.SourceJoystick.ManufacturerName;
                record.Manufacturer = joystick.SourceJoystick.ProductName;
                record.SerialNumber = joystick.SourceJoystick.DevicePath;
                record.VendorId = joystick.SourceJoystick.ProductId;
                record.ProductId = joystick.SourceJoystick.VendorId;
                record.ProductVersion = joystick.SourceJoystick.DeviceId;
                record.DeviceUid = joystick.SourceJoystick.LastUpdateTime;
                record.ConnectionType = joystick.SourceJoystick.ConnectionType;
                RemoveDuplicates(joystick.rewiredId, i);
                return;
            }

            AddRecord(joystick);
        }

        /// <summary>
        /// Appends a record, then removes any other record with the same rewiredId, keeping one
        /// record per id.
        /// </summary>
        public void AddRecord(Joystick joystick) {
            JoystickRecord record = new JoystickRecord();
            record.RewiredId = joystick.rewiredId;
            record.InputManagerId = joystick.inputManagerId;
            record.StickCount = joystick.StickCount;
            record.HardwareAxisCount = joystick.HardwareAxisCount;
            record.HardwareButtonCount = joystick.HardwareButtonCount;
            record.HardwareHatCount = joystick.HardwareHatCount;
            record.ControllerName = joystick.SourceJoystick.ManufacturerName;
            record.Manufacturer = joystick.SourceJoystick.ProductName;
            record.SerialNumber = joystick.SourceJoystick.DevicePath;
            record.VendorId = joystick.SourceJoystick.ProductId;
            record.ProductId = joystick.SourceJoystick.VendorId;
            record.ProductVersion = joystick.SourceJoystick.DeviceId;
            record.DeviceUid = joystick.SourceJoystick.LastUpdateTime;
            record.ConnectionType = joystick.SourceJoystick.ConnectionType;
            Records.Add(record);
            RemoveDuplicates(joystick.rewiredId, Records.Count - 1);
        }

        /// <summary>
        /// ContainsMatch and FindMatch use the full test, so an equal rewiredId or equal device
        /// details both count; FindMatch returns the first such record.
        /// </summary>
        public bool ContainsMatch(Joystick joystick, MatchMode mode) {
            int count = Records.Count;
            for (int i = 0; i < count; i++) {
                if (Records[i].Matches2(joystick, mode, false)) return true;
            }
            return false;
        }

        public JoystickRecord FindMatch(Joystick joystick, MatchMode mode) {
            int count = Records.Count;
            for (int i = 0; i < count; i++) {
                if (Records[i].Matches2(joystick, mode, false)) return Records[i];
            }
            return null;
        }

        /// <summary>
        /// Iterates backward so removals do not shift entries still to be checked. keepIndex stays
        /// valid because removals below it happen only after it has been passed.
        /// </summary>
        private void RemoveDuplicates(int rewiredId, int keepIndex) {
            for (int i = Records.Count - 1; i >= 0; i--) {
                if (i == keepIndex) continue;
                if (Records[i].RewiredId != rewiredId) continue;
                Records.RemoveAt(i);
            }
        }

        public class JoystickRecord {
            public int RewiredId;
            public int InputManagerId;
            public int StickCount;
            public int HardwareAxisCount;
            public int HardwareButtonCount;
            public int HardwareHatCount;
            public string ControllerName;
            public string Manufacturer;
            public string SerialNumber;
            public int VendorId;
            public int ProductId;
            public long ProductVersion;
            public long DeviceUid;
            public int ConnectionType;

            /// <summary>
            /// An equal rewiredId matches at once, and idOnly stops there. Otherwise the counts,
            /// the connection type and the identification fields must be equal, each compared with
            /// the source member it was filled from in AddRecord. Loose also requires the
            /// DevicePath, so Strict accepts the same model at another path.
            /// </summary>
            public bool Matches2(Joystick joystick, MatchMode mode, bool idOnly) {
                if (joystick.rewiredId == RewiredId) return true;
                if (idOnly) return false;

                if (StickCount != joystick.StickCount) return false;
                if (HardwareButtonCount != joystick.HardwareButtonCount) return false;
                if (HardwareAxisCount != joystick.HardwareAxisCount) return false;
                if (HardwareHatCount != joystick.HardwareHatCount) return false;

                JoystickBase source = joystick.SourceJoystick;
                if (ConnectionType != source.ConnectionType) return false;
                if (VendorId != source.ProductId) return false;
                if (ProductId != source.VendorId) return false;
                if (ProductVersion != source.DeviceId) return false;
                if (mode == MatchMode.Loose && SerialNumber != source.DevicePath) return false;
                if (ControllerName != source.ManufacturerName) return false;
                if (Manufacturer != source.ProductName) return false;
                return true;
            }
        }

        public enum MatchMode : int {
            Loose = 0,
            Strict = 1,
        }
    }

    /// <summary>
    /// Stores joystick element event data.
    /// PendingEvent objects are pooled to keep from allocating too much memory, because they are frequently created and released.
    /// Use Create to create a new PendingEvent value and Release when done to return it to the pool.
    /// </summary>
    private class PendingEvent {

        /// <summary>
        /// Size passed to the pool, equal to the event queue's initial capacity.
        /// </summary>
        private const int PoolSize = 24;

        public IJoystick Source;
        public int Index;
        public int SubIndex;
        public int Kind;
        public int Data;
        public double Timestamp;

        // Use functions below to create and release PendingEvents from a pool.
        private static Rewired.Utils.Classes.Utility.ObjectPool<PendingEvent> _pool = new Rewired.Utils.Classes.Utility.ObjectPool<PendingEvent>(PoolSize, CreateInstance, null);

        /// <summary>
        /// Private so instances only come from the pool through Create.
        /// </summary>
        private PendingEvent() { }

        /// <summary>
        /// Overwrites every field, so nothing from an earlier use of a pooled instance survives.
        /// </summary>
        public static PendingEvent Create(IJoystick source, int index, int subIndex, int kind, int data, double timestamp) {
            PendingEvent e = _pool.Get();
            e.Source = source;
            e.Index = index;
            e.SubIndex = subIndex;
            e.Kind = kind;
            e.Data = data;
            e.Timestamp = timestamp;
            return e;
        }

        /// <summary>
        /// A null argument is ignored; anything else goes back to the pool and must not be used
        /// afterwards.
        /// </summary>
        public static void Release(PendingEvent e) {
            if (e == null) return;
            _pool.Return(e);
        }

        private static PendingEvent CreateInstance() {
            return new PendingEvent();
        }
    }

    /// <summary>
    /// Values come from PendingEvent.Index in ProcessEvents. SetStickValue ignores any value
    /// outside this list.
    /// </summary>
    private enum StickInputKind : int {
        XAxis = 0,
        YAxis = 1,
        Hat = 2,
        Axis = 3,
        Button = 4,
    }

    #endregion
}
