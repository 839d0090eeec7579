/*
 * Runs a DualSense through the GameController bridge, from its connection to its removal. The
 * virtual pad is added after the HostLoop exists, so the first Program.Run frame connects it and
 * its controllerExtension is cast to IDualSenseExtension. Colour and trigger effect are set
 * through the extension and read straight back from the virtual pad. Motion samples and touches
 * are queued with bridge time stamps and only reach the extension after the next frame, which is
 * why every queue step is followed by Program.Run before anything is read. The pad is removed and
 * a frame run inside the using block, so its disconnect happens before the host is disposed.
 */
using System;
using MacStubs;
using Rewired;
using Rewired.ControllerExtensions;
using Rewired.Data;
using Rewired.Platforms.Apple.GameController.Native;
using UnityEngine;

/// <summary>
/// The start with a DualSense on the GameController bridge: the game sets its light colour and a
/// trigger effect through the controller's extension and reads back the motion and touches it sends.
/// </summary>
internal static class ExtensionMode
{
    public static void Run()
    {
        Console.WriteLine("== DualSense extension ==");
        using (HostLoop host = new HostLoop(new ConfigVars { useAppleGameController = true }))
        {
            uint pad = VirtualGameController.Add(Pads.SensorGamepad(RWControllerProfileSubType.DualSense), "Example DualSense", "DualSense Wireless Controller");
            Program.Run(host, 1);
            // The direct cast throws InvalidCastException if the connected controller's extension
            // is not a DualSense one. Connected[0] assumes this pad is the only one connected.
            IDualSenseExtension extension = (IDualSenseExtension)host.Connected[0].controllerExtension;
            Console.WriteLine("  extension: " + extension.GetType().Name);

            // No frame runs between this call and the read-back below, so the printed colour is
            // what the pad holds right after the call returns.
            extension.SetLightColor(new Color(1f, 0.5f, 0f, 1f));
            VirtualGameController.Color color = VirtualGameController.GetLightColor(pad);
            Console.WriteLine("  light colour on the pad: " + color.R + ", " + color.G + ", " + color.B);
            extension.SetTriggerEffect(DualSenseTriggerType.RightTrigger, new DualSenseTriggerEffectWeapon { startPosition = 0.3f, endPosition = 0.6f, strength = 0.9f });
            // The pad is queried with the native trigger type cast to uint, and the printed
            // strength is the effect's StartStrength.
            VirtualGameController.TriggerState trigger = VirtualGameController.GetTriggerState(pad, (uint)RWDualSenseAdaptiveTriggerType.RightTrigger);
            Console.WriteLine("  right trigger on the pad: mode " + (RWDualSenseAdaptiveTriggerMode)trigger.Mode + ", start " + trigger.StartPosition + ", end " + trigger.EndPosition + ", strength " + trigger.StartStrength);

            // Two samples 0.5 s apart on the bridge's clock: gravity along native x and z, turning
            // at pi/2 rad/s about native z.
            VirtualGameController.MotionSample sample = new VirtualGameController.MotionSample { GravityX = 0.6f, GravityZ = 0.8f, RotationRateZ = (float)(Math.PI / 2) };
            // The same struct is queued twice with only the time stamp changed; its gravity (0.6,
            // 0, 0.8) has length 1, since 0.36 + 0.64 = 1.
            VirtualGameController.QueueMotion(pad, ref sample, 100.0);
            VirtualGameController.QueueMotion(pad, ref sample, 100.5);
            // Both fingers go on touchpad 0 with the second motion sample's time stamp: slot 0 at
            // (0.5, -0.5) and slot 1 at (-1, 1).
            VirtualGameController.QueueTouch(pad, 0, 0, 0.5f, -0.5f, 100.5);
            VirtualGameController.QueueTouch(pad, 0, 1, -1f, 1f, 100.5);
            Program.Run(host, 1);
            Quaternion orientation = extension.GetOrientation();
            Console.WriteLine("  accelerometer " + extension.GetAccelerometerValue() + ", gyroscope " + extension.GetGyroscopeValue() + ", orientation (" + orientation.x.ToString("F3") + ", " + orientation.y.ToString("F3") + ", " + orientation.z.ToString("F3") + ", " + orientation.w.ToString("F3") + ")");
            PrintTouches(extension);

            // (0, 0) lifts the finger in slot 0.
            VirtualGameController.QueueTouch(pad, 0, 0, 0f, 0f, 100.6);
            Program.Run(host, 1);
            PrintTouches(extension);
            VirtualGameController.Remove(pad);
            Program.Run(host, 1);
        }
    }

    /// <summary>
    /// Walks slots 0 and 1, the two touches SensorGamepad allows, and lists only the slots for
    /// which GetTouchPosition returns true, after the extension's touchCount.
    /// </summary>
    private static void PrintTouches(IDualSenseExtension extension)
    {
        string touches = "";
        for (int i = 0; i < 2; i++)
        {
            Vector2 position;
            if (extension.GetTouchPosition(i, out position)) touches += " [slot " + i + " id " + extension.GetTouchId(i) + " at " + position + "]";
        }
        Console.WriteLine("  touches: " + extension.touchCount + touches);
    }
}
