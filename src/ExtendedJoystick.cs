using System;
using System.Collections.Generic;

/// <summary>
/// Joystick built from the elements of a native HID device.
/// </summary>
internal sealed class ExtendedJoystick : Device, System.IDisposable, HidElement2
{
	private List<StickDefinition> collections; // child collections
	private List<HidElement> buttons; // List of all buttons
	private List<List<HidElement>> elementGroups; // top level joystick, game pad and multi-axis elements
	private IJoystickValueListener listener; // element update callback
	private ForceFeedbackDevice forceFeedbackDevice;
	private bool isDisposed;

	/// <summary>
	/// Wraps a <see cref="NativeHidDevice"/> as a controller.
	/// </summary>
	/// <param name="hidDevice">Hid device.</param>
	private ExtendedJoystick(NativeHidDevice hidDevice) : base(hidDevice)
	{
		try
		{
			buttons = new List<HidElement>();
			collections = new List<StickDefinition>();
			elementGroups = new List<List<HidElement>>();
			
			// Create elements
			CreateElements();

			// Find logical device
			int elementGroupCount = elementGroups.Count;
			// Zero groups means the device has elements but none is a Joystick, Game Pad or
			// Multi-axis collection. An empty element list never reaches here, because
			// CreateElements adds it as one group.
			if(elementGroupCount == 0) throw new System.Exception();
			if(Device2.LogicalIndex >= elementGroupCount) throw new System.ArgumentOutOfRangeException("logicalDeviceNumber");
			// LogicalIndex picks one top-level collection, so a device with several joystick
			// collections yields one joystick per index.
			ParseElements(elementGroups[Device2.LogicalIndex]);
			// Buttons are reported by their position in this list, so sorting by usage keeps
			// indices the same whatever order the device lists its elements in.
			buttons.Sort(HidElement.CompareByUsage); // keep a stable button order
			// Restricts the device to the parsed elements. It must run after parsing and sorting,
			// or elements found later would be left out.
			Device2.SetElementFilter(GetAllElements());
			
			// Listen for value changes
			Device2.PumpReady += OnPumpReady;
		}
		catch // There are several unknown exceptions that could occur here, so catch generic.
		{
			Rewired.Logger.LogWarning("Error creating HID joystick!");
			// Dispose unhooks PumpReady if it was attached, so a half-built joystick gets no pump
			// callbacks after the rethrow.
			Dispose(); // need to clean up native memory before continuing
			throw; // rethrow same exception
		}

		// Listener stays null until SetElementChangedDelegate. UpdateValueOfAllElements and
		// OnPumpReady call it without a check, so it must be set before pumping starts.
		listener = null; // no controller callback handler yet

		// Runs outside the try because it catches its own failures. A pad without working force
		// feedback is still created, just without vibration.
		CreateForceFeedback(); // create ff device interface
	}

	public List<HidElement> Buttons
	{
		get
		{
			return buttons;
		}
	}

	public int CollectionCount
	{
		get
		{
			return collections.Count;
		}
	}

	public StickDefinition GetCollection(int index)
	{
		if(index < 0 || index >= collections.Count) return null;
		return collections[index];
	}

	// Obtains the top level joystick elements of the device
	private void CreateElements()
	{
		// Get the array of elements from the device
		List<HidElement> elements = Device2.Elements;
		// An empty element list still becomes group 0. It parses to no collections or buttons, so
		// IsConnected is false and Create returns null.
		if(elements.Count == 0)
		{
			elementGroups.Add(elements);
			return;
		}

		// Enumerate elements
		for(int i = 0; i < elements.Count; i++)
		{
			// Get type of element
			HidElement e = elements[i];
			uint usagePage = e.Usage.UsagePage;
			uint usage = e.Usage.UsageId;

			// Look for supported controls
			switch(usagePage) // Usage Page
			{ 
				case 1: // Generic Desktop
				switch(usage) // Usage
				{ 
					case 4: // Joystick
					case 5: // Game Pad
					case 8: // Multi-axis
					    // Each top-level collection forms its own group of one. Its children are
					    // split into collections later by ParseElements.
					    elementGroups.Add(new List<HidElement>() { e });
					    break;
				} break;
			}
		}
	}

