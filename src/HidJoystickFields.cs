/// <summary>
/// The state of HidJoystick; HidJoystick.3.cs holds its logic.
/// </summary>
internal sealed partial class HidJoystick {
    private System.Collections.Generic.List<HidElement> elements;
    private System.Collections.Generic.List<HidInputRouter> multiAxisControllers;
    private System.Collections.Generic.List<System.Collections.Generic.List<HidElement>> deviceCandidates;
    private IJoystickElementListener elementListener;
    private VibrationController forceFeedbackDevice;
    private bool isDisposed;

    /// <summary>
    /// Returns 0 whatever the elements list holds, so anything counting balls for this joystick
    /// finds none.
    /// </summary>
    public override int BallCount { get { return 0; } }
}
