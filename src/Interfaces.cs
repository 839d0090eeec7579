using System;

#if OTHER_VERSIONS // copies of classes of other versions, left out of the build (see README)
internal interface IUpdatableResource : IDisposable {
	int Priority {
		get;
	}
	void Update();
}
#endif

internal interface IJoystick : IHidDevice {
	int ElementCount {
		get;
	}
	FeedbackDriverKind Elements {
		get;
	}
	Rewired.InputSource Source {
		get;
	}
	int ButtonCount {
		get;
	}
	int AxisCount {
		get;
	}
	int PovCount {
		get;
	}
	bool IsForceFeedbackCapable {
		get;
	}
	int ActuatorCount {
		get;
	}
	string DeviceName {
		get;
	}
	void SetVibration(int motorIndex, float motorLevel, bool stopOtherMotors);
	void StopVibration();
	void SetElementChangedDelegate(IJoystickElementListener listener);
	void UpdateValueOfAllElements();
}

#if OTHER_VERSIONS // copies of classes of other versions, left out of the build (see README)
/// <summary>
/// The axis and POV callbacks carry a stickIndex, while the button callback does not.
/// </summary>
internal interface IElementChangeListener {
	void ElementValueChanged_XAxis(IJoystick joystick, int stickIndex, int value);
	void ElementValueChanged_YAxis(IJoystick joystick, int stickIndex, int value);
	/// <summary>
	/// axisIndex picks out an axis other than X and Y within the given stick.
	/// </summary>
	void ElementValueChanged_OtherAxis(IJoystick joystick, int stickIndex, int axisIndex, int value);
	void ElementValueChanged_Pov(IJoystick joystick, int stickIndex, int povIndex, int value);
	void ElementValueChanged_Button(IJoystick joystick, int buttonIndex, int value);
}
#endif
