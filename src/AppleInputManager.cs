/*
 * Combines macOS input managers behind one PlatformInputManager: a HID joystick manager, an Apple
 * Game Controller manager, or both, depending on the configured primary source. The constructor
 * builds the managers and subscribes to their device events. Initialize then creates the
 * JoystickRegistry that those handlers dereference and initializes each manager. Connect,
 * disconnect and info events pass through the registry so subscribers see slot numbers, and
 * UpdateControllerData turns a slot back into the owning manager's id before forwarding.
 */
using Rewired;
using Rewired.Components;
using Rewired.Data;
using Rewired.HID;
using Rewired.Interfaces;
using Rewired.OSX;
using Rewired.Platforms;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;
using Rewired.Utils.Interfaces;
using System;
using UnityEngine;
using Logger = Rewired.Logger;

internal partial class AppleInputManager : PlatformInputManager
{
    /// <summary>
    /// Keyed by an int source id; UpdateControllerData picks an entry by casting the data's
    /// InputSource. Loops walk entries by index in insertion order.
    /// </summary>
    private IndexedDictionary<int, PlatformInputManager> inputManagers;

    /// <summary>
    /// Created in Initialize, not the constructor, so it is null until then.
    /// </summary>
    private JoystickRegistry joystickRegistry;

    /// <summary>
    /// Created once, so GetInputDataUpdateDelegate returns the same delegate on every call.
    /// </summary>
    private Action<int, ControllerDataUpdater> inputDataUpdateDelegate;

    private OSXStandalonePrimaryInputSource primaryInputSource;
    private bool useAppleGameController;
    private PlatformInputManager primaryManager;
    /// <summary>
    /// Passed to each created manager and pumped once per Update, after the managers.
    /// </summary>
    private SystemSleepHelper controllerChangeSink;
    private readonly Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap;
    private readonly Func<int> getNewJoystickId;

    /// <summary>
    /// Counts connected registry entries across all managers.
    /// </summary>
    public override int deviceCount => joystickRegistry.ConnectedCount;

    public override PlatformInputManager primaryInputManager => primaryManager;

    public override IInputSource inputSource => primaryManager.inputSource;

    /// <summary>
    /// Falls back to InputSource.Unity when no primary manager exists.
    /// </summary>
    public override InputSource inputSourceType
    {
        get
        {
            if ((object)primaryManager == null)
            {
                return InputSource.Unity;
            }
            return primaryManager.inputSourceType;
        }
    }

    public AppleInputManager(ConfigVars configVars, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> hardwareJoystickMapProvider, Func<int> joystickIdProvider)
    {
        primaryInputSource = configVars.osx_primaryInputSource;
        useAppleGameController = configVars.GetPlatformVar_useAppleGameController();
        getHardwareJoystickMap = hardwareJoystickMapProvider;
        getNewJoystickId = joystickIdProvider;
        bool gameControllerActive = false;
        controllerChangeSink = new SystemSleepHelper();
        inputManagers = new IndexedDictionary<int, PlatformInputManager>();
        try
        {
            // With HID primary, the game controller manager is tried first, if enabled, and
            // JoystickInput is told whether it started. Its failure here only disables it, and HID
            // setup continues.
            if (primaryInputSource == OSXStandalonePrimaryInputSource.HID)
            {
                if (configVars.GetPlatformVar_useAppleGameController())
                {
                    gameControllerActive = TryInitializeAppleGameController(configVars, false);
                }
                try
                {
                    primaryManager = new JoystickInput(configVars, gameControllerActive, ReInput.GetHardwareJoystickMap_InputManager, ReInput.GetNewJoystickId, controllerChangeSink);
                    inputManagers.Add((int)primaryManager.inputSourceType, primaryManager);
                }
                catch (Exception ex)
                {
                    throw new Exception("Could not initialize primary input manager.\n" + ex);
                }
            }
            else if (primaryInputSource == OSXStandalonePrimaryInputSource.AppleGameController)
            {
                // With the game controller as primary, failure is fatal and there is no HID
                // fallback.
                if (!TryInitializeAppleGameController(configVars, true))
                {
                    throw new Exception("Could not initialize primary input manager.");
                }
                gameControllerActive = true;
            }
            // Every created manager, primary or not, reports devices through these handlers.
            for (int i = 0; i < inputManagers.Count; i++)
            {
                PlatformInputManager platformInputManager = inputManagers[i];
                platformInputManager.DeviceConnectedEvent += OnDeviceConnected;
                platformInputManager.DeviceDisconnectedEvent += OnDeviceDisconnected;
                platformInputManager.UpdateControllerInfoEvent += OnUpdateControllerInfo;
            }
        }
        catch (Exception initException)
        {
            // Managers already created are destroyed before the exception is passed on.
            OnDestroy();
            Logger.LogWarning("Unable to initialize input source!\n" + initException.Message);
            throw;
        }
        inputDataUpdateDelegate = UpdateControllerData;
    }

    [CustomObfuscation(rename = false)]
    public override void Initialize()
    {
        // A fresh registry each call, so calling Initialize again drops all slot history.
        joystickRegistry = new JoystickRegistry();
        for (int i = 0; i < inputManagers.Count; i++)
        {
            inputManagers[i].Initialize();
        }
    }

    [CustomObfuscation(rename = false)]
    public override void Update(UpdateLoopType currentUpdateLoop)
    {
        for (int i = 0; i < inputManagers.Count; i++)
        {
            inputManagers[i].Update(currentUpdateLoop);
        }
        controllerChangeSink.Update();
    }

