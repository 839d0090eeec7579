/*
 * Presents a macOS HID device and its driver as a joystick. Button, axis and hat values are copied
 * from the driver each time the device raises InputReceived, and callers read them back through
 * locked accessors. Create builds the object, and the constructor attaches the driver, sizes the
 * element arrays from the driver's counts, then subscribes to input. Each element kind has its own
 * lock object, so an input callback and a reader on another thread never interleave within one
 * element kind. Update2 moves the button set to the current update loop and advances every
 * gyroscope.
 */
using System;
using System.Threading;
using Rewired;
using Rewired.HID;
using Rewired.HID.Drivers;
using Rewired.Utils;
using Rewired.Platforms.OSX;

internal sealed partial class CustomHidJoystick : HidJoystickBase, IUpdateLoopListener, Controller2, IDisposable
{
	private CustomHidJoystick(MacHidDevice editedJoystick, HIDDeviceDriver driver, HidOutputReportHandler outputReportHandler) : base(editedJoystick)
	{
		// If attaching, initializing or subscribing throws, the partly built object is disposed
		// and the exception rethrown; Create catches it and returns null.
		try
		{
			if (driver == null)
			{
				throw new ArgumentNullException("driver");
			}
			// The driver must be attached first because InitializeElements reads all its counts
			// and element arrays through device.Driver.
			editedJoystick.AttachDriver(outputReportHandler, driver);
			this.InitializeElements();
			// Subscribing last means no input callback can run before the state arrays it writes
			// exist.
			editedJoystick.InputReceived += this.OnInputReceived;
		}
		catch
		{
			Logger.LogWarning("Error creating Custom HID joystick!");
			this.Dispose();
			throw;
		}
	}

	public int[] HatValues => this.hatValues;

	public int GyroscopeCount => this.gyroscopeCount;

	public int AccelerometerCount => this.accelerometerCount;

	public int TouchpadCount => this.touchpadCount;

	public HIDGyroscope[] Gyroscopes => this.gyroscopes;

	public HIDAccelerometer[] Accelerometers => this.accelerometers;

	public HIDTouchpad[] Touchpads => this.touchpads;

	public bool GetButtonValue(int index)
	{
		// An out-of-range index returns false instead of throwing; the read uses the same lock
		// object that UpdateButtons writes under.
		if (index < 0 || index >= this.buttonCount)
		{
			return false;
		}
		ButtonLoopSet lockObject;
		Monitor.Enter(lockObject = this.buttonValues);
		bool result;
		try
		{
			result = this.buttonValues.Current.effectiveValue[index];
		}
		finally
		{
			Monitor.Exit(lockObject);
		}
		return result;
	}

	public float GetAxisValue(int index)
	{
		if (index < 0 || index >= this.axisCount)
		{
			return 0f;
		}
		HidAxisState[] lockObject;
		Monitor.Enter(lockObject = this.axisStates);
		float result;
		try
		{
			// The stored value is scaled to the range -1 to 1 by NormalizeAxisValue while the lock
			// is held.
			result = this.NormalizeAxisValue(this.axisStates[index].Value);
		}
		finally
		{
			Monitor.Exit(lockObject);
		}
		return result;
	}

	public float GetAxisRawValue(int index)
	{
		if (index < 0 || index >= this.axisCount)
		{
			return 0f;
		}
		HidAxisState[] lockObject;
		Monitor.Enter(lockObject = this.axisStates);
		float value;
		try
		{
			// Unlike GetAxisValue, the stored value is returned unscaled, only converted to float.
			value = this.axisStates[index].Value;
		}
		finally
		{
			Monitor.Exit(lockObject);
		}
		return value;
	}

	public int GetHatValue(int index)
	{
		if (index < 0 || index >= this.hatCount)
		{
			// Returns -1, the same value every hat holds from InitializeElements until a report
			// updates it.
			return -1;
		}
		int[] lockObject;
		Monitor.Enter(lockObject = this.hatValues);
		int result;
		try
		{
			result = this.hatValues[index];
		}
		finally
		{
			Monitor.Exit(lockObject);
		}
		return result;
	}

	/// <summary>
	/// Once disposed, the joystick reports unavailable even if the base class still says it is
	/// available.
	/// </summary>
	public override bool IsAvailable => base.IsAvailable && !this.disposed;

	public override bool IsSameDevice(HidJoystickBase that, bool sameDriver)
	{
		// Both the base check and the other object's type must match.
		return base.IsSameDevice(that, sameDriver) && that is CustomHidJoystick;
	}

