/*
 * Runs the plug-in's input manager one host frame at a time and mirrors its controllers into the
 * host. The constructor builds the manager with the host's joystick-map and id callbacks and
 * attaches the connect and disconnect handlers. Each Frame advances the run loop and clocks, then
 * updates the manager. OnConnected records the controller and registers a Joystick; OnDisconnected
 * detaches it from players and removes it. Read pulls current values through the manager's update
 * delegate.
 */
using System;
using System.Collections.Generic;
using Rewired;
using Rewired.Data;

/// <summary>
/// The host's part: creates the plug-in's input manager, runs a frame at a time (run loop, Update)
/// and reads each connected controller's values back through the data-update delegate. Each
/// connected controller also gets a host Joystick in ReInput.controllers (axes, then buttons, in
/// map order), which is what the plug-in's controller assigner works on.
/// </summary>
internal sealed class HostLoop : IDisposable
{
    public readonly AppleInputManager Manager;
    public readonly List<BridgedController> Connected = new List<BridgedController>();
    public readonly List<string> Events = new List<string>();

    public HostLoop(ConfigVars config)
    {
        ReInput.configVars = config;
        Manager = new AppleInputManager(config, ReInput.GetHardwareJoystickMap_InputManager, ReInput.GetNewJoystickId);
        // Handlers are attached before Initialize, so any connection it reports reaches
        // OnConnected.
        Manager.DeviceConnectedEvent += OnConnected;
        Manager.DeviceDisconnectedEvent += OnDisconnected;
        Manager.Initialize();
        ReInput.isReady = true;
    }

    public void Frame()
    {
        // The run loop runs first so device callbacks from this frame are already delivered when
        // Update reads them.
        Tick();
        Manager.Update(UpdateLoopType.Update);
    }

    /// <summary>
    /// The start of every host frame: the run loop runs (device callbacks fire) and the clocks advance.
    /// </summary>
    public static void Tick()
    {
        MacStubs.RunLoop.RunOnce();
        ReInput.absFrame++;
        // Fixed 60 Hz step: after 60 frames realTime has advanced by about one second.
        ReInput.realTime += 1.0 / 60.0;
        ReInput.unscaledTime = ReInput.realTime;
    }

    public void Frames(int count)
    {
        for (int i = 0; i < count; i++) Frame();
    }

    public ControllerDataUpdater Read(BridgedController controller)
    {
        // The buffer is sized from the controller's own counts; the delegate fills it for the
        // controller's inputManagerId slot.
        ControllerDataUpdater data = new ControllerDataUpdater(controller.inputManagerSource, controller.axisCount, controller.buttonCount);
        Manager.GetInputDataUpdateDelegate()(controller.sourceJoystick.inputManagerId, data);
        return data;
    }

    public static string Describe(ControllerDataUpdater data)
    {
        string[] axes = new string[data.axisCount];
        for (int i = 0; i < axes.Length; i++) axes[i] = data.axisValues[i].ToString("0.00");
        string buttons = "";
        // One character per button in index order, e.g. three buttons with only the second pressed
        // gives "010".
        for (int i = 0; i < data.buttonCount; i++) buttons += data.buttonValues[i] ? "1" : "0";
        return "axes [" + string.Join(" ", axes) + "] buttons " + buttons;
    }

    public void Dispose()
    {
        Manager.OnDestroy();
        ReInput.controllers.Joysticks.Clear();
        ReInput.isReady = false;
    }

    /// <summary>The host Joystick made for a connected controller.</summary>
    public static Joystick JoystickOf(BridgedController controller)
    {
        // Matches on rewiredId; returns null once the joystick has been removed on disconnect.
        foreach (Joystick joystick in ReInput.controllers.Joysticks) if (joystick.id == controller.sourceJoystick.rewiredId) return joystick;
        return null;
    }

    private static List<ControllerElementIdentifier> Identifiers(ControllerElementType type, int firstId, int count)
    {
        List<ControllerElementIdentifier> list = new List<ControllerElementIdentifier>();
        // Ids run consecutively from firstId, named from the type and index, e.g. "Button 0".
        for (int i = 0; i < count; i++) list.Add(new ControllerElementIdentifier(firstId + i, type + " " + i, type));
        return list;
    }

    private void OnConnected(BridgedController controller)
    {
        Connected.Add(controller);
        // Axes take element ids 0..axisCount-1 and buttons follow, e.g. 4 axes and 12 buttons give
        // axes 0-3 and buttons 4-15.
        ReInput.controllers.Joysticks.Add(new Joystick(controller.sourceJoystick.rewiredId, controller.inputSource, controller.controllerExtension,
            Identifiers(ControllerElementType.Button, controller.axisCount, controller.buttonCount), Identifiers(ControllerElementType.Axis, 0, controller.axisCount), null, null, null));
        Events.Add(string.Format("connected \"{0}\" vendor {1:x4} product {2:x4} rewiredId {3} slot {4} axes {5} buttons {6} hats {7}",
            controller.hw_productName, controller.hw_vendorId, controller.hw_productId, controller.sourceJoystick.rewiredId,
            controller.sourceJoystick.inputManagerId, controller.hardwareAxisCount, controller.hardwareButtonCount, controller.hardwareHatCount));
    }

    private void OnDisconnected(ControllerDisconnectedEventArgs args)
    {
        Connected.RemoveAll(c => c.sourceJoystick.rewiredId == args.rewiredId);
        // Walks backwards so RemoveAt does not skip entries; every joystick with the id is
        // removed, after each player drops it.
        for (int i = ReInput.controllers.Joysticks.Count - 1; i >= 0; i--)
        {
            if (ReInput.controllers.Joysticks[i].id != args.rewiredId) continue;
            foreach (Player player in ReInput.players.AllPlayers) player.controllers.RemoveController(ReInput.controllers.Joysticks[i]);
            ReInput.controllers.Joysticks.RemoveAt(i);
        }
        Events.Add("disconnected rewiredId " + args.rewiredId);
    }
}
