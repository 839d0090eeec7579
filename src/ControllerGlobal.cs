/// <summary>
/// Gamepad axis and button indices where INVALID is -1, real members count up from 0, and MAX
/// equals their count: 6 axes and 15 buttons.
/// </summary>
internal enum GamepadAxis : int {
    INVALID = -1,

    LEFTX,
    LEFTY,
    RIGHTX,
    RIGHTY,

    TRIGGERLEFT,
    TRIGGERRIGHT,

    MAX
}

internal enum GamepadButton : int {
    INVALID =  -1,

    A = 0,
    B,

    X, 
    Y,

    BACK,
    GUIDE,
    START,

    LEFTSTICK,
    RIGHTSTICK,

    LEFTSHOULDER,
    RIGHTSHOULDER,

    DPAD_UP,
    DPAD_DOWN,
    DPAD_LEFT,
    DPAD_RIGHT,

    MAX,
}
