/*
 * Shows a live text readout of macOS HID joysticks so their elements can be identified. A
 * JoystickHidMonitor created in Initialize reports element value changes and device connects or
 * disconnects through callbacks. Value changes are written into per-device JoystickInfo snapshots,
 * while connects and disconnects only set a flag. Each Update rebuilds the device list when that
 * flag is set, lets the keyboard pick one device, and writes that device's identity, element
 * counts, axis and hat values and pressed buttons to the GUIText. OnDestroy disposes the monitor.
 */
using System.Collections.Generic;

#pragma warning disable

// Mac specific
using Rewired;

internal sealed class OsxJoystickElementIdentifier : Rewired.Interfaces.IElementIdentifierTool
{
	//================================================================
	// Instance
	//----------------------------------------------------------------

	/**
		* Views
		*/

	private Rewired.Internal.GUIText guiText;

	// We'll keep a list of Joystick objects holding all button states,
	// updated by the element change events of the HID monitor
	private List<JoystickInfo> miJoysticks;

	// Manages and provides access to all HID joysticks.
	private JoystickHidMonitor joystickManager;

	/// <summary>
	/// Every Update rebuilds the text starting from this header, and printLine appends to it.
	/// </summary>
	private string output = "OSX Joystick Element Identifier\n\n";

	// Index of the monitored device, changed with + and -
	private int monitorIndex = 0;

	// Let us know to have the frame update rerun device enumeration. It is set when a
	// joystick device is connected or disconnected.
	private bool rescanDevices = false;

	#region Interface Implementation
	//======================================================================
	// IMPLEMENT ANY INTERFACE DEFINITIONS IN A REGION
	//----------------------------------------------------------------------

	public void Initialize(Rewired.Internal.GUIText guiText) {
		// Initialize must run before Update, because Update writes to guiText and device
		// enumeration goes through joystickManager.
		this.guiText = guiText;
		// Create a HID monitor to listen for device connections and element changes
		joystickManager = new JoystickHidMonitor(true, true, new ElementChangedHandler(OnElementValueChanged), new DeviceAttachedHandler(OnDeviceConnected), new VoidAction(OnDeviceDisconnected));
	}

	public void Start() {
	}