	public override void SetElementChangedDelegate(IJoystickElementListener listener)
	{
		this.elementListener = listener;
	}

	public override bool IsElementActive(int index)
	{
		return false;
	}

	public override void Update2(UpdateLoopType updateLoop)
	{
		base.Update2(updateLoop);
		ButtonLoopSet lockObject;
		Monitor.Enter(lockObject = this.buttonValues);
		try
		{
			// The update-loop switch runs under the button lock so it cannot interleave with
			// SetValue calls from the input callback.
			this.buttonValues.SetUpdateLoop(updateLoop);
		}
		finally
		{
			Monitor.Exit(lockObject);
		}
		for (int i = 0; i < this.gyroscopeCount; i++)
		{
			this.gyroscopes[i].Update(updateLoop);
		}
	}

	public override void Initialize()
	{
		base.Initialize();
		ButtonLoopSet lockObject;
		Monitor.Enter(lockObject = this.buttonValues);
		try
		{
			// Only the current set's was-true flags are cleared.
			this.buttonValues.Current.ClearWasTrueThisFrame();
		}
		finally
		{
			Monitor.Exit(lockObject);
		}
	}

	public override FeedbackDriverKind CurrentReport => FeedbackDriverKind.HidCustomDriver;

	public override InputSource InputSource => InputSource.HID;

	public override int ButtonCount => this.buttonCount;

	public override int AxisCount => this.axisCount;

	public override int HatCount => this.hatCount;

	/// <summary>
	/// Vibration support and the motor count are taken from the driver.
	/// </summary>
	public override bool SupportsVibration => this.device.Driver.VibrationMotorCount > 0;

	public override int VibrationMotorCount => this.device.Driver.VibrationMotorCount;

	public override void SetVibration(int motorIndex, float strength, bool playerControl)
	{
	}

	public override void StopVibration()
	{
	}

	private float NormalizeAxisValue(int value)
	{
		// Zero returns 0 directly. Otherwise the magnitude is divided by 65535 and the sign
		// reapplied, then clamped: 32768 gives about 0.50001, and -70000 gives -1.
		if (value != 0)
		{
			return Rewired.Utils.MathTools.Clamp((float)Rewired.Utils.MathTools.Abs(value) / 65535f * (float)Rewired.Utils.MathTools.Sign(value), -1f, 1f);
		}
		return 0f;
	}

	private void InitializeElements()
	{
		this.buttonCount = this.device.Driver.ButtonCount;
		this.axisCount = this.device.Driver.AxisCount;
		this.hatCount = this.device.Driver.HatCount;
		this.accelerometerCount = this.device.Driver.AccelerometerCount;
		this.gyroscopeCount = this.device.Driver.GyroscopeCount;
		this.touchpadCount = this.device.Driver.TouchpadCount;
		// The button set is built for the configured update loop, with one slot per button.
		this.buttonValues = new ButtonLoopSet(ReInput.configVars.updateLoop, this.buttonCount);
		this.axisStates = new HidAxisState[this.axisCount];
		this.hatStates = new HidHatState[this.hatCount];
		this.hatValues = new int[this.hatCount];
		// Hats start at -1 until the first report sets them.
		ArrayTools.Fill<int>(this.hatValues, -1);
		// These sensor arrays are the driver's own array references, not copies.
		this.accelerometers = this.device.Driver.accelerometers;
		this.gyroscopes = this.device.Driver.gyroscopes;
		this.touchpads = this.device.Driver.touchpads;
		for (int i = 0; i < this.axisCount; i++)
		{
			// A null axis descriptor leaves a null state in this slot, which UpdateAxes skips.
			this.axisStates[i] = this.CreateAxisState(this.device.Driver.axes[i]);
		}
		for (int j = 0; j < this.hatCount; j++)
		{
			this.hatStates[j] = this.CreateHatState(this.device.Driver.hats[j]);
		}
	}

	private void UpdateButtons()
	{
		if (this.buttonCount == 0)
		{
			return;
		}
		ButtonLoopSet lockObject;
		Monitor.Enter(lockObject = this.buttonValues);
		try
		{
			// Button i is read from the driver's array for every i below buttonCount, which was
			// taken from the driver's ButtonCount.
			HIDButton[] buttons = this.device.Driver.buttons;
			for (int i = 0; i < this.buttonCount; i++)
			{
				this.buttonValues.SetValue(i, buttons[i].rawValue, buttons[i].timestamp);
			}
		}
		finally
		{
			Monitor.Exit(lockObject);
		}
	}

