/*
 * Drives JoystickReporter, the element identifier screen, as a frame loop would. Frame sets this
 * frame's pressed keys, ticks the host, runs the tool's Update and returns the text written to the
 * GUIText. The test plugs HID pads and checks the device list and the current device's axis and
 * button readout. It also checks that Plus and Minus step through the devices and wrap around.
 */
using MacStubs;
using Rewired;
using Rewired.Data;
using Rewired.Internal;
using UnityEngine;
using Xunit;

// Job 14: the element identifier screen (JoystickReporter) run the way the host's developer tool runs it.
public class ReporterTests
{
    public ReporterTests()
    {
        Native.Ensure();
    }

    private static string Frame(JoystickReporter tool, GUIText screen, params KeyCode[] keys)
    {
        // Keys are cleared before and after, so a Plus pressed in one call is not seen again in
        // the next.
        ReInput.controllers.Keyboard.keysDownThisFrame.Clear();
        foreach (KeyCode key in keys) ReInput.controllers.Keyboard.keysDownThisFrame.Add(key);
        // The host ticks before the tool updates, so values set before the call show in this
        // frame's text.
        HostLoop.Tick();
        tool.Update();
        ReInput.controllers.Keyboard.keysDownThisFrame.Clear();
        return screen.text;
    }

    [Fact]
    public void ListsBothPadsShowsTheChangedValueAndPlusWraps()
    {
        uint first = VirtualHid.Plug(Pads.Gamepad("Job14 Pad A", 0x51000000));
        uint second = VirtualHid.Plug(Pads.Gamepad("Job14 Pad B", 0x52000000));
        uint third = 0;
        GUIText screen = new GUIText();
        JoystickReporter tool = new JoystickReporter();
        try
        {
            // Other tests replace the host's config; the tool reads it when it starts.
            ReInput.configVars = new ConfigVars { useAppleGameController = false };
            tool.Initialize(screen);
            tool.Start();
            string text = Frame(tool, screen);
            Assert.Contains("2 connected devices:\nJob14 Pad A\nJob14 Pad B\n", text);
            Assert.Contains("Current OSX device 0: Job14 Pad A\n", text);
            Assert.Contains("Stick 0 Axis X: = 0\n", text);

            // Full deflection, 255 on the 0..255 axis, prints as 65536, and button index 3 pressed
            // prints as 3.
            VirtualHid.SetValue(first, Pads.StickXCookie, 255);
            VirtualHid.SetValue(first, Pads.ButtonCookie + 3, 1);
            text = Frame(tool, screen);
            Assert.Contains("Stick 0 Axis X: = 65536\n", text);
            Assert.Contains("Buttons  = 3\n", text);

            text = Frame(tool, screen, KeyCode.Plus);
            Assert.Contains("Current OSX device 1: Job14 Pad B\n", text);
            Assert.Contains("Stick 0 Axis X: = 0\n", text);

            // Plus from the last of two devices wraps to device 0, whose axis still shows 65536.
            text = Frame(tool, screen, KeyCode.Plus);
            Assert.Contains("Current OSX device 0: Job14 Pad A\n", text);
            Assert.Contains("Stick 0 Axis X: = 65536\n", text);

            // A pad with buttons only has no stick, and its buttons still show.
            VirtualHidDevice buttonsOnly = Pads.Gamepad("Job14 Buttons", 0x53000000);
            // Every generic desktop element but the gamepad collection (usage 5) is removed,
            // leaving buttons only.
            buttonsOnly.Elements.RemoveAll(e => e.UsagePage == 1 && e.Usage != 5);
            third = VirtualHid.Plug(buttonsOnly);
            // This frame lets the tool see the third device before Minus is pressed.
            Frame(tool, screen);
            VirtualHid.SetValue(third, Pads.ButtonCookie + 1, 1);
            // Minus from device 0 wraps to the last device, index 2, whose button 1 is pressed.
            text = Frame(tool, screen, KeyCode.Minus);
            Assert.Contains("Current OSX device 2: Job14 Buttons\n", text);
            Assert.Contains("Buttons  = 1\n", text);
        }
        finally
        {
            // The tool is torn down before its devices are unplugged; third is still 0 if the test
            // failed before plugging it.
            tool.OnDestroy();
            VirtualHid.Unplug(first);
            VirtualHid.Unplug(second);
            VirtualHid.Unplug(third);
        }
    }
}