	// Groups axes and hats into collections and collects the buttons.
	private void ParseElements(List<HidElement> elements)
	{
		// Each recursion level fills its own collection. A nested collection is appended before
		// its parent, so child sticks get lower collection indices than the stick that encloses
		// them.
		StickDefinition collection = new StickDefinition();
		bool added = false;
		
		for(int i = 0; i < elements.Count; i++)
		{
			HidElement element = elements[i];
			uint usagePage = element.Usage.UsagePage;
			uint usage = element.Usage.UsageId;
			List<HidElement> children = element.Children;

			// Parse child collections on their own
			if(children.Count > 0)
			{
				ParseElements(children);
				continue;
			}

			// Skip the Generic Desktop pointer
			if(usagePage == 1 && usage == 1) continue;

			// Axes and hats are claimed before the button check, so an element the collection
			// accepts is never also counted as a button.
			if(collection.TryAddElement(element))
			{
				added = true;
				continue;
			}

			if(HidUtility.IsButtonUsage((ushort)usagePage, (ushort)usage))
			{
				buttons.Add(element);
			}
		}

		// Levels that contributed no axis or hat add no collection, so a buttons-only level adds
		// nothing to CollectionCount.
		if(added)
		{
			collections.Add(collection);
		}
	}

	private void CreateForceFeedback()
	{
		HidElementData ffCaps;
		System.IntPtr ffDeviceRef = System.IntPtr.Zero;
		bool error = false;
		
		try
		{
			// A result of zero means that the device supports force feedback
			if(DeviceEscapeApi.FFIsForceFeedback(Device2.ServiceId) == 0) 
			{
				// Create FF device interface
				if(DeviceEscapeApi.FFCreateDevice(Device2.ServiceId, ref ffDeviceRef) != 0)
				{
					error = true;
				}
				else
				{
					if(ffDeviceRef == System.IntPtr.Zero) throw new System.Exception("ffDeviceRef was null!");
					if(DeviceEscapeApi.FFDeviceGetForceFeedbackCapabilities(ffDeviceRef, out ffCaps) != 0)
					{
						error = true;
					}
					else
					{
						// Only Xbox compatible gamepads are supported
						if(IoKitInterop.IOObjectConformsTo(Device2.ServiceId, "Xbox360ControllerClass") || IoKitInterop.IOObjectConformsTo(Device2.ServiceId, "Wireless360Controller"))
						{
							if(ffCaps.Version != 0)
							{
								forceFeedbackDevice = new VibrationDevice(ffDeviceRef, ffCaps);
							}
							else
							{
								Rewired.Logger.LogWarning("Detected a force-feedback capable XBox-compatible gamepad with an invalid motor count. Vibration will be disabled. Make you have installed the latest version of 360Controller driver.");
							}
						}

						// A force-feedback device that is not Xbox-compatible, or has Version 0,
						// also counts as an error, so its native reference is released below.
						if(forceFeedbackDevice == null) error = true;
					}
				}
			}
		}
		catch(System.Exception)
		{
			error = true;
		}

		if(error)
		{
			// Delete the FF device
			if(forceFeedbackDevice != null)
			{
				forceFeedbackDevice.Dispose();
				forceFeedbackDevice = null;
			}
			else if(ffDeviceRef != System.IntPtr.Zero)
			{
				try
				{
                    DeviceEscapeApi.FFReleaseDevice(ffDeviceRef);
				}
				catch { } // ignore errors when releasing
			}
		}
	}

	#region Joystick
	// Normalize HidElement value based on device defined min and max values.
	private int NormalizeAxisValue(HidElement element, int value, bool unsignedRange)
	{
		// The wrap is applied before MinValue is subtracted, so the scaled result uses the wrapped
		// value.
		value = element.ApplyUnsignedWrap(value);
		int rangeMin, rangeMax;
		if(unsignedRange)
		{
			rangeMin = 0;
			rangeMax = 65536;
		}
		else 
		{
			rangeMin = -65536;
			rangeMax = 65536;
		}

		int range = rangeMax - rangeMin;

		long distance = element.MaxValue - element.MinValue;
		// Signed output spans -65536..65536 and unsigned spans 0..65536. Example: min 0, max 255,
		// signed: 0 gives -65536, 128 gives 257, 255 gives 65536.
		return (int)(((value - element.MinValue) * range) / distance) + rangeMin;
	}

