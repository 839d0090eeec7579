/*
 * Runs AppleInputManager through HostLoop, mostly with only the HID back end. It checks
 * reconnection ids, the values handed to ControllerDataUpdater and how slots are shared with the
 * GameController back end. It also checks what an unknown id returns, when system activity is
 * pinged and that ignored devices never connect. Each test plugs virtual pads, advances the host
 * with Frame or Frames and asserts on host.Connected, host.Events or host.Read. Virtual devices,
 * the ignore variable and Stopwatch.Global are process-wide, so devices and the variable are reset
 * in finally blocks.
 */
using System;
using MacStubs;
using Rewired;
using Rewired.Data;
using Rewired.Platforms.Apple.GameController.Native;
using Rewired.Utils.Classes.Utility;
using Xunit;

// Jobs 2, 3, 6 and 7 through the start: AppleInputManager with the HID back end, run by the host loop.
public class StartHidTests
{
    public StartHidTests()
    {
        Native.Ensure();
    }

    private static HostLoop StartHid()
    {
        // useAppleGameController off leaves HID as the only back end.
        return new HostLoop(new ConfigVars { useAppleGameController = false });
    }

    [Fact]
    public void PadConnectsDisconnectsAndKeepsItsIdsAcrossAReconnect()
    {
        uint pad = VirtualHid.Plug(Pads.Gamepad("Job2 Pad", 0x31000000));
        uint twin = 0;
        uint newcomer = 0;
        using (HostLoop host = StartHid())
        {
            try
            {
                host.Frame();
                BridgedController c = Assert.Single(host.Connected);
                Assert.Equal("Job2 Pad", c.hw_productName);
                Assert.Equal(0x046d, c.hw_vendorId);
                Assert.Equal(0xc216, c.hw_productId);
                Assert.Equal(4, c.hardwareAxisCount);
                Assert.Equal(12, c.hardwareButtonCount);
                Assert.Equal(1, c.hardwareHatCount);
                Assert.Equal("Job2 Pad", c.gameHardwareMap.controllerName);
                // Both ids are kept to compare once the pad comes back.
                int rewiredId = c.sourceJoystick.rewiredId;
                int slot = c.sourceJoystick.inputManagerId;

                VirtualHid.Unplug(pad);
                host.Frame();
                Assert.Empty(host.Connected);
                Assert.Contains("disconnected rewiredId " + rewiredId, host.Events);

                // Replugging the same handle brings back the same device, serial and location, and
                // it must get its old rewiredId and slot.
                VirtualHid.Plug(pad);
                host.Frame();
                c = Assert.Single(host.Connected);
                Assert.Equal(rewiredId, c.sourceJoystick.rewiredId);
                Assert.Equal(slot, c.sourceJoystick.inputManagerId);

                // A second pad of the same model, with another serial, shares the hardware identifier.
                twin = VirtualHid.Plug(Pads.Gamepad("Job2 Pad", 0x31100000));
                host.Frame();
                Assert.Equal(2, host.Connected.Count);
                Assert.NotEqual(host.Connected[0].hw_serialNumber, host.Connected[1].hw_serialNumber);
                // The hardware identifier follows the model, not the serial, so the two pads share
                // it.
                Assert.Equal(host.Connected[0].hardwareIdentifier, host.Connected[1].hardwareIdentifier);

                // A pad never seen before, listed ahead of it, does not keep the returning pad from its ids.
                VirtualHid.Unplug(pad);
                host.Frame();
                VirtualHidDevice other = Pads.Gamepad("Other Pad", 0x30000000);
                other.ProductId = 0xc218;
                // The newcomer has a lower location id and a new product id, so it is listed first
                // and is a model not seen before.
                newcomer = VirtualHid.Plug(other);
                // Both arrive in the same frame, and the returning pad still gets its remembered
                // rewiredId.
                VirtualHid.Plug(pad);
                host.Frame();
                Assert.Equal(rewiredId, host.Connected.Find(x => x.hw_serialNumber == "SN" + 0x31000000).sourceJoystick.rewiredId);
            }
            finally
            {
                VirtualHid.Unplug(pad);
                VirtualHid.Unplug(twin);
                VirtualHid.Unplug(newcomer);
            }
        }
    }

