/*
 * Tracks joysticks reported by a native HID monitor, turns their raw element changes into
 * per-frame axis and button values through a hardware map, and keeps stable ids for them across
 * reconnects. Native callbacks either enqueue pooled element events or, on attach and detach,
 * empty the queue, pause event intake and flag a refresh. Each Update first rebuilds the joystick
 * list if flagged, then selects the update loop on every button, drains the queue into the
 * matching ManagedJoystick, polls and maps values, and finally clears per-frame button flags. Ids
 * come from previous joysticks, then registry records, then fresh allocation.
 */
using Rewired;
using Rewired.Utils;
using System;
using System.Collections.Generic;
using HardwareElementSourceTypeWithHat = Rewired.Data.Mapping.HardwareElementSourceTypeWithHat;
using HardwareJoystickMap = Rewired.Data.Mapping.HardwareJoystickMap;

/// <summary>
/// Platform input manager whose only devices are joysticks; it returns null for its input source
/// and for unified mouse and keyboard sources. Initialize must run before Update, because Update
/// drains the queue that Initialize creates.
/// </summary>
internal class JoystickInputManager : PlatformInputManager {

    #region Private Members

    private const InputSource managerInputSource = (InputSource)3;
    private const InputPlatform platformOsx = (InputPlatform)7;
    private const InputPlatform platformInternalDriver = (InputPlatform)33;
    private const ControlDeviceType joystickDeviceType = (ControlDeviceType)2;
    private const Rewired.Platforms.OSXAxis osxAxisNone = (Rewired.Platforms.OSXAxis)0;
    private const Rewired.Platforms.OSXAxis osxAxisX = (Rewired.Platforms.OSXAxis)1;
    private const Rewired.Platforms.OSXAxis osxAxisY = (Rewired.Platforms.OSXAxis)2;
    private const Rewired.Platforms.OSXAxis osxAxisOther = (Rewired.Platforms.OSXAxis)3;
    private const Rewired.Data.Mapping.AxisDirection hatAxisVertical = (Rewired.Data.Mapping.AxisDirection)0;
    private const Rewired.Data.Mapping.AxisDirection hatAxisHorizontal = (Rewired.Data.Mapping.AxisDirection)1;
    private const Rewired.Data.Mapping.HatType pureHatType = (Rewired.Data.Mapping.HatType)1;
    /// <summary>
    /// Values of a Platform_Custom element's sourceType, telling GetCustomAxisValue and
    /// GetCustomButtonValue whether the element reads a driver button, axis or hat.
    /// </summary>
    private const int customSourceButton = 0;
    private const int customSourceAxis = 1;
    private const int customSourceHat = 2;

    // Hat direction to 45-degree step
    private static readonly int[] hatDirectionSteps = new int[] { 0, 2, 4, 6, 1, 3, 5, 7 };

    /// <summary>
    /// Supplies the enhanced-device-support flag passed to the native monitor in Initialize.
    /// </summary>
    private Rewired.Data.ConfigVars configVars;

    /// <summary>
    /// Created in Initialize, disposed and nulled in OnDestroy; its callbacks feed
    /// OnElementValueChanged, OnDeviceAttached and OnDeviceDetached.
    /// </summary>
    private MacHidMonitor nativeManager;
    /// <summary>
    /// Number of entries in joysticks, set to the device count on each rebuild; every per-joystick
    /// loop uses it as its bound instead of joysticks.Count.
    /// </summary>
    private int joystickCount;
    private List<ManagedJoystick> joysticks;
    /// <summary>
    /// Records of joysticks given ids so far, kept across rebuilds so a device that comes back can
    /// reclaim its ids.
    /// </summary>
    private JoystickRegistry joystickRegistry;

    /// <summary>
    /// Set on device attach or detach; the next Update calls RefreshJoysticks, which clears it.
    /// </summary>
    private bool isJoystickInfoUpdateNeeded;
    /// <summary>
    /// Built once in the constructor so GetInputDataUpdateDelegate hands out the same delegate each
    /// time.
    /// </summary>
    private Action<int, ControllerDataUpdater> _inputDataUpdateDelegate;
    /// <summary>
    /// Element changes waiting for the next Update. Each dequeued event must go back to the pool,
    /// which ProcessEventQueue and ClearEventQueue both do.
    /// </summary>
    private Queue<PooledJoystickEvent> elementEventQueue;
    /// <summary>
    /// False from a device attach or detach until the refresh finishes, so values reported in that
    /// window are dropped instead of routed to a list that may be rebuilt.
    /// </summary>
    private bool isEnabled; // controls whether element value events are pushed to the queue
    private PlatformInputManager primaryInputManagerInstance;
    /// <summary>
    /// Called by each new ManagedJoystick with its hardware info; the returned map sets the
    /// joystick's mapped axis and button counts.
    /// </summary>
    private Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMapFunction;
    /// <summary>
    /// Hands out a new rewired id for a joystick that no previous joystick and no registry record
    /// could supply.
    /// </summary>
    private Func<int> getNewJoystickIdFunction;

    #endregion

    #region Constructors