	private void UpdateHats()
	{
		if (this.hatCount == 0)
		{
			return;
		}
		int[] lockObject;
		Monitor.Enter(lockObject = this.hatValues);
		try
		{
			for (int i = 0; i < this.hatCount; i++)
			{
				if (this.hatStates[i] == null) continue;
				// The driver's raw value goes into the hat state, and the state's Angle is read
				// back. Null hat states are skipped and keep their value of -1.
				this.hatStates[i].RawValue = (uint)this.device.Driver.hats[i].rawValue;
				this.hatValues[i] = this.hatStates[i].Angle;
			}
		}
		finally
		{
			Monitor.Exit(lockObject);
		}
	}

	private void UpdateAxes()
	{
		if (this.axisCount == 0)
		{
			return;
		}
		HidAxisState[] lockObject;
		Monitor.Enter(lockObject = this.axisStates);
		try
		{
			for (int i = 0; i < this.axisCount; i++)
			{
				if (this.axisStates[i] == null) continue;
				// Only the raw value is stored here; scaling happens on read in GetAxisValue.
				this.axisStates[i].RawValue = (uint)this.device.Driver.axes[i].rawValue;
			}
		}
		finally
		{
			Monitor.Exit(lockObject);
		}
	}

	/// <summary>
	/// Copies the element's report id and HID info fields, passes 0, and adds a filter chosen by
	/// usage page and usage. A null axis yields a null state.
	/// </summary>
	private HidAxisState CreateAxisState(HIDAxis axis)
	{
		if (axis == null)
		{
			return null;
		}
		return new HidAxisState(((HIDControllerElement)axis).reportId, ((HIDControllerElement)axis).hidInfo.usagePage, ((HIDControllerElement)axis).hidInfo.usage, ((HIDControllerElement)axis).hidInfo.dataIndex, ((HIDControllerElement)axis).hidInfo.bitSize, ((HIDControllerElement)axis).hidInfo.logicalMin, ((HIDControllerElement)axis).hidInfo.logicalMax, ((HIDControllerElement)axis).hidInfo.physicalMin, ((HIDControllerElement)axis).hidInfo.physicalMax, ((HIDControllerElement)axis).hidInfo.units, ((HIDControllerElement)axis).hidInfo.unitsExp, 0, HidUsageFilter.GetFilter(((HIDControllerElement)axis).hidInfo.usagePage, ((HIDControllerElement)axis).hidInfo.usage));
	}

	/// <summary>
	/// Builds a hat state from the same HID info as CreateAxisState, but without a usage filter.
	/// </summary>
	private HidHatState CreateHatState(HIDHat hat)
	{
		if (hat == null)
		{
			return null;
		}
		return new HidHatState(((HIDControllerElement)hat).reportId, ((HIDControllerElement)hat).hidInfo.usagePage, ((HIDControllerElement)hat).hidInfo.usage, ((HIDControllerElement)hat).hidInfo.dataIndex, ((HIDControllerElement)hat).hidInfo.bitSize, ((HIDControllerElement)hat).hidInfo.logicalMin, ((HIDControllerElement)hat).hidInfo.logicalMax, ((HIDControllerElement)hat).hidInfo.physicalMin, ((HIDControllerElement)hat).hidInfo.physicalMax, ((HIDControllerElement)hat).hidInfo.units, ((HIDControllerElement)hat).hidInfo.unitsExp, 0);
	}

	private void OnInputReceived()
	{
		// Each update takes its own lock in turn, so a reader can see this report's buttons
		// alongside the previous report's axes or hats.
		this.UpdateButtons();
		this.UpdateAxes();
		this.UpdateHats();
	}

	~CustomHidJoystick()
	{
		// The finalizer passes false, so the base class is told it is not running from an explicit
		// dispose.
		this.ReleaseResources(false);
	}

	protected override void ReleaseResources(bool disposing)
	{
		// The disposed flag makes release run once; later calls, including the finalizer after
		// Dispose, return here.
		if (this.disposed)
		{
			return;
		}
		this.disposed = true;
		base.ReleaseResources(disposing);
	}

	public static CustomHidJoystick Create(MacHidDevice device, HIDDeviceDriver driver, HidOutputReportHandler outputReportHandler)
	{
		// A null device or driver and any constructor exception both produce null, so callers must
		// check the result.
		if (device == null || driver == null)
		{
			return null;
		}
		try
		{
			return new CustomHidJoystick(device, driver, outputReportHandler);
		}
		catch
		{
		}
		return null;
	}
}
