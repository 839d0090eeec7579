/*
 * Runs HostLoop with GameController on and checks pads added through VirtualGameController: which
 * extension each gets, and how extension calls and queued events come back. Light colour set
 * through an extension is read back from the bridge. Motion and touch events become accelerometer,
 * gyroscope, orientation and touch readings, and each DualSense trigger effect becomes a bridge
 * trigger mode with its parameters. Pads are added after the host starts, so a Frame must run
 * before their controller and extension exist. Each test removes its pad in finally, and float
 * results are compared within FloatTolerance.
 */
using MacStubs;
using Rewired;
using Rewired.ControllerExtensions;
using Rewired.Data;
using Rewired.Platforms.Apple.GameController;
using Rewired.Platforms.Apple.GameController.Native;
using UnityEngine;
using Xunit;

// Job 11 through the start: the DualShock 4 / DualSense extensions of GameController pads on the bridge stand-in.
public class ExtensionTests
{
    /// <summary>
    /// This runs once per test instance, so the native setup is in place before each test's
    /// HostLoop.
    /// </summary>
    public ExtensionTests()
    {
        Native.Ensure();
    }

    private static HostLoop StartWithGameController()
    {
        // Only the GameController path is on here. Enhanced HID support stays at its default.
        return new HostLoop(new ConfigVars { useAppleGameController = true });
    }

    private static IDualSenseExtension DualSenseExtension(HostLoop host)
    {
        // Assert.Single fails unless exactly one controller is connected, so this helper suits
        // only tests that add a single pad.
        return Assert.IsAssignableFrom<IDualSenseExtension>(Assert.Single(host.Connected).controllerExtension);
    }

    [Fact]
    public void LightColourReachesTheBridge()
    {
        using (HostLoop host = StartWithGameController())
        {
            // The connect callback sees the new id only at the next Update, which is why Frame
            // runs before the extension is fetched.
            uint pad = VirtualGameController.Add(Pads.SensorGamepad(RWControllerProfileSubType.DualSense), "Light Pad", "DualSense Wireless Controller");
            try
            {
                host.Frame();
                // Alpha is not checked, since the bridge's Color holds only R, G and B.
                DualSenseExtension(host).SetLightColor(new Color(1f, 0.5f, 0.25f, 1f));
                VirtualGameController.Color color = VirtualGameController.GetLightColor(pad);
                Assert.Equal(new[] { 1f, 0.5f, 0.25f }, new[] { color.R, color.G, color.B });
            }
            finally
            {
                VirtualGameController.Remove(pad);
            }
        }
    }

    [Fact]
    public void MotionEventsGiveAccelerometerGyroAndOrientation()
    {
        using (HostLoop host = StartWithGameController())
        {
            uint pad = VirtualGameController.Add(Pads.SensorGamepad(RWControllerProfileSubType.DualSense), "Motion Pad", "DualSense Wireless Controller");
            try
            {
                host.Frame();
                IDualSenseExtension ext = DualSenseExtension(host);
                // Gravity along native x and z (not down or forward, so no gravity correction);
                // a yaw rate of pi/2 rad/s over 0.5 s turns the pad by 45 degrees.
                VirtualGameController.MotionSample sample = new VirtualGameController.MotionSample { GravityX = 0.6f, GravityZ = 0.8f, RotationRateZ = (float)(System.Math.PI / 2) };
                VirtualGameController.QueueMotion(pad, ref sample, 100.0);
                VirtualGameController.QueueMotion(pad, ref sample, 100.5);
                host.Frame();

                // The expected values show the mapping: native x stays x, native z lands on y, and
                // rotation about native z comes out as a negative y value.
                AssertClose(new Vector3(0.6f, 0.8f, 0f), ext.GetAccelerometerValue());
                AssertClose(new Vector3(0f, -45f, 0f), ext.GetGyroscopeValue());
                Quaternion expected = Quaternion.Euler(0f, -45f, 0f);
                Quaternion orientation = ext.GetOrientation();
                // The quaternion is compared component by component, so q and -q, though the same
                // rotation, would not match.
                Assert.Equal(new[] { expected.x, expected.y, expected.z, expected.w }, new[] { orientation.x, orientation.y, orientation.z, orientation.w }, new FloatTolerance());
            }
            finally
            {
                VirtualGameController.Remove(pad);
            }
        }
    }

