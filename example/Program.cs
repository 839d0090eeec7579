/*
 * Installs the stubs for the plug-in's assembly, then runs either the reporter mode alone or each
 * demo in turn, and every demo builds and disposes its own HostLoop. Run is the loop all of them
 * share: each frame calls host.Frame, prints and clears the events it raised, then prints every
 * connected controller's current input.
 */
using System;
using MacStubs;
using Rewired;
using Rewired.Data;

/// <summary>
/// The start: does the host's part on the stand-ins and prints what the plug-in reports.
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        Stubs.Install(typeof(AppleInputManager).Assembly);
        // The argument "reporter" runs only the element identifier screen and returns 0 without
        // the other demos.
        if (args.Length > 0 && args[0] == "reporter") { ReporterMode.Run(); return 0; }
        RunHidGamepad();
        EnhancedMode.Run();
        RunHidVibration();
        GameControllerMode.Run();
        ExtensionMode.Run();
        PlayerIndexMode.Run();
        return 0;
    }

    private static void RunHidGamepad()
    {
        Console.WriteLine("== HID gamepad ==");
        // The pad is plugged before the host exists, so it is found when the host starts.
        uint pad = VirtualHid.Plug(Pads.Gamepad("Example Gamepad", 0x14100000));
        ConfigVars config = new ConfigVars { useAppleGameController = false };
        using (HostLoop host = new HostLoop(config))
        {
            Run(host, 2);
            VirtualHid.SetValue(pad, Pads.ButtonCookie, 1);
            Run(host, 1);
            VirtualHid.SetValue(pad, Pads.StickXCookie, 255);
            VirtualHid.SetValue(pad, Pads.HatCookie, 2);
            Run(host, 1);
            // Unplugging and plugging the same handle back exercises disconnect and reconnect of
            // one device within one host.
            VirtualHid.Unplug(pad);
            Run(host, 2);
            VirtualHid.Plug(pad);
            Run(host, 2);
        }
        // The pad was plugged back at the end of the loop, so it is unplugged again here after the
        // host is disposed.
        VirtualHid.Unplug(pad);
    }

    private static void RunHidVibration()
    {
        Console.WriteLine("== HID vibration (Xbox 360 driver pad) ==");
        uint pad = VirtualHid.Plug(Pads.Xbox360Pad("Example 360 Pad", 0x15100000));
        using (HostLoop host = new HostLoop(new ConfigVars { useAppleGameController = false }))
        {
            Run(host, 1);
            BridgedController c = host.Connected[0];
            Console.WriteLine("  supports vibration: " + c.hw_supportsVibration + ", motors: " + c.hw_localVibrationMotorCount);
            c.sourceJoystick.SetVibration(0.5f, 0);
            c.sourceJoystick.SetVibration(1f, 1);
            Run(host, 1);
            c.sourceJoystick.StopVibration();
            Run(host, 1);
            System.Threading.Thread.Sleep(100);
        }
        // Commands: 0 enable motors, 1 set motors [left, right], 2 LED, 3 power off.
        foreach (ForceFeedbackEscape e in VirtualHid.GetEscapes(pad)) Console.WriteLine("  escape " + e.Command + " [" + string.Join(", ", e.Data) + "]");
        Console.WriteLine("  force-feedback devices still open: " + VirtualHid.GetForceFeedbackDeviceCount(pad));
        VirtualHid.Unplug(pad);
    }

    internal static void Run(HostLoop host, int frames)
    {
        for (int i = 0; i < frames; i++)
        {
            host.Frame();
            foreach (string e in host.Events) Console.WriteLine("  event: " + e);
            // Clearing after printing makes each event print only once, in the frame that raised
            // it.
            host.Events.Clear();
            foreach (BridgedController c in host.Connected) Console.WriteLine("  frame " + ReInput.absFrame + " " + c.hw_productName + ": " + HostLoop.Describe(host.Read(c)));
        }
    }
}
