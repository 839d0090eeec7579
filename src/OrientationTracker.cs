/*
 * Tracks a controller's orientation by integrating gyro rotation rates into a quaternion and
 * pulling it gently toward a gravity-derived target. UpdateOrientation scales the rate by the time
 * since the previous sample, zeroes tiny steps and flips gravity's z before ApplyRotation either
 * integrates the step alone or, when gravity has a plausible magnitude and points roughly down or
 * forward, blends the prediction toward that target. Rotation, the last timestamp and the
 * correction-mode fields persist between calls. Samples must arrive with increasing timestamps,
 * and ResetState or ResetOrientation restarts tracking.
 */
using System;

using UnityEngine;
using Rewired.Utils;

internal class OrientationTracker {
    private const bool EnableGyro = true;
    private const bool EnableGravityCorrection = true;
    private const bool EnableXZCorrection = true;
    private const bool EnableYCorrection = true;
    private const float GravityMagnitude = 1f;
    private const float MinGravityMagnitude = 0.5f;
    private const float MaxGravityMagnitude = 2f;
    private const float MinGravitySqrMagnitude = 0.25f;
    private const float MaxGravitySqrMagnitude = 4f;
    /// <summary>
    /// Lerp fraction in ApplyRotation: each corrected update moves the prediction about 2% toward
    /// the gravity target, removing drift gradually instead of snapping.
    /// </summary>
    private const float CorrectionWeight = 0.01999998f;
    private const float FilterTotalWeight = 1f;
    private const float FilterGyroWeight = 0.98f;
    private const float MaxDownAngle = 45f;
    private const float MaxForwardAngle = 20f;
    
    private UnityEngine.Quaternion rotation;
    private double lastTimestamp;
    private bool hasLastTimestamp;
    /// <summary>
    /// Set while consecutive updates are corrected; a false-to-true change makes ApplyRotation
    /// recapture the correction rotations.
    /// </summary>
    private bool isCorrecting;
    private UnityEngine.Quaternion correctionReference = UnityEngine.Quaternion.identity;
    /// <summary>
    /// Rotation when correction began, then advanced by each delta; its right vector supplies the
    /// heading for forward-pointing corrections.
    /// </summary>
    private UnityEngine.Quaternion correctionStartRotation = UnityEngine.Quaternion.identity;

    public OrientationTracker() {
        this.ResetState();
    }
    
    public UnityEngine.Quaternion Rotation { get {
        return this.rotation;
    }}
    
    /// <summary>
    /// Also clears the timestamp, so the next sample integrates over zero time rather than the gap
    /// since the last one.
    /// </summary>
    public void ResetState() {
        this.ResetOrientation();
        this.hasLastTimestamp = false;
    }
    
    public void ResetOrientation() {
        this.rotation = UnityEngine.Quaternion.identity;
        this.isCorrecting = false;
    }
    
    public void UpdateOrientation(UnityEngine.Vector3 rotationRate, UnityEngine.Vector3 gravity, double timestamp) {
        // Example: timestamps 1.00 then 1.01 with a rate of (0, 100, 0) give a step of (0, 1, 0),
        // which Quaternion.Euler reads as one degree about Y.
        float deltaTime = hasLastTimestamp ? (float)(timestamp - lastTimestamp) : 0f;
        rotationRate *= deltaTime;
        
        // Steps below magnitude 0.004 are zeroed: a rate of (0, 0.3, 0) over 0.01 gives 0.003 and
        // no rotation.
        ApplyDeadZone(ref rotationRate);
        // After this flip, the +z test in IsPointingForward matches gravity along the input's
        // negative z axis.
        gravity.z *= -1f;
        
        this.ApplyRotation(gravity, rotationRate);
        this.lastTimestamp = timestamp;
        
        if (!this.hasLastTimestamp) {
            this.hasLastTimestamp = true;
        }
    }
    
    private static bool ApplyDeadZone(ref UnityEngine.Vector3 vector) {
        if (vector.magnitude < 0.004f) {
            vector.x = 0f;
            vector.y = 0f;
            vector.z = 0f;
            return false;
        }
        return true;
    }
    