    [Fact]
    public void TouchEventsGiveTouchIdsAndPositionsAndALiftEndsATouch()
    {
        using (HostLoop host = StartWithGameController())
        {
            uint pad = VirtualGameController.Add(Pads.SensorGamepad(RWControllerProfileSubType.DualSense), "Touch Pad", "DualSense Wireless Controller");
            try
            {
                host.Frame();
                IDualSenseExtension ext = DualSenseExtension(host);
                VirtualGameController.QueueTouch(pad, 0, 0, 0.5f, -0.5f, ReInput.realTime);
                VirtualGameController.QueueTouch(pad, 0, 1, -1f, 1f, ReInput.realTime);
                host.Frame();

                Assert.Equal(2, ext.touchCount);
                Assert.Equal(new[] { 0, 1 }, new[] { ext.GetTouchId(0), ext.GetTouchId(1) });
                Vector2 first, second;
                Assert.True(ext.GetTouchPosition(0, out first));
                Assert.True(ext.GetTouchPosition(1, out second));
                // Both axes map from -1..1 onto 0..1. For example, x 0.5 gives (0.5 + 1) / 2 =
                // 0.75, y -0.5 gives 0.25, and the corner (-1, 1) gives (0, 1).
                Assert.Equal(new[] { 0.75f, 0.25f, 0f, 1f }, new[] { first.x, first.y, second.x, second.y });

                // A touch at (0, 0) for touch id 0 is what lifts that touch here.
                VirtualGameController.QueueTouch(pad, 0, 0, 0f, 0f, ReInput.realTime);
                host.Frame();
                Assert.Equal(1, ext.touchCount);
                Assert.False(ext.IsTouching(0));
                Assert.False(ext.GetTouchPosition(0, out first));
                // Touch 1 keeps slot index 1 after touch 0 ends, so slots are not compacted.
                Assert.True(ext.IsTouching(1));
                Assert.Equal(1, ext.GetTouchId(1));
            }
            finally
            {
                VirtualGameController.Remove(pad);
            }
        }
    }

    [Fact]
    public void EachTriggerEffectSetsTheBridgeTriggerModeAndParameters()
    {
        using (HostLoop host = StartWithGameController())
        {
            uint pad = VirtualGameController.Add(Pads.SensorGamepad(RWControllerProfileSubType.DualSense), "Trigger Pad", "DualSense Wireless Controller");
            try
            {
                host.Frame();
                IDualSenseExtension ext = DualSenseExtension(host);
                const uint left = 0, right = 1;

                Assert.True(ext.SetTriggerEffect(DualSenseTriggerType.RightTrigger, new DualSenseTriggerEffectFeedback { position = 0.2f, strength = 0.7f }));
                VirtualGameController.TriggerState s = VirtualGameController.GetTriggerState(pad, right);
                // Feedback gives mode 1, with position stored as StartPosition and strength as
                // StartStrength.
                Assert.Equal(1u, s.Mode);
                Assert.Equal(new[] { 0.2f, 0.7f }, new[] { s.StartPosition, s.StartStrength });
                // The left trigger still reads mode 0, so an effect reaches only the trigger it
                // names.
                Assert.Equal(0u, VirtualGameController.GetTriggerState(pad, left).Mode);

                Assert.True(ext.SetTriggerEffect(DualSenseTriggerType.LeftTrigger, new DualSenseTriggerEffectWeapon { startPosition = 0.3f, endPosition = 0.6f, strength = 0.9f }));
                s = VirtualGameController.GetTriggerState(pad, left);
                Assert.Equal(2u, s.Mode);
                // The Weapon effect's single strength lands in StartStrength, with the positions
                // as its start and end.
                Assert.Equal(new[] { 0.3f, 0.6f, 0.9f }, new[] { s.StartPosition, s.EndPosition, s.StartStrength });

                Assert.True(ext.SetTriggerEffect(DualSenseTriggerType.LeftTrigger, new DualSenseTriggerEffectVibration { position = 0.1f, amplitude = 0.5f, frequency = 40f }));
                s = VirtualGameController.GetTriggerState(pad, left);
                Assert.Equal(3u, s.Mode);
                // The Vibration effect's position is stored as StartPosition, next to amplitude
                // and frequency.
                Assert.Equal(new[] { 0.1f, 0.5f, 40f }, new[] { s.StartPosition, s.Amplitude, s.Frequency });

                Assert.True(ext.SetTriggerEffect(DualSenseTriggerType.LeftTrigger, new DualSenseTriggerEffectSlopeFeedback { startPosition = 0.1f, endPosition = 0.8f, startStrength = 0.2f, endStrength = 1f }));
                s = VirtualGameController.GetTriggerState(pad, left);
                Assert.Equal(4u, s.Mode);
                Assert.Equal(new[] { 0.1f, 0.8f, 0.2f, 1f }, new[] { s.StartPosition, s.EndPosition, s.StartStrength, s.EndStrength });

                DualSenseTriggerEffectMultiplePositionFeedback curve = new DualSenseTriggerEffectMultiplePositionFeedback();
                for (int i = 0; i < 10; i++) curve.strength[i] = i / 10f;
                Assert.True(ext.SetTriggerEffect(DualSenseTriggerType.RightTrigger, curve));
                s = VirtualGameController.GetTriggerState(pad, right);
                // Multiple-position feedback shares mode 1 with plain feedback. It is told apart
                // by MultiplePositions, with the ten strengths 0, 0.1 … 0.9 copied into Positions.
                Assert.Equal(1u, s.Mode);
                Assert.True(s.MultiplePositions);
                Assert.Equal(curve.strength, s.Positions);

                DualSenseTriggerEffectMultiplePositionVibration sampled = new DualSenseTriggerEffectMultiplePositionVibration { frequency = 25f };
                for (int i = 0; i < 10; i++) sampled.amplitude[i] = 1f - i / 10f;
                Assert.True(ext.SetTriggerEffect(DualSenseTriggerType.RightTrigger, sampled));
                s = VirtualGameController.GetTriggerState(pad, right);
                // Multiple-position vibration shares mode 3 with plain vibration. Its ten
                // amplitudes, 1, 0.9 … 0.1, go into Positions, and the frequency goes into
                // Frequency.
                Assert.Equal(3u, s.Mode);
                Assert.True(s.MultiplePositions);
                Assert.Equal(sampled.amplitude, s.Positions);
                Assert.Equal(25f, s.Frequency);

                Assert.True(ext.SetTriggerEffect(DualSenseTriggerType.RightTrigger, new OffEffect()));
                s = VirtualGameController.GetTriggerState(pad, right);
                // Off resets the mode to 0 and also clears the MultiplePositions flag left set by
                // the effect before it.
                Assert.Equal(0u, s.Mode);
                Assert.False(s.MultiplePositions);
            }
            finally
            {
                VirtualGameController.Remove(pad);
            }
        }
    }

