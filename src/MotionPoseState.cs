/*
 * Keeps the latest motion reading from controller element events and sums rotation rate across
 * events. HandleEvent overwrites the vectors and attitude on each event and adds rotation rate
 * into a raw total and a time-scaled total. Update zeroes both totals, so they cover only events
 * since the last Update.
 */
using Rewired;

using UnityEngine;

internal class MotionPoseState : ElementBase {

    public Vector3 Position;
    public Vector3 Velocity;
    public Vector3 Acceleration;

    public Quaternion Orientation;

    public Vector3 AccumulatedOffset;
    public Vector3 IntegratedOffset;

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

        Orientation = new Quaternion();

        AccumulatedOffset = new Vector3();
        IntegratedOffset = new Vector3();
    }

    public override void HandleEvent(ref ControllerElementEvent elementEvent) {
        // Time since the previous event, where a gap above one second counts as zero so a long
        // pause adds nothing to IntegratedOffset; e.g. events at 2.00 and 2.25 give 0.25, while
        // events at 2.00 and 3.50 give 0.
        double deltaTime = elementEvent.Timestamp - timestamp;
        if (deltaTime > 1.0d) {
            deltaTime = 0.0d;
        }
        timestamp = elementEvent.Timestamp;

        // Position takes the gravity vector and Velocity below takes user acceleration, not a
        // position or velocity.
        Position.x = elementEvent.MotionState.GravityX;
        Position.y = elementEvent.MotionState.GravityY;
        Position.z = elementEvent.MotionState.GravityZ;

        Velocity.x = elementEvent.MotionState.UserAccelerationX;
        Velocity.y = elementEvent.MotionState.UserAccelerationY;
        Velocity.z = elementEvent.MotionState.UserAccelerationZ;

        Acceleration.x = elementEvent.MotionState.AccelerationX;
        Acceleration.y = elementEvent.MotionState.AccelerationY;
        Acceleration.z = elementEvent.MotionState.AccelerationZ;

        Orientation.x = elementEvent.MotionState.AttitudeX;
        Orientation.y = elementEvent.MotionState.AttitudeY;
        Orientation.z = elementEvent.MotionState.AttitudeZ;
        Orientation.w = elementEvent.MotionState.AttitudeW;

        // Adds the raw rotation rates of every event since the last Update, whatever time has
        // passed.
        AccumulatedOffset.x += elementEvent.MotionState.RotationRateX;
        AccumulatedOffset.y += elementEvent.MotionState.RotationRateY;
        AccumulatedOffset.z += elementEvent.MotionState.RotationRateZ;

        // Integrates rotation rate over time; e.g. a rate of 2.0 with deltaTime 0.25 adds 0.5.
        IntegratedOffset.x += (float)(elementEvent.MotionState.RotationRateX * deltaTime);
        IntegratedOffset.y += (float)(elementEvent.MotionState.RotationRateY * deltaTime);
        IntegratedOffset.z += (float)(elementEvent.MotionState.RotationRateZ * deltaTime);
    }
}
