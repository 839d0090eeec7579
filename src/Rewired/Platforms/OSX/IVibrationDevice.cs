/*
 * Drives rumble motors by index and level, optionally stopping the others.
 */
using System;
using Object = UnityEngine.Object;

namespace Rewired.Platforms.OSX {
using Utils;

internal interface IVibrationDevice
{
	void SetVibration(int motorIndex, float motorLevel, bool stopOtherMotors);

	void StopVibration();
}
}