    [CustomObfuscation(rename = false)]
    public override void OnDestroy()
    {
        // Destroys managers in reverse order of addition. A second call finds an empty list and a
        // null sink and does nothing.
        for (int num = inputManagers.Count - 1; num >= 0; num--)
        {
            inputManagers[num].OnDestroy();
        }
        inputManagers.Clear();
        if (controllerChangeSink != null)
        {
            controllerChangeSink.Dispose();
            controllerChangeSink = null;
        }
    }

    [CustomObfuscation(rename = false)]
    public override Action<int, ControllerDataUpdater> GetInputDataUpdateDelegate()
    {
        return inputDataUpdateDelegate;
    }

    [CustomObfuscation(rename = false)]
    public override void UpdateControllerData(int controllerId, ControllerDataUpdater data)
    {
        // controllerId is a slot. The registry maps it, with data.source, to the manager's id
        // among connected entries, or to -1 when none matches.
        inputManagers.GetValue((int)data.source).UpdateControllerData(joystickRegistry.GetInputManagerIdForSlot(controllerId, data.source, JoystickRegistry.ConnectionState.Connected), data);
    }

    [CustomObfuscation(rename = false)]
    public override void SystemDeviceConnected()
    {
    }

    [CustomObfuscation(rename = false)]
    public override void SystemDeviceDisconnected()
    {
    }

    [CustomObfuscation(rename = false)]
    public override void SetUnityJoystickId(int joystickId, int unityJoystickId)
    {
    }

    [CustomObfuscation(rename = false)]
    public override IUnifiedMouseSource GetUnifiedMouseSource()
    {
        // The first manager in insertion order that offers a mouse source wins; null when none
        // does.
        for (int i = 0; i < inputManagers.Count; i++)
        {
            IUnifiedMouseSource unifiedMouseSource = inputManagers[i].GetUnifiedMouseSource();
            if (unifiedMouseSource != null)
            {
                return unifiedMouseSource;
            }
        }
        return null;
    }

    [CustomObfuscation(rename = false)]
    public override IUnifiedKeyboardSource GetUnifiedKeyboardSource()
    {
        // Same first-match rule as the mouse source.
        for (int i = 0; i < inputManagers.Count; i++)
        {
            IUnifiedKeyboardSource unifiedKeyboardSource = inputManagers[i].GetUnifiedKeyboardSource();
            if (unifiedKeyboardSource != null)
            {
                return unifiedKeyboardSource;
            }
        }
        return null;
    }

    /// <summary>
    /// The registry is updated before the event is raised, so subscribers already see the
    /// SlottedJoystick placed on the controller.
    /// </summary>
    private void OnDeviceConnected(BridgedController controller)
    {
        if (controller != null)
        {
            joystickRegistry.HandleDeviceConnected(controller);
            if (_DeviceConnectedEvent != null)
            {
                _DeviceConnectedEvent(controller);
            }
        }
    }

    /// <summary>
    /// The entry moves to the disconnected list before the event is forwarded.
    /// </summary>
    private void OnDeviceDisconnected(ControllerDisconnectedEventArgs args)
    {
        if (args != null)
        {
            joystickRegistry.HandleDeviceDisconnected(args);
            if (_DeviceDisconnectedEvent != null)
            {
                _DeviceDisconnectedEvent(args);
            }
        }
    }

    /// <summary>
    /// Refreshes the stored id, then re-raises the event with a SlottedJoystick carrying the
    /// device's slot, checking connected before disconnected entries. Devices unknown to the
    /// registry raise nothing.
    /// </summary>
    private void OnUpdateControllerInfo(UpdateControllerInfoEventArgs args)
    {
        if (args == null || args.sourceJoystick == null)
        {
            return;
        }
        joystickRegistry.UpdateInputManagerId(args.sourceJoystick.rewiredId, args.sourceJoystick.inputManagerId);
        JoystickRegistry.ConnectionState state = JoystickRegistry.ConnectionState.Connected;
        int index = joystickRegistry.FindSlotIndex(args.sourceJoystick.rewiredId, state);
        if (index < 0)
        {
            state = JoystickRegistry.ConnectionState.Disconnected;
            index = joystickRegistry.FindSlotIndex(args.sourceJoystick.rewiredId, state);
        }
        if (index >= 0)
        {
            JoystickRegistry.JoystickIdentity identity = joystickRegistry.GetIdentity(index, state);
            if (_UpdateControllerInfoEvent != null)
            {
                _UpdateControllerInfoEvent(new UpdateControllerInfoEventArgs(new SlottedJoystick(args.sourceJoystick, identity.SlotId)));
            }
        }
    }

    /// <summary>
    /// Registers the game controller manager under key 29, and as primary also sets it as
    /// primaryManager. As primary, a failure destroys everything and rethrows. Otherwise it logs,
    /// turns the config flag off so the primary source handles those controllers, and returns
    /// false.
    /// </summary>
    private bool TryInitializeAppleGameController(ConfigVars configVars, bool asPrimary)
    {
        try
        {
            AppleGameControllerInputManager gameControllerManager = new AppleGameControllerInputManager(configVars, getHardwareJoystickMap, getNewJoystickId, Rewired.Platforms.Platform.OSX, controllerChangeSink);
            if (asPrimary)
            {
                primaryManager = gameControllerManager;
            }
            inputManagers.Add(29, gameControllerManager);
            return true;
        }
        catch (Exception)
        {
            if (asPrimary)
            {
                OnDestroy();
                Logger.LogWarning("Unable to initialize GCController!");
                throw;
            }
            Logger.LogWarning("Unable to initialize GCController! GCController controllers will be handled by " + primaryInputSource.ToString() + " instead.");
            configVars.SetPlatformVar_useAppleGameController(false);
            return false;
        }
    }
}