    [Fact]
    public void AxesButtonsAndHatReachTheDataUpdater()
    {
        uint pad = VirtualHid.Plug(Pads.Gamepad("Job3 Pad", 0x32000000));
        using (HostLoop host = StartHid())
        {
            try
            {
                host.Frame();
                BridgedController c = Assert.Single(host.Connected);
                VirtualHid.SetValue(pad, Pads.ButtonCookie + 11, 1);
                // On the 0..255 range, X at 255 reads +1 and Y at 0 reads -1.
                VirtualHid.SetValue(pad, Pads.StickXCookie, 255);
                VirtualHid.SetValue(pad, Pads.StickXCookie + 1, 0);
                // Buttons 12 to 15 are the hat's up, right, down and left, so hat value 4 sets
                // button 12 + 2 = 14.
                VirtualHid.SetValue(pad, Pads.HatCookie, 4);
                host.Frame();
                ControllerDataUpdater data = host.Read(c);
                Assert.True(data.buttonValues[11]);
                Assert.False(data.buttonValues[0]);
                Assert.Equal(1f, data.axisValues[0], 2);
                Assert.Equal(-1f, data.axisValues[1], 2);
                // The hat reads as four buttons after the twelve (up, right, down, left): 4 is down.
                Assert.True(data.buttonValues[14]);
                Assert.False(data.buttonValues[12]);

                // Released button; the hat's null value (outside 0..7) reads as centred.
                VirtualHid.SetValue(pad, Pads.ButtonCookie + 11, 0);
                VirtualHid.SetValue(pad, Pads.HatCookie, 8);
                host.Frame();
                data = host.Read(c);
                Assert.False(data.buttonValues[11]);
                // With button 11 released and the hat centred, no button is pressed, hat buttons
                // included.
                Assert.DoesNotContain(true, data.buttonValues);
            }
            finally
            {
                VirtualHid.Unplug(pad);
            }
        }
    }

    [Fact]
    public void SlotsAreSharedByTheBackEndsAndARememberedSlotIsOnlyReclaimedWhenFree()
    {
        uint a = VirtualHid.Plug(Pads.Gamepad("Slot Pad A", 0x36000000));
        uint gc = VirtualGameController.Add(Pads.ExtendedGamepad(RWControllerProfileSubType.Xbox), "Slot GC Pad", "Xbox Wireless Controller");
        uint c = 0;
        try
        {
            using (HostLoop host = new HostLoop(new ConfigVars { useAppleGameController = true }))
            {
                // The GameController back end runs first, so its pad takes slot 0.
                host.Frame();
                Assert.Equal(0, SlotOf(host, "Slot GC Pad"));
                // The HID pad takes the next slot, 1.
                Assert.Equal(1, SlotOf(host, "Slot Pad A"));

                VirtualHid.Unplug(a);
                host.Frame();
                c = VirtualHid.Plug(Pads.Gamepad("Slot Pad C", 0x37000000));
                host.Frame();
                // Unplugging A freed slot 1, and C, plugged next, takes it as the lowest free
                // slot.
                Assert.Equal(1, SlotOf(host, "Slot Pad C"));

                // A's remembered slot 1 is taken by C, so A gets the lowest free one.
                VirtualHid.Plug(a);
                host.Frame();
                Assert.Equal(2, SlotOf(host, "Slot Pad A"));

                // Data is routed by slot to the back end that owns the pad.
                VirtualGameController.QueueElement(gc, (uint)RWControllerElementIdentifier.A, 1f, true, ReInput.realTime);
                VirtualHid.SetValue(a, Pads.ButtonCookie + 1, 1);
                host.Frame();
                Assert.True(host.Read(host.Connected.Find(x => x.hw_productName == "Slot GC Pad")).buttonValues[0]);
                Assert.True(host.Read(host.Connected.Find(x => x.hw_productName == "Slot Pad A")).buttonValues[1]);
                Assert.DoesNotContain(true, host.Read(host.Connected.Find(x => x.hw_productName == "Slot Pad C")).buttonValues);
            }
        }
        finally
        {
            VirtualHid.Unplug(a);
            if (c != 0) VirtualHid.Unplug(c);
            VirtualGameController.Remove(gc);
        }
    }

    private static int SlotOf(HostLoop host, string name)
    {
        // A pad's slot is its joystick's inputManagerId.
        return host.Connected.Find(x => x.hw_productName == name).sourceJoystick.inputManagerId;
    }