	public void Update() {
		this.output = "OSX Joystick Element Identifier\n\n";
		// The header is shown before any early return, so with no devices the display shows only
		// the header.
		guiText.text = this.output;

		// Device enumeration is rerun here after a device was connected or disconnected.
		if (rescanDevices) {
			// Enumeration happens here rather than in the connect callbacks. Resetting
			// monitorIndex to 0 keeps it valid for a list that may have shrunk.
			refreshJoysticks();
			rescanDevices = false;
			monitorIndex = 0;
		}

		// These keys change the monitored device.
		if (Rewired.ReInput.controllers.Keyboard.GetKeyDown(UnityEngine.KeyCode.Equals) ||
		    Rewired.ReInput.controllers.Keyboard.GetKeyDown(UnityEngine.KeyCode.Plus) ||
		    Rewired.ReInput.controllers.Keyboard.GetKeyDown(UnityEngine.KeyCode.KeypadPlus)) {
			// The index is only stepped here. It is wrapped into range further down, once the
			// device count is known.
			monitorIndex++;
		}
		if (Rewired.ReInput.controllers.Keyboard.GetKeyDown(UnityEngine.KeyCode.KeypadMinus) ||
		    Rewired.ReInput.controllers.Keyboard.GetKeyDown(UnityEngine.KeyCode.Minus)) {
			monitorIndex--;
		}

		// miJoysticks stays null until the first rescan, and that case counts as zero devices.
		int joystickCount = this.miJoysticks != null ? this.miJoysticks.Count : 0;
		if (joystickCount == 0) {
			return;
		}

		// The index wraps at both ends: with 3 devices, -1 becomes 2 and 3 becomes 0.
		if (monitorIndex < 0) {
			monitorIndex = joystickCount - 1;
		}
		else if (monitorIndex >= joystickCount) {
			monitorIndex = 0;
		}

		output += joystickCount + " connected devices:\n";
		for (int i = 0; i < joystickCount; i++) {
			output += this.miJoysticks[i].Device.ProductName + "\n";
		}
		output += "\n";

		JoystickInfo joystick = this.miJoysticks[monitorIndex];

		// Show what we're currently monitoring
		output += "Current OSX device " + monitorIndex + ": " + joystick.Device.ProductName + "\n";
		output += "(Press + or - to change monitored device id.)\n\n";

		// Show information about this joystick
		printLine("Product Name", joystick.Device.ProductName);
		printLine("Manufacturer", joystick.Device.Manufacturer);
		printLine("Vendor Id", joystick.Device.VendorId);
		printLine("Product Id", joystick.Device.ProductId);
		printLine("Serial Number", joystick.Device.SerialNumber);
		output += "\n";

		// CollectionCount exists only on HidJoystick, so the stick count is printed only for that
		// type.
		if (joystick.Device.ControllerType == ControllerType.HidJoystick) {
			printLine("Stick Count", (joystick.Device as HidJoystick).CollectionCount);
		}

		printLine("Axis Count", joystick.Device.AxisCount);
		printLine("Button Count", joystick.Device.ButtonCount);
		printLine("Hat Count", joystick.Device.HatCount);
		output += "\n";

		// HidJoystick values come from the event-fed Sticks snapshot, while HidJoystick2 values
		// are polled from the device each frame. Other controller types get no per-axis output.
		if (joystick.Device.ControllerType == ControllerType.HidJoystick) {
			// Print out data for all sticks.
			int stickCount = (joystick.Device as HidJoystick).CollectionCount;
			for (int stickIndex = 0; stickIndex < stickCount; stickIndex++) {
				JoystickInfo.StickAxes series = joystick.Sticks[stickIndex];
				string axisName = "Stick " + stickIndex;
				string axisLine = axisName + " Axis ";
				printLine(axisLine + "X:", series.XValue);
				printLine(axisLine + "Y:", series.YValue);

				for (int otherI = 0; otherI < series.OtherCount; otherI++) {
					printLine(axisLine + "Other " + otherI, series.OtherValues[otherI]);
				}

				axisLine = axisName + "Hat ";
				// A stick with no hats has HatCount 0, so its null HatValues array is never read.
				for (int hatI = 0; hatI < series.HatCount; hatI++) {
					printLine(axisLine + hatI, series.HatValues[hatI]);
				}
			}
		} else if (joystick.Device.ControllerType == ControllerType.HidJoystick2) {
			HidJoystick2 device = joystick.Device as HidJoystick2;

			for (int axis = 0; axis < joystick.Device.AxisCount; axis++) {
				string axisName = " Axis " + axis + ":";
				// Prints the processed axis value followed by the raw value in parentheses.
				printLine(axisName, device.GetAxisValue(axis) + " (" + device.GetAxisRawValue(axis) + ")");
			}

			for (int hatIndex = 0; hatIndex < joystick.Device.HatCount; hatIndex++) {
				printLine(" Hat " + hatIndex + ":", device.GetHatValue(hatIndex));
			}
		}

		// Print the pressed buttons
		string buttonOut = "";
		// Buttons is null when ButtonCount is 0, but the loop then never runs. Held buttons are
		// joined with commas: buttons 0 and 3 held give "0, 3", and a pressure-sensitive button 3
		// at half pressure gives "3: 0.50". With nothing held, the string stays empty.
		for (int buttonIndex = 0; buttonIndex < joystick.ButtonCount; buttonIndex++) {
			JoystickInfo.ButtonState button = joystick.Buttons[buttonIndex];

			if (button.IsPressureSensitive) {
				float pressure = button.PressureValue;
				if (pressure == 0f) continue;

				// Are we already on a button in this line?
				if (buttonOut != "")
					buttonOut += ", ";

				buttonOut = buttonOut + buttonIndex + ": " + pressure.ToString("f2");
			} else {
				if (!button.IsPressed) continue;

				// Are we already on a button in this line?
				if (buttonOut != "")
					buttonOut += ", ";

				// Print out my button value.
				buttonOut = buttonOut + buttonIndex;
			}
		}
		printLine("Buttons ", buttonOut);

		guiText.text = this.output;
	}

	/// <summary>
	/// Nulling the field makes a second call a no-op.
	/// </summary>
	public void OnDestroy() {
		if (joystickManager != null) {
			joystickManager.Dispose();
			joystickManager = null;
		}
	}

	// Causes this tool to rescan devices
	public void MarkJoysticksAdded()
	{
		// Only sets the flag. The rescan itself runs on the next Update.
		this.rescanDevices = true;
	}

	// Causes this tool to rescan devices
	public void MarkJoysticksRemoved()
	{
		this.rescanDevices = true;
	}
	#endregion


	#region Utils
	//----------------------------------------------------------------------
	// UTILS
	//----------------------------------------------------------------------

