/// <summary>
/// Callback signatures: two without arguments, one reporting a joystick element's new value.
/// </summary>
internal delegate void VoidCallback();

internal delegate void JoystickElementChangedCallback(IJoystick joystick, int elementType, int stickIndex, int elementIndex, int value);

internal delegate void NotificationCallback();