    [Fact]
    public void UnknownControllerIdLeavesTheDataEmpty()
    {
        uint pad = VirtualHid.Plug(Pads.Gamepad("Unknown Id Pad", 0x33000000));
        using (HostLoop host = StartHid())
        {
            try
            {
                host.Frame();
                VirtualHid.SetValue(pad, Pads.ButtonCookie, 1);
                host.Frame();
                // A fresh updater with 4 axes and 16 buttons is asked for with id 7, which matches
                // no connected pad.
                ControllerDataUpdater data = new ControllerDataUpdater(InputSource.Joystick, 4, 16);
                host.Manager.GetInputDataUpdateDelegate()(7, data);
                // The delegate leaves the data untouched for an unknown id: no input flag and no
                // button set, though button 0 is pressed on the real pad.
                Assert.False(data.hasReceivedInput);
                Assert.DoesNotContain(true, data.buttonValues);
            }
            finally
            {
                VirtualHid.Unplug(pad);
            }
        }
    }

    [Fact]
    public void InputHoldsOffSleepOnlyWhileItArrives()
    {
        // On this OS version the helper takes its UpdateSystemActivity path: at most one ping per
        // 30 seconds, and only for input newer than the last ping.
        uint pad = VirtualHid.Plug(Pads.Gamepad("Job6 Pad", 0x34000000));
        using (HostLoop host = StartHid())
        {
            try
            {
                // Stopwatch.Global is set by hand so the 30-second spacing can be stepped through.
                Stopwatch.Global.elapsedSeconds = 10000;
                // Two frames without new input take the baseline count and show that this path
                // makes no power assertions.
                host.Frames(2);
                int pings = VirtualHid.SystemActivityCount;
                Assert.Empty(VirtualHid.GetPowerAssertions());

                VirtualHid.SetValue(pad, Pads.ButtonCookie, 1);
                host.Frame();
                // New input at 10000 is pinged at once.
                Assert.Equal(pings + 1, VirtualHid.SystemActivityCount);

                Stopwatch.Global.elapsedSeconds = 10010;
                VirtualHid.SetValue(pad, Pads.ButtonCookie, 0);
                host.Frame();
                // Input at 10010 is newer than the last ping, but only 10 seconds have passed, so
                // no ping yet.
                Assert.Equal(pings + 1, VirtualHid.SystemActivityCount);

                // The input at 10010 is pinged once 30 seconds have passed; then nothing without input.
                Stopwatch.Global.elapsedSeconds = 10100;
                host.Frames(2);
                // At 10100, 100 seconds after the last ping, the input from 10010 is pinged.
                Assert.Equal(pings + 2, VirtualHid.SystemActivityCount);
                Stopwatch.Global.elapsedSeconds = 10200;
                host.Frames(2);
                // With no input since that ping, 100 more seconds bring no ping.
                Assert.Equal(pings + 2, VirtualHid.SystemActivityCount);

                VirtualHid.SetValue(pad, Pads.ButtonCookie, 1);
                host.Frame();
                // Fresh input at 10200, over 30 seconds after the last ping, is pinged at once.
                Assert.Equal(pings + 3, VirtualHid.SystemActivityCount);
            }
            finally
            {
                VirtualHid.Unplug(pad);
            }
        }
    }

    [Fact]
    public void IgnoredDeviceNeverConnects()
    {
        uint pad = VirtualHid.Plug(Pads.Gamepad("Ignored Pad", 0x35000000));
        try
        {
            // The entry is vendor/product in hex and matches Pads.Gamepad's ids as asserted in the
            // first test; LoadIgnoreEnvironment reads the list again before the host starts.
            Environment.SetEnvironmentVariable("SDL_GAMECONTROLLER_IGNORE_DEVICES", "0x046d/0xc216");
            IoKitInitializer.LoadIgnoreEnvironment();
            using (HostLoop host = StartHid())
            {
                host.Frames(2);
                Assert.Empty(host.Connected);
            }
        }
        finally
        {
            // The variable is cleared and read again so later tests see no ignore list.
            Environment.SetEnvironmentVariable("SDL_GAMECONTROLLER_IGNORE_DEVICES", null);
            IoKitInitializer.LoadIgnoreEnvironment();
            VirtualHid.Unplug(pad);
        }
    }
}
