/*
 * A disposable joystick source identified by DeviceId and polled through Update.
 */
using System;
using Object = UnityEngine.Object;

namespace Rewired.Platforms.OSX {
using Utils;

internal interface IJoystickSource : IDisposable
{
	int DeviceId
	{
		get;
	}

	void Update();
}
}
