using System;
using System.Collections.Generic;
using Rewired;
using Rewired.Data;

/// <summary>
/// The host's part: creates the plug-in's input manager, runs a frame at a time (run loop, Update)
/// and reads each connected controller's values back through the data-update delegate.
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
        Manager.DeviceConnectedEvent += OnConnected;
        Manager.DeviceDisconnectedEvent += OnDisconnected;
        Manager.Initialize();
    }

    public void Frame()
    {
        MacStubs.RunLoop.RunOnce();
        ReInput.absFrame++;
        ReInput.realTime += 1.0 / 60.0;
        ReInput.unscaledTime = ReInput.realTime;
        Manager.Update(UpdateLoopType.Update);
    }

    public void Frames(int count)
    {
        for (int i = 0; i < count; i++) Frame();
    }

    public ControllerDataUpdater Read(BridgedController controller)
    {
        ControllerDataUpdater data = new ControllerDataUpdater(controller.inputManagerSource, controller.axisCount, controller.buttonCount);
        Manager.GetInputDataUpdateDelegate()(controller.sourceJoystick.inputManagerId, data);
        return data;
    }

    public static string Describe(ControllerDataUpdater data)
    {
        string[] axes = new string[data.axisCount];
        for (int i = 0; i < axes.Length; i++) axes[i] = data.axisValues[i].ToString("0.00");
        string buttons = "";
        for (int i = 0; i < data.buttonCount; i++) buttons += data.buttonValues[i] ? "1" : "0";
        return "axes [" + string.Join(" ", axes) + "] buttons " + buttons;
    }

    public void Dispose()
    {
        Manager.OnDestroy();
    }

    private void OnConnected(BridgedController controller)
    {
        Connected.Add(controller);
        Events.Add(string.Format("connected \"{0}\" vendor {1:x4} product {2:x4} rewiredId {3} slot {4} axes {5} buttons {6} hats {7}",
            controller.hw_productName, controller.hw_vendorId, controller.hw_productId, controller.sourceJoystick.rewiredId,
            controller.sourceJoystick.inputManagerId, controller.hardwareAxisCount, controller.hardwareButtonCount, controller.hardwareHatCount));
    }

    private void OnDisconnected(ControllerDisconnectedEventArgs args)
    {
        Connected.RemoveAll(c => c.sourceJoystick.rewiredId == args.rewiredId);
        Events.Add("disconnected rewiredId " + args.rewiredId);
    }
}
