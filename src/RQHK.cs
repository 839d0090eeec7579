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
/// One callback per element kind: a stick's X and Y axes, its other axes and hats, and the
/// buttons, which belong to no stick.
/// </summary>
internal interface IJoystickElementListener
{
  void ElementValueChanged_XAxis(Controller2 joystick, int stickIndex, int value)
  ;
  void ElementValueChanged_YAxis(Controller2 joystick, int stickIndex, int value)
  ;
  void ElementValueChanged_OtherAxis(Controller2 joystick, int stickIndex, int elementIndex, int value)
  ;
  void ElementValueChanged_Pov(Controller2 joystick, int stickIndex, int elementIndex, int value)
  ;
  void ElementValueChanged_Button(Controller2 joystick, int elementIndex, int value)
  ;
}
