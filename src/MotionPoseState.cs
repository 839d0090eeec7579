using Rewired;

using UnityEngine;

/// <summary>
/// Keeps the latest motion sample plus two offsets that sum deltas between Update calls.
/// </summary>
internal class MotionPoseState : ElementBase {

    public Vector3 Position;
    public Vector3 Velocity;
    public Vector3 Acceleration;

    public Quaternion Orientation;

    public Vector3 AccumulatedOffset;
    public Vector3 IntegratedOffset;

    /// <summary>
    /// Runs once per frame, so both offsets cover only the events received since the last Update.
    /// </summary>
    public override void Update() {
        AccumulatedOffset.x = 0.0f;
        AccumulatedOffset.y = 0.0f;
        AccumulatedOffset.z = 0.0f;

        IntegratedOffset.x = 0.0f;
        IntegratedOffset.y = 0.0f;
        IntegratedOffset.z = 0.0f;
    }

    public override void Reset() {
        Position = new Vector3();
        Velocity = new Vector3();
        Acceleration = new Vector3();

        // new Quaternion() is all zeros, not identity, until the first event arrives.
        Orientation = new Quaternion();

        AccumulatedOffset = new Vector3();
        IntegratedOffset = new Vector3();
    }

    public override void HandleEvent(ref ControllerElementEvent elementEvent) {
        // Seconds since the previous event. With timestamp 0 after a reset, the first event gives
        // a huge gap that is then clamped.
        double deltaTime = elementEvent.Timestamp - timestamp;
        // Gaps over one second, such as the first event or a resume after a pause, add nothing to
        // IntegratedOffset instead of a jump. Example: delta 0.2 with deltaTime 0.016 adds 0.0032;
        // with a 2-second gap it adds 0.
        if (deltaTime > 1.0d) {
            deltaTime = 0.0d;
        }
        timestamp = elementEvent.Timestamp;

        Position.x = elementEvent.Motion.PositionX;
        Position.y = elementEvent.Motion.PositionY;
        Position.z = elementEvent.Motion.PositionZ;

        Velocity.x = elementEvent.Motion.VelocityX;
        Velocity.y = elementEvent.Motion.VelocityY;
        Velocity.z = elementEvent.Motion.VelocityZ;

        Acceleration.x = elementEvent.Motion.AccelerationX;
        Acceleration.y = elementEvent.Motion.AccelerationY;
        Acceleration.z = elementEvent.Motion.AccelerationZ;

        Orientation.x = elementEvent.Motion.OrientationX;
        Orientation.y = elementEvent.Motion.OrientationY;
        Orientation.z = elementEvent.Motion.OrientationZ;
        Orientation.w = elementEvent.Motion.OrientationW;

        // Raw deltas summed without time weighting; IntegratedOffset below is the time-weighted
        // variant.
        AccumulatedOffset.x += elementEvent.Motion.DeltaX;
        AccumulatedOffset.y += elementEvent.Motion.DeltaY;
        AccumulatedOffset.z += elementEvent.Motion.DeltaZ;

        IntegratedOffset.x += (float)(elementEvent.Motion.DeltaX * deltaTime);
        IntegratedOffset.y += (float)(elementEvent.Motion.DeltaY * deltaTime);
        IntegratedOffset.z += (float)(elementEvent.Motion.DeltaZ * deltaTime);
    }
}
