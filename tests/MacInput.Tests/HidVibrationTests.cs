/*
 * Checks that vibration on a HID pad with force feedback reaches the virtual device as escape
 * commands, and that a pad without it gets none. Escapes are read back as "command:data" strings.
 * They are sent from a worker thread, so WaitForEscapes polls until enough have arrived. The first
 * test also checks that the force-feedback device is released once the host is disposed.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using MacStubs;
using Rewired;
using Rewired.Data;
using Xunit;

// Job 4: SetVibration/StopVibration on a HID pad reach the device as force-feedback escapes.
public class HidVibrationTests
{
    public HidVibrationTests()
    {
        Native.Ensure();
    }

    /// <summary>
    /// It polls every 5 ms until count escapes are recorded or 2 seconds pass, then returns what is
    /// there, so too few escapes show up in the caller's assertion instead of as a hang.
    /// </summary>
    private static List<string> WaitForEscapes(uint service, int count)
    {
        // The escapes are sent from a worker thread.
        Stopwatch watch = Stopwatch.StartNew();
        while (VirtualHid.GetEscapes(service).Count < count && watch.ElapsedMilliseconds < 2000) Thread.Sleep(5);
        return VirtualHid.GetEscapes(service).ConvertAll(e => e.Command + ":" + string.Join(",", e.Data));
    }

    [Fact]
    public void VibrationIsSentAsEscapesAndStoppedOnDispose()
    {
        uint pad = VirtualHid.Plug(Pads.Xbox360Pad("Rumble Pad", 0x41000000));
        try
        {
            using (HostLoop host = new HostLoop(new ConfigVars { useAppleGameController = false }))
            {
                host.Frame();
                BridgedController c = Assert.Single(host.Connected);
                Assert.True(c.hw_supportsVibration);
                Assert.Equal(2, c.hw_localVibrationMotorCount);
                // Motors are enabled when the controller is created.
                Assert.Equal(new[] { "0:1" }, WaitForEscapes(pad, 1));

                // Both motors go out together in one escape on the next frame: 0.5 × 255 = 127.5,
                // cut to 127, and 1 × 255 = 255, giving "1:127,255".
                c.sourceJoystick.SetVibration(0.5f, 0);
                c.sourceJoystick.SetVibration(1f, 1);
                host.Frame();
                Assert.Equal(new[] { "0:1", "1:127,255" }, WaitForEscapes(pad, 2));

                c.sourceJoystick.StopVibration();
                host.Frame();
                // The stop is the third escape, with both motors at 0, and the force-feedback
                // device stays open (count 1).
                Assert.Equal("1:0,0", WaitForEscapes(pad, 3)[2]);
                Assert.Equal(1, VirtualHid.GetForceFeedbackDeviceCount(pad));

                // A game quitting while the pad rumbles: values set over several frames, then the
                // manager is disposed without waiting for the worker.
                for (int i = 1; i <= 40; i++)
                {
                    // Motor 0 rises in steps of 1/40 up to 1, so the pad is still rumbling when
                    // the using block ends.
                    c.sourceJoystick.SetVibration(i / 40f, 0);
                    host.Frame();
                }
            }
            // After the host is disposed the worker may still be sending; the sleep and
            // WaitForEscapes let it finish.
            Thread.Sleep(50);
            List<string> escapes = WaitForEscapes(pad, 5);
            // Whatever came before, the last two escapes are "0:1" then both motors at 0, and the
            // device count drops to 0.
            Assert.Equal(new[] { "0:1", "1:0,0" }, escapes.GetRange(escapes.Count - 2, 2));
            Assert.Equal(0, VirtualHid.GetForceFeedbackDeviceCount(pad));
        }
        finally
        {
            VirtualHid.Unplug(pad);
        }
    }

    [Fact]
    public void PadWithoutForceFeedbackReportsNoVibrationAndGetsNothing()
    {
        uint pad = VirtualHid.Plug(Pads.Gamepad("Still Pad", 0x42000000));
        try
        {
            using (HostLoop host = new HostLoop(new ConfigVars { useAppleGameController = false }))
            {
                host.Frame();
                BridgedController c = Assert.Single(host.Connected);
                // Without force feedback the pad reports no vibration and no motors, and
                // SetVibration on it is ignored.
                Assert.False(c.hw_supportsVibration);
                Assert.Equal(0, c.hw_localVibrationMotorCount);
                c.sourceJoystick.SetVibration(1f, 0);
                host.Frame();
            }
            // These checks come after dispose, so neither the frame nor the shutdown sent
            // anything.
            Assert.Empty(VirtualHid.GetEscapes(pad));
            Assert.Equal(0, VirtualHid.GetForceFeedbackDeviceCount(pad));
        }
        finally
        {
            VirtualHid.Unplug(pad);
        }
    }
}
