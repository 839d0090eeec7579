using Rewired.HID;
using Rewired.Utils;
using Rewired.Platforms.OSX;

/// <summary>
/// The state of CustomHidJoystick; CustomHidJoystick.cs holds its logic.
/// </summary>
internal sealed partial class CustomHidJoystick
{
	private IJoystickElementListener elementListener;
	private bool disposed;
	private int buttonCount;
	private int axisCount;
	private int hatCount;
	private int accelerometerCount;
	private int gyroscopeCount;
	private int touchpadCount;
	private ButtonLoopSet buttonValues;
	private HidAxisState[] axisStates;
	private HidHatState[] hatStates;
	private int[] hatValues;
	private HIDAccelerometer[] accelerometers;
	private HIDGyroscope[] gyroscopes;
	private HIDTouchpad[] touchpads;

	public override int BallCount => 0;

	/// <summary>
	/// Reads every element again from the driver's last report.
	/// </summary>
	public override void UpdateValueOfAllElements()
	{
		this.OnInputReceived();
	}
}
