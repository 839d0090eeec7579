/*
 * Shows the developer tool's element identifier screen over two HID pads plugged at different
 * location ids. The tool writes into a GUIText, and each Frame call ticks the host, updates the
 * tool and prints the screen text under a title. Pad A's stick, a button and the hat are set, then
 * a + key press is simulated for one frame. The finally block destroys the tool and unplugs both
 * pads even if a step throws.
 */
using System;
using MacStubs;
using Rewired;
using Rewired.Internal;
using UnityEngine;

/// <summary>
/// The second mode ("reporter"): the host's developer tool runs the element identifier screen over
/// two virtual pads and prints its text.
/// </summary>
internal static class ReporterMode
{
    public static void Run()
    {
        Console.WriteLine("== Element identifier screen ==");
        uint first = VirtualHid.Plug(Pads.Gamepad("Reporter Pad A", 0x15100000));
        uint second = VirtualHid.Plug(Pads.Gamepad("Reporter Pad B", 0x15200000));
        GUIText screen = new GUIText();
        JoystickReporter tool = new JoystickReporter();
        try
        {
            tool.Initialize(screen);
            tool.Start();
            Frame(tool, screen, "pads plugged in, tool started");
            Frame(tool, screen, "idle");
            VirtualHid.SetValue(first, Pads.StickXCookie, 255);
            VirtualHid.SetValue(first, Pads.ButtonCookie + 2, 1);
            VirtualHid.SetValue(first, Pads.HatCookie, 2);
            Frame(tool, screen, "Pad A: stick X 255, button 2 down, hat 2 (right)");
            // The key is added before the frame and the set cleared after it, so + counts as
            // pressed in exactly one frame.
            ReInput.controllers.Keyboard.keysDownThisFrame.Add(KeyCode.Plus);
            Frame(tool, screen, "+ pressed");
            ReInput.controllers.Keyboard.keysDownThisFrame.Clear();
        }
        finally
        {
            tool.OnDestroy();
            VirtualHid.Unplug(first);
            VirtualHid.Unplug(second);
        }
    }

    private static void Frame(JoystickReporter tool, GUIText screen, string title)
    {
        HostLoop.Tick();
        tool.Update();
        Console.WriteLine("-- frame " + ReInput.absFrame + ": " + title + " --");
        Console.WriteLine(screen.text);
    }
}
