/*
 * Exposes a HID controller in report mode as a joystick whose buttons, axes and hats mirror the
 * device's parsed report data. Construction attaches the driver, sizes local state from the device
 * data's counts and then subscribes to the device's input event. Each event copies buttons, axes
 * and hats in that order into state guarded by locks, which the index-based getters read under the
 * same locks. Accelerometer, gyroscope and touchpad arrays are the device data's own arrays rather
 * than copies, and a disposed flag makes disposal run once and turns IsUsable false.
 */
using System;

internal sealed class HidCustomJoystick : HidDevice, ForceEffect, IDisposableDevice, IDisposable
{
	private IForceFeedbackEffect forceFeedbackEffect;

	private Rewired.ButtonLoopSet buttons;

	private AxisState[] axes;

	private HatState[] hats;

	private int[] hatValues;

	private AccelerometerInfo[] accelerometers;

	private GyroscopeInfo[] gyroscopes;

	private TouchpadInfo[] touchpads;

	private int buttonCount;

	private int axisCount;

	private int hatCount;

	private int accelerometerCount;

	private int gyroscopeCount;

	private int touchpadCount;

	private bool disposed;

	public bool[] ButtonValues => buttons.Current.effectiveValue;

	public int[] HatValues => hatValues;

	public int GyroscopeCount => gyroscopeCount;

	public int AccelerometerCount => accelerometerCount;

	public int TouchpadCount => touchpadCount;

	public GyroscopeInfo[] Gyroscopes => gyroscopes;

	public AccelerometerInfo[] Accelerometers => accelerometers;

	public TouchpadInfo[] Touchpads => touchpads;

	/// <summary>
	/// True when at least one button, axis or hat exists; motion sensors and touchpads do not count
	/// as controls here.
	/// </summary>
	public bool HasControls
	{
		get
		{
			if (buttonCount <= 0 && axisCount <= 0)
			{
				return hatCount > 0;
			}
			return true;
		}
	}

	public override bool IsUsable => base.IsUsable && !disposed;

	private HidCustomJoystick(HidControllerDevice device, Rewired.HID.Drivers.HIDDeviceDriver driver)
		: base(device)
	{
		try
		{
			if (driver == null)
			{
				throw new ArgumentNullException("driver");
			}
			// Any mode other than HIDReport throws into the catch block below.
			if (device.Mode != HidControllerDevice.DeviceMode.HIDReport)
			{
				throw new Exception();
			}
			device.AttachDriver(driver);
			// Initialize must follow AttachDriver because it reads counts and reports from
			// SourceDevice.Data, and the handler is subscribed last so input only arrives once the
			// arrays are sized.
			Initialize();
			device.InputReceived += new Action(OnInputReceived);
		}
		catch
		{
			// A partly built object is disposed before the exception is rethrown; TryCreate turns
			// that exception into a null result.
			Rewired.Logger.LogWarning("Error creating Custom HID joystick!");
			Dispose();
			throw;
		}
	}

	public bool IsButtonPressed(int index)
	{
		if (index < 0 || index >= buttonCount)
		{
			return false;
		}
		// Locks the same ButtonLoopSet that UpdateButtons locks, so a read never sees a
		// half-written update.
		lock (buttons)
		{
			return buttons.Current.effectiveValue[index];
		}
	}

	public float GetAxisValue(int index)
	{
		if (index < 0 || index >= axisCount)
		{
			return 0f;
		}
		lock (axes)
		{
			return NormalizeAxisValue(axes[index].Value);
		}
	}

	public float GetRawAxis(int index)
	{
		if (index < 0 || index >= axisCount)
		{
			return 0f;
		}
		lock (axes)
		{
			return axes[index].Value;
		}
	}

	public int GetHatValue(int index)
	{
		if (index < 0 || index >= hatCount)
		{
			// -1 is also the value every hat holds before the first input, so out of range and
			// never reported look alike.
			return -1;
		}
		lock (hatValues)
		{
			return hatValues[index];
		}
	}

	public override bool IsSameDeviceAs(HidDevice other, bool strict)
	{
		if (!base.IsSameDeviceAs(other, strict))
		{
			return false;
		}
		if (!(other is HidCustomJoystick))
		{
			return false;
		}
		return true;
	}

	public override void SetDevice(IForceFeedbackEffect effect)
	{
		forceFeedbackEffect = effect;
	}

	public override bool IsFeatureSupported(int feature)
	{
		return false;
	}

	public override void SetUpdateLoop2(Rewired.UpdateLoopType updateLoop)
	{
		base.SetUpdateLoop2(updateLoop);
		lock (buttons)
		{
			buttons.SetUpdateLoop(updateLoop);
		}
		// Only gyroscopes follow the update loop here; accelerometers and touchpads are left
		// unchanged.
		for (int i = 0; i < gyroscopeCount; i++)
		{
			gyroscopes[i].SetUpdateLoop(updateLoop);
		}
	}

	public override void ClearTransientState()
	{
		base.ClearTransientState();
		lock (buttons)
		{
			// Clears the per-frame "was true" flags on the current button set only.
			buttons.Current.ClearWasTrueThisFrame();
		}
	}

	public override DriverKind DriverType
	{
		get
		{
			return DriverKind.HidCustomDriver;
		}
	}

	public override Rewired.InputSource Source => (Rewired.InputSource)49;

	public override int ButtonCount => buttonCount;

	public override int AxisCount => axisCount;

	public override int HatCount => hatCount;

	public override bool SupportsVibration => SourceDevice.Data.VibrationMotorCount > 0;

