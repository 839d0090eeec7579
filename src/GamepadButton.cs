/// <summary>
/// Gamepad button indices 0 to 14; INVALID is -1, and MAX equals the button count, 15.
/// </summary>
internal enum GamepadButton : int {
	INVALID = -1,
	A = 0,
	B = 1,
	X = 2,
	Y = 3,
	BACK = 4,
	GUIDE = 5,
	START = 6,
	LEFTSTICK = 7,
	RIGHTSTICK = 8,
	LEFTSHOULDER = 9,
	RIGHTSHOULDER = 10,
	DPAD_UP = 11,
	DPAD_DOWN = 12,
	DPAD_LEFT = 13,
	DPAD_RIGHT = 14,
	MAX = 15,
}