	// Normalize Hat Switch value from what the device returns into the form our API expects
	private int NormalizeHatValue(HidElement element, int value)
	{
		int max = (int)element.MaxValue;
		int min = (int)element.MinValue;

		// Hats report a value outside their logical range when centred, and that becomes -1.
		if(value < min || value > max) 
		{
			return -1; // api expects -1 when not pressed
		}

		// api expects values in 1/100 of a degree
		return (36000 / (max - min + 1)) * (value - min); 
	}

	// Find X axis element based on its element cookie
	private bool FindXAxisElement(out int index1, out HidElement element, uint cookie)
	{
		int i;
		HidElement e;
		index1 = 0;
		element = null;
		i = 0;
		for(; i < collections.Count; ++i)
		{
			e = collections[i].XAxis;
			if(e != null && e.Cookie == cookie)
			{
				index1 = i;
				element = e;
				return true;
			}
		}
		return false;
	}
	
	// Find Y axis element based on its element cookie
	private bool FindYAxisElement(out int index1, out HidElement element, uint cookie)
	{
		int i;
		HidElement e;
		index1 = 0;
		element = null;
		for(i = 0; i < collections.Count; ++i)
		{
			e = collections[i].YAxis;
			if(e == null || e.Cookie != cookie) continue;
			element = e;
			index1 = i;
			return true;
		}
		return false;
	}
	
	// Find other axis element based on its element cookie
	private bool FindOtherAxisElement(out int index1, out int index2, out HidElement element, uint cookie)
	{
		HidElement e;
		index1 = 0;
		index2 = 0;
		element = null;
		int i = 0, j;
		StickDefinition collection;
		for(; i < collections.Count; i++)
		{
			collection = collections[i];
			j = 0;
			for(; j < collection.OtherAxisCount; j++)
			{
				e = collection.GetOtherAxis(j);
				if(e == null || e.Cookie != cookie) continue;
				index1 = i; 
				index2 = j;
				element = e;
				return true;
			}
		}
		return false;
	}
	
	// Find POV element based on its element cookie
	private bool FindPovElement(out int index1, out int index2, out HidElement element, uint cookie)
	{
		int i, j;
		StickDefinition collection;
		HidElement e;
		index1 = 0;
		index2 = 0;
		element = null;
		for(i = 0; i < collections.Count; ++i)
		{
			collection = collections[i];
			for(j = 0; j < collection.PovCount; j++)
			{
				e = collection.GetPov(j);
				if(e == null || e.Cookie != cookie) continue;
				index1 = i;
				index2 = j;
				element = e;
				return true;
			}
		}
		return false;
	}
	
	private List<HidElement> GetAllElements()
	{
		List<HidElement> elementList = new List<HidElement>();

		int i = 0;
		for(; i < collections.Count; ++i)
		{
			elementList.AddRange(collections[i].GetElements());
		}

		elementList.AddRange(buttons);
		return elementList;
	}

	#endregion
	
	/// <summary>
	/// Checks that the device is connected and has at least one usable element.
	/// </summary>
	public override bool IsConnected
	{
		get
		{
			if(!base.IsConnected) return false;
			if(isDisposed) return false;

			if(collections != null)
			{
                // Connected needs at least one collection with elements or one non-null button.
                // Create discards joysticks that fail this.
                for(int i = 0; i < collections.Count; i++)
                {
                    if(collections[i] != null && collections[i].HasElements) return true;
                }
			}
			if(buttons != null)
			{
                for(int i = 0; i < buttons.Count; i++)
                {
                    if(buttons[i] != null) return true;
                }
			}

			return false;
		}
	}
	
	/// <summary>
	/// Base HID implementation of matching HID controllers.
	/// </summary>
	/// <param name="other">Other.</param>
	/// <param name="strict">Passed on to the base implementation.</param>
	/// <returns><c>true</c> if matches the specified other; otherwise, <c>false</c>.</returns>
	public override bool Matches(Device other, bool strict)
	{
		// Check for baseclass matching
		if(!base.Matches(other, strict)) return false;
		
		// Cast other controller
		ExtendedJoystick otherJoystick = other as ExtendedJoystick;
		if(otherJoystick == null) return false;
		
		// Check child count
		if(CollectionCount != otherJoystick.CollectionCount) return false;
		
		return true;
	}
	