	public override int VibrationMotorCount => SourceDevice.Data.VibrationMotorCount;

	public override void SetVibration(int motorIndex, float motorLevel, bool stopOtherMotors)
	{
	}

	public override void StopVibration()
	{
	}

	/// <summary>
	/// Divides the magnitude by 65535, reapplies the sign and clamps to [-1, 1]; for example 32768
	/// gives about 0.50001 and -65535 gives -1.
	/// </summary>
	private float NormalizeAxisValue(int value)
	{
		if (value == 0)
		{
			return 0f;
		}
		return Rewired.Utils.MathTools.Clamp(Rewired.Utils.MathTools.Abs(value) / 65535f * Rewired.Utils.MathTools.Sign(value), -1f, 1f);
	}

	private void Initialize()
	{
		buttonCount = SourceDevice.Data.ButtonCount;
		axisCount = SourceDevice.Data.AxisCount;
		hatCount = SourceDevice.Data.HatCount;
		accelerometerCount = SourceDevice.Data.AccelerometerCount;
		gyroscopeCount = SourceDevice.Data.GyroscopeCount;
		touchpadCount = SourceDevice.Data.TouchpadCount;
		// The button set is built for the configured update loop before SetUpdateLoop2 can switch
		// it.
		buttons = new Rewired.ButtonLoopSet(Rewired.ReInput.configVars.updateLoop, buttonCount);
		axes = new AxisState[axisCount];
		hats = new HatState[hatCount];
		hatValues = new int[hatCount];
		// Hats read as -1 until the first input event fills them.
		Rewired.Utils.ArrayTools.Fill(hatValues, -1);
		accelerometers = SourceDevice.Data.accelerometers;
		gyroscopes = SourceDevice.Data.gyroscopes;
		touchpads = SourceDevice.Data.touchpads;
		int r = 0;
		for (; r < axisCount; r++)
		{
			// A null axis report yields a null AxisState, so UpdateAxes skips that slot.
			axes[r] = CreateAxisState(SourceDevice.Data.axes[r]);
		}
		int i = 0;
		for (; i < hatCount; i++)
		{
			hats[i] = CreateHatState(SourceDevice.Data.hats[i]);
		}
	}

	private void UpdateButtons()
	{
		if (buttonCount != 0)
		{
			lock (buttons)
			{
				// Each button's Pressed flag and Timestamp are passed through; the report array
				// must hold at least buttonCount entries.
				ButtonReport[] wasPressed = SourceDevice.Data.buttons;
				for (int i = 0; i < buttonCount; i++)
				{
					buttons.SetValue(i, wasPressed[i].Pressed, wasPressed[i].Timestamp);
				}
			}
		}
	}

	private void UpdateHats()
	{
		if (hatCount != 0)
		{
			lock (hatValues)
			{
				for (int i = 0; i < hatCount; i++)
				{
					// The raw report value goes into the HatState, and its decoded Direction is
					// what the getters return.
					hats[i].RawData = (uint)SourceDevice.Data.hats[i].Value;
					hatValues[i] = hats[i].Direction;
				}
			}
		}
	}

	private void UpdateAxes()
	{
		if (axisCount != 0)
		{
			lock (axes)
			{
				for (int i = 0; i < axisCount; i++)
				{
					// Slots whose report was null at Initialize stay null and are skipped, keeping
					// their value out of the update.
					if (axes[i] != null)
					{
						axes[i].RawData = (uint)SourceDevice.Data.axes[i].Value;
					}
				}
			}
		}
	}

	private AxisState CreateAxisState(RawAxisReport report)
	{
		if (report == null)
		{
			return null;
		}
		// Signedness comes from the element's usage page and usage, not from its logical range.
		return new AxisState(report.Id, report.Element.usagePage, report.Element.usage, report.Element.dataIndex, report.Element.bitSize, report.Element.logicalMin, report.Element.logicalMax, report.Element.physicalMin, report.Element.physicalMax, report.Element.units, report.Element.unitsExp, 0, DeviceSupport.IsSignedUsage(report.Element.usagePage, report.Element.usage));
	}

	private HatState CreateHatState(RawHatReport report)
	{
		if (report == null)
		{
			return null;
		}
		return new HatState(report.Id, report.Element.usagePage, report.Element.usage, report.Element.dataIndex, report.Element.bitSize, report.Element.logicalMin, report.Element.logicalMax, report.Element.physicalMin, report.Element.physicalMax, report.Element.units, report.Element.unitsExp, 0);
	}

	private void OnInputReceived()
	{
		// Handler for the device's input event, so these updates run on whatever thread raises it,
		// which is why each one takes a lock.
		UpdateButtons();
		UpdateAxes();
		UpdateHats();
	}

	protected override void ReleaseResources()
	{
		try
		{
			// The finally block makes base.ReleaseResourcesCore run even when DisposeCore throws.
			DisposeCore(false);
		}
		finally
		{
			base.ReleaseResourcesCore();
		}
	}

	protected override void DisposeCore(bool disposing)
	{
		if (!disposed)
		{
			// The flag is set before the base call so a second call, from either Dispose or
			// ReleaseResources, does nothing.
			disposed = true;
			base.DisposeCore(disposing);
		}
	}

	public static HidCustomJoystick TryCreate(HidControllerDevice device, Rewired.HID.Drivers.HIDDeviceDriver driver)
	{
		// Null arguments and any constructor failure both give null instead of an exception.
		if (device == null || driver == null)
		{
			return null;
		}
		try
		{
			return new HidCustomJoystick(device, driver);
		}
		catch
		{
			return null;
		}
	}
}
