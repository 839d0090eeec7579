/*
 * Connects an Xbox-subtype extended gamepad on the GameController bridge and queues a press of A
 * and left stick X at 0.75, stamped with ReInput.realTime. It then drives motor 0 at 0.8 through
 * the Rewired joystick and prints what the bridge holds for each handle motor. Focus is turned off
 * and on again, with one frame after each change before the bridge's muted flag is printed. The
 * pad is removed and a frame run while the host is still alive.
 */
using System;
using MacStubs;
using Rewired;
using Rewired.Data;
using Rewired.Platforms.Apple.GameController.Native;

/// <summary>
/// The start with the GameController back end beside HID: a pad on the bridge connects, sends
/// input, vibrates (muted while the application is unfocused) and is removed.
/// </summary>
internal static class GameControllerMode
{
    public static void Run()
    {
        Console.WriteLine("== GameController pad ==");
        using (HostLoop host = new HostLoop(new ConfigVars { useAppleGameController = true }))
        {
            uint pad = VirtualGameController.Add(Pads.ExtendedGamepad(RWControllerProfileSubType.Xbox), "Example GC Pad", "Xbox Wireless Controller");
            Program.Run(host, 1);
            VirtualGameController.QueueElement(pad, (uint)RWControllerElementIdentifier.A, 1f, true, ReInput.realTime);
            VirtualGameController.QueueElement(pad, (uint)RWControllerElementIdentifier.LeftStickX, 0.75f, false, ReInput.realTime);
            Program.Run(host, 1);
            BridgedController c = host.Connected[0];
            // The second argument is the motor index, so this drives motor 0 only; the line after
            // a frame shows where that lands on the left and right handles.
            c.sourceJoystick.SetVibration(0.8f, 0);
            Program.Run(host, 1);
            Console.WriteLine("  vibration left/right: " + VirtualGameController.GetVibration(pad, (uint)RWControllerHapticsMotorLocation.LeftHandle) + " / " + VirtualGameController.GetVibration(pad, (uint)RWControllerHapticsMotorLocation.RightHandle) + ", muted: " + VirtualGameController.GetMotorsMuted());
            // The muted flag is read only after a frame has run with the new focus.
            ReInput.SetApplicationFocus(false);
            Program.Run(host, 1);
            Console.WriteLine("  unfocused, motors muted: " + VirtualGameController.GetMotorsMuted());
            ReInput.SetApplicationFocus(true);
            Program.Run(host, 1);
            Console.WriteLine("  focused again, motors muted: " + VirtualGameController.GetMotorsMuted());
            VirtualGameController.Remove(pad);
            Program.Run(host, 1);
        }
    }
}