	/// <summary>
	/// Sets the element changed callback for notification when elements are changed.
	/// </summary>
	/// <param name="value">The listener.</param>
	public override void SetElementChangedDelegate(IJoystickValueListener value)
	{
		listener = value;
	}
	
	/// <summary>
	/// Updates the value of all elements.
	/// </summary>
	public override void UpdateValueOfAllElements()
	{
		int i;
		StickDefinition collection;
		
		// Buttons
		for(i = 0; i < buttons.Count; i++)
		{
			// Create event
			int value = Device2.ReadElementValue(buttons[i]);
			listener.ElementValueChanged_Button(this, i, value);
		}
		
		// Collections
		for(i = 0; i < collections.Count; i++)
		{
			collection = collections[i];
			
			// X Axis
			if(collection.XAxis != null)
			{
				// Create event
				HidElement e = collection.XAxis;
				listener.ElementValueChanged_XAxis(this, i, NormalizeAxisValue(e, Device2.ReadElementValue(e), false));
			}
			
			// Y Axis
			if(collection.YAxis != null)
			{
				// Create event
				HidElement e = collection.YAxis;
				listener.ElementValueChanged_YAxis(this, i, NormalizeAxisValue(e, Device2.ReadElementValue(e), false));
			}
			
			// Other Axis
			for(int j = 0; j < collection.OtherAxisCount; j++)
			{
				// create event for other axes
				HidElement e = collection.GetOtherAxis(j);
				listener.ElementValueChanged_OtherAxis(this, i, j, NormalizeAxisValue(e, Device2.ReadElementValue(e), false));
			}
			
			// POV
			for(int j = 0; j < collection.PovCount; j++)
			{
				HidElement e = collection.GetPov(j);
				listener.ElementValueChanged_Pov(this, i, j, NormalizeHatValue(e, Device2.ReadElementValue(e)));
			}
		}
	}
	
	// Is button pressure sensitive?
	public override bool IsButtonPressureSensitive(int index)
	{
		if(index < 0 || index >= ButtonCount) return false;
		return Buttons[index].HasPreparsedCaps;
	}
	
	public override void Update(Rewired.UpdateLoopType updateLoop)
	{
		// Base Update
		base.Update(updateLoop);
		
		// Update Force Feedback
		if(forceFeedbackDevice != null) forceFeedbackDevice.Update();
	}
	
	public override DeviceKind2 HardwareKind
	{
		get
		{
			return DeviceKind2.Joystick;
		}
	}

	public override Rewired.InputSource Source
	{
		get
		{
			return (Rewired.InputSource)3;
		}
	}

	public override int AxisCount
	{
		get
		{
			int axisCount = 0;
			for(int i = 0; i < CollectionCount; i++)
			{
				StickDefinition collection = collections[i];
				if(collection == null) continue;
				if(collection.XAxis != null) axisCount++;
				if(collection.YAxis != null) axisCount++;
				axisCount += collection.OtherAxisCount;
			}
			
			return axisCount;
		}
	}

	public override int ButtonCount
	{
		get
		{
			return buttons.Count;
		}
	}

	public override int HatCount
	{
		get
		{
			int hatCount = 0;
			for(int i = 0; i < CollectionCount; i++)
			{
				StickDefinition collection = collections[i];
				if(collection == null) continue;
				hatCount += collection.PovCount;
			}
			
			return hatCount;
		}
	}
	
	public override int BallCount
	{
		get
		{ 
			if(forceFeedbackDevice == null) return 0;
			return forceFeedbackDevice.ElementCount;
		}
	}

	public override bool SupportsVibration
	{
		get
		{ 
			if(!((object)forceFeedbackDevice is IVibrationActuator)) return false;
			return true;
		}
	}
	
	/// <summary>
	/// Sets the vibration.
	/// </summary>
	/// <param name="motorIndex">Motor index.</param>
	/// <param name="intensity">Intensity.</param>
	/// <param name="continuous">Passed on to the vibration device.</param>
	public override void SetVibration(int motorIndex, float intensity, bool continuous)
	{
		if(!SupportsVibration) return;
		((object)forceFeedbackDevice as IVibrationActuator).SetVibration(motorIndex, intensity, continuous);
	}
	
