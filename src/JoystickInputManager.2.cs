/// <summary>
/// Turns HID joystick devices into controllers for the Rewired input system. A HID monitor reports
/// element changes and attach or detach events, and each frame Update feeds them into per-device
/// JoystickController objects, which map raw values through a hardware joystick map into axis and
/// button data. Element changes arrive through OnElementChanged and are queued under
/// pendingEventsLock; ProcessPendingEvents applies them during Update, after button loops are
/// selected and before each joystick reads its mapped values. An attach or detach only sets
/// devicesChanged and blocks input. The next Update rebuilds the controller list, carries IDs over
/// from previous controllers or from a ControllerRegistry of earlier devices, and raises disconnect
/// events before connect events. Initialize must run before Update, and OnDestroy releases the
/// monitor and the sleep helper.
/// </summary>
internal class JoystickInputManager : Rewired.PlatformInputManager {
    public const bool DebugMode = false;
    public const bool IsUpdateAsync = true;
    /// <summary>
    /// Read in Initialize to decide whether the HID monitor uses enhanced device support.
    /// </summary>
    private Rewired.Data.ConfigVars configVars;
    private JoystickHidMonitor hidMonitor;
    /// <summary>
    /// Number of controllers in joysticks. It is set from the device count in RefreshJoysticks and
    /// bounds every per-frame loop in place of joysticks.Count.
    /// </summary>
    private int joystickCount;
    /// <summary>
    /// Set by SystemDeviceConnected and SystemDeviceDisconnected; Update checks it first and calls
    /// UpdateDevices, which clears it.
    /// </summary>
    private bool devicesChanged;
    /// <summary>
    /// Built once in the constructor, so GetInputDataUpdateDelegate returns the same delegate
    /// instance on every call.
    /// </summary>
    private System.Action<int, Rewired.ControllerDataUpdater> updateControllerDataDelegate;
    /// <summary>
    /// Current controllers, sorted by inputManagerId after each refresh. RefreshJoysticks replaces
    /// this with a new list rather than editing it in place.
    /// </summary>
    private System.Collections.Generic.List<JoystickController> joysticks;
    /// <summary>
    /// Remembers the IDs and hardware signature of every joystick that has held IDs, so a device
    /// that returns can get its earlier IDs back.
    /// </summary>
    private ControllerRegistry registry;
    /// <summary>
    /// Element changes from OnElementChanged waiting for ProcessPendingEvents; every method that
    /// touches the queue takes pendingEventsLock first.
    /// </summary>
    private System.Collections.Generic.Queue<PendingInputEvent> pendingEvents;
    private readonly object pendingEventsLock;
    /// <summary>
    /// False between a device change and the next UpdateDevices or RefreshJoysticks; while it is
    /// false, OnElementChanged drops incoming element changes.
    /// </summary>
    private bool acceptInput;
    /// <summary>
    /// Handed to every JoystickController, which calls it with its hardware info to get the map
    /// that turns raw elements into mapped axes and buttons.
    /// </summary>
    private System.Func<Rewired.BridgedControllerHWInfo, Rewired.HardwareJoystickMap_InputManager> getHardwareJoystickMap;
    private Rewired.PlatformInputManager primaryManager;
    /// <summary>
    /// Supplies a new rewiredId for a joystick that matches neither a previous controller nor a
    /// registry entry.
    /// </summary>
    private System.Func<int> getNewJoystickId;
    /// <summary>
    /// Its HadInput method is passed to each controller as the callback fired on changed input, and
    /// its Update runs last in every frame.
    /// </summary>
    private Rewired.OSX.SystemSleepHelper sleepHelper;
    /// <summary>
    /// Reports the number of controllers built in the last refresh, not the number of devices the
    /// HID monitor sees right now.
    /// </summary>
    [Rewired.CustomObfuscation(rename = false)]
    public override int deviceCount {
        get { return joystickCount; }
    }
    [Rewired.CustomObfuscation(rename = false)]
    public override Rewired.PlatformInputManager primaryInputManager {
        get { return primaryManager; }
    }
    [Rewired.CustomObfuscation(rename = false)]
    public override Rewired.Interfaces.IInputSource inputSource {
        get { return null; }
    }
    [Rewired.CustomObfuscation(rename = false)]
    public override Rewired.InputSource inputSourceType {
        get { return Rewired.InputSource.ManagedInputManager; }
    }
    /// <summary>
    /// Only stores dependencies and creates the sleep helper and the joystick list. The registry,
    /// event queue and HID monitor are built in Initialize, so Update must not run before it. The
    /// manager names itself as its own primary manager.
    /// </summary>
    public JoystickInputManager(
            Rewired.Data.ConfigVars configVars,
            System.Func<Rewired.BridgedControllerHWInfo, Rewired.HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager,
            System.Func<int> getNewJoystickId) {
        pendingEventsLock = new object();
        this.configVars = configVars;
        sleepHelper = new Rewired.OSX.SystemSleepHelper();
        joysticks = new System.Collections.Generic.List<JoystickController>();
        getHardwareJoystickMap = getHardwareJoystickMap_InputManager;
        this.getNewJoystickId = getNewJoystickId;
        primaryManager = this;
        updateControllerDataDelegate = this.UpdateControllerData;
    }
    /// <summary>
    /// Creates the registry, an event queue sized 24 to match the PendingInputEvent pool, and the
    /// HID monitor, which calls back into OnElementChanged, OnDeviceAttached and OnDeviceDetached.
    /// It also subscribes to focus changes so queued input can be dropped when the application
    /// loses focus.
    /// </summary>
    [Rewired.CustomObfuscation(rename = false)]
    public override void Initialize() {
        registry = new ControllerRegistry();
        pendingEvents = new System.Collections.Generic.Queue<PendingInputEvent>(24);
        hidMonitor = new JoystickHidMonitor(
            true,
            configVars.GetPlatformVar_useEnhancedDeviceSupport(),
            this.OnElementChanged,
            this.OnDeviceAttached,
            this.OnDeviceDetached
        );
        Rewired.ReInput.ApplicationFocusChangedEvent += this.OnApplicationFocusChanged;
    }
    /// <summary>
    /// Runs one frame in a fixed order: apply a pending device change, pump the monitor, select
    /// this update loop on every raw button, apply queued element changes, read mapped values,
    /// clear per-frame button flags, then update the sleep helper. The loop has to be selected
    /// before UpdateJoysticks, because ReadDirectValues writes only the current loop and the mapped
    /// reads use the current loop's pressed state.
    /// </summary>
    [Rewired.CustomObfuscation(rename = false)]
    public override void Update(Rewired.UpdateLoopType currentUpdateLoop) {
        // Device changes are handled first so the rest of the frame works on the refreshed
        // controller list.
        if (devicesChanged) {
            UpdateDevices();
        }
        hidMonitor.Update();
        int i = 0;
        while (i < joystickCount) {
            JoystickController joystick = joysticks[i];
            if (joystick != null) {
                joystick.UpdateButtonLoops(currentUpdateLoop);
            }
            i++;
        }
        // Queued stick, hat and button changes go into the raw state before UpdateJoysticks maps
        // it, so this frame's mapped values include every change received so far.
        ProcessPendingEvents();
        UpdateJoysticks();
        int j = 0;
        while (j < joystickCount) {
            JoystickController joystick = joysticks[j];
            if (joystick != null) {
                joystick.FinishUpdate();
            }
            j++;
        }
        sleepHelper.Update();
    }
    /// <summary>
    /// Disposes the monitor and the sleep helper and nulls them, so a second call skips both, then
    /// unsubscribes from focus changes.
    /// </summary>
    [Rewired.CustomObfuscation(rename = false)]
    public override void OnDestroy() {
        if (hidMonitor != null) {
            hidMonitor.Dispose();
            hidMonitor = null;
        }
        if (sleepHelper != null) {
            sleepHelper.Dispose();
            sleepHelper = null;
        }
        Rewired.ReInput.ApplicationFocusChangedEvent -= this.OnApplicationFocusChanged;
    }
    /// <summary>
    /// Returns the cached delegate built in the constructor, which forwards to
    /// UpdateControllerData.
    /// </summary>
    [Rewired.CustomObfuscation(rename = false)]
    public override System.Action<int, Rewired.ControllerDataUpdater> GetInputDataUpdateDelegate() {
        return updateControllerDataDelegate;
    }
    /// <summary>
    /// Finds the controller with the given inputManagerId by linear search over the first
    /// joystickCount entries and copies its mapped values into data. An ID that no controller holds
    /// is logged as an error and data is left untouched.
    /// </summary>
    [Rewired.CustomObfuscation(rename = false)]
    public override void UpdateControllerData(int inputManagerId, Rewired.ControllerDataUpdater data) {
        int i = 0;
        while (i < joystickCount) {
            if (joysticks[i].inputManagerId == inputManagerId) {
                joysticks[i].FillData(data);
                return;
            }
            i++;
        }
        Rewired.Logger.LogError((object)("Invalid joystick Id " + inputManagerId + "!"));
    }
    /// <summary>
    /// Defers the rebuild to the next Update by setting devicesChanged, stops accepting element
    /// changes until then, and raises the connected event if it has handlers.
    /// </summary>
    [Rewired.CustomObfuscation(rename = false)]
    public override void SystemDeviceConnected() {
        devicesChanged = true;
        acceptInput = false;
        if (_SystemDeviceConnectedEvent != null) _SystemDeviceConnectedEvent();
    }
    /// <summary>
    /// Same as SystemDeviceConnected, except that the disconnected event is raised.
    /// </summary>
    [Rewired.CustomObfuscation(rename = false)]
    public override void SystemDeviceDisconnected() {
        devicesChanged = true;
        acceptInput = false;
        if (_SystemDeviceDisconnectedEvent != null) _SystemDeviceDisconnectedEvent();
    }
    /// <summary>
    /// Does nothing; these controllers have no engine joystick ID, and unityId always reads 0.
    /// </summary>
    [Rewired.CustomObfuscation(rename = false)]
    public override void SetUnityJoystickId(int joystickId, int unityJoystickId) {
    }
    [Rewired.CustomObfuscation(rename = false)]
    public override Rewired.Interfaces.IUnifiedMouseSource GetUnifiedMouseSource() {
        return null;
    }
    [Rewired.CustomObfuscation(rename = false)]
    public override Rewired.Interfaces.IUnifiedKeyboardSource GetUnifiedKeyboardSource() {
        return null;
    }
    /// <summary>
    /// Queries the HID monitor for the current devices and rebuilds from them.
    /// </summary>
    private void RefreshJoysticks() {
        this.RefreshJoysticks(this.GetDevices());
    }
    /// <summary>
    /// Builds a fresh controller for every device, then works out which previous controllers the
    /// new ones continue. Previous controllers whose device is no longer active are taken out first
    /// and always reported as disconnected, so they cannot pass on their IDs. AssignIds then gives
    /// every new controller its IDs, and two nested scans compare old and new devices with Matches
    /// to find arrivals and departures.
    /// </summary>
    private void RefreshJoysticks(System.Collections.Generic.List<JoystickDevice> devices) {
        System.Collections.Generic.List<JoystickController> previousJoysticks = joysticks;
        int previousCount = joystickCount;
        joysticks = new System.Collections.Generic.List<JoystickController>();
        joystickCount = devices.Count;
        System.Collections.Generic.List<JoystickController> inactiveJoysticks = new System.Collections.Generic.List<JoystickController>();
        // Walks backward so RemoveAt does not shift entries still to be visited. This edits the
        // old list, which the field no longer refers to.
        for (int i = previousCount - 1; i >= 0; i--) {
            JoystickController previous = previousJoysticks[i];
            if (previous != null && !previous.IsActive) {
                inactiveJoysticks.Add(previous);
                previousJoysticks.RemoveAt(i);
            }
        }
        // Recounted after the removals, so the later scans over previousJoysticks only see
        // controllers whose device was still active.
        previousCount = (previousJoysticks != null) ? previousJoysticks.Count : 0;
        for (int i = 0; i < joystickCount; i++) {
            // The hardware index is the device's position in the monitor's list; AssignIds orders
            // controllers by it before matching.
            JoystickController joystick = new JoystickController(
                devices[i],
                i,
                getHardwareJoystickMap,
                sleepHelper.HadInput
            );
            joysticks.Add(joystick);
        }
        // After this call every new controller has a non-negative inputManagerId, and the list is
        // sorted by it.
        AssignIds(previousCount, joystickCount, previousJoysticks, joysticks);
        // An info update event goes out for every controller, new or carried over, before any
        // connect or disconnect event.
        for (int i = 0; i < joystickCount; i++) {
            if (_UpdateControllerInfoEvent != null) {
                _UpdateControllerInfoEvent(new Rewired.UpdateControllerInfoEventArgs(joysticks[i]));
            }
        }
        System.Collections.Generic.List<JoystickController> connectedJoysticks = new System.Collections.Generic.List<JoystickController>();
        System.Collections.Generic.List<JoystickController> disconnectedJoysticks = new System.Collections.Generic.List<JoystickController>();
        disconnectedJoysticks.AddRange(inactiveJoysticks);
        // A new controller whose device matches no remaining previous device counts as a
        // connection.
        for (int i = 0; i < joystickCount; i++) {
            bool found = false;
            for (int j = 0; j < previousCount; j++) {
                if (joysticks[i].joystick.Matches(previousJoysticks[j].joystick, true)) {
                    found = true;
                    break;
                }
            }
            if (!found) {
                connectedJoysticks.Add(joysticks[i]);
            }
        }
        // A previous controller whose device matches no new device counts as a disconnection,
        // joining the inactive ones collected above. Example: old devices A and B with new devices
        // B and C gives C connected and A disconnected.
        for (int i = 0; i < previousCount; i++) {
            bool found = false;
            for (int j = 0; j < joystickCount; j++) {
                if (previousJoysticks[i].joystick.Matches(joysticks[j].joystick, true)) {
                    found = true;
                    break;
                }
            }
            if (!found) {
                disconnectedJoysticks.Add(previousJoysticks[i]);
            }
        }
        // All disconnect events are raised before any connect event.
        for (int i = 0; i < disconnectedJoysticks.Count; i++) {
            RaiseDeviceEvent(disconnectedJoysticks[i], false);
        }
        for (int i = 0; i < connectedJoysticks.Count; i++) {
            RaiseDeviceEvent(connectedJoysticks[i], true);
        }
        // Input resumes only after the new list and its IDs are in place.
        acceptInput = true;
    }
    /// <summary>
    /// Drains the whole queue under the lock. Each event is matched to a controller by the
    /// reference identity of its device object, and an event whose device belongs to no current
    /// controller is dropped. An event is returned to the pool whether or not it was applied.
    /// </summary>
    private void ProcessPendingEvents() {
        System.Threading.Monitor.Enter(pendingEventsLock);
        try {
            while (pendingEvents.Count > 0) {
                PendingInputEvent pendingEvent = pendingEvents.Dequeue();
                int i = 0;
                while (i < joystickCount) {
                    if ((object)joysticks[i].joystick == (object)pendingEvent.joystickSnapshot) {
                        // The stored int component is cast back to StickComponent. SetStickAxis
                        // throws for a bad stick index or a missing X or Y axis; the exception
                        // leaves the remaining events queued for a later frame, and the finally
                        // block still releases the lock.
                        joysticks[i].SetStickAxis(
                            (StickComponent)(pendingEvent.argA),
                            pendingEvent.argB,
                            pendingEvent.argC,
                            pendingEvent.Value,
                            pendingEvent.Timestamp
                        );
                        break;
                    }
                    i++;
                }
                PendingInputEvent.Release(pendingEvent);
            }
        } finally {
            System.Threading.Monitor.Exit(pendingEventsLock);
        }
    }
    /// <summary>
    /// Polls each controller, which reads its device and recomputes mapped axes and buttons.
    /// </summary>
    private void UpdateJoysticks() {
        int i = 0;
        while (i < joystickCount) {
            if (joysticks[i] != null) {
                joysticks[i].Update();
            }
            i++;
        }
    }
    /// <summary>
    /// Refreshes the monitor first, then copies its device list into a new List so the comparison
    /// works on a fixed snapshot.
    /// </summary>
    private System.Collections.Generic.List<JoystickDevice> GetDevices() {
        hidMonitor.Refresh();
        return new System.Collections.Generic.List<JoystickDevice>(hidMonitor.GetDevices());
    }
    /// <summary>
    /// Gives each new controller an inputManagerId and a rewiredId in priority order. First it
    /// matches a previous controller in Basic then Strict mode, then it restores from the registry
    /// in Basic then Strict mode, and last it takes the lowest free inputManagerId and a new
    /// rewiredId. Each step only touches controllers whose inputManagerId is still negative, so an
    /// earlier step always wins. Controllers are sorted by hardware index first, so matching runs
    /// in device order, and by inputManagerId at the end.
    /// </summary>
    private void AssignIds(int previousCount, int currentCount, System.Collections.Generic.List<JoystickController> previous, System.Collections.Generic.List<JoystickController> current) {
        if (currentCount > 0) {
            current.Sort(JoystickController.CompareByHardwareIndex);
        }
        // Previous controllers are only consulted when both lists are non-empty.
        bool hasPrevious = previousCount > 0 && currentCount > 0;
        if (hasPrevious) {
            MatchToPreviousJoysticks(currentCount, current, previousCount, previous, ControllerRegistry.MatchMode.Basic);
            MatchToPreviousJoysticks(currentCount, current, previousCount, previous, ControllerRegistry.MatchMode.Strict);
        }
        RestoreFromRegistry(currentCount, current, ControllerRegistry.MatchMode.Basic);
        RestoreFromRegistry(currentCount, current, ControllerRegistry.MatchMode.Strict);
        // Example: if matching left IDs {0, -1, 2}, the middle controller gets inputManagerId 1
        // from GetFreeInputManagerId and a fresh rewiredId, and a new registry entry is added for
        // it.
        for (int i = 0; i < currentCount; i++) {
            JoystickController joystick = current[i];
            if (joystick != null && joystick.inputManagerId < 0) {
                joystick.inputManagerId = GetFreeInputManagerId(current);
                joystick.rewiredId = getNewJoystickId();
                registry.AddJoystickEntry(joystick);
            }
        }
        current.Sort(JoystickController.CompareByInputManagerId);
    }
    /// <summary>
    /// Sets inputManagerId to -1 on every non-null entry, other than the one at skipIndex, that
    /// holds the given ID, so only that one controller keeps the ID.
    /// </summary>
    private void ResetDuplicateInputManagerIds(System.Collections.Generic.List<JoystickController> list, int skipIndex, int inputManagerId) {
        int count = list.Count;
        int i = 0;
        while (i < count) {
            if (i != skipIndex && (list[i] != null && list[i].inputManagerId == inputManagerId)) {
                list[i].inputManagerId = -1;
            }
            i++;
        }
    }
    /// <summary>
    /// Null entries never block an ID.
    /// </summary>
    private bool IsInputManagerIdFree(System.Collections.Generic.List<JoystickController> list, int inputManagerId) {
        int count = list.Count;
        int i = 0;
        while (i < count) {
            if (list[i] != null && list[i].inputManagerId == inputManagerId) {
                return false;
            }
            i++;
        }
        return true;
    }
    /// <summary>
    /// Returns the smallest non-negative ID that no controller in the list holds, rescanning the
    /// whole list for each candidate. Example: held IDs {0, 1, 3, -1} give 2. The loop always ends,
    /// because n controllers can hold at most n distinct IDs.
    /// </summary>
    private int GetFreeInputManagerId(System.Collections.Generic.List<JoystickController> list) {
        int id = 0;
        int count = list.Count;
        bool isFree = false;
        while (!isFree) {
            isFree = true;
            int i = 0;
            while (i < count) {
                if (list[i] != null && list[i].inputManagerId == id) {
                    isFree = false;
                }
                i++;
            }
            if (!isFree) {
                id++;
            }
        }
        return id;
    }
    /// <summary>
    /// A null list holds no ID; the entries themselves are read without a null check.
    /// </summary>
    private bool ContainsRewiredId(System.Collections.Generic.List<JoystickController> list, int rewiredId) {
        if (list == null) {
            return false;
        }
        for (int i = 0; i < list.Count; i++) {
            if (list[i].rewiredId == rewiredId) {
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// For each unassigned new controller, takes the IDs and state of the first previous controller
    /// that scores at least the mode's minimum and whose rewiredId no new controller already holds.
    /// Once copied, that rewiredId sits in current, so later controllers skip that previous one.
    /// GetMatchScore returns only 0 or 2, so either minimum accepts any match. Basic mode passes
    /// true as the strict flag to GetMatchScore and Strict mode passes false. Each accepted copy is
    /// also written to the registry.
    /// </summary>
    private void MatchToPreviousJoysticks(int currentCount, System.Collections.Generic.List<JoystickController> current, int previousCount, System.Collections.Generic.List<JoystickController> previous, ControllerRegistry.MatchMode mode) {
        int minimumScore = mode == ControllerRegistry.MatchMode.Basic ? 2 : 1;
        bool strictMatch = mode == ControllerRegistry.MatchMode.Basic;
        for (int i = 0; i < currentCount; i++) {
            JoystickController joystick = current[i];
            if (joystick != null && joystick.inputManagerId < 0) {
                for (int j = 0; j < previousCount; j++) {
                    JoystickController previousJoystick = previous[j];
                    if (previousJoystick != null) {
                        if (ContainsRewiredId(current, previousJoystick.rewiredId)) {
                            continue;
                        }
                        int score = joystick.GetMatchScore(previousJoystick, strictMatch);
                        if (score >= minimumScore) {
                            joystick.CopyFrom(previousJoystick);
                            registry.RegisterJoystick(joystick);
                            break;
                        }
                    }
                }
            }
        }
    }
    /// <summary>
    /// For each unassigned controller, looks up a registry entry for the mode and takes its stored
    /// inputManagerId2 and rewiredId2. If another controller already holds that inputManagerId, the
    /// controller gets the lowest free one and the entry is updated to it. The pass returns at the
    /// first controller with no entry, which leaves any later controllers to the next pass or to
    /// the fresh-ID step in AssignIds.
    /// </summary>
    private void RestoreFromRegistry(int count, System.Collections.Generic.List<JoystickController> current, ControllerRegistry.MatchMode mode) {
        for (int i = 0; i < count; i++) {
            JoystickController joystick = current[i];
            if (joystick != null && joystick.inputManagerId < 0) {
                ControllerRegistry.RegistryEntry entry = FindRegistryEntry(joystick, current, mode);
                if (entry == null) {
                    return;
                }
                int inputManagerId = entry.inputManagerId2;
                if (inputManagerId < 0) {
                    continue;
                }
                if (!IsInputManagerIdFree(current, inputManagerId)) {
                    inputManagerId = GetFreeInputManagerId(current);
                    entry.inputManagerId2 = inputManagerId;
                }
                joystick.inputManagerId = inputManagerId;
                joystick.rewiredId = entry.rewiredId2;
                registry.RegisterJoystick(joystick);
            }
        }
    }
    /// <summary>
    /// Returns the first registry entry, in insertion order, that has a stored inputManagerId,
    /// matches the controller's hardware signature in the given mode, and has a rewiredId2 no
    /// current controller holds. Returns null if none qualifies. idOnly is false here, so an entry
    /// with the same rewiredId also matches.
    /// </summary>
    private ControllerRegistry.RegistryEntry FindRegistryEntry(JoystickController joystick, System.Collections.Generic.List<JoystickController> current, ControllerRegistry.MatchMode mode) {
        System.Collections.Generic.List<ControllerRegistry.RegistryEntry> entries = registry.entries;
        int i = 0;
        while (i < entries.Count) {
            if (entries[i].inputManagerId2 >= 0 && entries[i].MatchesJoystick(joystick, mode, false) && !ContainsRewiredId(current, entries[i].rewiredId2)) {
                return entries[i];
            }
            i++;
        }
        return null;
    }
    /// <summary>
    /// Rebuilds only when the device set differs from the controllers. Either way the change flag
    /// is cleared and input is accepted again, so an attach or detach that changes nothing costs
    /// one device query.
    /// </summary>
    private void UpdateDevices() {
        System.Collections.Generic.List<JoystickDevice> list = GetDevices();
        bool changed = HaveDevicesChanged(list);
        if (changed) {
            RefreshJoysticks(list);
        }
        devicesChanged = false;
        acceptInput = true;
    }
    /// <summary>
    /// Reports a change if any controller's device is no longer active, if any device matches no
    /// controller, or if any non-null controller matches no device. Matching runs in both
    /// directions, so equal counts with one device swapped for another still count as a change.
    /// </summary>
    private bool HaveDevicesChanged(System.Collections.Generic.List<JoystickDevice> devices) {
        int i = 0;
        while (i < joystickCount) {
            if (joysticks[i] != null) {
                if (!joysticks[i].IsActive) {
                    return true;
                }
            }
            i++;
        }
        int devicesCount = devices.Count;
        for (int j = 0; j < devicesCount; j++) {
            bool found = false;
            for (int k = 0; k < joystickCount; k++) {
                if (devices[j].Matches(joysticks[k].joystick, true)) {
                    found = true;
                    break;
                }
            }
            if (!found) {
                return true;
            }
        }
        for (int j = 0; j < joystickCount; j++) {
            if (joysticks[j] == null) {
                continue;
            }
            bool found = false;
            for (int k = 0; k < devicesCount; k++) {
                if (joysticks[j].joystick.Matches(devices[k], true)) {
                    found = true;
                    break;
                }
            }
            if (!found) {
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// A connection carries a full bridged controller description, and a disconnection carries only
    /// the rewiredId. ToControllerDisconnectedEventArgs builds that without an active check, so it
    /// still works after the device is gone.
    /// </summary>
    private void RaiseDeviceEvent(JoystickController joystick, bool connected) {
        if (connected) {
            if (_DeviceConnectedEvent != null) {
                _DeviceConnectedEvent(joystick.ToBridgedController());
            }
        } else {
            if (_DeviceDisconnectedEvent != null) {
                _DeviceDisconnectedEvent(joystick.ToControllerDisconnectedEventArgs());
            }
        }
    }
    /// <summary>
    /// Called by the HID monitor for each element change. The change is dropped while a device
    /// change is pending, for a null device, or when joystick input is not allowed and the
    /// application does not run in the background. Otherwise a pooled event stamped with the
    /// current real time is queued under the lock for ProcessPendingEvents.
    /// </summary>
    private void OnElementChanged(IDeviceControl device, int component, int stickIndex, int elementIndex, int value) {
        if (!acceptInput) {
            return;
        }
        if (device == null) {
            return;
        }
        if (!Rewired.ReInput.applicationRunInBackground && !Rewired.ReInput.IsInputAllowed(Rewired.ControllerType.Joystick)) {
            return;
        }
        System.Threading.Monitor.Enter(pendingEventsLock);
        try {
            pendingEvents.Enqueue(PendingInputEvent.Create(device, component, stickIndex, elementIndex, value, Rewired.ReInput.realTime));
        } finally {
            System.Threading.Monitor.Exit(pendingEventsLock);
        }
    }
    /// <summary>
    /// Discards queued changes and then flags the device change; input stays blocked until the next
    /// Update refreshes the list.
    /// </summary>
    private void OnDeviceAttached() {
        ClearPendingEvents();
        SystemDeviceConnected();
    }
    private void OnDeviceDetached() {
        ClearPendingEvents();
        SystemDeviceDisconnected();
    }
    /// <summary>
    /// Empties the queue under the lock and returns each event to the pool, so pooled objects are
    /// reused.
    /// </summary>
    private void ClearPendingEvents() {
        System.Threading.Monitor.Enter(pendingEventsLock);
        try {
            while (pendingEvents.Count > 0) {
                PendingInputEvent.Release(pendingEvents.Dequeue());
            }
        } finally {
            System.Threading.Monitor.Exit(pendingEventsLock);
        }
    }
    /// <summary>
    /// When focus is lost and joystick input is neither allowed nor running in the background,
    /// queued changes are discarded. ClearPendingEvents takes the same lock again; Monitor locks
    /// are re-entrant on one thread, so the nested Enter does not block.
    /// </summary>
    private void OnApplicationFocusChanged(bool hasFocus) {
        if (!hasFocus && !Rewired.ReInput.applicationRunInBackground && !Rewired.ReInput.IsInputAllowed(Rewired.ControllerType.Joystick)) {
            System.Threading.Monitor.Enter(pendingEventsLock);
            try {
                ClearPendingEvents();
            } finally {
                System.Threading.Monitor.Exit(pendingEventsLock);
            }
        }
    }
    /// <summary>
    /// Holds one device's state in two layers. Raw elements (sticks, buttons, hardwareAxisValues,
    /// hatValues) are filled from queued events or direct reads. Mapped elements (axisValues,
    /// hardwareButtons) are computed from them through the hardware map in Update, and FillData
    /// copies the mapped layer out. The matching helpers and CopyFrom let a refresh carry IDs and
    /// state over from an earlier controller.
    /// </summary>
    private class JoystickController : System.IDisposable, Rewired.Interfaces.IInputManagerJoystick, Rewired.Interfaces.IInputManagerJoystickPublic {
        /// <summary>
        /// Smallest change in a mapped axis value that counts as input for the wake callback; see
        /// HasChanged.
        /// </summary>
        private const float WakeThreshold = 0.01f;
        /// <summary>
        /// Position of the device in the monitor's list at refresh time; AssignIds uses it for
        /// ordering.
        /// </summary>
        public readonly int hardwareIndex;
        public System.Guid hardwareGuid;
        public string controllerName;
        public readonly JoystickDevice joystick;
        /// <summary>
        /// Number of HID element collections for Hid devices; zero for every other device type.
        /// </summary>
        public readonly int stickCount;
        /// <summary>
        /// Mapped axis count. It starts as the device's axis count and is replaced by the hardware
        /// map's count in LoadHardwareMap; buttonCount works the same way.
        /// </summary>
        public int axisCount;
        public int buttonCount;
        /// <summary>
        /// Raw counts reported by the device; unlike axisCount and buttonCount, the map never
        /// changes them.
        /// </summary>
        public readonly int hardwareAxisCount;
        public readonly int hardwareButtonCount;
        public readonly int hardwareHatCount;
        private Rewired.HardwareJoystickMap_InputManager hardwareMap;
        /// <summary>
        /// Raw axis values for Hid2 devices, filled each frame by ReadDirectValues; empty for Hid
        /// devices.
        /// </summary>
        public readonly float[] hardwareAxisValues;
        /// <summary>
        /// Raw hat values for Hid2 devices, filled by ReadDirectValues; a negative value reads as
        /// centred in the hat lookups.
        /// </summary>
        public readonly int[] hatValues;
        /// <summary>
        /// One per HID collection, holding raw values set by queued events.
        /// </summary>
        public readonly Stick[] sticks;
        /// <summary>
        /// Raw buttons, one per hardware button and indexed by the source button numbers in the
        /// map.
        /// </summary>
        public readonly Button2[] buttons;
        /// <summary>
        /// Mapped buttons, one per map button, holding the values FillData reports.
        /// </summary>
        public readonly AnalogButton[] hardwareButtons;
        /// <summary>
        /// Mapped axis values in map order, as reported by FillData.
        /// </summary>
        public readonly float[] axisValues;
        /// <summary>
        /// Latches true for an axis the first time its mapped value is non-zero and is never reset;
        /// FillData reports it.
        /// </summary>
        readonly bool[] axisWasActive;
        private int rewiredIdValue;
        private int inputManagerIdValue;
        private int systemIdValue;
        private System.Func<Rewired.BridgedControllerHWInfo, Rewired.HardwareJoystickMap_InputManager> getHardwareJoystickMap;
        /// <summary>
        /// Wake callback, fired at most once per frame by UpdateAxes or UpdateButtons when a mapped
        /// value changes.
        /// </summary>
        private readonly System.Action onInputDetected;
        /// <summary>
        /// True when the hardware map carries an empty GUID; only such controllers get generated
        /// hat descriptions in CreateUnknownControllerHats.
        /// </summary>
        bool isUnknownController;
        /// <summary>
        /// Latches true on the first non-zero mapped axis or pressed mapped button. FillData can
        /// set the data flag to true but never back to false.
        /// </summary>
        bool hasReceivedInput;
        /// <summary>
        /// The ReInput frame in which onInputDetected last fired; keeps the callback from firing
        /// more than once per frame.
        /// </summary>
        uint lastWakeFrame;
        bool isDisposed;
        /// <summary>
        /// -1 until AssignIds or a copy from a previous controller sets it, as is inputManagerId
        /// below.
        /// </summary>
        [Rewired.CustomObfuscation(rename = false)]
        public int rewiredId {
            get { return rewiredIdValue; }
            set { rewiredIdValue = value; }
        }
        [Rewired.CustomObfuscation(rename = false)]
        public int inputManagerId {
            get { return inputManagerIdValue; }
            set { inputManagerIdValue = value; }
        }
        /// <summary>
        /// Falls back to the device's product name when the map reports the literal name Unknown
        /// Controller.
        /// </summary>
        [Rewired.CustomObfuscation(rename = false)]
        public string name {
            get {
                return (controllerName == "Unknown Controller") ? joystick.ProductName : controllerName;
            }
        }
        /// <summary>
        /// Widens the device's int system ID to a long.
        /// </summary>
        [Rewired.CustomObfuscation(rename = false)]
        public System.Nullable<long> systemId {
            get { return new System.Nullable<long>((long)systemIdValue); }
        }

        [Rewired.CustomObfuscation(rename = false)]
        public int unityId {
            get { return 0; }
        }
        /// <summary>
        /// Empty once the device is inactive; persistentGuid returns this same value.
        /// </summary>
        [Rewired.CustomObfuscation(rename = false)]
        public System.Guid instanceGuid {
            get { return IsActive ? joystick.InstanceGuid : System.Guid.Empty; }
        }
        [Rewired.CustomObfuscation(rename = false)]
        public System.Guid persistentGuid {
            get { return instanceGuid; }
        }
        [Rewired.CustomObfuscation(rename = false)]
        public Rewired.Controller.Extension @extension {
            get { return IsActive ? joystick.Extension : null; }
        }
        /// <summary>
        /// Ignored for inactive devices and for devices without force feedback; the device call
        /// takes the motor index first, then the amount.
        /// </summary>
        [Rewired.CustomObfuscation(rename = false)]
        public void SetVibration(float amount, int motorIndex) {
            if (!IsActive) {
                return;
            }
            if (joystick != null && joystick.HasForceFeedback) {
                joystick.SetVibration(motorIndex, amount, false);
            }
        }
        [Rewired.CustomObfuscation(rename = false)]
        public void StopVibration() {
            if (!IsActive) {
                return;
            }
            if (joystick != null && joystick.HasForceFeedback) {
                joystick.StopVibration();
            }
        }
        /// <summary>
        /// Raw counts and both IDs are set before LoadHardwareMap, because the map lookup builds
        /// hardware info from those counts. The map then sets axisCount and buttonCount, which size
        /// the mapped arrays below. Only Hid and Hid2 devices are handled; any other type throws
        /// NotImplementedException after the map lookup. Both IDs start at -1, which is how
        /// AssignIds recognises a controller still waiting for IDs.
        /// </summary>
        public JoystickController(
            JoystickDevice joystick,
            int hardwareIndex,
            System.Func<Rewired.BridgedControllerHWInfo, Rewired.HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager,
            System.Action wakeSystemDelegate
        ) {
            this.joystick = joystick;
            // The cast only runs for Hid devices, which the condition checks first.
            stickCount = ((joystick.ControllerType == global::ControllerType.Hid) ? ((HidJoystick)joystick).CollectionCount : 0);
            axisCount = joystick.AxisCount;
            buttonCount = joystick.ButtonCount;
            hardwareAxisCount = axisCount;
            hardwareButtonCount = buttonCount;
            hardwareHatCount = joystick.PovCount;
            getHardwareJoystickMap = getHardwareJoystickMap_InputManager;
            onInputDetected = wakeSystemDelegate;
            inputManagerIdValue = -1;
            rewiredIdValue = -1;
            systemIdValue = joystick.SystemId;
            this.hardwareIndex = hardwareIndex;
            LoadHardwareMap();
            hardwareGuid = hardwareMap.hardwareMapIdentifier.guid;
            controllerName = hardwareMap.controllerName;
            // An empty map GUID marks a device without a specific map.
            isUnknownController = (hardwareGuid == System.Guid.Empty);
            sticks = new Stick[stickCount];
            switch (joystick.ControllerType) {
                case global::ControllerType.Hid:
                    for (int i = 0; i < stickCount; i++) {
                        sticks[i] = new Stick(((HidJoystick)joystick).GetCollection(i));
                    }
                    hardwareAxisValues = new float[0];
                    hatValues = new int[0];
                    Rewired.Utils.ArrayTools.Fill(hardwareAxisValues, -1f);
                    break;
                case global::ControllerType.Hid2:
                    hardwareAxisValues = new float[hardwareAxisCount];
                    hatValues = new int[hardwareHatCount];
                    break;
                default:
                    throw new System.NotImplementedException();
            }
            // Raw buttons are sized by the device and mapped buttons by the map. CalibrateAxes
            // runs last because it needs both the sticks and the map.
            buttons = CreateButtons(hardwareButtonCount);
            hardwareButtons = CreateHardwareButtons(buttonCount);
            axisValues = new float[axisCount];
            axisWasActive = new bool[axisCount];
            CalibrateAxes();
        }
        /// <summary>
        /// Most operations on a controller return early or report nothing once this turns false.
        /// </summary>
        public bool IsActive {
            get { return !isDisposed && joystick != null && joystick.IsConnected; }
        }
        /// <summary>
        /// Returns 2 when this controller is active and either shares the other's rewiredId or its
        /// device matches the other's device at the given strictness; otherwise returns 0. Example:
        /// a new controller with rewiredId -1, checked against a previous one with rewiredId 3,
        /// scores 2 only if the devices match.
        /// </summary>
        public int GetMatchScore(JoystickController other, bool strict) {
            if (!IsActive) {
                return 0;
            }
            if (other.rewiredIdValue != rewiredIdValue && !other.joystick.Matches(joystick, strict)) {
                return 0;
            }
            return 2;
        }
        /// <summary>
        /// Applies one queued element change to the raw state. XAxis and YAxis replace the stick's
        /// main values and throw if the stick lacks that axis. XAxisValue and HatValue write one
        /// indexed sample, and ButtonPressure goes to a raw button instead of the stick. A stick
        /// index outside 0 to stickCount-1 throws before the component is examined, even for
        /// ButtonPressure.
        /// </summary>
        public void SetStickAxis(StickComponent component, int stickIndex, int index, int value, double timestamp) {
            if (!IsActive) {
                return;
            }
            if (stickIndex < 0 || stickIndex >= stickCount) {
                throw new System.ArgumentOutOfRangeException("stickIndex");
            }
            Stick stick = sticks[stickIndex];
            switch (component) {
                case StickComponent.XAxis:
                    if (!stick.hasXAxis) {
                        throw new System.Exception("Stick " + stickIndex + " has no X-Axis but a value was assigned to it!");
                    }
                    stick.xAxis = new TimedAxisValue(value, timestamp);
                    return;
                case StickComponent.YAxis:
                    if (!stick.hasYAxis) {
                        throw new System.Exception("Stick " + stickIndex + " has no Y-Axis but a value was assigned to it!");
                    }
                    stick.yAxis = new TimedAxisValue(value, timestamp);
                    return;
                case StickComponent.XAxisValue:
                    stick.SetXAxisValue(index, value, timestamp);
                    return;
                case StickComponent.HatValue:
                    stick.SetHatValue(index, value, timestamp);
                    return;
                case StickComponent.ButtonPressure:
                    SetButtonPressure(index, value, timestamp);
                    return;
                default:
                    throw new System.NotImplementedException();
            }
        }
        /// <summary>
        /// Writes through the raw button's whole loop set with the event timestamp, unlike
        /// ReadDirectValues, which writes only the current loop.
        /// </summary>
        void SetButtonPressure(int index, int value, double timestamp) {
            if (!IsActive) {
                return;
            }
            if (index < 0 || index >= hardwareButtonCount) {
                throw new System.ArgumentOutOfRangeException("hardwareButtonIndex");
            }
            buttons[index].SetValue(value, timestamp, true);
        }
        /// <summary>
        /// Takes over another controller's IDs and state, so a device kept across a refresh keeps
        /// its button history and axis values. Arrays are copied only up to the shorter length, so
        /// differing element counts never overrun. Nothing is copied if this controller is inactive
        /// or other is null, and the IDs then stay at -1.
        /// </summary>
        public void CopyFrom(JoystickController other) {
            if (!IsActive) {
                return;
            }
            if (other == null) {
                return;
            }
            inputManagerIdValue = other.inputManagerIdValue;
            rewiredIdValue = other.rewiredIdValue;
            for (int i = 0; i < Rewired.Utils.MathTools.Min(buttons.Length, other.buttons.Length); i++) {
                buttons[i].CopyFrom(other.buttons[i]);
            }
            for (int i = 0; i < Rewired.Utils.MathTools.Min(sticks.Length, other.sticks.Length); i++) {
                sticks[i].CopyFrom(other.sticks[i]);
            }
            for (int i = 0; i < Rewired.Utils.MathTools.Min(hardwareAxisValues.Length, other.hardwareAxisValues.Length); i++) {
                hardwareAxisValues[i] = other.hardwareAxisValues[i];
            }
            for (int i = 0; i < Rewired.Utils.MathTools.Min(hatValues.Length, other.hatValues.Length); i++) {
                hatValues[i] = other.hatValues[i];
            }
            for (int i = 0; i < Rewired.Utils.MathTools.Min(hardwareButtons.Length, other.hardwareButtons.Length); i++) {
                hardwareButtons[i].CopyFrom(other.hardwareButtons[i]);
            }
            for (int i = 0; i < Rewired.Utils.MathTools.Min(axisValues.Length, other.axisValues.Length); i++) {
                axisValues[i] = other.axisValues[i];
            }
            for (int i = 0; i < Rewired.Utils.MathTools.Min(axisWasActive.Length, other.axisWasActive.Length); i++) {
                axisWasActive[i] = other.axisWasActive[i];
            }
            hasReceivedInput = other.hasReceivedInput;
        }
        /// <summary>
        /// Points every raw button at the given update loop, so later reads and current-loop writes
        /// use that loop's data.
        /// </summary>
        public void UpdateButtonLoops(Rewired.UpdateLoopType updateLoop) {
            if (!IsActive) {
                return;
            }
            for (int i = 0; i < hardwareButtonCount; i++) {
                if (buttons[i] != null) {
                    buttons[i].SetUpdateLoop2(updateLoop);
                }
            }
        }
        /// <summary>
        /// Lets the device update, pulls direct values for Hid2 devices, then recomputes mapped
        /// axes and mapped buttons from the raw state.
        /// </summary>
        [Rewired.CustomObfuscation(rename = false)]
        public void Update() {
            if (!IsActive) {
                return;
            }
            joystick.Update();
            if (joystick.ControllerType == global::ControllerType.Hid2) {
                ReadDirectValues();
            }
            UpdateAxes();
            UpdateButtons();
        }
        /// <summary>
        /// Ends the frame on the device and clears each raw button's this-frame flag in the current
        /// loop only; ClearWasPressedFlags clears it in every loop.
        /// </summary>
        public void FinishUpdate() {
            if (!IsActive) {
                return;
            }
            joystick.UpdateFinished();
            for (int i = 0; i < hardwareButtonCount; i++) {
                if (buttons[i] != null) {
                    buttons[i].ClearFrameFlags();
                }
            }
        }
        public void ClearWasPressedFlags() {
            for (int i = 0; i < hardwareButtonCount; i++) {
                if (buttons[i] != null) {
                    buttons[i].ClearAllFrameFlags();
                }
            }
        }
        /// <summary>
        /// Copies mapped state into the data object, whose axis and button counts must equal the
        /// mapped counts or this throws. Pressure-sensitive buttons fill buttonPressureValues; the
        /// others fill buttonValues with pressure greater than zero.
        /// </summary>
        [Rewired.CustomObfuscation(rename = false)]
        public void FillData(Rewired.ControllerDataUpdater dataUpdater) {
            if (!IsActive) {
                return;
            }
            if (axisCount != dataUpdater.axisCount || buttonCount != dataUpdater.buttonCount) {
                throw new System.Exception("This controller signature does not match the data object!");
            }
            if (hasReceivedInput) {
                dataUpdater.hasReceivedInput = true;
            }
            int axisIndex, buttonIndex;
            for (axisIndex = 0; axisIndex < axisCount; axisIndex++) {
                dataUpdater.axisValues[axisIndex] = axisValues[axisIndex];
                dataUpdater.axisHasBeenPressedOSXLinux[axisIndex] = axisWasActive[axisIndex];
            }
            for (buttonIndex = 0; buttonIndex < buttonCount; buttonIndex++) {
                if (hardwareButtons[buttonIndex].IsPressureSensitive) {
                    dataUpdater.buttonPressureValues[buttonIndex] = hardwareButtons[buttonIndex].Pressure;
                } else {
                    dataUpdater.buttonValues[buttonIndex] = (hardwareButtons[buttonIndex].Pressure > 0f);
                }
            }
        }
        /// <summary>
        /// Returns null for an inactive device.
        /// </summary>
        public Rewired.BridgedControllerHWInfo CreateHardwareInfo() {
            if (!IsActive) {
                return null;
            }
            Rewired.BridgedControllerHWInfo info = new Rewired.BridgedControllerHWInfo();
            FillHardwareInfo(info);
            return info;
        }
        [Rewired.CustomObfuscation(rename = false)]
        public Rewired.BridgedController ToBridgedController() {
            if (!IsActive) {
                return null;
            }
            Rewired.BridgedController controller = new Rewired.BridgedController();
            FillHardwareInfo(controller);
            return controller;
        }
        [Rewired.CustomObfuscation(rename = false)]
        public Rewired.ControllerDisconnectedEventArgs ToControllerDisconnectedEventArgs() {
            return new Rewired.ControllerDisconnectedEventArgs(rewiredIdValue);
        }
        /// <summary>
        /// Recomputes each mapped axis from the map's axis list. OSX maps read the HID sticks and
        /// raw buttons through GetAxisValue, InternalDriver maps read hardwareAxisValues, raw
        /// buttons and hatValues through GetInternalAxisValue, and any other platform throws. A map
        /// with more axes than axisCount also throws. A change of at least WakeThreshold fires the
        /// wake callback once per frame: an axis moving from 0.50 to 0.505 does not fire it, but a
        /// move to 0.52 does.
        /// </summary>
        void UpdateAxes() {
            if (axisCount <= 0) {
                return;
            }
            Rewired.InputPlatform platform = hardwareMap.map.platform;
            if (platform == Rewired.InputPlatform.OSX) {
                Rewired.Data.Mapping.HardwareJoystickMap.Platform_OSX_Base.Axis[] osxAxes = ((Rewired.Data.Mapping.HardwareJoystickMap.Platform_OSX_Base)hardwareMap.map).Axes_orig;
                if (osxAxes == null) {
                    return;
                }
                for (int i = 0; i < osxAxes.Length; i++) {
                    if (i >= axisCount) {
                        throw new System.Exception("Number of axes in hardware map does not match number of axes found in controller!");
                    }
                    float value = GetAxisValue(osxAxes[i]);
                    if (lastWakeFrame != Rewired.ReInput.absFrame && HasChanged(axisValues[i], value)) {
                        if (onInputDetected != null) {
                            onInputDetected();
                        }
                        lastWakeFrame = Rewired.ReInput.absFrame;
                    }
                    axisValues[i] = value;
                    if (!axisWasActive[i]) {
                        if (value != 0f) {
                            axisWasActive[i] = true;
                        }
                    }
                    if (!hasReceivedInput) {
                        if (value != 0f) {
                            hasReceivedInput = true;
                        }
                    }
                }
                return;
            }
            if (platform != Rewired.InputPlatform.InternalDriver) {
                throw new System.ArgumentNullException();
            }
            Rewired.Data.Mapping.HardwareJoystickMap.Platform_InternalDriver_Base.Axis[] internalAxes = ((Rewired.Data.Mapping.HardwareJoystickMap.Platform_InternalDriver_Base)hardwareMap.map).Axes_orig;
            if (internalAxes == null) {
                return;
            }
            for (int i = 0; i < internalAxes.Length; i++) {
                if (i >= axisCount) {
                    throw new System.Exception("Number of axes in hardware map does not match number of axes found in controller!");
                }
                float value = GetInternalAxisValue(internalAxes[i]);
                if (lastWakeFrame != Rewired.ReInput.absFrame && HasChanged(axisValues[i], value)) {
                    if (onInputDetected != null) {
                        onInputDetected();
                    }
                    lastWakeFrame = Rewired.ReInput.absFrame;
                }
                axisValues[i] = value;
                if (!axisWasActive[i]) {
                    if (value != 0f) {
                        axisWasActive[i] = true;
                    }
                }
                if (!hasReceivedInput) {
                    if (value != 0f) {
                        hasReceivedInput = true;
                    }
                }
            }
        }
        /// <summary>
        /// Follows the same pattern as UpdateAxes, for mapped buttons. The wake callback fires when
        /// a button's pressed state flips, judged as pressure above zero, so a pressure change from
        /// 0.3 to 0.6 does not wake. InternalDriver buttons are always exactly 0 or 1.
        /// </summary>
        void UpdateButtons() {
            if (buttonCount <= 0) {
                return;
            }
            switch (hardwareMap.map.platform) {
                case Rewired.InputPlatform.OSX:
                    {
                        Rewired.Data.Mapping.HardwareJoystickMap.Platform_OSX_Base.Button[] osxButtons = ((Rewired.Data.Mapping.HardwareJoystickMap.Platform_OSX_Base)hardwareMap.map).Buttons_orig;
                        if (osxButtons == null) {
                            return;
                        }
                        for (int i = 0; i < osxButtons.Length; i++) {
                            if (i >= buttonCount) {
                                throw new System.Exception("Number of buttons in hardware map does not match number of buttons found in controller!");
                            }
                            float value = GetButtonValue(osxButtons[i]);
                            if (lastWakeFrame != Rewired.ReInput.absFrame && ((hardwareButtons[i].Pressure > 0f) != (value > 0f))) {
                                if (onInputDetected != null) {
                                    onInputDetected();
                                }
                                lastWakeFrame = Rewired.ReInput.absFrame;
                            }
                            hardwareButtons[i].Pressure = value;
                            if (!hasReceivedInput) {
                                if (hardwareButtons[i].Pressure > 0f) {
                                    hasReceivedInput = true;
                                }
                            }
                        }
                        break;
                    }
                case Rewired.InputPlatform.InternalDriver:
                    {
                        Rewired.Data.Mapping.HardwareJoystickMap.Platform_InternalDriver_Base.Button[] internalButtons = ((Rewired.Data.Mapping.HardwareJoystickMap.Platform_InternalDriver_Base)hardwareMap.map).Buttons_orig;
                        if (internalButtons == null) {
                            return;
                        }
                        for (int i = 0; i < internalButtons.Length; i++) {
                            if (i >= buttonCount) {
                                throw new System.Exception("Number of buttons in hardware map does not match number of buttons found in controller!");
                            }
                            float value = GetInternalButtonValue(internalButtons[i]) ? 1f : 0f;
                            if (lastWakeFrame != Rewired.ReInput.absFrame && ((hardwareButtons[i].Pressure > 0f) != (value > 0f))) {
                                if (onInputDetected != null) {
                                    onInputDetected();
                                }
                                lastWakeFrame = Rewired.ReInput.absFrame;
                            }
                            hardwareButtons[i].Pressure = value;
                            if (!hasReceivedInput) {
                                if (hardwareButtons[i].Pressure > 0f) {
                                    hasReceivedInput = true;
                                }
                            }
                        }
                        break;
                    }
                default:
                    throw new System.ArgumentNullException();
            }
        }
        /// <summary>
        /// Computes one mapped OSX axis from its source. An axis source reads the stick's
        /// normalized value. A button source returns the raw button's pressure, negated for a
        /// Negative contribution, and 0 for button numbers of 128 and up. A hat source turns the
        /// hat angle into -1, 0 or 1 and then filters it by range. Null axes, unknown sources and
        /// out-of-range stick or hat indices give 0.
        /// </summary>
        float GetAxisValue(Rewired.Data.Mapping.HardwareJoystickMap.Platform_OSX_Base.Axis axis) {
            if (axis == null) {
                return 0f;
            }
            switch (axis.sourceType) {
                case Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Axis:
                    {
                        Stick stick = GetStick(axis.sourceStick);
                        if (axis.sourceAxis == Rewired.Platforms.OSXAxis.None || stick == null) {
                            return 0f;
                        }
                        float result = GetAxisValue(stick, axis.sourceAxis, axis.sourceOtherAxis);
                        return result;
                    }
                case Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Button:
                    {
                        int sourceButton = axis.sourceButton;
                        if (sourceButton >= 0 && sourceButton < hardwareButtonCount) {
                            if (sourceButton >= 128) {
                                return 0f;
                            }
                            float value = buttons[sourceButton].Pressure;
                            if (Rewired.Utils.MathTools.Approximately(value, 0f)) {
                                return 0f;
                            }
                            if (axis.buttonAxisContribution == Rewired.Pole.Negative) {
                                value *= -1f;
                            }
                            return value;
                        }
                        return 0f;
                    }
                case Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Hat:
                    {
                        Stick hatStick = GetStick(axis.sourceStick);
                        if (hatStick == null) {
                            return 0f;
                        }
                        int sourceHat = axis.sourceHat;
                        if (sourceHat < 0 || sourceHat >= hatStick.yAxisCount || sourceHat >= 4) {
                            return 0f;
                        }
                        int hatValue = hatStick.hatSamples[sourceHat].Value;
                        if (hatValue < 0) {
                            return 0f;
                        }
                        float value;
                        if (axis.sourceHatDirection == Rewired.Data.Mapping.AxisDirection.Positive) {
                            value = GetHatAxisValue(hatValue, Rewired.Data.Mapping.AxisDirection.Positive);
                        } else {
                            value = GetHatAxisValue(hatValue, Rewired.Data.Mapping.AxisDirection.Negative);
                        }
                        // Full keeps either sign, Positive keeps only non-negative results, and
                        // every other range keeps only non-positive ones. Inversion comes after
                        // the filter, so an inverted Positive-range hat can return -1.
                        switch (axis.sourceHatRange) {
                            case Rewired.AxisRange.Full:
                                break;
                            case Rewired.AxisRange.Positive:
                                if (value < 0f) {
                                    return 0f;
                                }
                                break;
                            default:
                                if (value > 0f) {
                                    return 0f;
                                }
                                break;
                        }
                        if (axis.invert) {
                            value *= -1f;
                        }
                        return value;
                    }
                default:
                    return 0f;
            }
        }
        /// <summary>
        /// Horizontal and Vertical read the stick's main values. Other reads an indexed sample,
        /// limited to the first 14 and to the stick's own sample count.
        /// </summary>
        float GetAxisValue(Stick stick, Rewired.Platforms.OSXAxis axis, int otherAxis) {
            if (stick == null) {
                return 0f;
            }
            switch (axis) {
                case Rewired.Platforms.OSXAxis.Horizontal:
                    return NormalizeAxis(stick.xAxis.Value);
                case Rewired.Platforms.OSXAxis.Vertical:
                    return NormalizeAxis(stick.yAxis.Value);
                case Rewired.Platforms.OSXAxis.Other:
                    if (otherAxis >= 0 && otherAxis < stick.xAxisCount && otherAxis < 14) {
                        return NormalizeAxis(stick.xAxisSamples[otherAxis].Value);
                    }
                    return 0f;
                default:
                    return 0f;
            }
        }
        /// <summary>
        /// Computes one mapped OSX button. For a button source it returns 0 while any listed
        /// blocking button is pressed. With requireMultipleButtons it returns 1 only if the
        /// required list is not empty and every required raw button is pressed, so required {4, 5}
        /// with only 4 down gives 0; otherwise it returns the source button's pressure. An axis
        /// source returns 1 when the value is beyond the dead zone on the configured pole: with
        /// dead zone 0.2 and a positive pole, 0.15 gives 0, 0.6 gives 1 and -0.6 gives 0. A hat
        /// source is tested against one of eight directions.
        /// </summary>
        float GetButtonValue(Rewired.Data.Mapping.HardwareJoystickMap.Platform_OSX_Base.Button button) {
            if (button == null) {
                return 0f;
            }
            if (button.sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Button) {
                if (button.ignoreIfButtonsActive) {
                    for (int i = 0; i < button.ignoreIfButtonsActiveButtons.Length; i++) {
                        if (buttons[button.ignoreIfButtonsActiveButtons[i]].IsPressed) {
                            return 0f;
                        }
                    }
                }
                if (button.requireMultipleButtons) {
                    bool anyPressed = false;
                    int requiredIndex = 0;
                    while (requiredIndex < button.requiredButtons.Length) {
                        if (buttons[button.requiredButtons[requiredIndex]].IsPressed) {
                            anyPressed = true;
                            requiredIndex++;
                            continue;
                        }
                        return 0f;
                    }
                    if (!anyPressed) {
                        return 0f;
                    }
                    return 1f;
                }
                int sourceButton = button.sourceButton;
                if (sourceButton >= 0 && sourceButton < hardwareButtonCount) {
                    if (sourceButton >= 128) {
                        return 0f;
                    }
                    return buttons[sourceButton].Pressure;
                }
                return 0f;
            } else {
                if (button.sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Axis) {
                    if (button.sourceAxis == Rewired.Platforms.OSXAxis.None) {
                        return 0f;
                    }
                    Stick stick = GetStick(button.sourceStick);
                    if (stick == null) {
                        return 0f;
                    }
                    float value = GetAxisValue(stick, button.sourceAxis, button.sourceOtherAxis);
                    if (Rewired.Utils.MathTools.Abs(value) <= button.axisDeadZone) {
                        return 0f;
                    }
                    if (button.sourceAxisPole == Rewired.Pole.Positive) {
                        if (value < 0f) {
                            return 0f;
                        }
                    }
                    else if (value > 0f) {
                        return 0f;
                    }
                    return 1f;
                }
                if (button.sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Hat) {
                    Stick hatStick = GetStick(button.sourceStick);
                    if (hatStick != null) {
                        int sourceHat = button.sourceHat;
                        if (sourceHat >= 0) {
                            if (sourceHat < hatStick.yAxisCount && sourceHat < 4) {
                                int hatValue = hatStick.hatSamples[sourceHat].Value;
                                // Directions are numbered 0 to 7 clockwise from Up;
                                // GetHatButtonValue places each one 4500 hat units after the
                                // previous one.
                                switch (button.sourceHatDirection) {
                                    case Rewired.Data.Mapping.HatDirection.Up:
                                        return GetHatButtonValue(hatValue, 0, button.sourceHatType);
                                    case Rewired.Data.Mapping.HatDirection.UpRight:
                                        return GetHatButtonValue(hatValue, 1, button.sourceHatType);
                                    case Rewired.Data.Mapping.HatDirection.Right:
                                        return GetHatButtonValue(hatValue, 2, button.sourceHatType);
                                    case Rewired.Data.Mapping.HatDirection.DownRight:
                                        return GetHatButtonValue(hatValue, 3, button.sourceHatType);
                                    case Rewired.Data.Mapping.HatDirection.Down:
                                        return GetHatButtonValue(hatValue, 4, button.sourceHatType);
                                    case Rewired.Data.Mapping.HatDirection.DownLeft:
                                        return GetHatButtonValue(hatValue, 5, button.sourceHatType);
                                    case Rewired.Data.Mapping.HatDirection.Left:
                                        return GetHatButtonValue(hatValue, 6, button.sourceHatType);
                                    case Rewired.Data.Mapping.HatDirection.UpLeft:
                                        return GetHatButtonValue(hatValue, 7, button.sourceHatType);
                                    default:
                                        return 0f;
                                }
                            }
                        }
                    }
                }
                return 0f;
            }
        }
        /// <summary>
        /// Tests whether a hat angle, with 36000 units per turn and any negative value meaning
        /// centred, lies in the given direction. Standard hats accept any angle strictly within
        /// 9000 of the direction's centre, so a diagonal also presses both neighbouring directions:
        /// Up (centre 0) accepts 31500 after it wraps to -4500, and Right (centre 9000) accepts
        /// 4500. Other hat types accept only the exact centre angle. For unknown controllers, a
        /// library helper can first adjust the hat type or reject the direction.
        /// </summary>
        private float GetHatButtonValue(int hatValue, int direction, Rewired.Data.Mapping.HatType hatType) {
            if (hatValue < 0) {
                return 0f;
            }
            if (hardwareMap.isUnknownController && !Rewired.Utils.InputTools.HandleForced4WayHatsOnUnknownControllers(direction, ref hatType)) {
                return 0f;
            }
            int step = 4500;
            int center = step * direction;
            int wrapLimit;
            int halfRange;
            if (hatType == Rewired.Data.Mapping.HatType.Standard) {
                wrapLimit = 27000;
                halfRange = 9000;
            } else {
                if (hatValue != center) {
                    return 0f;
                }
                wrapLimit = 31500;
                halfRange = 4500;
            }
            // Only Up needs the wrap: angles above the limit move below zero so they compare
            // against centre 0. Example for a Standard hat: 31500 becomes -4500, which lies inside
            // (-9000, 9000).
            if (direction == 0) {
                if (hatValue > wrapLimit) {
                    hatValue -= 36000;
                }
            }
            if (hatValue < center + halfRange && hatValue > center - halfRange) {
                return 1f;
            }
            return 0f;
        }
        /// <summary>
        /// Maps a hat angle onto one axis. The Positive direction gives 1 strictly between 0 and
        /// 18000 and -1 above 18000, so 9000 gives 1, 27000 gives -1, and 0 and 18000 give 0. The
        /// Negative direction gives 1 below 9000 or above 27000 and -1 strictly between them, so 0
        /// gives 1, 18000 gives -1, and exactly 9000 or 27000 give 0.
        /// </summary>
        float GetHatAxisValue(int hatValue, Rewired.Data.Mapping.AxisDirection direction) {
            if (hatValue < 0) {
                return 0f;
            }
            if (direction == Rewired.Data.Mapping.AxisDirection.Negative) {
                if (hatValue < 9000 || hatValue > 27000) {
                    return 1f;
                }
                if (hatValue > 9000 && hatValue < 27000) {
                    return -1f;
                }
                return 0f;
            }
            if (hatValue > 0 && hatValue < 18000) {
                return 1f;
            }
            if (hatValue > 18000) {
                return -1f;
            }
            return 0f;
        }
        /// <summary>
        /// Divides a raw value by 65536 and clamps the result to -1..1: 32768 gives 0.5, -65536
        /// gives -1 and 100000 gives 1.
        /// </summary>
        float NormalizeAxis(int value) {
            if (value == 0) {
                return 0f;
            }
            return Rewired.Utils.MathTools.Clamp((Rewired.Utils.MathTools.Abs(value) / 65536f) * Rewired.Utils.MathTools.Sign(value), -1f, 1f);
        }
        /// <summary>
        /// Only the first four sticks can be addressed; an out-of-range index returns null, which
        /// the callers turn into 0.
        /// </summary>
        Stick GetStick(int index) {
            return (index < 0 || index >= stickCount || index >= 4) ? null : sticks[index];
        }
        /// <summary>
        /// Each raw button takes its pressure sensitivity from the device's button at the same
        /// index.
        /// </summary>
        Button2[] CreateButtons(int count) {
            Button2[] array = new Button2[count];
            for (int i = 0; i < count; i++) {
                array[i] = new Button2(joystick.IsButtonPressureSensitive(i));
            }
            return array;
        }
        /// <summary>
        /// A mapped button is pressure sensitive only on an OSX map, and only when it reads a
        /// single raw button directly with an in-range index; that raw button's device flag then
        /// decides. Every other case, including all non-OSX maps, gets a digital button.
        /// </summary>
        AnalogButton[] CreateHardwareButtons(int count) {
            AnalogButton[] array = new AnalogButton[count];
            Rewired.Data.Mapping.HardwareJoystickMap.Platform_OSX_Base platform_OSX_Base = (hardwareMap.map as Rewired.Data.Mapping.HardwareJoystickMap.Platform_OSX_Base);
            if (platform_OSX_Base == null) {
                for (int j = 0; j < count; j++) {
                    array[j] = new AnalogButton(false);
                }
                return array;
            }
            int i = 0;
            while (i < count) {
                Rewired.Data.Mapping.HardwareJoystickMap.Platform_OSX_Base.Button button = platform_OSX_Base.Buttons_orig[i];
                if (button == null) {
                    array[i] = new AnalogButton(false);
                } else if (button.sourceType != Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Button) {
                    array[i] = new AnalogButton(false);
                } else if (!button.requireMultipleButtons && button.sourceButton >= 0 && button.sourceButton < hardwareButtonCount) {
                    bool isPressureSensitive = joystick.IsButtonPressureSensitive(button.sourceButton);
                    array[i] = new AnalogButton(isPressureSensitive);
                } else {
                    array[i] = new AnalogButton(false);
                }
                i++;
            }
            return array;
        }
        /// <summary>
        /// For OSX axes marked for calibration, seeds the stick's raw value with the map's zero
        /// point times 65536, so NormalizeAxis reads that point until the first event arrives.
        /// Example: axisZero 0.5 seeds 32768, which reads back as 0.5. Other platforms are left as
        /// they are.
        /// </summary>
        void CalibrateAxes() {
            if (axisCount <= 0) {
                return;
            }
            switch (hardwareMap.map.platform) {
                case Rewired.InputPlatform.OSX:
                    {
                        Rewired.Data.Mapping.HardwareJoystickMap.Platform_OSX_Base.Axis[] osxAxes = ((Rewired.Data.Mapping.HardwareJoystickMap.Platform_OSX_Base)hardwareMap.map).Axes_orig;
                        if (osxAxes == null) {
                            return;
                        }
                        for (int i = 0; i < osxAxes.Length; i++) {
                            Rewired.Data.Mapping.HardwareJoystickMap.Platform_OSX_Base.Axis axis = osxAxes[i];
                            if (axis.sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Axis && axis.calibrateAxis) {
                                Stick stick = GetStick(axis.sourceStick);
                                if (stick != null) {
                                    float axisZero = axis.axisZero;
                                    int zeroValue = (int)(axisZero * 65536f);
                                    double realTime = Rewired.ReInput.realTime;
                                    switch (axis.sourceAxis) {
                                        case Rewired.Platforms.OSXAxis.Horizontal:
                                            stick.xAxis = new TimedAxisValue(zeroValue, realTime);
                                            break;
                                        case Rewired.Platforms.OSXAxis.Vertical:
                                            stick.yAxis = new TimedAxisValue(zeroValue, realTime);
                                            break;
                                        case Rewired.Platforms.OSXAxis.Other:
                                            {
                                                int sourceOtherAxis = axis.sourceOtherAxis;
                                                if (sourceOtherAxis >= 0) {
                                                    if (sourceOtherAxis < stick.xAxisCount) {
                                                        stick.xAxisSamples[sourceOtherAxis] = new TimedAxisValue(zeroValue, realTime);
                                                    }
                                                }
                                                break;
                                            }
                                    }
                                }
                            }
                        }
                        break;
                    }
            }
        }
        /// <summary>
        /// Asks the supplied lookup for a map that matches this device's hardware info. On success,
        /// the map's counts replace the device's axis and button counts; a missing map is logged.
        /// </summary>
        void LoadHardwareMap() {
            hardwareMap = getHardwareJoystickMap(CreateHardwareInfo());
            if (hardwareMap == null) {
                Rewired.Logger.LogError("Default hardware map not found!");
                return;
            }
            axisCount = hardwareMap.axisCount;
            buttonCount = hardwareMap.buttonCount;
        }
        /// <summary>
        /// Copies the device's identity and raw element counts into the info object; used both for
        /// the map lookup and for the bridged controller.
        /// </summary>
        void FillHardwareInfo(Rewired.BridgedControllerHWInfo info) {
            info.inputManagerSource = joystick.InputSource;
            info.inputSource = info.inputManagerSource;
            info.deviceType = Rewired.ControlDeviceType.GameController;
            info.hardwareIdentifier = joystick.HardwareIdentifier;
            info.hardwareAxisCount = hardwareAxisCount;
            info.hardwareButtonCount = hardwareButtonCount;
            info.hardwareHatCount = hardwareHatCount;
            info.hw_serialNumber = joystick.SerialNumber;
            info.hw_manufacturer = joystick.Manufacturer;
            info.hw_productName = joystick.ProductName;
            info.hw_vendorId = joystick.VendorId;
            info.hw_productId = joystick.ProductId;
            info.hw_version = (int)joystick.Version;
            info.hw_supportsVibration = joystick.HasForceFeedback;
            info.hw_localVibrationMotorCount = ((joystick != null) ? joystick.MotorCount : 0);
        }
        /// <summary>
        /// Adds what the rest of the system needs to drive the controller: this controller as the
        /// source, the map in game form, the mapped counts, and per-button pressure sensitivity
        /// taken from the mapped buttons.
        /// </summary>
        void FillHardwareInfo(Rewired.BridgedController controller) {
            FillHardwareInfo(controller as Rewired.BridgedControllerHWInfo);
            controller.sourceJoystick = this;
            controller.productName = joystick.ProductName;
            controller.gameHardwareMap = hardwareMap.ToGameHardwareControllerMap();
            controller.instanceName = joystick.ProductName;
            controller.isXInputDevice = false;
            controller.unknownControllerHats = CreateUnknownControllerHats();
            controller.axisCount = axisCount;
            controller.buttonCount = buttonCount;
            controller.isButtonPressureSensitive = new bool[buttonCount];
            for (int i = 0; i < buttonCount; i++) {
                controller.isButtonPressureSensitive[i] = hardwareButtons[i].IsPressureSensitive;
            }
            controller.controllerTypeGuid = hardwareGuid;
            controller.controllerExtension = @extension;
        }
        /// <summary>
        /// Only for controllers without a specific map. It describes 16 hats of 8 buttons each,
        /// numbered from 128 in blocks of eight, so hat 0 uses 128 to 135 and hat 15 uses 248 to
        /// 255. GetButtonValue and GetAxisValue return 0 for a direct button source of 128 or more.
        /// </summary>
        Rewired.UnknownControllerHat[] CreateUnknownControllerHats() {
            if (!isUnknownController) {
                return null;
            }
            Rewired.UnknownControllerHat[] hats = new Rewired.UnknownControllerHat[16];
            for (int i = 0; i < 16; i++) {
                int firstButton = 128 + (i * 8);
                int[] hatButtonIndices = new int[8];
                hatButtonIndices[0] = firstButton;
                hatButtonIndices[1] = firstButton + 1;
                hatButtonIndices[2] = firstButton + 2;
                hatButtonIndices[3] = firstButton + 3;
                hatButtonIndices[4] = firstButton + 4;
                hatButtonIndices[5] = firstButton + 5;
                hatButtonIndices[6] = firstButton + 6;
                hatButtonIndices[7] = firstButton + 7;
                Rewired.UnknownControllerHat.HatButtons hatButtons = new Rewired.UnknownControllerHat.HatButtons(hatButtonIndices);
                hats[i] = new Rewired.UnknownControllerHat(hatButtons);
            }
            return hats;
        }
        /// <summary>
        /// Polls a Hid2 device's raw axes, hats and buttons each frame. Buttons are written to the
        /// current update loop only, with timestamp 0.
        /// </summary>
        void ReadDirectValues() {
            HidJoystick2 directJoystick = (joystick as HidJoystick2);
            if (directJoystick == null) {
                return;
            }
            for (int i = 0; i < hardwareAxisCount; i++) {
                hardwareAxisValues[i] = directJoystick.GetAxisValue(i);
            }
            for (int i = 0; i < hatValues.Length; i++) {
                hatValues[i] = directJoystick.GetHatValue(i);
            }
            for (int i = 0; i < hardwareButtonCount; i++) {
                buttons[i].SetValue(directJoystick.GetButtonValue(i) ? 1 : 0, 0.0, false);
            }
        }
        /// <summary>
        /// Computes one InternalDriver mapped axis into axisValues and latches hasReceivedInput on
        /// a non-zero value; throws if the index is beyond the mapped axis count.
        /// </summary>
        void SetInternalAxis(Rewired.Data.Mapping.HardwareJoystickMap.Platform_InternalDriver_Base.Axis axis, int index) {
            if (index >= axisCount) {
                throw new System.Exception("Number of axes in hardware map does not match number of axes found in controller!");
            }
            axisValues[index] = GetInternalAxisValue(axis);
            if (!hasReceivedInput) {
                if (axisValues[index] != 0.0) {
                    hasReceivedInput = true;
                }
            }
        }
        /// <summary>
        /// Button counterpart of SetInternalAxis. The value is always 0 or 1, so the &gt;= 1 test
        /// is the same as pressed.
        /// </summary>
        void SetInternalButton(Rewired.Data.Mapping.HardwareJoystickMap.Platform_InternalDriver_Base.Button button, int index) {
            if (index >= buttonCount) {
                throw new System.Exception("Number of buttons in hardware map does not match number of buttons found in controller!");
            }
            hardwareButtons[index].Pressure = GetInternalButtonValue(button) ? 1f : 0f;
            if (!hasReceivedInput) {
                if (hardwareButtons[index].Pressure >= 1f) {
                    hasReceivedInput = true;
                }
            }
        }
        /// <summary>
        /// Computes one InternalDriver mapped axis by source type. Type 1 reads a raw axis value
        /// (indices below 56), type 0 reads a raw button as 1 or -1 by its contribution pole, and
        /// type 2 reads a raw hat (indices below 4) through GetHatAxisValue, with the same range
        /// filter and inversion as the OSX path. Any other type, or an out-of-range index, gives 0.
        /// </summary>
        float GetInternalAxisValue(Rewired.Data.Mapping.HardwareJoystickMap.Platform_InternalDriver_Base.Axis axis) {
            Rewired.Data.Mapping.HardwareJoystickMap.Platform_Custom.Element element = (Rewired.Data.Mapping.HardwareJoystickMap.Platform_Custom.Element)axis;
            if (element.sourceType == 1) {
                int sourceAxis = element.sourceAxis;
                if (sourceAxis < 0 || sourceAxis >= hardwareAxisCount) {
                    return 0f;
                }
                if (sourceAxis >= 56) {
                    return 0f;
                }
                return GetInternalAxisValue(sourceAxis);
            }
            else if (element.sourceType == 0) {
                int sourceButton = element.sourceButton;
                if (sourceButton < 0 || sourceButton >= hardwareButtonCount) {
                    return 0f;
                }
                if (sourceButton >= 256) {
                    return 0f;
                }
                bool isPressed = buttons[sourceButton].IsPressed;
                if (!isPressed) {
                    return 0f;
                }
                if (((Rewired.Data.Mapping.HardwareJoystickMap.Platform_Custom.Axis)axis).buttonAxisContribution == Rewired.Pole.Positive) {
                    return 1f;
                }
                return -1f;
            }
            else if (element.sourceType == 2)
            {
                int sourceHat = axis.sourceHat;
                if (sourceHat < 0 || sourceHat >= hardwareHatCount) {
                    return 0f;
                }
                if (sourceHat >= 4) {
                    return 0f;
                }
                int hatValue = hatValues[sourceHat];
                if (hatValue < 0) {
                    return 0f;
                }
                float value;
                if (axis.sourceHatDirection == Rewired.Data.Mapping.AxisDirection.Positive) {
                    value = GetHatAxisValue(hatValue, Rewired.Data.Mapping.AxisDirection.Positive);
                } else {
                    value = GetHatAxisValue(hatValue, Rewired.Data.Mapping.AxisDirection.Negative);
                }
                switch (axis.sourceHatRange) {
                    case Rewired.AxisRange.Full:
                        break;
                    case Rewired.AxisRange.Positive:
                        if (value < 0f) {
                            return 0f;
                        }
                        break;
                    default:
                        if (value > 0f) {
                            return 0f;
                        }
                        break;
                }
                if (((Rewired.Data.Mapping.HardwareJoystickMap.Platform_Custom.Axis)axis).invert) {
                    value *= -1f;
                }
                return value;
            }
            else {
                return 0f;
            }
        }
        /// <summary>
        /// Bounds-checked read of a raw Hid2 axis value.
        /// </summary>
        float GetInternalAxisValue(int index) {
            if ((index < 0) || (index >= hardwareAxisCount)) {
                return 0f;
            } else {
                return hardwareAxisValues[index];
            }
        }
        /// <summary>
        /// Button counterpart of GetInternalAxisValue. Type 0 reads the raw button's pressed state,
        /// type 1 is pressed when the raw axis is beyond the dead zone on the configured pole, and
        /// type 2 tests a raw hat against one of eight directions. Anything else reads as not
        /// pressed.
        /// </summary>
        bool GetInternalButtonValue(Rewired.Data.Mapping.HardwareJoystickMap.Platform_InternalDriver_Base.Button button) {
            Rewired.Data.Mapping.HardwareJoystickMap.Platform_Custom.Element element = (Rewired.Data.Mapping.HardwareJoystickMap.Platform_Custom.Element)button;
            if (element.sourceType == 0) {
                int sourceButton = element.sourceButton;
                if (sourceButton < 0 || sourceButton >= hardwareButtonCount) {
                    return false;
                }
                if (sourceButton >= 256) {
                    return false;
                }
                return buttons[sourceButton].IsPressed;
            }
            else if (element.sourceType == 1)
            {
                int sourceAxis = element.sourceAxis;
                if (sourceAxis < 0 || sourceAxis >= hardwareAxisCount) {
                    return false;
                }
                if (sourceAxis >= 56) {
                    return false;
                }
                float value = GetInternalAxisValue(sourceAxis);
                if (Rewired.Utils.MathTools.Abs(value) <= element.axisDeadZone) {
                    return false;
                }
                bool result = true;
                if (((Rewired.Data.Mapping.HardwareJoystickMap.Platform_Custom.Button)button).sourceAxisPole == Rewired.Pole.Positive) {
                    if (value < 0f) {
                        return false;
                    }
                }
                else if (value > 0f) {
                    return false;
                }
                return result;
            }
            else if (element.sourceType == 2)
            {
                int sourceHat = button.sourceHat;
                if (sourceHat < 0 || sourceHat >= hardwareHatCount) {
                    return false;
                }
                if (sourceHat >= 4) {
                    return false;
                }
                switch (button.sourceHatDirection) {
                    case Rewired.Data.Mapping.HatDirection.Up:
                        return IsInternalHatPressed(hatValues[sourceHat], 0, button.sourceHatType);
                    case Rewired.Data.Mapping.HatDirection.UpRight:
                        return IsInternalHatPressed(hatValues[sourceHat], 1, button.sourceHatType);
                    case Rewired.Data.Mapping.HatDirection.Right:
                        return IsInternalHatPressed(hatValues[sourceHat], 2, button.sourceHatType);
                    case Rewired.Data.Mapping.HatDirection.DownRight:
                        return IsInternalHatPressed(hatValues[sourceHat], 3, button.sourceHatType);
                    case Rewired.Data.Mapping.HatDirection.Down:
                        return IsInternalHatPressed(hatValues[sourceHat], 4, button.sourceHatType);
                    case Rewired.Data.Mapping.HatDirection.DownLeft:
                        return IsInternalHatPressed(hatValues[sourceHat], 5, button.sourceHatType);
                    case Rewired.Data.Mapping.HatDirection.Left:
                        return IsInternalHatPressed(hatValues[sourceHat], 6, button.sourceHatType);
                    case Rewired.Data.Mapping.HatDirection.UpLeft:
                        return IsInternalHatPressed(hatValues[sourceHat], 7, button.sourceHatType);
                }
            }
            return false;
        }
        /// <summary>
        /// Same angle test as GetHatButtonValue, without the unknown-controller adjustment.
        /// </summary>
        private bool IsInternalHatPressed(int hatValue, int direction, Rewired.Data.Mapping.HatType hatType) {
            if (hatValue < 0) {
                return false;
            }
            int step = 4500;
            int center = step * direction;
            int wrapLimit;
            int halfRange;
            if (hatType == Rewired.Data.Mapping.HatType.Standard) {
                wrapLimit = 27000;
                halfRange = 9000;
            } else {
                if (hatValue != center) {
                    return false;
                }
                wrapLimit = 31500;
                halfRange = 4500;
            }
            if (direction == 0 && hatValue > wrapLimit) {
                hatValue -= 36000;
            }
            if (hatValue < center + halfRange && hatValue > center - halfRange) {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Same mapping as GetHatAxisValue.
        /// </summary>
        float GetInternalHatAxisValue(int hatValue, Rewired.Data.Mapping.AxisDirection direction) {
            if ((hatValue < 0)) {
                return 0f;
            } else if (direction == Rewired.Data.Mapping.AxisDirection.Negative) {
                if ((hatValue < 9000) || (hatValue > 27000)) {
                    return 1f;
                } else if ((hatValue > 9000) && (hatValue < 27000)) {
                    return -1f;
                } else {
                    return 0f;
                }
            } else if (hatValue > 0 && hatValue < 18000) {
                return 1f;
            } else if (hatValue > 18000) {
                return -1f;
            } else {
                return 0f;
            }
        }
        /// <summary>
        /// Dispose and the finalizer only mark the controller as disposed, which makes IsActive
        /// false; nothing on the device is released here.
        /// </summary>
        ~JoystickController() {
            DisposeResources(false);
        }
        public void Dispose() {
            DisposeResources(true);
            System.GC.SuppressFinalize(this);
        }
        protected virtual void DisposeResources(bool disposing) {
            if (isDisposed) {
                return;
            }
            isDisposed = true;
        }
        /// <summary>
        /// Comparison for List.Sort; AssignIds applies it last, so joysticks ends up in
        /// inputManagerId order.
        /// </summary>
        public static int CompareByInputManagerId(JoystickController a, JoystickController b) {
            if (a.inputManagerIdValue < b.inputManagerIdValue) {
                return -1;
            }
            if (a.inputManagerIdValue > b.inputManagerIdValue) {
                return 1;
            }
            return 0;
        }
        /// <summary>
        /// Comparison for List.Sort that orders controllers by their position in the monitor's
        /// device list.
        /// </summary>
        public static int CompareByHardwareIndex(JoystickController a, JoystickController b) {
            if (a.hardwareIndex < b.hardwareIndex) {
                return -1;
            }
            if (a.hardwareIndex > b.hardwareIndex) {
                return 1;
            }
            return 0;
        }
        /// <summary>
        /// Example: a move from 0.50 to 0.509 is under 0.01 and returns false, while 0.50 to 0.52
        /// returns true.
        /// </summary>
        private static bool HasChanged(float previousValue, float newValue) {
            return Rewired.Utils.MathTools.Abs(newValue - previousValue) >= WakeThreshold;
        }
        /// <summary>
        /// Raw state of one HID element collection: main X and Y values, indexed axis samples and
        /// hat samples. The arrays are only created when the collection has such elements, so
        /// xAxisSamples or hatSamples may be null. Hat samples start at -1, which the hat lookups
        /// read as centred.
        /// </summary>
        public class Stick {
            public readonly bool hasXAxis;
            public readonly bool hasYAxis;
            public readonly int xAxisCount;
            public readonly int yAxisCount;
            public TimedAxisValue xAxis;
            public TimedAxisValue yAxis;
            public readonly TimedAxisValue[] xAxisSamples;
            public readonly TimedHatValue[] hatSamples;
            public Stick(HidElementCollection stick) {
                hasXAxis = (stick.LeadingElement != null);
                hasYAxis = (stick.TrailingElement != null);
                xAxisCount = stick.ElementCount;
                yAxisCount = stick.SecondaryElementCount;
                if (xAxisCount > 0) {
                    xAxisSamples = new TimedAxisValue[xAxisCount];
                }
                if (yAxisCount > 0) {
                    hatSamples = new TimedHatValue[yAxisCount];
                    for (int i = 0; i < yAxisCount; i++) {
                        hatSamples[i].Value = -1;
                    }
                }
            }
            /// <summary>
            /// Throws for an index outside the sample count; SetHatValue does the same for hat
            /// samples.
            /// </summary>
            public void SetXAxisValue(int index, int value, double timestamp) {
                if ((index < 0) || (index >= xAxisCount)) {
                    throw new System.ArgumentOutOfRangeException("index");
                }
                xAxisSamples[index].Value = value;
                xAxisSamples[index].Timestamp = timestamp;
            }
            public void SetHatValue(int index, int value, double timestamp) {
                if ((index < 0) || (index >= yAxisCount)) {
                    throw new System.ArgumentOutOfRangeException("index");
                }
                hatSamples[index].Value = value;
                hatSamples[index].Timestamp = timestamp;
            }
            /// <summary>
            /// Copies samples up to the shorter length and skips any array that is null on either
            /// side, then takes the main X and Y values.
            /// </summary>
            public void CopyFrom(Stick other) {
                if (other == null) {
                    return;
                }
                if (xAxisSamples != null && other.xAxisSamples != null) {
                    for (int i = 0; i < Rewired.Utils.MathTools.Min(xAxisSamples.Length, other.xAxisSamples.Length); i++) {
                        xAxisSamples[i] = other.xAxisSamples[i];
                    }
                }
                if (hatSamples != null && other.hatSamples != null) {
                    for (int i = 0; i < Rewired.Utils.MathTools.Min(hatSamples.Length, other.hatSamples.Length); i++) {
                        hatSamples[i] = other.hatSamples[i];
                    }
                }
                xAxis = other.xAxis;
                yAxis = other.yAxis;
            }
        }
        /// <summary>
        /// Raw button with its pressed state kept per update loop. Pressure returns the stored
        /// value for pressure-sensitive buttons and the current loop's pressed state, as 1 or 0,
        /// for the others. IsPressed always reads the current loop.
        /// </summary>
        public class Button2 {
            public readonly bool isPressureSensitive;
            private int rawValue;
            public float pressureValue;
            Rewired.ButtonLoopSet loopSet;
            public int RawValue {
                get { return rawValue; }
            }
            public float Pressure {
                get {
                    if (isPressureSensitive) {
                        return pressureValue;
                    }
                    if (!((Rewired.UpdateLoopDataSet<Rewired.ButtonLoopSet.ButtonData>)loopSet).Current.effectiveValue[0]) {
                        return 0f;
                    }
                    return 1f;
                }
            }
            public bool IsPressed {
                get { return loopSet.Current.effectiveValue[0]; }
            }
            public Button2(bool isPressureSensitive) {
                this.isPressureSensitive = isPressureSensitive;
                loopSet = new Rewired.ButtonLoopSet(Rewired.ReInput.configVars.updateLoop, 1);
            }
            /// <summary>
            /// A pressure-sensitive button stores value / 65536 clamped to 0..1, so 32768 gives
            /// 0.5, and counts as pressed for any positive value; other buttons store 1 or 0. With
            /// applyToAllLoops true the pressed state goes through the whole loop set with its
            /// timestamp; with false only the current loop's data changes, and no timestamp is
            /// written.
            /// </summary>
            public void SetValue(int value, double timestamp, bool applyToAllLoops) {
                rawValue = value;
                bool pressed;
                if (isPressureSensitive) {
                    if (value > 0) {
                        pressureValue = Rewired.Utils.MathTools.Clamp((float)value / 65536f, 0f, 1f);
                        pressed = true;
                    } else {
                        pressureValue = 0f;
                        pressed = false;
                    }
                } else {
                    pressed = (value > 0) ? true : false;
                    pressureValue = (pressed ? 1f : 0f);
                }
                if (applyToAllLoops) {
                    loopSet.SetValue(0, pressed, timestamp);
                } else {
                    ((Rewired.UpdateLoopDataSet<Rewired.ButtonLoopSet.ButtonData>)loopSet).Current.SetValue(0, pressed);
                }
            }
            /// <summary>
            /// Assigns the other button's loop set together with its values, so the pressed state
            /// carries over a refresh.
            /// </summary>
            public void CopyFrom(Button2 other) {
                if (other == null) {
                    return;
                }
                rawValue = other.rawValue;
                pressureValue = other.pressureValue;
                loopSet = other.loopSet;
            }
            public void SetUpdateLoop2(Rewired.UpdateLoopType updateLoop) {
                ((Rewired.UpdateLoopDataSet<Rewired.ButtonLoopSet.ButtonData>)loopSet).SetUpdateLoop(updateLoop);
            }
            public void ClearFrameFlags() {
                ((Rewired.UpdateLoopDataSet<Rewired.ButtonLoopSet.ButtonData>)loopSet).Current.ClearWasTrueThisFrame();
            }
            public void ClearAllFrameFlags() {
                for (int i = 0; i < ((Rewired.UpdateLoopDataSet<Rewired.ButtonLoopSet.ButtonData>)loopSet).Count; i++) {
                    ((Rewired.UpdateLoopDataSet<Rewired.ButtonLoopSet.ButtonData>)loopSet)[i].ClearWasTrueThisFrame();
                }
            }
        }
        /// <summary>
        /// Mapped button value. UpdateButtons or SetInternalButton writes Pressure, and FillData
        /// reads it.
        /// </summary>
        public class AnalogButton {
            public float Pressure;
            public readonly bool IsPressureSensitive;
            public AnalogButton(bool isPressureSensitive) {
                IsPressureSensitive = isPressureSensitive;
            }
            public void CopyFrom(AnalogButton other) {
                if (other == null) {
                    return;
                }
                Pressure = other.Pressure;
            }
        }
        /// <summary>
        /// Raw axis value together with the real time it was received or seeded.
        /// </summary>
        public struct TimedAxisValue {
            public int Value;
            public double Timestamp;
            public TimedAxisValue(int value, double timestamp) {
                Value = value;
                Timestamp = timestamp;
            }
        }
        /// <summary>
        /// Raw hat value together with its timestamp; -1 before any event.
        /// </summary>
        public struct TimedHatValue {
            public int Value;
            public double Timestamp;
            public TimedHatValue(int value, double timestamp) {
                Value = value;
                Timestamp = timestamp;
            }
        }
    }
    /// <summary>
    /// List of every joystick signature that has held IDs, kept for the manager's lifetime. Entries
    /// are keyed by rewiredId: registering a joystick updates the entry with its rewiredId or adds
    /// a new one, and then removes any other entry with that rewiredId.
    /// </summary>
    private class ControllerRegistry {
        public System.Collections.Generic.List<RegistryEntry> entries;
        public ControllerRegistry() {
            entries = new System.Collections.Generic.List<RegistryEntry>();
        }
        /// <summary>
        /// The lookup passes idOnly true, so only the rewiredId is compared; the matching entry's
        /// stored IDs and signature are then refreshed from the joystick.
        /// </summary>
        public void RegisterJoystick(JoystickController joystick) {
            if (joystick == null) {
                return;
            }
            int i;
            int count = entries.Count;
            for (i = 0; i < count; i++) {
                if (entries[i].MatchesJoystick(joystick, MatchMode.Basic, true)) {
                    entries[i].rewiredId2 = joystick.rewiredId;
                    entries[i].inputManagerId2 = joystick.inputManagerId;
                    entries[i].stickCount = joystick.stickCount;
                    entries[i].hardwareAxisCount = joystick.hardwareAxisCount;
                    entries[i].hardwareButtonCount = joystick.hardwareButtonCount;
                    entries[i].hardwareHatCount = joystick.hardwareHatCount;
                    entries[i].productName = joystick.joystick.ProductName;
                    entries[i].manufacturer = joystick.joystick.Manufacturer;
                    entries[i].serialNumber = joystick.joystick.SerialNumber;
                    entries[i].vendorId = joystick.joystick.VendorId;
                    entries[i].productId = joystick.joystick.ProductId;
                    entries[i].version = joystick.joystick.Version;
                    entries[i].hardwareRevision = joystick.joystick.HardwareRevision;
                    entries[i].controllerTypeId = joystick.joystick.ControllerTypeId;
                    RemoveDuplicates(joystick.rewiredId, i);
                    return;
                }
            }
            AddJoystickEntry(joystick);
        }
        /// <summary>
        /// Appends a new entry, then removes older entries with the same rewiredId so that only the
        /// new one remains.
        /// </summary>
        public void AddJoystickEntry(JoystickController joystick) {
            System.Collections.Generic.List<RegistryEntry> list = entries;
            RegistryEntry item = new RegistryEntry();
            item.rewiredId2 = joystick.rewiredId;
            item.inputManagerId2 = joystick.inputManagerId;
            item.stickCount = joystick.stickCount;
            item.hardwareAxisCount = joystick.hardwareAxisCount;
            item.hardwareButtonCount = joystick.hardwareButtonCount;
            item.hardwareHatCount = joystick.hardwareHatCount;
            item.productName = joystick.joystick.ProductName;
            item.manufacturer = joystick.joystick.Manufacturer;
            item.serialNumber = joystick.joystick.SerialNumber;
            item.vendorId = joystick.joystick.VendorId;
            item.productId = joystick.joystick.ProductId;
            item.version = joystick.joystick.Version;
            item.hardwareRevision = joystick.joystick.HardwareRevision;
            item.controllerTypeId = joystick.joystick.ControllerTypeId;
            list.Add(item);
            RemoveDuplicates(joystick.rewiredId, entries.Count - 1);
        }
        /// <summary>
        /// Matches the same way as FindMatch but only reports whether any entry matches.
        /// </summary>
        public bool ContainsMatch(JoystickController joystick, MatchMode mode) {
            int count = entries.Count;
            for (int i = 0; i < count; i++) {
                if (entries[i].MatchesJoystick(joystick, mode, false)) {
                    return true;
                }
            }
            return false;
        }
        public RegistryEntry FindMatch(JoystickController joystick, MatchMode mode) {
            int i;
            int count = entries.Count;
            for (i = 0; i < count; i++) {
                if (entries[i].MatchesJoystick(joystick, mode, false)) {
                    return entries[i];
                }
            }
            return null;
        }
        /// <summary>
        /// Walks backward so removals do not shift entries not yet visited; the entry at keepIndex
        /// is never removed.
        /// </summary>
        void RemoveDuplicates(int rewiredId, int keepIndex) {
            for (int i = entries.Count - 1; i >= 0; i--) {
                if (i != keepIndex && entries[i].rewiredId2 == rewiredId) {
                    entries.RemoveAt(i);
                }
            }
        }
        /// <summary>
        /// Stored IDs and hardware signature of one joystick.
        /// </summary>
        public class RegistryEntry {
            public int rewiredId2;
            public int inputManagerId2;
            public int stickCount;
            public int hardwareAxisCount;
            public int hardwareButtonCount;
            public int hardwareHatCount;
            public string productName;
            public string manufacturer;
            public string serialNumber;
            public int vendorId;
            public int productId;
            public long version;
            public long hardwareRevision;
            public int controllerTypeId;
            /// <summary>
            /// A shared rewiredId always matches. Otherwise, unless idOnly is set, the stick,
            /// button, axis and hat counts and the controller type ID must be equal. Basic then
            /// also requires equal vendor, product, version, serial number, product name and
            /// manufacturer, while Strict requires the same without the serial number. Example: an
            /// identical model with a different serial number matches in Strict mode but not in
            /// Basic.
            /// </summary>
            public bool MatchesJoystick(JoystickController joystick, MatchMode mode, bool idOnly) {
                if (joystick.rewiredId == rewiredId2) {
                    return true;
                }
                if (idOnly) {
                    return false;
                }
                if (stickCount != joystick.stickCount) {
                    return false;
                }
                if (hardwareButtonCount != joystick.hardwareButtonCount) {
                    return false;
                }
                if (hardwareAxisCount != joystick.hardwareAxisCount) {
                    return false;
                }
                if (hardwareHatCount != joystick.hardwareHatCount) {
                    return false;
                }
                if (controllerTypeId != joystick.joystick.ControllerTypeId) {
                    return false;
                }
                if (mode == MatchMode.Basic) {
                    if (vendorId != joystick.joystick.VendorId) {
                        return false;
                    }
                    if (productId != joystick.joystick.ProductId) {
                        return false;
                    }
                    if (version != joystick.joystick.Version) {
                        return false;
                    }
                    if (serialNumber != joystick.joystick.SerialNumber) {
                        return false;
                    }
                    if (productName != joystick.joystick.ProductName) {
                        return false;
                    }
                    if (manufacturer != joystick.joystick.Manufacturer) {
                        return false;
                    }
                    return true;
                }
                if (mode == MatchMode.Strict) {
                    if (vendorId != joystick.joystick.VendorId) {
                        return false;
                    }
                    if (productId != joystick.joystick.ProductId) {
                        return false;
                    }
                    if (version != joystick.joystick.Version) {
                        return false;
                    }
                    if (productName != joystick.joystick.ProductName) {
                        return false;
                    }
                    if (manufacturer != joystick.joystick.Manufacturer) {
                        return false;
                    }
                    return true;
                }
                // Any other mode value throws.
                throw new System.NotImplementedException();
            }
        }
        public enum MatchMode {
            Basic,
            Strict,
        }
    }
    /// <summary>
    /// Pooled record of one element change, carrying the device plus the raw component type, stick
    /// index and element index as ints. Create takes an instance from a static pool of 24, and
    /// Release returns it.
    /// </summary>
    private class PendingInputEvent {
        private const int PoolSize = 24;
        private static Rewired.Utils.Classes.Utility.ObjectPool<PendingInputEvent> pool;
        public IDeviceControl joystickSnapshot;
        public int argA;
        public int argB;
        public int argC;
        public int Value;
        public double Timestamp;
        static PendingInputEvent() {
            pool = new Rewired.Utils.Classes.Utility.ObjectPool<PendingInputEvent>(PoolSize, new System.Func<PendingInputEvent>(CreateInstance), (System.Action<PendingInputEvent>)null);
        }
        PendingInputEvent() {
        }
        /// <summary>
        /// Overwrites every field of the pooled instance, so no value from an earlier use survives.
        /// </summary>
        public static PendingInputEvent Create(IDeviceControl device, int componentType, int stickIndex, int elementIndex, int value, double timestamp) {
            PendingInputEvent pendingEvent = pool.Get();
            pendingEvent.joystickSnapshot = device;
            pendingEvent.argA = componentType;
            pendingEvent.argB = stickIndex;
            pendingEvent.argC = elementIndex;
            pendingEvent.Value = value;
            pendingEvent.Timestamp = timestamp;
            return pendingEvent;
        }
        public static void Release(PendingInputEvent pendingEvent) {
            if (pendingEvent == null) {
                return;
            }
            pool.Return(pendingEvent);
        }
        static PendingInputEvent CreateInstance() {
            return new PendingInputEvent();
        }
    }
    /// <summary>
    /// Component types arrive as ints in OnElementChanged; ProcessPendingEvents casts them back,
    /// and SetStickAxis dispatches on them.
    /// </summary>
    private enum StickComponent : int {
        XAxis,
        YAxis,
        XAxisValue,
        HatValue,
        ButtonPressure,
    }
}
