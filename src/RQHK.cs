/// <summary>
/// A HID joystick as the element listeners see it: they only pass it on and compare it.
/// </summary>
internal interface Controller2
{
}

/// <summary>
/// elementType tells the single callback which kind of element changed, so one handler serves
/// buttons, axes and hats.
/// </summary>
internal delegate void JoystickElementHandler(Controller2 joystick, int elementType, int stickIndex, int elementIndex, int value);

/// <summary>
/// Button and hat events carry no value; only axis callbacks receive one.
/// </summary>
internal interface IJoystickElementListener
{
  void OnButtonDown(Controller2 joystick, int stickIndex, int elementIndex)
  ;
  void OnButtonUp(Controller2 joystick, int stickIndex, int elementIndex)
  ;
  void OnAxisMoved(Controller2 joystick, int stickIndex, int elementIndex, int value)
  ;
  void OnAxisChanged(Controller2 joystick, int stickIndex, int elementIndex, int value)
  ;
  void OnHatChanged(Controller2 joystick, int stickIndex, int elementIndex)
  ;
}
