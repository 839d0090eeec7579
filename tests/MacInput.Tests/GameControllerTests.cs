/*
 * Exercises the GameController back end beside HID through HostLoop, which starts the input
 * manager and advances it one frame at a time. Each test adds virtual pads with
 * VirtualGameController or VirtualHid and calls Frame so the manager polls. It then asserts on
 * host.Connected, host.Events, per-pad data or the virtual motors. The virtual devices, the
 * init-failure switch and application focus are static, shared state. So every test undoes its own
 * changes in a finally block.
 */
using MacStubs;
using Rewired;
using Rewired.Data;
using Rewired.Platforms.Apple.GameController.Native;
using Xunit;

// Jobs 1, 8, 9 and 10 through the start: the GameController back end beside HID, on the bridge stand-in.
public class GameControllerTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so this runs each time; Ensure's installed flag
    /// makes only the first call install the native hooks.
    /// </summary>
    public GameControllerTests()
    {
        Native.Ensure();
    }

    private static HostLoop StartWithGameController()
    {
        // Only useAppleGameController is set, so GameController runs beside HID and the primary
        // source keeps its default, unlike the primary-source test at the end.
        return new HostLoop(new ConfigVars { useAppleGameController = true });
    }

    [Fact]
    public void PadConnectsJoyConHalfIsSkippedAndRemovalDisconnects()
    {
        using (HostLoop host = StartWithGameController())
        {
            uint pad = VirtualGameController.Add(Pads.ExtendedGamepad(RWControllerProfileSubType.Xbox), "GC Pad", "Xbox Wireless Controller");
            // This pad is added with subtype None and its own product names; Assert.Single below
            // proves that only the first pad connects, so this one is skipped.
            uint joyCon = VirtualGameController.Add(Pads.ExtendedGamepad(RWControllerProfileSubType.None), "Joy-Con (L)", "Joy-Con (L)");
            try
            {
                // The first frame lets the manager find the pads added above.
                host.Frame();
                BridgedController c = Assert.Single(host.Connected);
                Assert.Equal("GC Pad", c.hw_productName);
                // 29 is the source value these tests expect for pads from the GameController back
                // end, where HID pads report InputSource.Joystick.
                Assert.Equal((InputSource)29, c.inputManagerSource);
                // The extended profile is expected to give four hardware axes; the next test reads
                // RightStickY at axis index 3.
                Assert.Equal(4, c.hardwareAxisCount);

                // Removing the pad and running one frame is enough for the manager to drop it and
                // raise the disconnection event.
                VirtualGameController.Remove(pad);
                host.Frame();
                Assert.Empty(host.Connected);
                // The event names the rewiredId of c, still readable after the pad is gone.
                Assert.Contains("disconnected rewiredId " + c.sourceJoystick.rewiredId, host.Events);
            }
            finally
            {
                // This also runs after the removal above when the test passes, so the same id can
                // be removed twice.
                VirtualGameController.Remove(pad);
                VirtualGameController.Remove(joyCon);
            }
        }
    }

    [Fact]
    public void ElementEventsReachTheDataUpdater()
    {
        using (HostLoop host = StartWithGameController())
        {
            uint pad = VirtualGameController.Add(Pads.ExtendedGamepad(RWControllerProfileSubType.Xbox), "GC Input Pad", "Xbox Wireless Controller");
            try
            {
                host.Frame();
                BridgedController c = Assert.Single(host.Connected);
                // Each queued event has the element id, a value, a flag set only for the press and
                // a timestamp; it reaches the updater on the next frame.
                VirtualGameController.QueueElement(pad, (uint)RWControllerElementIdentifier.B, 1f, true, ReInput.realTime);
                VirtualGameController.QueueElement(pad, (uint)RWControllerElementIdentifier.RightStickY, -0.5f, false, ReInput.realTime);
                host.Frame();
                ControllerDataUpdater data = host.Read(c);
                // B lands on button index 1, and A, button 0, stays false, which matches A being
                // the first button in the element-name test of PlayerIndexTests.
                Assert.True(data.buttonValues[1]);
                Assert.False(data.buttonValues[0]);
                // RightStickY lands on axis index 3, compared to three decimal places.
                Assert.Equal(-0.5f, data.axisValues[3], 3);

                // Queuing 0 with the flag off is the release; after one frame button 1 reads false
                // again.
                VirtualGameController.QueueElement(pad, (uint)RWControllerElementIdentifier.B, 0f, false, ReInput.realTime);
                host.Frame();
                Assert.False(host.Read(c).buttonValues[1]);
            }
            finally
            {
                VirtualGameController.Remove(pad);
            }
        }
    }

    [Fact]
    public void VibrationReachesTheMotorsAndIsMutedWhileUnfocused()
    {
        using (HostLoop host = StartWithGameController())
        {
            uint pad = VirtualGameController.Add(Pads.ExtendedGamepad(RWControllerProfileSubType.Xbox), "GC Rumble Pad", "Xbox Wireless Controller");
            try
            {
                host.Frame();
                BridgedController c = Assert.Single(host.Connected);
                // The extended pad created with this profile offers vibration.
                Assert.True(c.hw_supportsVibration);
                // Motor index 1 at 0.25 comes out at the RightHandle location, and LeftHandle
                // stays at 0, as the next two lines check.
                c.sourceJoystick.SetVibration(0.25f, 1);
                host.Frame();
                Assert.Equal(0.25f, VirtualGameController.GetVibration(pad, (uint)RWControllerHapticsMotorLocation.RightHandle));
                Assert.Equal(0f, VirtualGameController.GetVibration(pad, (uint)RWControllerHapticsMotorLocation.LeftHandle));

                // Focus is global ReInput state; its change takes effect on the next frame as one
                // mute read through GetMotorsMuted, not per pad.
                ReInput.SetApplicationFocus(false);
                host.Frame();
                Assert.True(VirtualGameController.GetMotorsMuted());
                ReInput.SetApplicationFocus(true);
                host.Frame();
                Assert.False(VirtualGameController.GetMotorsMuted());

                // Stopping sets the motor back to 0 on the next frame.
                c.sourceJoystick.StopVibration();
                host.Frame();
                Assert.Equal(0f, VirtualGameController.GetVibration(pad, (uint)RWControllerHapticsMotorLocation.RightHandle));
            }
            finally
            {
                // Focus is restored here too, in case an assertion failed while the application
                // was unfocused.
                ReInput.SetApplicationFocus(true);
                VirtualGameController.Remove(pad);
            }
        }
    }

    [Fact]
    public void HidLeavesOutThePadsTheGameControllerBackEndHandles()
    {
        // Both HID pads exist before the host starts; their location ids keep them apart.
        uint shared = VirtualHid.Plug(Pads.Gamepad("Shared Pad", 0x73000000));
        uint hidOnly = VirtualHid.Plug(Pads.Gamepad("HID Only Pad", 0x74000000));
        VirtualGameController.Descriptor descriptor = Pads.ExtendedGamepad(RWControllerProfileSubType.Xbox);
        // Pointing the GameController pad's HidService at the first HID service ties the two, so
        // the HID back end leaves that device to GameController.
        descriptor.HidService = (System.UIntPtr)shared;
        uint pad = VirtualGameController.Add(descriptor, "Shared Pad", "Xbox Wireless Controller");
        try
        {
            using (HostLoop host = StartWithGameController())
            {
                host.Frame();
                // Two connections, not three: the shared pad is counted once, through
                // GameController, while the other pad stays on HID.
                Assert.Equal(2, host.Connected.Count);
                Assert.Single(host.Connected, c => c.hw_productName == "Shared Pad" && c.inputManagerSource == (InputSource)29);
                Assert.Single(host.Connected, c => c.hw_productName == "HID Only Pad" && c.inputManagerSource == InputSource.Joystick);
            }
        }
        finally
        {
            VirtualGameController.Remove(pad);
            VirtualHid.Unplug(shared);
            VirtualHid.Unplug(hidOnly);
        }
    }

    [Fact]
    public void BackEndThatCannotStartLeavesHidRunningAndTurnsTheFlagOff()
    {
        uint hidPad = VirtualHid.Plug(Pads.Gamepad("Fallback Pad", 0x71000000));
        // The GameController back end's start is made to fail before the host is built.
        VirtualGameController.SetInitializeFails(true);
        ConfigVars config = new ConfigVars { useAppleGameController = true };
        try
        {
            using (HostLoop host = new HostLoop(config))
            {
                host.Frame();
                // The manager writes the failure back into the config object it was given, so this
                // same instance now reads false.
                Assert.False(config.GetPlatformVar_useAppleGameController());
                // HID stays the input source, and its pad still connects.
                Assert.Equal(InputSource.Joystick, host.Manager.inputSourceType);
                Assert.Equal("Fallback Pad", Assert.Single(host.Connected).hw_productName);
            }
        }
        finally
        {
            VirtualGameController.SetInitializeFails(false);
            VirtualHid.Unplug(hidPad);
        }
    }

    [Fact]
    public void GameControllerAsPrimaryRunsAloneOrFailsToStart()
    {
        // With GameController as the primary source only that back end runs, so the HID pad
        // plugged below never connects.
        ConfigVars config = new ConfigVars { osx_primaryInputSource = OSXStandalonePrimaryInputSource.AppleGameController };
        uint hidPad = VirtualHid.Plug(Pads.Gamepad("Unread HID Pad", 0x72000000));
        uint pad = VirtualGameController.Add(Pads.ExtendedGamepad(RWControllerProfileSubType.Xbox), "Primary GC Pad", "Xbox Wireless Controller");
        try
        {
            using (HostLoop host = new HostLoop(config))
            {
                host.Frame();
                Assert.Equal((InputSource)29, host.Manager.inputSourceType);
                Assert.Equal("Primary GC Pad", Assert.Single(host.Connected).hw_productName);
            }
            VirtualGameController.SetInitializeFails(true);
            // As primary, a failed GameController start has no HID to fall back on, and building
            // the host throws.
            Assert.ThrowsAny<System.Exception>(() => new HostLoop(config));
        }
        finally
        {
            // The failure switch is static, so it is turned off whatever happened above.
            VirtualGameController.SetInitializeFails(false);
            VirtualGameController.Remove(pad);
            VirtualHid.Unplug(hidPad);
        }
    }
}
