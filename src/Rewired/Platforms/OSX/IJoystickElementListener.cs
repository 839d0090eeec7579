/*
 * Receives decoded element changes from a device report, with one method per element kind.
 */
using System;
using Object = UnityEngine.Object;

namespace Rewired.Platforms.OSX {
using Utils;

internal interface IJoystickElementListener
{
	void ElementValueChanged_XAxis(HidDeviceReport joystick, int stickIndex, int value);

	void ElementValueChanged_YAxis(HidDeviceReport joystick, int stickIndex, int value);

	void ElementValueChanged_OtherAxis(HidDeviceReport joystick, int stickIndex, int elementIndex, int value);

	void ElementValueChanged_Pov(HidDeviceReport joystick, int stickIndex, int elementIndex, int value);

	/// <summary>
	/// Buttons carry no stick index, only their element index.
	/// </summary>
	void ElementValueChanged_Button(HidDeviceReport joystick, int elementIndex, int value);
}
}
