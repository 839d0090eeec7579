// Stand-in for the host input system's core assembly: controller extension types (namespace Rewired.ControllerExtensions).
namespace Rewired.ControllerExtensions
{
    public interface IDualShock4Extension
    {
        UnityEngine.Vector3 GetAccelerometerValue();
        UnityEngine.Vector3 GetGyroscopeValue();
        UnityEngine.Quaternion GetOrientation();
        void SetLightColor(UnityEngine.Color color);
        int touchCount { get; }
        bool IsTouching(int index);
        int GetTouchId(int index);
        bool GetTouchPosition(int index, out UnityEngine.Vector2 position);
    }

    public interface IDualSenseExtension : IDualShock4Extension
    {
        bool SetTriggerEffect(DualSenseTriggerType triggerType, IDualSenseTriggerEffect triggerEffect);
        DualSenseTriggerEffectStates GetTriggerEffectStates();
    }

    public enum DualSenseTriggerType
    {
        LeftTrigger,
        RightTrigger
    }

    public enum DualSenseTriggerEffectType
    {
        Off,
        Feedback,
        Weapon,
        Vibration,
        SlopeFeedback,
        MultiplePositionFeedback,
        MultiplePositionVibration
    }

    public enum DualSenseTriggerEffectState
    {
        Unknown,
        NoLoad,
        LoadApplied,
        WeaponReady,
        WeaponFiring,
        WeaponFired,
        VibrationNotVibrating,
        VibrationIsVibrating,
        Error
    }

    public struct DualSenseTriggerEffectStates
    {
        public DualSenseTriggerEffectState leftTrigger;
        public DualSenseTriggerEffectState rightTrigger;
    }

    public interface IDualSenseTriggerEffect
    {
        DualSenseTriggerEffectType triggerEffectType { get; }
    }

    /// <summary>
    /// Adaptive-trigger effects. Positions, strengths and amplitudes are fractions 0..1 (the
    /// Normalize functions clamp them to that range); frequencies are in Hz.
    /// </summary>
    public abstract class DualSenseTriggerEffect : IDualSenseTriggerEffect
    {
        public abstract DualSenseTriggerEffectType triggerEffectType { get; }

        public static float NormalizePosition(float position)
        {
            return Clamp01(position);
        }

        public static float NormalizeStrength(float strength)
        {
            return Clamp01(strength);
        }

        public static float NormalizeAmplitude(float amplitude)
        {
            return Clamp01(amplitude);
        }

        public static float NormalizeFrequency(float frequency)
        {
            return frequency < 0f ? 0f : frequency;
        }

        private static float Clamp01(float value)
        {
            return value < 0f ? 0f : (value > 1f ? 1f : value);
        }
    }

    public class DualSenseTriggerEffectFeedback : DualSenseTriggerEffect
    {
        public float position;
        public float strength;

        public override DualSenseTriggerEffectType triggerEffectType => DualSenseTriggerEffectType.Feedback;
    }

    public class DualSenseTriggerEffectWeapon : DualSenseTriggerEffect
    {
        public float startPosition;
        public float endPosition;
        public float strength;

        public override DualSenseTriggerEffectType triggerEffectType => DualSenseTriggerEffectType.Weapon;
    }

    public class DualSenseTriggerEffectVibration : DualSenseTriggerEffect
    {
        public float position;
        public float amplitude;
        public float frequency;

        public override DualSenseTriggerEffectType triggerEffectType => DualSenseTriggerEffectType.Vibration;
    }

    public class DualSenseTriggerEffectSlopeFeedback : DualSenseTriggerEffect
    {
        public float startPosition;
        public float endPosition;
        public float startStrength;
        public float endStrength;

        public override DualSenseTriggerEffectType triggerEffectType => DualSenseTriggerEffectType.SlopeFeedback;
    }

    /// <summary>One strength for each of ten positions.</summary>
    public class DualSenseTriggerEffectMultiplePositionFeedback : DualSenseTriggerEffect
    {
        public float[] strength = new float[10];

        public override DualSenseTriggerEffectType triggerEffectType => DualSenseTriggerEffectType.MultiplePositionFeedback;
    }

    /// <summary>One amplitude for each of ten positions.</summary>
    public class DualSenseTriggerEffectMultiplePositionVibration : DualSenseTriggerEffect
    {
        public float[] amplitude = new float[10];
        public float frequency;

        public override DualSenseTriggerEffectType triggerEffectType => DualSenseTriggerEffectType.MultiplePositionVibration;
    }
}