    /// <summary>
    /// Only stores its arguments and prepares an empty list; the native monitor, registry and queue
    /// wait for Initialize.
    /// </summary>
    public JoystickInputManager(Rewired.Data.ConfigVars configVars, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager, Func<int> getNewJoystickId) : base() {
        this.configVars = configVars;
        this.getHardwareJoystickMapFunction = getHardwareJoystickMap_InputManager;
        this.getNewJoystickIdFunction = getNewJoystickId;

        primaryInputManagerInstance = this;
        _inputDataUpdateDelegate = new Action<int, ControllerDataUpdater>(UpdateControllerData);
        joysticks = new List<ManagedJoystick>();
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Count from the last rebuild, so it still includes joysticks that have gone inactive since.
    /// </summary>
    [CustomObfuscation(rename=false)]
    public override int deviceCount { get { return joystickCount; } }

    [CustomObfuscation(rename=false)]
    public override PlatformInputManager primaryInputManager { get { return primaryInputManagerInstance; } }

    [CustomObfuscation(rename=false)]
    public override Rewired.Interfaces.IInputSource inputSource { get { return null; } }

    [CustomObfuscation(rename=false)]
    public override InputSource inputSourceType { get { return managerInputSource; } }

    [CustomObfuscation(rename=false)]
    public override void Initialize() {
        this.joystickRegistry = new JoystickRegistry();

        this.elementEventQueue = new Queue<PooledJoystickEvent>(24);
        this.nativeManager = new MacHidMonitor(
            true,
            this.configVars.osxStandalone_useEnhancedDeviceSupport,
            new ElementValueChangedHandler(this.OnElementValueChanged),
            new DeviceAttachedHandler(this.OnDeviceAttached),
            new UpdateCallback(this.OnDeviceDetached)
        );
    }

    [CustomObfuscation(rename=false)]
    public override void Update(UpdateLoopType currentUpdateLoop) {
        if(isJoystickInfoUpdateNeeded) {
            this.RefreshJoysticks();
        }

        for(int i = 0; i < joystickCount; i++) {
            if(joysticks[i] == null) continue;
            joysticks[i].SetUpdateLoop2(currentUpdateLoop);
        }

        ProcessEventQueue();
        UpdateJoysticks();

        // Runs after UpdateJoysticks so the flags for this frame last through the whole frame's
        // mapping before being cleared.
        for(int i = 0; i < joystickCount; i++) {
            if(joysticks[i] == null) continue;
            joysticks[i].FinishUpdate();
        }
    }

    [CustomObfuscation(rename=false)]
    public override void OnDestroy() {
        // Nulling the monitor after disposal makes a second call do nothing.
        if (this.nativeManager != null) {
            this.nativeManager.Dispose();
            this.nativeManager = null;
        }
    }

    [CustomObfuscation(rename=false)]
    public override Action<int, ControllerDataUpdater> GetInputDataUpdateDelegate() {
        return _inputDataUpdateDelegate;
    }

    [CustomObfuscation(rename=false)]
    public override void UpdateControllerData(int inputManagerId, ControllerDataUpdater data) {
        for(int i = 0; i < joystickCount; i++) {
            if(joysticks[i].inputManagerId != inputManagerId) continue;
            joysticks[i].FillData(data);
            return;
        }
        Logger.LogError("Invalid joystick Id " + inputManagerId + "!");
    }

    [CustomObfuscation(rename = false)]
    public override void SystemDeviceConnected() {
        // Flags a refresh for the next Update and stops queueing element values until it runs,
        // then raises the connected event. OnDeviceAttached empties the queue before calling this.
        this.isJoystickInfoUpdateNeeded = true;
        isEnabled = false;
        if(_SystemDeviceConnectedEvent != null) _SystemDeviceConnectedEvent();
    }

    [CustomObfuscation(rename=false)]
    public override void SystemDeviceDisconnected() {
        // Same as SystemDeviceConnected but raises the disconnected event; reached from
        // OnDeviceDetached.
        this.isJoystickInfoUpdateNeeded = true;
        isEnabled = false;
        if(_SystemDeviceDisconnectedEvent != null) _SystemDeviceDisconnectedEvent();
    }

    [CustomObfuscation(rename=false)]
    public override void SetUnityJoystickId(int joystickId, int unityJoystickId) {
    }

    [CustomObfuscation(rename=false)]
    public override Rewired.Interfaces.IUnifiedMouseSource GetUnifiedMouseSource() {
        return null;
    }

    [CustomObfuscation(rename=false)]
    public override Rewired.Interfaces.IUnifiedKeyboardSource GetUnifiedKeyboardSource() {
        return null;
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Replaces the joystick list with one new ManagedJoystick per device, carries ids and state
    /// over from earlier joysticks, then raises events. The old list survives only as
    /// prevJoysticks, for matching and for finding devices that went away. Example: before A and B,
    /// devices now B and C; B is matched and keeps its ids, A is reported disconnected, then C
    /// connected.
    /// </summary>
    private void RebuildJoysticks(List<HidController> devices) {
        List<ManagedJoystick> prevJoysticks = this.joysticks;
        int prevJoystickCount = this.joystickCount;

        this.joysticks = new List<ManagedJoystick>();
        this.joystickCount = devices.Count;

        // Pull out joysticks that are no longer active
        List<ManagedJoystick> removedJoysticks = new List<ManagedJoystick>();
        // Walks backward so RemoveAt does not shift entries yet to be checked. Inactive joysticks
        // leave prevJoysticks, so they cannot hand ids to new ones, and are reported disconnected
        // below.
        for(int i = prevJoystickCount - 1; i >= 0; i--) {
            if(prevJoysticks[i] == null) continue;
            if(!prevJoysticks[i].IsActive) {
                removedJoysticks.Add(prevJoysticks[i]);
                prevJoysticks.RemoveAt(i);
            }
        }
        // Recount after the removals; later loops index prevJoysticks up to this count.
        prevJoystickCount = prevJoysticks != null ? prevJoysticks.Count : 0;

        for(int i = 0; i < this.joystickCount; i++) {
            // The device's list position becomes HardwareIndex, the first sort key in
            // AssignJoystickIds.
            ManagedJoystick joystick = new ManagedJoystick(devices[i], i, this.getHardwareJoystickMapFunction);
            this.joysticks.Add(joystick);
        }

        // Runs before the info events and connection checks because those use the assigned ids and
        // the id-sorted order.
        AssignJoystickIds(prevJoystickCount, this.joystickCount, prevJoysticks, this.joysticks);

        for(int i = 0; i < this.joystickCount; i++) {
            if(_UpdateControllerInfoEvent == null) continue;
            _UpdateControllerInfoEvent(new UpdateControllerInfoEventArgs(this.joysticks[i]));
        }

        // A new joystick counts as connected only if no previous joystick's device Matches it with
        // true.
        List<ManagedJoystick> connectedJoysticks = new List<ManagedJoystick>();
        List<ManagedJoystick> disconnectedJoysticks = new List<ManagedJoystick>();
        disconnectedJoysticks.AddRange(removedJoysticks);

        for(int i = 0; i < this.joystickCount; i++) {
            bool found = false;
            for(int j = 0; j < prevJoystickCount; j++) {
                if(!this.joysticks[i].SourceJoystick.Matches(prevJoysticks[j].SourceJoystick, true)) continue;
                found = true;
                break;
            }
            if(!found) connectedJoysticks.Add(this.joysticks[i]);
        }

        // A previous joystick whose device matches no new one joins disconnected, after those
        // already found inactive.
        for(int i = 0; i < prevJoystickCount; i++) {
            bool found = false;
            for(int j = 0; j < this.joystickCount; j++) {
                if(!prevJoysticks[i].SourceJoystick.Matches(this.joysticks[j].SourceJoystick, true)) continue;
                found = true;
                break;
            }
            if(!found) disconnectedJoysticks.Add(prevJoysticks[i]);
        }

        // Disconnections go out before connections.
        for(int i = 0; i < disconnectedJoysticks.Count; i++) {
            NotifyConnectionChanged(disconnectedJoysticks[i], false);
        }
        for(int i = 0; i < connectedJoysticks.Count; i++) {
            NotifyConnectionChanged(connectedJoysticks[i], true);
        }

        // Re-enables element events; RefreshJoysticks sets the same flag too.
        isEnabled = true;
    }

    /// <summary>
    /// Applies each queued event to the joystick whose SourceJoystick is the very object that
    /// reported it, by reference equality. Events with no such joystick are dropped, and each event
    /// goes back to the pool either way.
    /// </summary>
    private void ProcessEventQueue()
    {
        while (this.elementEventQueue.Count > 0)
        {
            PooledJoystickEvent evt = this.elementEventQueue.Dequeue();
            for (int i = 0; i < this.joystickCount; i++)
            {
                if (!object.ReferenceEquals(this.joysticks[i].SourceJoystick, evt.Controller)) continue;
                // ElementKind arrives as an int and is cast straight to StickElementKind, so its
                // number picks the X axis, Y axis, other axis, hat or button branch.
                this.joysticks[i].SetElementValue((StickElementKind)evt.ElementKind, evt.StickIndex, evt.ElementIndex, evt.Value, evt.Timestamp);
                break;
            }
            PooledJoystickEvent.ReturnToPool(evt);
        }
    }

    /// <summary>
    /// Polls and maps each joystick; inactive ones return at once inside their Update.
    /// </summary>
    private void UpdateJoysticks()
    {
        for (int i = 0; i < this.joystickCount; ++i)
        {
            if (this.joysticks[i] != null)
            {
                this.joysticks[i].Update();
            }
        }
    }

    /// <summary>
    /// Refreshes the native list, then copies it so the rebuild works on a snapshot.
    /// </summary>
    private List<HidController> GetDeviceList() {
        nativeManager.RefreshAndCount();
        return new List<HidController>(nativeManager.GetDevices());
    }

    /// <summary>
    /// Gives each new joystick an inputManagerId and a rewiredId, trying sources from most to least
    /// specific: previous joysticks matched exactly, then by product info, then registry records
    /// the same two ways, then fresh ids. Each pass skips joysticks whose inputManagerId is already
    /// 0 or more, so an earlier pass wins. The list leaves sorted by inputManagerId.
    /// </summary>
    private void AssignJoystickIds(int prevJoystickCount, int newJoystickCount, List<ManagedJoystick> prevJoysticks, List<ManagedJoystick> newJoysticks)
    {
        if (newJoystickCount > 0)
        {
            // Sorting by hardware index makes each pass visit devices in device order, so when two
            // look-alike devices compete the lower index claims first.
            newJoysticks.Sort(new Comparison<ManagedJoystick>(ManagedJoystick.CompareByHardwareIndex));
        }

        // Try to match the joysticks that were connected before
        if (prevJoystickCount > 0 && newJoystickCount > 0)
        {
            // Exact pass first, so the stricter match claims ids before the looser one can hand
            // them to a look-alike device.
            MatchWithPreviousJoysticks(newJoystickCount, newJoysticks, prevJoystickCount, prevJoysticks, JoystickRegistry.EntryMatchMode.Exact);
            MatchWithPreviousJoysticks(newJoystickCount, newJoysticks, prevJoystickCount, prevJoysticks, JoystickRegistry.EntryMatchMode.ByProductInfo);
        }

        // Try to match joysticks seen earlier in this session
        MatchWithRegistry(newJoystickCount, newJoysticks, JoystickRegistry.EntryMatchMode.Exact);
        // The looser registry pass skips the serial number check in IsSameJoystick, so a device of
        // the same model can take a record left by a sibling.
        MatchWithRegistry(newJoystickCount, newJoysticks, JoystickRegistry.EntryMatchMode.ByProductInfo);

        // Everything else gets new ids
        for (int i = 0; i < newJoystickCount; i++)
        {
            ManagedJoystick joystick = newJoysticks[i];
            if (joystick == null || joystick.inputManagerId >= 0) continue;
            // Lowest free id among the new list; example: if matched joysticks hold 0 and 2, this
            // one gets 1.
            joystick.inputManagerId = GetFreeInputManagerId(newJoysticks);
            joystick.rewiredId = this.getNewJoystickIdFunction();
            // Recording the fresh ids lets a later rebuild match this device through the registry.
            this.joystickRegistry.AddEntry(joystick);
        }

        // Final order is by inputManagerId, which is the order of every later per-joystick loop
        // and of the info events in RebuildJoysticks.
        newJoysticks.Sort(new Comparison<ManagedJoystick>(ManagedJoystick.CompareByInputManagerId));
    }

    /// <summary>
    /// True when no non-null joystick in the list holds inputManagerId.
    /// </summary>
    private bool IsInputManagerIdFree(List<ManagedJoystick> joystickList, int inputManagerId)
    {
        int count = joystickList.Count;
        for (int i = 0; i < count; i++)
        {
            if (joystickList[i] != null && joystickList[i].inputManagerId == inputManagerId)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Returns the lowest non-negative id held by no non-null joystick in the list, testing 0, 1, 2
    /// in turn. The loop ends because a list of n entries holds at most n ids, so some id up to n
    /// is free. Example: held ids 0, 1 and 3 give 2.
    /// </summary>
    private int GetFreeInputManagerId(List<ManagedJoystick> joystickList)
    {
        int id = 0;
        int count = joystickList.Count;
        while (true)
        {
            bool used = false;
            for (int i = 0; i < count; i++)
            {
                if (joystickList[i] == null) continue;
                if (joystickList[i].inputManagerId != id) continue;
                used = true;
                break;
            }
            if (!used) return id;
            id++;
        }
    }

    /// <summary>
    /// Null list gives false; otherwise a linear scan over every entry.
    /// </summary>
    private bool ContainsRewiredId(List<ManagedJoystick> joystickList, int rewiredId)
    {
        if (joystickList == null) return false;
        for (int i = 0; i < joystickList.Count; ++i)
        {
            if (joystickList[i].rewiredId == rewiredId)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// For each still-unassigned new joystick, takes the first previous joystick whose rewiredId no
    /// new joystick holds yet and whose score meets the threshold, copies its ids and input state,
    /// and records it. Because CopyStateFrom sets the rewiredId, the ContainsRewiredId check stops
    /// one previous joystick being claimed twice.
    /// </summary>
    private void MatchWithPreviousJoysticks(int newJoystickCount, List<ManagedJoystick> newJoysticks, int prevJoystickCount, List<ManagedJoystick> prevJoysticks, JoystickRegistry.EntryMatchMode matchMode)
    {
        // GetMatchScore only returns 0 or 2, so both thresholds pass the same scores; the two
        // modes differ through the exact flag it forwards to Matches.
        int requiredScore = matchMode == JoystickRegistry.EntryMatchMode.Exact ? 2 : 1;
        bool exact = matchMode == JoystickRegistry.EntryMatchMode.Exact;
        for (int i = 0; i < newJoystickCount; i++)
        {
            ManagedJoystick joystick = newJoysticks[i];
            if (joystick == null || joystick.inputManagerId >= 0) continue;
            for (int j = 0; j < prevJoystickCount; j++)
            {
                ManagedJoystick prevJoystick = prevJoysticks[j];
                if (prevJoystick == null) continue;
                if (ContainsRewiredId(newJoysticks, prevJoystick.rewiredId)) continue;
                if (joystick.GetMatchScore(prevJoystick, exact) < requiredScore) continue;
                joystick.CopyStateFrom(prevJoystick);
                // UpdateOrAddEntry finds records by rewiredId, so the carried-over record is
                // refreshed rather than duplicated.
                this.joystickRegistry.UpdateOrAddEntry(joystick);
                break;
            }
        }
    }

    /// <summary>
    /// For each unassigned joystick, looks up the first registry record that describes the same
    /// device and whose rewiredId is not yet taken in the list, and adopts that record's ids.
    /// </summary>
    private void MatchWithRegistry(int count, List<ManagedJoystick> joystickList, JoystickRegistry.EntryMatchMode matchMode)
    {
        for (int i = 0; i < count; i++)
        {
            ManagedJoystick joystick = joystickList[i];
            if (joystick == null || joystick.inputManagerId >= 0) continue;
            JoystickRegistry.JoystickRecord record = FindRegistryEntry(joystick, joystickList, matchMode);
            // A joystick with no registry match is skipped; later joysticks in the list are
            // still looked up in this pass.
            if (record == null) continue;
            int inputManagerId = record.InputManagerId;
            // A record with a negative inputManagerId has nothing to adopt.
            if (inputManagerId < 0) continue;
            // If a joystick already holds the stored inputManagerId, both record and joystick move
            // to the lowest free id. Example: record says 0, 0 is held and 1 free, so both get 1.
            if (!IsInputManagerIdFree(joystickList, inputManagerId))
            {
                inputManagerId = GetFreeInputManagerId(joystickList);
                record.InputManagerId = inputManagerId;
            }
            joystick.inputManagerId = inputManagerId;
            joystick.rewiredId = record.RewiredId;
            this.joystickRegistry.UpdateOrAddEntry(joystick);
        }
    }

    /// <summary>
    /// Returns the first qualifying record in insertion order, skipping records whose rewiredId a
    /// joystick in the list already holds; null when none qualify. matchRewiredIdOnly is false, so
    /// identity fields are compared when ids differ.
    /// </summary>
    private JoystickRegistry.JoystickRecord FindRegistryEntry(ManagedJoystick joystick, List<ManagedJoystick> joystickList, JoystickRegistry.EntryMatchMode matchMode)
    {
        List<JoystickRegistry.JoystickRecord> entries = this.joystickRegistry.Entries;
        for (int i = 0; i < entries.Count; i++)
        {
            if (!entries[i].IsSameJoystick(joystick, matchMode, false)) continue;
            if (ContainsRewiredId(joystickList, entries[i].RewiredId)) continue;
            return entries[i];
        }
        return null;
    }

    /// <summary>
    /// Rebuilds only when the device set differs, so a notification that changes nothing keeps the
    /// current joysticks and their state.
    /// </summary>
    private void RefreshJoysticks() {
        List<HidController> devices = GetDeviceList();
        if(IsRebuildNeeded(devices)) {
            RebuildJoysticks(devices);
        }
        isJoystickInfoUpdateNeeded = false;
        isEnabled = true;
    }

    /// <summary>
    /// True as soon as one of three checks finds a change: a current joystick has gone inactive, a
    /// device matches no current joystick, or a current joystick matches no device, all using
    /// Matches with true. With no joysticks and no devices it returns false.
    /// </summary>
    private bool IsRebuildNeeded(List<HidController> devices) {
        for(int i = 0; i < joystickCount; i++) {
            if(joysticks[i] != null && !joysticks[i].IsActive) return true;
        }

        int newDeviceCount = devices.Count;

        // Any new devices?
        for(int i = 0; i < newDeviceCount; i++) {
            bool found = false;
            for(int j = 0; j < joystickCount; j++) {
                if(!devices[i].Matches(joysticks[j].SourceJoystick, true)) continue;
                found = true;
                break;
            }
            if(!found) return true;
        }

        // Any removed devices?
        for(int i = 0; i < joystickCount; i++) {
            if(joysticks[i] == null) continue;
            bool found = false;
            for(int j = 0; j < newDeviceCount; j++) {
                if(!joysticks[i].SourceJoystick.Matches(devices[j], true)) continue;
                found = true;
                break;
            }
            if(!found) return true;
        }

        return false;
    }

    /// <summary>
    /// Connected joysticks are announced with a BridgedController built from their hardware info,
    /// disconnected ones with only their rewiredId. Nothing happens when the relevant event has no
    /// handler.
    /// </summary>
    private void NotifyConnectionChanged(ManagedJoystick joystick, bool connected)
    {
        if (connected)
        {
            if (this._DeviceConnectedEvent != null)
            {
                this._DeviceConnectedEvent(joystick.ToBridgedController());
                return;
            }
        }
        else if (this._DeviceDisconnectedEvent != null)
        {
            this._DeviceDisconnectedEvent(joystick.ToControllerDisconnectedEventArgs());
        }
    }

    /// <summary>
    /// Native callback. Drops values while a refresh is pending or when the device is null;
    /// otherwise queues a pooled event stamped with ReInput.realTime, applied at the next Update.
    /// </summary>
    private void OnElementValueChanged(HidDeviceReport controller, int elementKind, int stickIndex, int elementIndex, int value)
    {
        if (!this.isEnabled)
        {
            return;
        }
        if (controller == null)
        {
            return;
        }
        this.elementEventQueue.Enqueue(PooledJoystickEvent.Create(controller, elementKind, stickIndex, elementIndex, value, ReInput.realTime));
    }

    /// <summary>
    /// Queued values belong to the list that the flagged refresh may replace, so they go back to
    /// the pool first.
    /// </summary>
    private void OnDeviceAttached()
    {
        this.ClearEventQueue();
        this.SystemDeviceConnected();
    }

    private void OnDeviceDetached()
    {
        this.ClearEventQueue();
        this.SystemDeviceDisconnected();
    }

    /// <summary>
    /// Empties the queue, returning each event to the pool so it can be reused.
    /// </summary>
    private void ClearEventQueue()
    {
        while (this.elementEventQueue.Count > 0)
        {
            PooledJoystickEvent.ReturnToPool(this.elementEventQueue.Dequeue());
        }
    }

    #endregion

    #region Private Classes

    /// <summary>
    /// Wraps one native device: its raw state (per-stick states on the HID path, flat arrays on the
    /// driver path), its hardware map, and the mapped values the host reads. Original counts are
    /// the device's own; AxisCount and ButtonCount take the map's counts and size the mapped
    /// arrays. Ids start at -1, meaning unassigned.
    /// </summary>
    private class ManagedJoystick : IDisposable, Rewired.Interfaces.IInputManagerJoystick, Rewired.Interfaces.IInputManagerJoystickPublic
    {
        #region Fields

        private int _rewiredId;
        private int _inputManagerId;
        private int _systemId;
        public readonly int HardwareIndex;
        public Guid ControllerGuid;
        public string ControllerName;
        public readonly HidController SourceJoystick;
        /// <summary>
        /// Only the HID path (joystickType Off) has sticks; zero otherwise.
        /// </summary>
        public readonly int StickCount;
        /// <summary>
        /// Starts as the device's axis count and is replaced by the map's count in LoadHardwareMap;
        /// FillData requires it to equal the data updater's axisCount.
        /// </summary>
        public int AxisCount;
        public int ButtonCount;
        public readonly int OriginalAxisCount;
        public readonly int OriginalButtonCount;
        public readonly int HatCount;
        /// <summary>
        /// Raw driver axis values, filled by UpdateFromDriver; empty on the HID path.
        /// </summary>
        public readonly float[] AxisValues;
        /// <summary>
        /// Raw driver hat angles, one per hat; empty on the HID path.
        /// </summary>
        public readonly int[] HatValues;
        /// <summary>
        /// One per hardware button, holding raw input that the mapping code reads.
        /// </summary>
        public readonly PressureButtonState[] Buttons;
        public readonly StickState[] Sticks;
        /// <summary>
        /// One per mapped button; their Pressure is what FillData sends out.
        /// </summary>
        public readonly SimpleButtonState[] SimpleButtons;
        public readonly float[] AxisRawValues;
        /// <summary>
        /// Set to true on the first nonzero mapped value of each axis; only CopyStateFrom ever
        /// writes anything else into it.
        /// </summary>
        private readonly bool[] axisHasBeenPressed;
        private HardwareJoystickMap_InputManager hardwareMap;
        private Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMapFunction;
        private bool isUnknownController;
        /// <summary>
        /// Set on the first nonzero mapped axis or pressed mapped button; FillData passes it on.
        /// </summary>
        private bool hasReceivedInput;
        private bool isDisposed;

        #endregion

        #region Public Properties

        [CustomObfuscation(rename = false)]
        public int rewiredId { get { return _rewiredId; } set { _rewiredId = value; } }
        [CustomObfuscation(rename = false)]
        public int inputManagerId { get { return _inputManagerId; } set { _inputManagerId = value; } }
        /// <summary>
        /// Falls back to the device's product name when the map's name is "Unknown Controller".
        /// </summary>
        [CustomObfuscation(rename = false)]
        public string name { get { return ControllerName != "Unknown Controller" ? ControllerName : SourceJoystick.productName; } }
        [CustomObfuscation(rename = false)]
        public long? systemId { get { return (long)_systemId; } }
        [CustomObfuscation(rename = false)]
        public int unityId { get { return 0; } }
        /// <summary>
        /// Empty once the device is gone; persistentGuid reports the same value.
        /// </summary>
        [CustomObfuscation(rename = false)]
        public Guid instanceGuid { get { return IsActive ? SourceJoystick.DeviceGuid : Guid.Empty; } }
        [CustomObfuscation(rename = false)]
        public Guid persistentGuid { get { return instanceGuid; } }
        [CustomObfuscation(rename = false)]
        public Rewired.Controller.Extension extension { get { return IsActive ? SourceJoystick.extension : null; } }

        /// <summary>
        /// False after disposal or once the device reports itself unavailable; many members return
        /// early when it is false.
        /// </summary>
        public bool IsActive
        {
            get
            {
                return !isDisposed && SourceJoystick != null && SourceJoystick.isAvailable;
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Order matters: Original counts and ids are set before LoadHardwareMap because
        /// CreateHardwareInfo reads them; the map then replaces AxisCount and ButtonCount, and
        /// CreateSimpleButtons and InitializeAxisZeros read the map, so they come last.
        /// </summary>
        public ManagedJoystick(HidController joystick, int hardwareIndex, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager) {
            SourceJoystick = joystick;
            getHardwareJoystickMapFunction = getHardwareJoystickMap_InputManager;
            this.StickCount = joystick.joystickType == ToggleState.Off ? ((HidAxisJoystick)joystick).stickCount : 0;
            this.AxisCount = joystick.axisCount;
            this.ButtonCount = joystick.buttonCount;
            this.OriginalAxisCount = this.AxisCount;
            this.OriginalButtonCount = this.ButtonCount;
            this.HatCount = joystick.hatCount;
            // -1 marks unassigned; id passes treat any value of 0 or more as taken.
            this._inputManagerId = -1;
            this._rewiredId = -1;
            this._systemId = joystick.systemId;
            this.HardwareIndex = hardwareIndex;

            LoadHardwareMap();

            this.ControllerGuid = hardwareMap.hardwareMapIdentifier.guid;
            this.ControllerName = hardwareMap.controllerName;
            // An empty GUID from the map marks an unknown controller, which later gets generic
            // hats from CreateUnknownControllerHats.
            this.isUnknownController = ControllerGuid == Guid.Empty;

            this.Sticks = new StickState[StickCount];

            switch(joystick.joystickType) {
                case ToggleState.Off:
                    for(int i = 0; i < StickCount; i++) {
                        Sticks[i] = new StickState(((HidAxisJoystick)joystick).GetStick(i));
                    }
                    this.AxisValues = new float[0];
                    this.HatValues = new int[0];
                    ArrayTools.Fill(this.AxisValues, -1.0f);
                    break;
                case ToggleState.On:
                    // Driver devices keep flat arrays sized by the device's own counts.
                    this.AxisValues = new float[OriginalAxisCount];
                    this.HatValues = new int[HatCount];
                    break;
                default:
                    throw new NotSupportedException();
            }

            // Raw buttons use the hardware count, mapped buttons and axes the map's count.
            this.Buttons = CreatePressureButtons(OriginalButtonCount);
            this.SimpleButtons = CreateSimpleButtons(ButtonCount);
            this.AxisRawValues = new float[AxisCount];
            this.axisHasBeenPressed = new bool[AxisCount];

            InitializeAxisZeros();
        }

        ~ManagedJoystick()
        {
            // Only marks the joystick disposed.
            DisposeInternal(false);
        }

        #endregion

        #region Public Members

        [CustomObfuscation(rename = false)]
        public void SetVibration(float amount, int motorIndex)
        {
            if(!IsActive) return;
            if(SourceJoystick == null) return;
            if(!SourceJoystick.supportsVibration) return;
            SourceJoystick.SetVibration(motorIndex, amount, false);
        }

        [CustomObfuscation(rename = false)]
        public void StopVibration()
        {
            if(!IsActive) return;
            if(SourceJoystick == null) return;
            if(!SourceJoystick.supportsVibration) return;
            SourceJoystick.StopVibration();
        }

        /// <summary>
        /// Scores how well other can stand in for this joystick: 0 when this one is inactive, 2
        /// when both share a rewiredId, otherwise 2 if other's device Matches this one's with the
        /// given flag and 0 if not. Example: a new joystick with id -1 against a previous one with
        /// id 3 scores 2 only through Matches.
        /// </summary>
        public int GetMatchScore(ManagedJoystick other, bool exact)
        {
            if(!this.IsActive) return 0;
            if(other._rewiredId != this._rewiredId)
            {
                return other.SourceJoystick.Matches(this.SourceJoystick, exact)
                    ? 2 : 0;
            }
            return 2;
        }

        /// <summary>
        /// Applies one queued native value to raw state. stickIndex is checked for every kind,
        /// buttons included; a bad index or an axis the stick lacks throws. StickState is a class,
        /// so writing through the local stick updates the stored state.
        /// </summary>
        public void SetElementValue(StickElementKind kind, int stickIndex, int elementIndex, int value, float timestamp)
        {
            if(!this.IsActive)
            {
                return;
            }
            if(stickIndex < 0 || stickIndex >= this.StickCount)
            {
                throw new ArgumentOutOfRangeException("stickIndex");
            }
            StickState stick = this.Sticks[stickIndex];
            switch(kind)
            {
                case StickElementKind.XAxis:
                    if(!stick.HasXAxis) throw new Exception("Stick " + stickIndex + " has no X-Axis but a value was assigned to it!");
                    stick.XAxis = new TimestampedValue(value, timestamp);
                    return;
                case StickElementKind.YAxis:
                    if(!stick.HasYAxis) throw new Exception("Stick " + stickIndex + " has no Y-Axis but a value was assigned to it!");
                    stick.YAxis = new TimestampedValue(value, timestamp);
                    return;
                case StickElementKind.Axis:
                    stick.SetAxis(elementIndex, value, timestamp);
                    return;
                case StickElementKind.Hat:
                    stick.SetHatValue(elementIndex, value, timestamp);
                    return;
                case StickElementKind.Button:
                    SetButtonValue(elementIndex, value, timestamp);
                    return;
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Carries ids and input state over from a previous joystick for the same device. Each
        /// array copies only the shorter length, so a device whose counts changed keeps the overlap
        /// and leaves the rest at defaults. Example: 12 buttons here and 10 in source copies
        /// buttons 0 to 9 and leaves 10 and 11 untouched.
        /// </summary>
        public void CopyStateFrom(ManagedJoystick source)
        {
            if(!this.IsActive) return;
            if(source == null) return;

            // Core data
            this._inputManagerId = source._inputManagerId;
            this._rewiredId = source._rewiredId;

            // Button values
            int num = MathTools.Min(this.Buttons.Length, source.Buttons.Length);
            for (int i = 0; i < num; ++i)
            {
                this.Buttons[i].CopyFrom(source.Buttons[i]);
            }

            // Stick values
            num = MathTools.Min(this.Sticks.Length, source.Sticks.Length);
            for (int i = 0; i < num; ++i)
            {
                this.Sticks[i].CopyFrom(source.Sticks[i]);
            }

            // Axis values
            num = MathTools.Min(this.AxisValues.Length, source.AxisValues.Length);
            for (int i = 0; i < num; ++i)
            {
                this.AxisValues[i] = source.AxisValues[i];
            }

            // Hat values
            num = MathTools.Min(this.HatValues.Length, source.HatValues.Length);
            for (int i = 0; i < num; ++i)
            {
                this.HatValues[i] = source.HatValues[i];
            }

            // Mapped button values
            num = MathTools.Min(this.SimpleButtons.Length, source.SimpleButtons.Length);
            for (int i = 0; i < num; ++i)
            {
                this.SimpleButtons[i].CopyFrom(source.SimpleButtons[i]);
            }

            // Mapped axis values
            num = MathTools.Min(this.AxisRawValues.Length, source.AxisRawValues.Length);
            for (int i = 0; i < num; ++i)
            {
                this.AxisRawValues[i] = source.AxisRawValues[i];
            }

            // Axis has been pressed
            num = MathTools.Min(this.axisHasBeenPressed.Length, source.axisHasBeenPressed.Length);
            for (int i = 0; i < num; ++i)
            {
                this.axisHasBeenPressed[i] = source.axisHasBeenPressed[i];
            }

            this.hasReceivedInput = source.hasReceivedInput;
        }

        /// <summary>
        /// Points each raw button's loop data at the current update loop; Update calls this before
        /// queued events are applied.
        /// </summary>
        public void SetUpdateLoop2(UpdateLoopType updateLoop)
        {
            if(!this.IsActive) return;
            for (int i = 0; i < this.OriginalButtonCount; ++i)
            {
                if (this.Buttons[i] == null)
                {
                    continue;
                }
                this.Buttons[i].SetUpdateLoop3(updateLoop);
            }
        }

        [CustomObfuscation(rename = false)]
        public void Update()
        {
            if(!IsActive)
            {
                return;
            }
            this.SourceJoystick.Update();
            if(SourceJoystick.joystickType == ToggleState.On)
            {
                this.UpdateFromDriver();
            }
            this.UpdateAxes();
            this.UpdateButtons();
        }

        /// <summary>
        /// Ends the frame for the device and clears each raw button's flag for this frame.
        /// </summary>
        public void FinishUpdate()
        {
            if(!this.IsActive)
            {
                return;
            }
            this.SourceJoystick.UpdateFinished();
            for(int i = 0; i < this.OriginalButtonCount; ++i)
            {
                if (this.Buttons[i] == null)
                {
                    continue;
                }
                this.Buttons[i].ClearWasTrueThisFrame();
            }
        }

        [CustomObfuscation(rename = false)]
        public void FillData(ControllerDataUpdater dataUpdater)
        {
            if(!IsActive) return;
            if(this.AxisCount != dataUpdater.axisCount || this.ButtonCount != dataUpdater.buttonCount)
            {
                throw new Exception("This controller signature does not match the data object!");
            }
            // Axes
            for(int i = 0; i < this.AxisCount; ++i)
            {
                dataUpdater.axisValues[i] = this.AxisRawValues[i];
                dataUpdater.axisHasBeenPressedOSXLinux[i] = this.axisHasBeenPressed[i];
            }

            // Buttons
            for(int i = 0; i < this.ButtonCount; ++i)
            {
                if(this.SimpleButtons[i].IsPressureSensitive)
                {
                    dataUpdater.buttonPressureValues[i] = this.SimpleButtons[i].Pressure;
                }
                else
                {
                    dataUpdater.buttonValues[i] = this.SimpleButtons[i].Pressure > 0 ? true : false;
                }
            }
            
            if(this.hasReceivedInput && !dataUpdater.hasReceivedInput)
            {
                dataUpdater.hasReceivedInput = true;
            }
        }

        /// <summary>
        /// Null when inactive; LoadHardwareMap uses this to describe the device to the map lookup.
        /// </summary>
        public BridgedControllerHWInfo CreateHardwareInfo()
        {
            if(!IsActive) return null;
            BridgedControllerHWInfo ret = new BridgedControllerHWInfo();
            this.FillHardwareInfo(ret);
            return ret;
        }

        [CustomObfuscation(rename = false)]
        public BridgedController ToBridgedController()
        {
            if(!IsActive) return null;
            BridgedController ret = new BridgedController();
            this.FillHardwareInfo(ret);
            return ret;
        }

        [CustomObfuscation(rename = false)]
        public ControllerDisconnectedEventArgs ToControllerDisconnectedEventArgs()
        {
            // Needs only the rewiredId, so it works after the device is gone.
            return new ControllerDisconnectedEventArgs(this._rewiredId);
        }

        public void Dispose()
        {
            DisposeInternal(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Ascending by inputManagerId; the final sort in AssignJoystickIds.
        /// </summary>
        public static int CompareByInputManagerId(ManagedJoystick a, ManagedJoystick b)
        {
            if (a._inputManagerId < b._inputManagerId) return -1;
            if (a._inputManagerId > b._inputManagerId) return 1;
            return 0;
        }

        /// <summary>
        /// Ascending by HardwareIndex; the first sort in AssignJoystickIds.
        /// </summary>
        public static int CompareByHardwareIndex(ManagedJoystick a, ManagedJoystick b)
        {
            if (a.HardwareIndex < b.HardwareIndex) return -1;
            if (a.HardwareIndex > b.HardwareIndex) return 1;
            return 0;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Only marks the joystick disposed, which makes IsActive false; repeat calls return early.
        /// </summary>
        protected virtual void DisposeInternal(bool disposing)
        {
            if (isDisposed) return;
            isDisposed = true;
        }

        /// <summary>
        /// Index is a hardware button index checked against OriginalButtonCount; out of range
        /// throws.
        /// </summary>
        private void SetButtonValue(int hardwareButtonIndex, int value, float timestamp)
        {
            if(!this.IsActive) return;
            if (hardwareButtonIndex < 0 || hardwareButtonIndex >= this.OriginalButtonCount)
            {
                throw new ArgumentOutOfRangeException("hardwareButtonIndex");
            }
            this.Buttons[hardwareButtonIndex].SetPressure(value, timestamp, true);
        }

        /// <summary>
        /// Maps each hardware-map axis into AxisRawValues, reading stick states for a platformOsx
        /// map and driver arrays for a platformInternalDriver map; any other platform throws. A map
        /// listing more axes than AxisCount throws; fewer leaves the remaining values as they were.
        /// </summary>
        void UpdateAxes() // Refresh Values from hardware
        {
            if(this.AxisCount <= 0) return;
            InputPlatform platform = hardwareMap.map.platform;
            if(platform == platformOsx)
            {
                HardwareJoystickMap.Platform_OSX_Base.Axis[] axes = ((HardwareJoystickMap.Platform_OSX_Base)hardwareMap.map).Axes_orig;
                if(axes == null) return;
                for(int i = 0; i < axes.Length; i++)
                {
                    if(i >= this.AxisCount)
                    {
                        throw new Exception("Number of axes in hardware map does not match number of axes found in controller!");
                    }
                    float value = GetOsxAxisValue(axes[i]);
                    this.AxisRawValues[i] = value;
                    if(!this.axisHasBeenPressed[i] && value != 0.0f) this.axisHasBeenPressed[i] = true;
                    if(!hasReceivedInput && value != 0.0f) hasReceivedInput = true;
                }
            }
            else if(platform == platformInternalDriver)
            {
                HardwareJoystickMap.Platform_InternalDriver_Base.Axis[] axesCustom = ((HardwareJoystickMap.Platform_InternalDriver_Base)hardwareMap.map).Axes_orig;
                if(axesCustom == null) return;
                for(int i = 0; i < axesCustom.Length; i++)
                {
                    if(i >= this.AxisCount)
                    {
                        throw new Exception("Number of axes in hardware map does not match number of axes found in controller!");
                    }
                    float value = GetCustomAxisValue(axesCustom[i]);
                    this.AxisRawValues[i] = value;
                    if(!this.axisHasBeenPressed[i] && value != 0.0f) this.axisHasBeenPressed[i] = true;
                    if(!hasReceivedInput && value != 0.0f) hasReceivedInput = true;
                }
            }
            else throw new ArgumentNullException();
        }

        /// <summary>
        /// Same shape as UpdateAxes for buttons: OSX mappings give a pressure from 0 to 1, driver
        /// mappings give 1 or 0.
        /// </summary>
        void UpdateButtons() // Refresh Values from hardware
        {
            if(this.ButtonCount <= 0) return;
            InputPlatform platform = hardwareMap.map.platform;
            if(platform == platformOsx)
            {
                HardwareJoystickMap.Platform_OSX_Base.Button[] buttons = ((HardwareJoystickMap.Platform_OSX_Base)hardwareMap.map).Buttons_orig;
                if(buttons == null) return;
                for(int i = 0; i < buttons.Length; i++)
                {
                    if(i >= this.ButtonCount)
                    {
                        throw new Exception("Number of buttons in hardware map does not match number of buttons found in controller!");
                    }
                    SimpleButtons[i].Pressure = GetOsxButtonValue(buttons[i]);
                    if(!hasReceivedInput && SimpleButtons[i].Pressure > 0.0f) hasReceivedInput = true;
                }
            }
            else if(platform == platformInternalDriver)
            {
                HardwareJoystickMap.Platform_InternalDriver_Base.Button[] buttonsCustom = ((HardwareJoystickMap.Platform_InternalDriver_Base)hardwareMap.map).Buttons_orig;
                if(buttonsCustom == null) return;
                for(int i = 0; i < buttonsCustom.Length; i++)
                {
                    if(i >= this.ButtonCount)
                    {
                        throw new Exception("Number of buttons in hardware map does not match number of buttons found in controller!");
                    }
                    SimpleButtons[i].Pressure = GetCustomButtonValue(buttonsCustom[i]) ? 1.0f : 0.0f;
                    if(!hasReceivedInput && SimpleButtons[i].Pressure > 0.0f) hasReceivedInput = true;
                }
            }
            else throw new ArgumentNullException();
        }

        /// <summary>
        /// Computes one mapped axis from an OSX map element. Axis sources read a stick axis; button
        /// sources give the button's pressure, negated when the contribution is Negative; hat
        /// sources turn the hat angle into -1, 0 or 1 on the chosen direction. Null elements,
        /// unknown sources and out-of-range indices read 0.
        /// </summary>
        float GetOsxAxisValue(HardwareJoystickMap.Platform_OSX_Base.Axis axis)
        {
            if(axis == null) return 0.0f;

            if(axis.sourceType == HardwareElementSourceTypeWithHat.Axis) // Axis Mapping
            {
                if(axis.sourceAxis == osxAxisNone) return 0.0f;
                StickState stick = GetStick(axis.sourceStick);
                if(stick == null) return 0.0f;
                return GetStickAxisValue(stick, axis.sourceAxis, axis.sourceOtherAxis);
            }
            else if(axis.sourceType == HardwareElementSourceTypeWithHat.Button) // Button Axis Mapping
            {
                int buttonId = axis.sourceButton;
                if(buttonId < 0 || buttonId >= this.OriginalButtonCount) return 0.0f;
                // Besides the hardware count, indices from 128 up also read 0.
                if(buttonId >= 128) return 0.0f;
                float value = Buttons[buttonId].Pressure;
                if(MathTools.Approximately(value, 0.0f)) return 0.0f;
                if(axis.buttonAxisContribution == Pole.Negative) value *= -1.0f;
                return value;
            }
            else if(axis.sourceType == HardwareElementSourceTypeWithHat.Hat) // Hat Axis Mappings
            {
                StickState stick = GetStick(axis.sourceStick);
                if(stick == null) return 0.0f;
                int hatId = axis.sourceHat;
                if(hatId < 0 || hatId >= stick.HatCount) return 0.0f;
                // Hats at index 4 and above also read 0.
                if(hatId >= 4) return 0.0f;

                int hatValue = stick.HatStates[hatId].Value;
                if(hatValue < 0) return 0.0f;

                float amount = axis.sourceHatDirection == hatAxisHorizontal
                    ? GetHatAxisValue(hatValue, hatAxisHorizontal)
                    : GetHatAxisValue(hatValue, hatAxisVertical);

                // Range filter: Positive keeps only amounts of 0 or more, Full keeps all, any
                // other range keeps only 0 or less. Example: amount -1 with Positive returns 0.
                if(axis.sourceHatRange == AxisRange.Positive)
                {
                    if(amount < 0.0f) return 0.0f;
                }
                else if(axis.sourceHatRange != AxisRange.Full)
                {
                    if(amount > 0.0f) return 0.0f;
                }

                // Inversion comes after the range filter, so an inverted Positive range yields 0
                // or -1.
                if(axis.invert) amount *= -1.0f;
                return amount;
            }
            else
            {
                return 0.0f;
            }
        }

        /// <summary>
        /// X and Y read the stick's main axes through RawToAxisValue; Other reads AxisStates at
        /// otherAxis, with indices from 14 up reading 0.
        /// </summary>
        float GetStickAxisValue(StickState stick, Rewired.Platforms.OSXAxis axisType, int otherAxis)
        {
            if(stick == null) return 0.0f;
            switch(axisType)
            {
                case osxAxisX:
                    return RawToAxisValue(stick.XAxis.Value);
                case osxAxisY:
                    return RawToAxisValue(stick.YAxis.Value);
                case osxAxisOther:
                    if(otherAxis < 0 || otherAxis >= stick.AxisCount) return 0.0f;
                    if(otherAxis >= 14) return 0.0f;
                    return RawToAxisValue(stick.AxisStates[otherAxis].Value);
                default:
                    return 0.0f;
            }
        }

        /// <summary>
        /// Computes one mapped button's pressure from an OSX map element; null elements and unknown
        /// sources read 0.
        /// </summary>
        float GetOsxButtonValue(HardwareJoystickMap.Platform_OSX_Base.Button button)
        {
            if(button == null)
            {
                return 0.0f;
            }
            if(button.sourceType == HardwareElementSourceTypeWithHat.Button)
            {
                // Suppression is checked first: any listed hardware button pressed forces 0.
                if(button.ignoreIfButtonsActive)
                {
                    for(int i = 0; i < button.ignoreIfButtonsActiveButtons.Length; i++)
                    {
                        if(this.Buttons[button.ignoreIfButtonsActiveButtons[i]].IsPressed)
                        {
                            return 0.0f; // An ignored button is active, so return 0.0f
                        }
                    }
                }

                // Chord: 1 only if every required button is pressed; an empty list gives 0 because
                // requiredPressed stays false.
                if(button.requireMultipleButtons)
                {
                    bool requiredPressed = false;
                    for(int i = 0; i < button.requiredButtons.Length; i++)
                    {
                        if(!Buttons[button.requiredButtons[i]].IsPressed)
                        {
                            return 0.0f; // A required button was not pressed, so return 0.0f
                        }
                        requiredPressed = true;
                    }
                    if(requiredPressed) return 1.0f;
                    return 0.0f;
                }

                int bId = button.sourceButton;
                if(bId < 0 || bId >= this.OriginalButtonCount) return 0.0f;
                if(bId >= 128) return 0.0f;
                return Buttons[bId].Pressure;
            }
            else if(button.sourceType == HardwareElementSourceTypeWithHat.Axis)
            {
                if(button.sourceAxis == osxAxisNone) return 0.0f;
                StickState stick = GetStick(button.sourceStick);
                if(stick == null) return 0.0f;
                float val = GetStickAxisValue(stick, button.sourceAxis, button.sourceOtherAxis);
                // Dead zone first, then pole: Positive passes only nonnegative values, Negative
                // only nonpositive. Example: -0.5 with dead zone 0.2 and pole Negative gives 1;
                // -0.1 gives 0.
                if(MathTools.Abs(val) <= button.axisDeadZone) return 0.0f;
                if(button.sourceAxisPole == Pole.Positive)
                {
                    if(val < 0.0f) return 0.0f;
                }
                else
                {
                    if(val > 0.0f) return 0.0f;
                }
                return 1.0f;
            }
            else if(button.sourceType == HardwareElementSourceTypeWithHat.Hat)
            {
                StickState stick = GetStick(button.sourceStick);
                if(stick == null) return 0.0f;
                int hatId = button.sourceHat;
                if(hatId < 0 || hatId >= stick.HatCount) return 0.0f; // the hat is not in this controller; return 0.0f
                if(hatId >= 4) return 0.0f;
                int hatValue = stick.HatStates[hatId].Value;
                // The mapped direction indexes hatDirectionSteps; the step, not the index, goes to
                // GetHatButtonValue.
                int direction = (int)button.sourceHatDirection;
                if(direction < 0 || direction >= hatDirectionSteps.Length) return 0.0f;
                return this.GetHatButtonValue(hatValue, hatDirectionSteps[direction], button.sourceHatType);
            }
            else
            {
                return 0.0f;
            }
        }

        /// <summary>
        /// Returns 1 when hat angle value lies in direction dir, angles being in units where 4500
        /// is one 45-degree step and 36000 a full turn. Quadrant mapping accepts anything strictly
        /// within 9000 of dir's angle, so neighbouring diagonals count too; pure mapping demands
        /// the exact angle. Example: dir 2 (m 9000) in quadrant mode accepts 4500 and 13500 but not
        /// 0 or 18000.
        /// </summary>
        float GetHatButtonValue(int value, int dir, Rewired.Data.Mapping.HatType type)
        {
            if(value < 0) return 0.0f;

            if(hardwareMap.isUnknownController)
            {
                // The helper takes type by reference and may change it; a false result reads 0.
                if(InputTools.HandleForced4WayHatsOnUnknownControllers(dir, ref type) == false)
                {
                    return 0.0f;
                }
            }

            int m = 4500 * dir;
            int wrapThreshold;
            int tolerance;
            if(type == pureHatType) // "Pure" hat mapping
            {
                if(value != m) return 0.0f;
                wrapThreshold = 31500;
                tolerance = 4500;
            }
            else // 8-way "Quadrant" hat mapping (default)
            {
                wrapThreshold = 27000;
                tolerance = 9000;
            }
            // Handle angles near the top since the range wraps around at 36000
            if(dir == 0 && value > wrapThreshold) value -= 36000;
            return value < m + tolerance && value > m - tolerance ? 1.0f : 0.0f;
        }

        /// <summary>
        /// Same test as GetHatButtonValue returned as a bool, without the unknown-controller step;
        /// driver-path buttons use it.
        /// </summary>
        bool IsHatDirectionActive(int value, int dir, Rewired.Data.Mapping.HatType type)
        {
            if(value < 0) return false;

            int m = 4500 * dir;
            int wrapThreshold;
            int tolerance;
            if(type == pureHatType)
            {
                if(value != m) return false;
                wrapThreshold = 31500;
                tolerance = 4500;
            }
            else
            {
                wrapThreshold = 27000;
                tolerance = 9000;
            }
            if(dir == 0 && value > wrapThreshold) value -= 36000;
            return value < m + tolerance && value > m - tolerance;
        }

        /// <summary>
        /// Turns a hat angle into -1, 0 or 1 on one direction, negative angles giving 0. Vertical:
        /// above 27000 or below 9000 gives 1, strictly between gives -1, exactly 9000 or 27000
        /// gives 0. Horizontal: strictly between 0 and 18000 gives 1, above 18000 gives -1, 0 and
        /// 18000 give 0. Example: 4500 gives 1 both ways; 22500 gives -1 both ways.
        /// </summary>
        float GetHatAxisValue(int val, Rewired.Data.Mapping.AxisDirection dir)
        {
            if(val < 0) return 0.0f;
            if(dir == hatAxisVertical)
            {
                if(val > 27000 || val < 9000) return 1.0f;
                if(val < 27000 && val > 9000) return -1.0f;
                return 0.0f;
            }
            else
            {
                if(val > 0 && val < 18000) return 1.0f;
                if(val > 18000) return -1.0f;
                return 0.0f;
            }
        }

        /// <summary>
        /// Scales a raw value by 1/65536 and clamps to the range -1 to 1. Example: -32768 gives
        /// -0.5; 100000 gives 1.
        /// </summary>
        float RawToAxisValue(int val)
        {
            if(val == 0) return 0.0f;
            return MathTools.Clamp((MathTools.Abs(val) / 65536.0f * MathTools.Sign((float)val)), -1.0f, 1.0f);
        }

        /// <summary>
        /// Null for out-of-range indices and for index 4 and above, which callers treat as 0.
        /// </summary>
        StickState GetStick(int index)
        {
            if(index < 0 || index >= this.StickCount || index >= 4) return null;
            return Sticks[index];
        }

        /// <summary>
        /// Each raw button asks the device whether that hardware button is pressure sensitive.
        /// </summary>
        PressureButtonState[] CreatePressureButtons(int num)
        {
            PressureButtonState[] a = new PressureButtonState[num];
            for(int i = 0; i < num; i++)
            {
                a[i] = new PressureButtonState(this.SourceJoystick.IsButtonPressureSensitive(i));
            }
            return a;
        }

        /// <summary>
        /// A mapped button is pressure sensitive only on an OSX map, when it reads a single
        /// hardware button within range that the device reports as pressure sensitive; chords, axis
        /// and hat sources and non-OSX maps give plain buttons.
        /// </summary>
        SimpleButtonState[] CreateSimpleButtons(int num)
        {
            SimpleButtonState[] a = new SimpleButtonState[num];
            HardwareJoystickMap.Platform_OSX_Base p = hardwareMap.map as HardwareJoystickMap.Platform_OSX_Base;
            HardwareJoystickMap.Platform_OSX_Base.Button button;
            bool isPressureSensitive;
            for(int i = 0; i < num; i++)
            {
                if(p != null)
                {
                    button = p.Buttons_orig[i];
                    isPressureSensitive = false;
                    if(button != null &&
                        button.sourceType == HardwareElementSourceTypeWithHat.Button &&
                        !button.requireMultipleButtons &&
                        button.sourceButton >= 0 &&
                        button.sourceButton < this.OriginalButtonCount)
                    {
                        isPressureSensitive = this.SourceJoystick.IsButtonPressureSensitive(button.sourceButton);
                    }
                    a[i] = new SimpleButtonState(isPressureSensitive);
                }
                else
                {
                    a[i] = new SimpleButtonState(false);
                }
            }
            return a;
        }

        /// <summary>
        /// For calibrated OSX axis mappings, seeds the source stick axis with the map's axisZero
        /// scaled by 65536, so an axis that has not reported yet reads its rest value. Example:
        /// axisZero -1 stores -65536, which RawToAxisValue turns into -1; the int cast truncates
        /// toward zero.
        /// </summary>
        private void InitializeAxisZeros()
        {
            if(this.AxisCount <= 0) return;
            if(hardwareMap.map.platform != platformOsx) return;
            HardwareJoystickMap.Platform_OSX_Base.Axis[] axes = ((HardwareJoystickMap.Platform_OSX_Base)hardwareMap.map).Axes_orig;
            if(axes == null) return;
            for(int i = 0; i < axes.Length; i++)
            {
                HardwareJoystickMap.Platform_OSX_Base.Axis axis = axes[i];
                if(axis == null) continue;
                if(axis.sourceType != HardwareElementSourceTypeWithHat.Axis || !axis.calibrateAxis) continue;
                StickState stick = GetStick(axis.sourceStick);
                if(stick == null) continue;
                int zeroValue = (int)(axis.axisZero * 65536f);
                float timestamp = ReInput.realTime;
                switch(axis.sourceAxis)
                {
                    case osxAxisX:
                        stick.XAxis = new TimestampedValue(zeroValue, timestamp);
                        break;
                    case osxAxisY:
                        stick.YAxis = new TimestampedValue(zeroValue, timestamp);
                        break;
                    case osxAxisOther:
                        if(axis.sourceOtherAxis < 0 || axis.sourceOtherAxis >= stick.AxisCount) break;
                        stick.AxisStates[axis.sourceOtherAxis] = new TimestampedValue(zeroValue, timestamp);
                        break;
                }
            }
        }

        /// <summary>
        /// Looks up the map from this joystick's hardware info and takes the map's axis and button
        /// counts as the mapped counts; a null map logs an error and leaves the counts as they
        /// were.
        /// </summary>
        private void LoadHardwareMap()
        {
            hardwareMap = getHardwareJoystickMapFunction(CreateHardwareInfo());
            if(hardwareMap == null)
            {
                Logger.LogError("Default hardware map not found!");
                return;
            }
            this.AxisCount = hardwareMap.axisCount;
            this.ButtonCount = hardwareMap.buttonCount;
        }

        /// <summary>
        /// Copies the driver's current axes, buttons and hat angles into the raw arrays; does
        /// nothing unless the device is a HidJoystickDriver. Buttons are set without a timestamp,
        /// writing the current loop data directly.
        /// </summary>
        private void UpdateFromDriver()
        {
            HidJoystickDriver dev = this.SourceJoystick as HidJoystickDriver;
            if(dev == null)
            {
                return;
            }
            for(int i = 0; i < this.OriginalAxisCount; i++)
            {
                this.AxisValues[i] = dev.GetAxisValue(i);
            }
            for(int i = 0; i < this.OriginalButtonCount; i++)
            {
                this.Buttons[i].SetPressure(dev.GetButtonValue(i) ? 1 : 0, 0f, false);
            }
            for(int i = 0; i < this.HatValues.Length; i++)
            {
                this.HatValues[i] = dev.GetHatValue(i);
            }
        }

        /// <summary>
        /// Driver-path counterpart of GetOsxAxisValue. Axis sources pass the driver value through
        /// unchanged; button sources give 1 while pressed, or -1 for any contribution other than
        /// Positive; hat sources share the OSX range and invert handling. Axis indices from 56 and
        /// button indices from 256 read 0.
        /// </summary>
        float GetCustomAxisValue(HardwareJoystickMap.Platform_InternalDriver_Base.Axis axis)
        {
            HardwareJoystickMap.Platform_Custom.Element element = (HardwareJoystickMap.Platform_Custom.Element)axis;
            if(element.sourceType == customSourceAxis)
            {
                int axisId = element.sourceAxis;
                if(axisId < 0 || axisId >= this.OriginalAxisCount) return 0.0f;
                if(axisId >= 56) return 0.0f;
                return GetDriverAxisValue(axisId);
            }
            else if(element.sourceType == customSourceButton)
            {
                int buttonId = element.sourceButton;
                if(buttonId < 0 || buttonId >= this.OriginalButtonCount) return 0.0f;
                if(buttonId >= 256) return 0.0f;
                if(!Buttons[buttonId].IsPressed) return 0.0f;
                if(((HardwareJoystickMap.Platform_Custom.Axis)axis).buttonAxisContribution != Pole.Positive) return -1.0f;
                return 1.0f;
            }
            else if(element.sourceType == customSourceHat)
            {
                int hatId = axis.sourceHat;
                // Unlike the OSX path, hats are indexed across the whole device in HatValues, not
                // per stick.
                if(hatId < 0 || hatId >= this.HatCount) return 0.0f;
                if(hatId >= 4) return 0.0f;
                int hatValue = HatValues[hatId];
                if(hatValue < 0) return 0.0f;

                float amount = axis.sourceHatDirection == hatAxisHorizontal
                    ? GetHatAxisValue(hatValue, hatAxisHorizontal)
                    : GetHatAxisValue(hatValue, hatAxisVertical);

                if(axis.sourceHatRange == AxisRange.Positive)
                {
                    if(amount < 0.0f) return 0.0f;
                }
                else if(axis.sourceHatRange != AxisRange.Full)
                {
                    if(amount > 0.0f) return 0.0f;
                }

                if(((HardwareJoystickMap.Platform_Custom.Axis)axis).invert) amount *= -1.0f;
                return amount;
            }
            return 0.0f;
        }

        float GetDriverAxisValue(int index)
        {
            if(index < 0 || index >= this.OriginalAxisCount) return 0.0f;
            return AxisValues[index];
        }

        /// <summary>
        /// Driver-path counterpart of GetOsxButtonValue giving a bool; unknown sources read false.
        /// An axis source must lie outside the dead zone and on the pole's side. Example: 0.4 with
        /// dead zone 0.25 and pole Positive is true; -0.4 is false.
        /// </summary>
        bool GetCustomButtonValue(HardwareJoystickMap.Platform_InternalDriver_Base.Button button)
        {
            HardwareJoystickMap.Platform_Custom.Element element = (HardwareJoystickMap.Platform_Custom.Element)button;
            if(element.sourceType == customSourceButton)
            {
                int buttonId = element.sourceButton;
                if(buttonId < 0 || buttonId >= this.OriginalButtonCount) return false;
                if(buttonId >= 256) return false;
                return Buttons[buttonId].IsPressed;
            }
            else if(element.sourceType == customSourceAxis)
            {
                int axisId = element.sourceAxis;
                if(axisId < 0 || axisId >= this.OriginalAxisCount) return false;
                if(axisId >= 56) return false;
                float val = GetDriverAxisValue(axisId);
                if(MathTools.Abs(val) <= element.axisDeadZone) return false;
                if(((HardwareJoystickMap.Platform_Custom.Button)button).sourceAxisPole == Pole.Positive)
                {
                    return !(val < 0.0f);
                }
                return !(val > 0.0f);
            }
            else if(element.sourceType == customSourceHat)
            {
                int hatId = button.sourceHat;
                if(hatId < 0 || hatId >= this.HatCount) return false;
                if(hatId >= 4) return false;
                int direction = (int)button.sourceHatDirection;
                if(direction < 0 || direction >= hatDirectionSteps.Length) return false;
                return IsHatDirectionActive(HatValues[hatId], hatDirectionSteps[direction], button.sourceHatType);
            }
            return false;
        }
        
        /// <summary>
        /// Describes the device with hardware counts, not mapped ones; used both for the map lookup
        /// and for host events.
        /// </summary>
        void FillHardwareInfo(BridgedControllerHWInfo ret)
        {
            ret.inputManagerSource = SourceJoystick.inputSource;
            ret.inputSource = ret.inputManagerSource;
            ret.deviceType = joystickDeviceType;
            ret.hardwareIdentifier = SourceJoystick.hardwareIdentifier;
            ret.hardwareAxisCount = this.OriginalAxisCount;
            ret.hardwareButtonCount = this.OriginalButtonCount;
            ret.hardwareHatCount = this.HatCount;
            ret.hw_productName = SourceJoystick.productName;
            ret.hw_productId = SourceJoystick.productId;
            ret.hw_manufacturer = SourceJoystick.manufacturer;
            ret.hw_serialNumber = SourceJoystick.serialNumber;
            ret.hw_vendorId = SourceJoystick.vendorId;
            ret.hw_version = (int)SourceJoystick.version;
            ret.hw_supportsVibration = SourceJoystick.supportsVibration;
            ret.hw_localVibrationMotorCount = SourceJoystick != null ? SourceJoystick.vibrationMotorCount : 0;
        }

        /// <summary>
        /// Adds the game-side map, mapped counts, per-button pressure sensitivity and generic hats
        /// for unknown controllers to the hardware info.
        /// </summary>
        void FillHardwareInfo(BridgedController ret)
        {
            this.FillHardwareInfo((BridgedControllerHWInfo)ret);
            ret.sourceJoystick = this;
            ret.gameHardwareMap = this.hardwareMap.ToGameHardwareControllerMap();
            ret.instanceName = this.SourceJoystick.productName;
            ret.productName = this.SourceJoystick.productName;
            ret.isXInputDevice = false;
            ret.axisCount = this.AxisCount;
            ret.buttonCount = this.ButtonCount;
            ret.isButtonPressureSensitive = new bool[this.ButtonCount];
            for(int i = 0; i < this.ButtonCount; i++)
            {
                ret.isButtonPressureSensitive[i] = this.SimpleButtons[i].IsPressureSensitive;
            }
            ret.unknownControllerHats = this.CreateUnknownControllerHats();
            ret.controllerTypeGuid = this.ControllerGuid;
            ret.controllerExtension = this.extension;
        }

        /// <summary>
        /// Only for unknown controllers: builds 16 hats, each tied to eight consecutive button
        /// indices from 128 upward. Example: hat 0 uses 128 to 135, hat 15 uses 248 to 255.
        /// </summary>
        UnknownControllerHat[] CreateUnknownControllerHats()
        {
            if(!this.isUnknownController) return null;
            UnknownControllerHat[] ret = new UnknownControllerHat[16];
            for(int i = 0; i < 16; i++)
            {
                int buttonMapStart = 128 + (i * 8);
                int[] buttons = new int[8];
                buttons[0] = buttonMapStart;
                buttons[1] = buttonMapStart + 1;
                buttons[2] = buttonMapStart + 2;
                buttons[3] = buttonMapStart + 3;
                buttons[4] = buttonMapStart + 4;
                buttons[5] = buttonMapStart + 5;
                buttons[6] = buttonMapStart + 6;
                buttons[7] = buttonMapStart + 7;
                var hatButtons = new UnknownControllerHat.HatButtons(buttons);
                ret[i] = new UnknownControllerHat(hatButtons);
            }
            return ret;
        }

        #endregion

        #region Private Classes

        /// <summary>
        /// Raw state of one HID stick: main X and Y, extra axes and hats, each with the time of its
        /// last value. AxisStates and HatStates stay null when the stick has none.
        /// </summary>
        public class StickState
        {
            public readonly bool HasXAxis;
            public readonly bool HasYAxis;
            public readonly int AxisCount;
            public readonly int HatCount;

            public TimestampedValue XAxis;
            public TimestampedValue YAxis;
            public readonly TimestampedValue[] AxisStates;
            public readonly HatState[] HatStates;

            #region Public Methods

            public StickState(HidStickData stick)
            {
                this.HasXAxis = stick.xAxisAxis != null;
                this.HasYAxis = stick.yAxisAxis != null;

                this.AxisCount = stick.otherAxisCount;
                this.HatCount = stick.hatCount;

                if(this.AxisCount > 0)
                {
                    this.AxisStates = new TimestampedValue[this.AxisCount];
                }
                if(this.HatCount > 0)
                {
                    this.HatStates = new HatState[this.HatCount];
                    for(int i = 0; i < this.HatCount; i++)
                    {
                        // Hats start at -1, which every hat reader in this class treats as no
                        // direction.
                        this.HatStates[i].Value = -1;
                    }
                }
            }

            /// <summary>
            /// Out-of-range index throws.
            /// </summary>
            public void SetAxis(int index, int value, float time)
            {
                if(index < 0 || index >= this.AxisCount) throw new ArgumentOutOfRangeException("index");
                this.AxisStates[index].Value = value;
                this.AxisStates[index].Timestamp = time;
            }

            public void SetHatValue(int index, int value, float time)
            {
                if(index < 0 || index >= this.HatCount) throw new ArgumentOutOfRangeException("index");
                this.HatStates[index].Value = value;
                this.HatStates[index].Timestamp = time;
            }

            /// <summary>
            /// Copies the shorter length of each array and skips arrays either side lacks.
            /// </summary>
            public void CopyFrom(StickState src)
            {
                if(src == null) return;

                XAxis = src.XAxis;
                YAxis = src.YAxis;
                if(AxisStates != null && src.AxisStates != null)
                {
                    int num = MathTools.Min(AxisStates.Length, src.AxisStates.Length);
                    for(int i = 0; i < num; i++)
                    {
                        AxisStates[i] = src.AxisStates[i];
                    }
                }
                if(HatStates != null && src.HatStates != null)
                {
                    int num = MathTools.Min(HatStates.Length, src.HatStates.Length);
                    for(int i = 0; i < num; i++)
                    {
                        HatStates[i] = src.HatStates[i];
                    }
                }
            }

            #endregion
        }

        /// <summary>
        /// Raw state of one hardware button. The pressed state lives in a ButtonLoopSet with one
        /// value per update loop; Pressure reads PressureValue for pressure-sensitive buttons and 1
        /// or 0 from the current loop's state otherwise.
        /// </summary>
        public class PressureButtonState
        {
            public readonly bool IsPressureSensitive;

            private int rawValue;
            public float PressureValue;
            private ButtonLoopSet buttonLoopSet;

            public float Pressure
            {
                get
                {
                    if(this.IsPressureSensitive) return this.PressureValue;
                    return ((UpdateLoopDataSet<ButtonLoopSet.ButtonData>)this.buttonLoopSet).Current.effectiveValue[0] ? 1.0f : 0.0f;
                }
            }

            public bool IsPressed
            {
                get
                {
                    return ((UpdateLoopDataSet<ButtonLoopSet.ButtonData>)this.buttonLoopSet).Current.effectiveValue[0];
                }
            }

            #region Public Methods

            public PressureButtonState(bool isPressureSensitive)
            {
                this.IsPressureSensitive = isPressureSensitive;
                // Built for the configured update loop with room for one button value.
                this.buttonLoopSet = new ButtonLoopSet(ReInput.UserData.ConfigVars.updateLoop, 1);
            }

            /// <summary>
            /// Pressure-sensitive buttons scale value by 1/65536 into the range 0 to 1 and count as
            /// pressed above 0; others are pressed for any value above 0. Example: 32768 gives
            /// pressure 0.5, pressed. With useTimestamp the loop set records the value with its
            /// time; without it only the current loop's data is set.
            /// </summary>
            public void SetPressure(int value, float timestamp, bool useTimestamp)
            {
                this.rawValue = value;
                bool pressed;
                if(this.IsPressureSensitive)
                {
                    if (value <= 0)
                    {
                        this.PressureValue = 0.0f;
                        pressed = false;
                    }
                    else
                    {
                        this.PressureValue = MathTools.Clamp(value / 65536.0f, 0.0f, 1.0f);
                        pressed = true;
                    }
                }
                else
                {
                    pressed = value > 0;
                    this.PressureValue = pressed ? 1.0f : 0.0f;
                }
                if(useTimestamp)
                {
                    this.buttonLoopSet.SetValue(0, pressed, timestamp);
                }
                else
                {
                    ((UpdateLoopDataSet<ButtonLoopSet.ButtonData>)this.buttonLoopSet).Current.SetValue(0, pressed);
                }
            }

            /// <summary>
            /// Takes raw value, pressure and the loop set from source; null source is ignored.
            /// </summary>
            public void CopyFrom(PressureButtonState source)
            {
                if(source == null) return;
                this.rawValue = source.rawValue;
                this.PressureValue = source.PressureValue;
                this.buttonLoopSet = source.buttonLoopSet;
            }

            public void SetUpdateLoop3(UpdateLoopType updateLoop)
            {
                ((UpdateLoopDataSet<ButtonLoopSet.ButtonData>)this.buttonLoopSet).SetUpdateLoop(updateLoop);
            }

            public void ClearWasTrueThisFrame()
            {
                ((UpdateLoopDataSet<ButtonLoopSet.ButtonData>)this.buttonLoopSet).Current.ClearWasTrueThisFrame();
            }

            #endregion
        }

        /// <summary>
        /// One mapped button: UpdateButtons rewrites Pressure each poll and FillData reads it.
        /// </summary>
        public class SimpleButtonState
        {
            public float Pressure;
            public readonly bool IsPressureSensitive;

            public SimpleButtonState(bool isPressureSensitive)
            {
                this.IsPressureSensitive = isPressureSensitive;
            }

            public void CopyFrom(SimpleButtonState source)
            {
                if(source == null) return;
                Pressure = source.Pressure;
            }
        }

        public struct TimestampedValue
        {
            public int Value;
            public float Timestamp;

            public TimestampedValue(int value, float timestamp)
            {
                Value = value;
                Timestamp = timestamp;
            }
        }

        public struct HatState
        {
            public int Value;
            public float Timestamp;
        }

        #endregion
    }

    /// <summary>
    /// Keeps one record per rewiredId describing a device that has held ids, so a later rebuild can
    /// return the same ids to the same device. Records are removed only as duplicates of a
    /// rewiredId.
    /// </summary>
    private class JoystickRegistry
    {
        #region Public Members

        public List<JoystickRecord> Entries;

        #endregion

        #region Constructors

        public JoystickRegistry() {
            Entries = new List<JoystickRecord>();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Finds the record with this joystick's rewiredId (matchRewiredIdOnly true) and overwrites
        /// all its fields, or adds a new record when none exists. Either way any other record with
        /// the same rewiredId is then removed.
        /// </summary>
        public void UpdateOrAddEntry(ManagedJoystick joystick)
        {
            if (joystick == null)
            {
                return;
            }
            int count = Entries.Count;
            for (int i = 0; i < count; i++)
            {
                if (!Entries[i].IsSameJoystick(joystick, EntryMatchMode.Exact, true)) continue;
                JoystickRecord record = Entries[i];
                record.RewiredId = joystick.rewiredId;
                record.InputManagerId = joystick.inputManagerId;
                record.StickCount = joystick.StickCount;
                record.AxisCount = joystick.OriginalAxisCount;
                record.ButtonCount = joystick.OriginalButtonCount;
                record.HatCount = joystick.HatCount;
                record.Name = joystick.SourceJoystick.productName;
                record.Manufacturer = joystick.SourceJoystick.manufacturer;
                record.SerialNumber = joystick.SourceJoystick.serialNumber;
                record.VendorId = joystick.SourceJoystick.vendorId;
                record.ProductId = joystick.SourceJoystick.productId;
                record.Version = joystick.SourceJoystick.version;
                record.SecondaryId = joystick.SourceJoystick.OSMtCikXkljNhndoBHLaJrcXJvr;
                RemoveDuplicates(joystick.rewiredId, i);
                return;
            }
            this.AddEntry(joystick);
        }

        public void AddEntry(ManagedJoystick joystick)
        {
            JoystickRecord record = new JoystickRecord();
            record.RewiredId = joystick.rewiredId;
            record.InputManagerId = joystick.inputManagerId;
            record.StickCount = joystick.StickCount;
            record.AxisCount = joystick.OriginalAxisCount;
            record.ButtonCount = joystick.OriginalButtonCount;
            record.HatCount = joystick.HatCount;
            record.Name = joystick.SourceJoystick.productName;
            record.Manufacturer = joystick.SourceJoystick.manufacturer;
            record.SerialNumber = joystick.SourceJoystick.serialNumber;
            record.VendorId = joystick.SourceJoystick.vendorId;
            record.ProductId = joystick.SourceJoystick.productId;
            record.Version = joystick.SourceJoystick.version;
            record.SecondaryId = joystick.SourceJoystick.OSMtCikXkljNhndoBHLaJrcXJvr;
            Entries.Add(record);
            RemoveDuplicates(joystick.rewiredId, Entries.Count - 1);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Walking down from the end keeps keepIndex valid: removals above it do not shift it, and
        /// removals below happen after it has been passed.
        /// </summary>
        private void RemoveDuplicates(int rewiredId, int keepIndex)
        {
            for (int i = Entries.Count - 1; i >= 0; i--)
            {
                if (i != keepIndex && Entries[i].RewiredId == rewiredId)
                {
                    Entries.RemoveAt(i);
                }
            }
        }

        #endregion

        public class JoystickRecord
        {
            public int RewiredId;
            public int InputManagerId;
            public int StickCount;
            public int AxisCount;
            public int ButtonCount;
            public int HatCount;
            public string Name;
            public string Manufacturer;
            public string SerialNumber;
            public int VendorId;
            public int ProductId;
            public long Version;
            public long SecondaryId;

            /// <summary>
            /// A shared rewiredId matches at once. Otherwise, unless limited to ids, stick, button,
            /// axis and hat counts must all be equal, then vendor, product, version, name and
            /// manufacturer; Exact also requires the serial number. Any other mode throws.
            /// </summary>
            public bool IsSameJoystick(ManagedJoystick joystick, EntryMatchMode matchMode, bool matchRewiredIdOnly)
            {
                if (joystick.rewiredId == RewiredId) return true;
                if (matchRewiredIdOnly) return false;

                if (StickCount != joystick.StickCount) return false;
                if (ButtonCount != joystick.OriginalButtonCount) return false;
                if (AxisCount != joystick.OriginalAxisCount) return false;
                if (HatCount != joystick.HatCount) return false;

                if (matchMode == EntryMatchMode.Exact)
                {
                    if (VendorId != joystick.SourceJoystick.vendorId) return false;
                    if (ProductId != joystick.SourceJoystick.productId) return false;
                    if (Version != joystick.SourceJoystick.version) return false;
                    if (SerialNumber != joystick.SourceJoystick.serialNumber) return false;
                    if (Name != joystick.SourceJoystick.productName) return false;
                    if (Manufacturer != joystick.SourceJoystick.manufacturer) return false;
                    return true;
                }
                if (matchMode == EntryMatchMode.ByProductInfo)
                {
                    if (VendorId != joystick.SourceJoystick.vendorId) return false;
                    if (ProductId != joystick.SourceJoystick.productId) return false;
                    if (Version != joystick.SourceJoystick.version) return false;
                    if (Name != joystick.SourceJoystick.productName) return false;
                    if (Manufacturer != joystick.SourceJoystick.manufacturer) return false;
                    return true;
                }
                throw new NotSupportedException();
            }
        }

        public enum EntryMatchMode : int
        {
            Exact = 0,
            ByProductInfo = 1
        }
    }

    /// <summary>
    /// One queued element change, reused through a static pool so native callbacks do not allocate
    /// each time. Create takes an instance and fills every field; callers hand it back with
    /// ReturnToPool once it is applied or dropped.
    /// </summary>
    private class PooledJoystickEvent
    {
        public HidDeviceReport Controller;
        public int ElementKind;
        public int StickIndex;
        public int ElementIndex;
        public int Value;
        public float Timestamp;

        private static Rewired.Utils.Classes.Utility.ObjectPool<PooledJoystickEvent> pool;
        private static Func<PooledJoystickEvent> factory;

        /// <summary>
        /// The pool starts with 24 instances and is given no action to run on them.
        /// </summary>
        static PooledJoystickEvent()
        {
            int poolSize = 24;
            if (factory == null)
            {
                factory = new Func<PooledJoystickEvent>(CreateInstance);
            }
            pool = new Rewired.Utils.Classes.Utility.ObjectPool<PooledJoystickEvent>(poolSize, factory, (Action<PooledJoystickEvent>)null);
        }

        private PooledJoystickEvent()
        {
        }

        public static PooledJoystickEvent Create(HidDeviceReport controller, int elementKind, int stickIndex, int elementIndex, int value, float timestamp)
        {
            PooledJoystickEvent evt = pool.Get();
            evt.Controller = controller;
            evt.ElementKind = elementKind;
            evt.StickIndex = stickIndex;
            evt.ElementIndex = elementIndex;
            evt.Value = value;
            evt.Timestamp = timestamp;
            return evt;
        }

        /// <summary>
        /// Null is ignored.
        /// </summary>
        public static void ReturnToPool(PooledJoystickEvent evt)
        {
            if (evt == null)
            {
                return;
            }
            pool.Return(evt);
        }

        private static PooledJoystickEvent CreateInstance()
        {
            return new PooledJoystickEvent();
        }
    }

    /// <summary>
    /// The native int elementKind is cast straight to these values, so their numbers matter.
    /// </summary>
    private enum StickElementKind : int
    {
        XAxis = 0,
        YAxis = 1,
        Axis = 2,
        Hat = 3,
        Button = 4
    }

    #endregion
}