    [Fact]
    public void DualShock4PadGetsTheDualShockExtensionAndAGenericPadTheGenericOne()
    {
        using (HostLoop host = StartWithGameController())
        {
            uint ds4 = VirtualGameController.Add(Pads.SensorGamepad(RWControllerProfileSubType.DualShock), "DS4 Pad", "DualShock 4");
            uint generic = VirtualGameController.Add(Pads.ExtendedGamepad(RWControllerProfileSubType.Xbox), "Generic Pad", "Xbox Wireless Controller");
            try
            {
                host.Frame();
                // Each controller is picked by product name, so the order of Connected does not
                // matter.
                Controller.Extension ds4Extension = Assert.Single(host.Connected, c => c.hw_productName == "DS4 Pad").controllerExtension;
                Controller.Extension genericExtension = Assert.Single(host.Connected, c => c.hw_productName == "Generic Pad").controllerExtension;
                Assert.IsAssignableFrom<IDualShock4Extension>(ds4Extension);
                Assert.False(ds4Extension is IDualSenseExtension);
                // The generic pad must get exactly GCControllerGenericExtension, not a subtype.
                Assert.IsType<GCControllerGenericExtension>(genericExtension);

                ((IDualShock4Extension)ds4Extension).SetLightColor(new Color(0f, 0f, 1f, 1f));
                // Only blue is checked, which is enough to show that the DualShock 4 extension
                // also sends its light colour to the bridge.
                Assert.Equal(1f, VirtualGameController.GetLightColor(ds4).B);
            }
            finally
            {
                VirtualGameController.Remove(ds4);
                VirtualGameController.Remove(generic);
            }
        }
    }

    /// <summary>
    /// Compares the three components pairwise, each within 1e-3.
    /// </summary>
    private static void AssertClose(Vector3 expected, Vector3 actual)
    {
        Assert.Equal(new[] { expected.x, expected.y, expected.z }, new[] { actual.x, actual.y, actual.z }, new FloatTolerance());
    }

    /// <summary>
    /// GetHashCode returns 0, so every float hashes alike and any two values reach Equals. Close
    /// values that would hash differently are still compared by the tolerance.
    /// </summary>
    private sealed class FloatTolerance : System.Collections.Generic.IEqualityComparer<float>
    {
        public bool Equals(float a, float b)
        {
            return System.Math.Abs(a - b) < 1e-3f;
        }

        public int GetHashCode(float value)
        {
            return 0;
        }
    }

    /// <summary>
    /// Carries nothing but the Off type, which switches a trigger's effect off.
    /// </summary>
    private sealed class OffEffect : IDualSenseTriggerEffect
    {
        public DualSenseTriggerEffectType triggerEffectType => DualSenseTriggerEffectType.Off;
    }
}