    private void ApplyRotation(UnityEngine.Vector3 gravity, UnityEngine.Vector3 rotationDelta) {
        OrientationTracker.SlopeFlags flags;
        UnityEngine.Quaternion delta = UnityEngine.Quaternion.Euler(rotationDelta);
        float gravitySqrMagnitude = gravity.sqrMagnitude;
        // Correction needs a gravity magnitude strictly between 0.5 and 2 (squared 0.25 to 4) and
        // a direction within 45 degrees of down or 20 degrees of +z.
        if (gravitySqrMagnitude > MinGravitySqrMagnitude && gravitySqrMagnitude < 4f && this.TryGetSlopeFlags(gravity, out flags)) {
            UnityEngine.Quaternion predicted = this.rotation * delta;
            if (!this.isCorrecting) {
                this.isCorrecting = true;
                this.correctionReference = UnityEngine.Quaternion.identity * UnityEngine.Quaternion.Euler(new UnityEngine.Vector3(90f, 0f, 0f));
                this.correctionStartRotation = this.rotation;
            }
            
            this.correctionReference *= delta;
            this.correctionStartRotation *= delta;
            UnityEngine.Quaternion target;
            // The down and forward cones are 90 degrees apart and span only 45 and 20 degrees, so
            // at most one flag is set.
            if ((flags & SlopeFlags.XZ) != 0) {
                // Tilt comes from gravity while the prediction's yaw is kept, since turning about
                // a downward gravity vector leaves it unchanged.
                target = this.GetRotationFromGravity(gravity, predicted.eulerAngles.y);
            } else if ((flags & SlopeFlags.Y) != 0) {
                target = this.GetRotationFromGravityZX(gravity, 0f);
                UnityEngine.Vector3 right = this.correctionStartRotation * UnityEngine.Vector3.right;
                // Negated signed angle about world up between the captured rotation's right
                // vector, flattened onto the XZ plane, and world right.
                float yaw = -Rewired.Utils.MathTools.SignedAngle(new UnityEngine.Vector3(right.x, 0f, right.z), UnityEngine.Vector3.right, UnityEngine.Vector3.up);
                target = UnityEngine.Quaternion.Euler(0f, yaw, 0f) * target;
            } else {
                target = UnityEngine.Quaternion.identity;
            }
            
            // Quaternion.Lerp normalizes its result, so the blend stays a valid rotation.
            this.rotation = UnityEngine.Quaternion.Lerp(predicted, target, CorrectionWeight);
            return;
        }
        
        // Gyro-only integration; clearing isCorrecting makes the next correction capture a fresh
        // start rotation.
        this.rotation *= delta;
        if (this.isCorrecting) {
            this.isCorrecting = false;
        }
    }
    
    private static UnityEngine.Quaternion ProjectRotation(UnityEngine.Quaternion rotation, UnityEngine.Vector3 axis) {
        UnityEngine.Vector3 projected = Project(new UnityEngine.Vector3(rotation.x, rotation.y, rotation.z), axis);
        return new UnityEngine.Quaternion(projected.x, projected.y, projected.z, rotation.w);
    }
    
    private static UnityEngine.Vector3 Project(UnityEngine.Vector3 vector, UnityEngine.Vector3 onNormal) {
        float sqrMagnitude = UnityEngine.Vector3.Dot(onNormal, onNormal);
        // A near-zero axis would divide by zero, so the projection collapses to zero.
        if (sqrMagnitude < float.Epsilon) {
            return UnityEngine.Vector3.zero;
        }
        return onNormal * UnityEngine.Vector3.Dot(vector, onNormal) / sqrMagnitude;
    }
    
    /// <summary>
    /// Keeps w and the chosen axis component, then renormalizes; e.g. (x 0.6, y 0, z 0, w 0.8)
    /// about Y keeps only w = 0.8, which normalizes to identity.
    /// </summary>
    private UnityEngine.Quaternion GetTwist(UnityEngine.Quaternion rotation, OrientationTracker.Axis2 axis) {
        UnityEngine.Vector4 components;
        components = default(UnityEngine.Vector4);
        int axisIndex = (int)axis;
        if (Rewired.Utils.MathTools.Approximately(rotation.w, 0f) && Rewired.Utils.MathTools.Approximately(rotation[axisIndex], 0f)) {
            rotation = UnityEngine.Quaternion.identity;
        } else {
            float axisValue = rotation[axisIndex];
            float length = Rewired.Utils.MathTools.Sqrt(rotation.w * rotation.w + axisValue * axisValue);
            components[3] = rotation.w / length;
            components[axisIndex] = axisValue / length;
            rotation = new UnityEngine.Quaternion(components[0], components[1], components[2], components[3]);
        }
        return rotation;
    }
    
    /// <summary>
    /// Conjugate divided by squared length, so non-unit quaternions invert too; a zero quaternion
    /// makes inverseLength infinite and the components non-finite.
    /// </summary>
    public static UnityEngine.Quaternion Inverse(UnityEngine.Quaternion rotation) {
        UnityEngine.Quaternion result;
        float lengthSquared = rotation.x * rotation.x + rotation.y * rotation.y + rotation.z * rotation.z + rotation.w * rotation.w;
        float inverseLength = 1f / lengthSquared;
        result.x = -rotation.x * inverseLength;
        result.y = -rotation.y * inverseLength;
        result.z = -rotation.z * inverseLength;
        result.w = rotation.w * inverseLength;
        return result;
    }
    
    /// <summary>
    /// Angles at or above 180 become negative: 350 and 10 turn into -10 and 10, giving -20. The
    /// difference itself is not rewrapped.
    /// </summary>
    private float GetAngleDifference(float angleA, float angleB) {
        angleA = Rewired.Utils.MathTools.ClampAngle360(angleA);
        angleB = Rewired.Utils.MathTools.ClampAngle360(angleB);
        if (angleA == angleB) {
            return 0f;
        }
        
        if (angleA >= 180f) {
            angleA -= 360f;
        }
        
        if (angleB >= 180f) {
            angleB -= 360f;
        }
        
        return angleA - angleB;
    }
    
