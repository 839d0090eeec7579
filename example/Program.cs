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
        RunHidGamepad();
        return 0;
    }

    private static void RunHidGamepad()
    {
        Console.WriteLine("== HID gamepad ==");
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
            VirtualHid.Unplug(pad);
            Run(host, 2);
            VirtualHid.Plug(pad);
            Run(host, 2);
        }
    }

    internal static void Run(HostLoop host, int frames)
    {
        for (int i = 0; i < frames; i++)
        {
            host.Frame();
            foreach (string e in host.Events) Console.WriteLine("  event: " + e);
            host.Events.Clear();
            foreach (BridgedController c in host.Connected) Console.WriteLine("  frame " + ReInput.absFrame + " " + c.hw_productName + ": " + HostLoop.Describe(host.Read(c)));
        }
    }
}