	private void printLine(string label, object value) {
		// A null value prints as NULL, so ToString is never called on null.
		if (value == null) {
			value = "NULL";
		}
		output += label + " = " + value.ToString() + "\n";
	}

	private void refreshJoysticks() {
		refreshJoysticks(findAllJoysticks());
	}

	private void refreshJoysticks(List<JoystickDevice> devices)
	{
		// Replaces the whole list with fresh snapshots, so element values received before the
		// rescan are discarded until new events arrive.
		this.miJoysticks = new List<JoystickInfo>();
		for(int i = 0; i < devices.Count; i ++) {
			this.miJoysticks.Add(new JoystickInfo(devices[i]));
			Rewired.Logger.Log(
				"Found joystick! :" + "\n" +
				"ProductName: \"" + devices[i].ProductName + "\"\n" +
				"Manufacturer: \"" + devices[i].Manufacturer + "\""
			);
		}
	}

	// Two helper methods for acquiring/polling joystick manager
	private List<JoystickDevice> findAllJoysticks()
	{
		// The device list is refreshed before it is read, and the result is copied into a new
		// List.
		this.joystickManager.RefreshDeviceList();
		return new List<JoystickDevice>(this.joystickManager.getJoysticks());
	}

	#endregion


	#region Events

	/// <summary>
	/// Monitor callback. Events are ignored until the first rescan creates miJoysticks. Each entry
	/// whose Device equals the sender is updated. Exceptions thrown by SetStickElementValue for bad
	/// indices or missing axes propagate to the caller.
	/// </summary>
	private void OnElementValueChanged(IDeviceControl device, int elementType, int stickIndex, int elementIndex, int value) {
		if (device == null || this.miJoysticks == null) return;
		for (int i = 0; i < this.miJoysticks.Count; i++) {
			if (this.miJoysticks[i].Device != device) continue;
			this.miJoysticks[i].SetStickElementValue((StickElementType)elementType, stickIndex, elementIndex, value);
		}
	}

	private void OnDeviceConnected() {
		MarkJoysticksAdded();
	}

	private void OnDeviceDisconnected() {
		MarkJoysticksRemoved();
	}

	#endregion


	#region Classes

	/// <summary>
	/// Per-device snapshot that stores the device's element counts, copied at construction, and the
	/// latest element values written by events.
	/// </summary>
	private class JoystickInfo {
		public int lastAxisIndex;
		public int lastButtonIndex;
		public readonly JoystickDevice Device;
		public readonly int StickCount;
		public int AxisCount;
		public int HatCount;
		public int ButtonCount;
		public int ElementSlotCount;
		public int PreviousAxisCount;
		public int PreviousButtonCount;
		public int PreviousHatCount;
		public readonly ButtonState[] Buttons;
		public readonly StickAxes[] Sticks;

		public JoystickInfo(JoystickDevice joy) {
			Device = joy;
			// Only HidJoystick has collections. For other types StickCount is 0 and Sticks stays
			// null, so every SetStickElementValue call throws on stickIndex.
			StickCount = joy.ControllerType == ControllerType.HidJoystick ? (joy as HidJoystick).CollectionCount : 0;
			AxisCount = joy.AxisCount;
			HatCount = joy.HatCount;
			ButtonCount = joy.ButtonCount;
			PreviousAxisCount = AxisCount;
			PreviousButtonCount = ButtonCount;
			PreviousHatCount = HatCount;
			lastButtonIndex = -1;
			lastAxisIndex = -1;
			// Example: 12 buttons and 2 hats give 12 + 2 * 8 = 28.
			ElementSlotCount = ButtonCount + HatCount * 8;

			if (StickCount > 0 && joy.ControllerType == ControllerType.HidJoystick) {
				Sticks = new StickAxes[StickCount];
				for (int i = 0; i < StickCount; i++) {
					Sticks[i] = new StickAxes((joy as HidJoystick).GetCollection(i));
				}
			}

			if (ButtonCount > 0) {
				Buttons = new ButtonState[ButtonCount];
				for (int i = 0; i < ButtonCount; i++) {
					Buttons[i] = new ButtonState(joy.IsButtonPressureSensitive(i));
				}
			}
		}