    /// <summary>
    /// Example: gravity (0, -1, 0) gives atan2(0, -1) = 180 degrees, so pitch is 360 and roll 0,
    /// equivalent to identity; 57.29578 converts radians to degrees.
    /// </summary>
    private UnityEngine.Quaternion GetRotationFromGravity(UnityEngine.Vector3 gravity, float yaw = 0f) {
        float pitchRadians = Rewired.Utils.MathTools.Atan2(gravity.z, gravity.y);
        float lengthYZ = Rewired.Utils.MathTools.Sqrt(Rewired.Utils.MathTools.Pow(gravity.y, 2f) + Rewired.Utils.MathTools.Pow(gravity.z, 2f));
        float rollRadians = Rewired.Utils.MathTools.Atan2(gravity.x, lengthYZ);
        float pitch = pitchRadians * 57.29578f + 180f;
        float roll = -rollRadians * 57.29578f;
        return UnityEngine.Quaternion.Euler(pitch, yaw, roll);
    }
    
    private UnityEngine.Vector3 GetEulerAnglesFromGravity(UnityEngine.Vector3 gravity, float yaw = 0f) {
        float pitchRadians = Rewired.Utils.MathTools.Atan2(gravity.z, gravity.y);
        float lengthYZ = Rewired.Utils.MathTools.Sqrt(Rewired.Utils.MathTools.Pow(gravity.y, 2f) + Rewired.Utils.MathTools.Pow(gravity.z, 2f));
        float rollRadians = Rewired.Utils.MathTools.Atan2(gravity.x, lengthYZ);
        float pitch = pitchRadians * 57.29578f + 180f;
        float roll = -rollRadians * 57.29578f;
        return new UnityEngine.Vector3(pitch, yaw, roll);
    }
    
    private UnityEngine.Quaternion GetRotationFromGravityZX(UnityEngine.Vector3 gravity, float yaw = 0f) {
        float pitchRadians = Rewired.Utils.MathTools.Atan2(gravity.z, gravity.y);
        float lengthYZ = Rewired.Utils.MathTools.Sqrt(Rewired.Utils.MathTools.Pow(gravity.y, 2f) + Rewired.Utils.MathTools.Pow(gravity.z, 2f));
        float rollRadians = Rewired.Utils.MathTools.Atan2(gravity.x, lengthYZ);
        float pitch = pitchRadians * 57.29578f + 180f;
        float roll = -rollRadians * 57.29578f;
        // Roll about Z and pitch about X are multiplied explicitly instead of passing both to one
        // Euler call; a nonzero yaw is multiplied on the right.
        UnityEngine.Quaternion result = UnityEngine.Quaternion.Euler(0f, 0f, roll) * UnityEngine.Quaternion.Euler(pitch, 0f, 0f);
        if (yaw != 0f) {
            return result * UnityEngine.Quaternion.Euler(0f, yaw, 0f);
        }
        return result;
    }
    
    private float GetYaw(UnityEngine.Vector3 vector) {
        // Heading in degrees measured from +z toward +x; (1, 0, 0) gives 90.
        return Rewired.Utils.MathTools.Atan2(vector.x, vector.z) * 57.29578f;
    }
    
    private bool IsInCorrectionRange(float angle) {
        return angle >= MaxDownAngle && angle <= 70f;
    }
    
    private bool TryGetSlopeFlags(UnityEngine.Vector3 gravity, out OrientationTracker.SlopeFlags flags) {
        // gravity is a by-value copy, so normalizing it leaves the caller's vector unchanged.
        gravity.Normalize();
        flags = OrientationTracker.SlopeFlags.None;
        bool result = false;
        if (this.IsPointingDown(gravity)) {
            result = true;
            flags |= SlopeFlags.XZ;
        }
        if (this.IsPointingForward(gravity)) {
            result = true;
            flags |= SlopeFlags.Y;
        }
        return result;
    }
    
    private bool IsPointingDown(UnityEngine.Vector3 direction) {
        if (direction.y > 0f) {
            return false;
        }
        if (UnityEngine.Vector3.Angle(UnityEngine.Vector3.down, direction) > MaxDownAngle) {
            return false;
        }
        return true;
    }
    
    private bool IsPointingForward(UnityEngine.Vector3 direction) {
        // A negative z is over 90 degrees from +z, so the 20-degree cone fails without computing
        // the angle.
        if (direction.z < 0f) {
            return false;
        }
        if (UnityEngine.Vector3.Angle(new UnityEngine.Vector3(0f, 0f, 1f), direction) > MaxForwardAngle) {
            return false;
        }
        return true;
    }
    
    /// <summary>
    /// Values 0, 1 and 2 match the Quaternion indexer's x, y and z, which GetTwist relies on.
    /// </summary>
    private enum Axis2 {
        X,
        Y,
        Z
    }
    
    /// <summary>
    /// Values 1 and 2 are distinct bits, so they combine with |= and are tested with &amp;.
    /// </summary>
    private enum SlopeFlags {
        None,
        XZ,
        Y
    }
}
