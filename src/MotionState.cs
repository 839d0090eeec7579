/*
 * Holds one controller's motion readings, copying gravity, acceleration and attitude from each
 * sensor update and building two running totals from the rotation rate. UpdateFromSensor
 * overwrites the instantaneous values and adds to accumulatedRotationRate and integratedRotation,
 * using the time since the previous sample for the latter. Reset zeroes only those two totals,
 * while Clear zeroes every field.
 */
using UnityEngine;

class MotionState : ControllerStateBase
{
	public Vector3 gravity;
	public Vector3 userAcceleration;
	public Vector3 acceleration;
	public Quaternion attitude;
	public Vector3 accumulatedRotationRate;
	public Vector3 integratedRotation;

	public MotionState()
	{

	}


	/// <summary>
	/// Only the running sums are zeroed; gravity, acceleration and attitude keep their last
	/// readings until the next update.
	/// </summary>
	public override void Reset()
	{
		accumulatedRotationRate.x = 0;
		accumulatedRotationRate.y = 0;
		accumulatedRotationRate.z = 0;

		integratedRotation.x = 0;
		integratedRotation.y = 0;
		integratedRotation.z = 0;
	}

	public override void Clear()
	{
		gravity = new Vector3( );
		userAcceleration = new Vector3( );
		acceleration = new Vector3( );
		attitude = new Quaternion( );
		accumulatedRotationRate = new Vector3( );
		integratedRotation = new Vector3( );
	}

	public override void UpdateFromSensor(ref UpdateData b)
	{
		// A gap larger than 1 (for example, the first sample or one after a pause) is treated as
		// zero, so that sample adds to the rate sum but not to the integrated rotation.
		double tickDelta = b.timestamp - lastTimestamp;
		if(tickDelta > 1 )
		{
			tickDelta = 0;
		}
		lastTimestamp = b.timestamp;
		gravity.x = b.motion.gravityX;
		gravity.y = b.motion.gravityY;
		gravity.z = b.motion.gravityZ;
		userAcceleration.x = b.motion.userAccelerationX;
		userAcceleration.y = b.motion.userAccelerationY;
		userAcceleration.z = b.motion.userAccelerationZ;
		acceleration.x = b.motion.accelerationX;
		acceleration.y = b.motion.accelerationY;
		acceleration.z = b.motion.accelerationZ;
		attitude.x = b.motion.attitudeX;
		attitude.y = b.motion.attitudeY;
		attitude.z = b.motion.attitudeZ;
		attitude.w = b.motion.attitudeW;
		// Raw rates are summed with no time weighting, so this total grows with the number of
		// samples, not with elapsed time.
		accumulatedRotationRate.x += b.motion.rotationRateX;
		accumulatedRotationRate.y += b.motion.rotationRateY;
		accumulatedRotationRate.z += b.motion.rotationRateZ;
		// Rate times elapsed time: a rate of 2 over a delta of 0.01 adds 0.02 to the axis.
		integratedRotation.x += (float)(b.motion.rotationRateX * tickDelta);
		integratedRotation.y += (float)(b.motion.rotationRateY * tickDelta);
		integratedRotation.z += (float)(b.motion.rotationRateZ * tickDelta);
	}
}