		public void SetStickElementValue(StickElementType elementType, int stickIndex, int elementIndex, int value) {
			// Button events also carry a stick index and must pass this check, even though buttons
			// are stored per device rather than per stick.
			if (stickIndex < 0 || stickIndex >= StickCount) {
				throw new System.ArgumentOutOfRangeException("stickIndex");
			}

			StickAxes stick = Sticks[stickIndex];
			switch (elementType) {
				// Unknown writes the X value and Stick writes the Y value. Each throws when the
				// stick lacks that element.
				case StickElementType.Unknown:
					if (!stick.HasXAxis) {
						throw new System.Exception("Stick " + stickIndex + " has no X-Axis but a value was assigned to it!");
					}
					stick.XValue = value;
					break;
				case StickElementType.Stick:
					if (!stick.HasYAxis) {
						throw new System.Exception("Stick " + stickIndex + " has no Y-Axis but a value was assigned to it!");
					}
					stick.YValue = value;
					break;
				case StickElementType.Other:
					stick.SetOtherValue(elementIndex, value);
					break;
				case StickElementType.Hat:
					stick.SetHatValue(elementIndex, value);
					break;
				case StickElementType.Button:
					SetButtonValue(elementIndex, value);
					break;
				default:
					throw new System.ArgumentOutOfRangeException("elementType");
			}
		}

		private void SetButtonValue(int index, int value) {
			if (index < 0 || index >= ButtonCount) {
				throw new System.ArgumentOutOfRangeException("index");
			}
			Buttons[index].RawValue = value;
		}

		/// <summary>
		/// Latest values for one element collection. X exists when the collection has a
		/// LeadingElement, and Y exists when it has a TrailingElement.
		/// </summary>
		public class StickAxes {
			public readonly bool HasXAxis;
			public readonly bool HasYAxis;
			public readonly int OtherCount;
			public readonly int HatCount;
			public int XValue;
			public int YValue;
			public readonly int[] OtherValues;
			public readonly int[] HatValues;

			public StickAxes(HidElementCollection stick) {
				HasXAxis = stick.LeadingElement != null;
				HasYAxis = stick.TrailingElement != null;
				OtherCount = stick.ElementCount;
				HatCount = stick.SecondaryElementCount;

				// Arrays are allocated only for positive counts. With a count of 0 the setters
				// reject every index, so a null array is never indexed.
				if (OtherCount > 0) {
					OtherValues = new int[OtherCount];
				}

				if (HatCount > 0) {
					HatValues = new int[HatCount];
					for (int i = 0; i < HatCount; i++) {
						// Hats start at -1 until their first event, which keeps them apart from a
						// reported 0.
						HatValues[i] = -1;
					}
				}
			}

			public void SetOtherValue(int index, int value) {
				if (index < 0 || index >= OtherCount) {
					throw new System.ArgumentOutOfRangeException("index");
				}
				OtherValues[index] = value;
			}

			public void SetHatValue(int index, int value) {
				if (index < 0 || index >= HatCount) {
					throw new System.ArgumentOutOfRangeException("index");
				}
				HatValues[index] = value;
			}
		}

		public class ButtonState {
			public readonly bool IsPressureSensitive;
			public float PressureValue;
			public bool IsPressed;
			private int rawValue;

			public int RawValue {
				get {
					return rawValue;
				}
				// Setting RawValue also recomputes the derived fields. For a pressure-sensitive
				// button the value is divided by 65536 and clamped, so 32768 gives 0.5 and 70000
				// gives 1. For any other button, every positive value means pressed with pressure
				// 1.
				set {
					rawValue = value;
					if (IsPressureSensitive) {
						if (value <= 0) {
							PressureValue = 0f;
							IsPressed = false;
						} else {
							PressureValue = Rewired.Utils.MathTools.Clamp(value / 65536f, 0f, 1f);
							IsPressed = true;
						}
					} else {
						IsPressed = value > 0;
						PressureValue = IsPressed ? 1f : 0f;
					}
				}
			}

			public ButtonState(bool isPressureSensitive) {
				IsPressureSensitive = isPressureSensitive;
			}

			/// <summary>
			/// Copies the raw and derived values as they are, without recomputing them.
			/// IsPressureSensitive is readonly and keeps this instance's setting.
			/// </summary>
			public void CopyFrom(ButtonState other) {
				if (other == null) return;
				rawValue = other.rawValue;
				PressureValue = other.PressureValue;
				IsPressed = other.IsPressed;
			}
		}
	}

	/// <summary>
	/// OnElementValueChanged casts its int elementType straight to this enum, so any integer
	/// outside 0 to 4 reaches the default case and throws.
	/// </summary>
	private enum StickElementType : int {
		Unknown = 0,
		Stick = 1,
		Other = 2,
		Hat = 3,
		Button = 4,
	}

	#endregion
}