	/// <summary>
	/// Stops the vibration.
	/// </summary>
	public override void StopVibration()
	{
		if(!SupportsVibration) return;
		((object)forceFeedbackDevice as IVibrationActuator).StopVibration();
	}
	
	private void OnPumpReady(HidReportPump pump)
	{
		if(pump == null) return;

		uint cookie;
		int value;
		HidElement element;
		int collectionIndex, elementIndex;
		ElementReport report = default(ElementReport);

		// Lookup order is X, Y, other axes, POV, then buttons, and the first cookie match wins.
		// Cookies matching no element are dropped.
		while(pump.TryReadValue(ref report))
		{
			cookie = report.Cookie;
			value = report.Value;

			if(FindXAxisElement(out collectionIndex, out element, cookie))
			{
				// X Axis
				listener.ElementValueChanged_XAxis(this, collectionIndex, NormalizeAxisValue(element, value, false));
			}
			else if(FindYAxisElement(out collectionIndex, out element, cookie))
			{
				// Y Axis
				int normalVal = NormalizeAxisValue(element, value, false);
				listener.ElementValueChanged_YAxis(this, collectionIndex, normalVal);
			}
			else if(FindOtherAxisElement(out collectionIndex, out elementIndex, out element, cookie))
			{
				// Other axes
				int normalVal = NormalizeAxisValue(element, value, false);
				listener.ElementValueChanged_OtherAxis(this, collectionIndex, elementIndex, normalVal);
			}
			else if(FindPovElement(out collectionIndex, out elementIndex, out element, cookie))
			{
				// POV
				int hatVal = NormalizeHatValue(element, value);
				listener.ElementValueChanged_Pov(this, collectionIndex, elementIndex, hatVal);
			}
			else
			{
				// Search in the button list
				bool found = false;
				int i;
				HidElement button = null;
				for(i = 0; i < buttons.Count; ++i)
				{
					button = buttons[i];
					if(cookie != button.Cookie) continue;
					found = true;
					break;
				}
				
				// Fire off button event
				if(found)
				{
					// Pressure-sensitive buttons are scaled to 0..65536. Other buttons collapse to
					// 0 or 1.
					if(button.HasPreparsedCaps)
					{
						listener.ElementValueChanged_Button(this, i, NormalizeAxisValue(button, value, true));
					}
					else listener.ElementValueChanged_Button(this, i, value > 0 ? 1 : 0);
				}
			}

			// Clears the report so fields from this value don't carry into the next TryReadValue.
			report.Reset();
		}
	}
	
	// Destructor
	~ExtendedJoystick()
	{
		// The finalizer passes false, so managed lists, the pump handler and the force-feedback
		// device are left alone and only the base cleanup runs.
		Dispose(false);
	}

	protected override void Dispose(bool disposing)
	{
		// Guards against a second dispose, for example Create disposing a joystick after a failed
		// IsConnected check.
		if(isDisposed) return;

		if(disposing)
		{
			// Remove events
			if(Device2 != null) 
			{
				// Unhooking first stops the pump from calling OnPumpReady while the lists below
				// are being nulled.
				Device2.PumpReady -= OnPumpReady;
			}

			elementGroups = null;
			collections = null;
			buttons = null;

			if(forceFeedbackDevice != null) 
			{
				forceFeedbackDevice.Dispose();
			}
		}

		isDisposed = true;
		base.Dispose(disposing);
	}

	#region Factory Method

	/// <summary>
	/// Creates a HID Joystick. Will return `null` if an error occurs.
	/// </summary>
	/// <param name="device">Device to create joystick from.</param>
	/// <returns>The controller created or <c>null</c> if it fails.</returns>
	public static ExtendedJoystick Create(NativeHidDevice device)
	{
		if(device == null) return null;
        
		try
		{
			ExtendedJoystick controller = new ExtendedJoystick(device);
			// A device that parsed but has no usable elements is disposed here so it frees its
			// native resources, rather than being returned.
			if(!controller.IsConnected)
			{
                controller.Dispose();
				return null;
			}
			return controller;
		}
		catch // Ignore any failure
		{
			// Constructor exceptions are already logged and cleaned up before the rethrow, so
			// callers only ever see null.
			return null;
		}
	}

	#endregion
}
