/*
 * Shows a live text readout of the connected HID joysticks: the device list, the selected device's
 * identity fields, its element counts and the buttons currently active. Initialize creates the
 * MacHidMonitor with three callbacks. Element-value reports are routed to the matching
 * JoystickEntry, which stores stick, hat and button state. Reconnect and pre-disconnect callbacks
 * only raise a refresh flag, and Update consumes that flag at the start of its next call by
 * rebuilding the entry list. Update rebuilds the whole string from scratch every call and writes
 * it to the GUIText, so Initialize must run before Update, and OnDestroy disposes the monitor.
 */
using UnityEngine;
using System.Collections.Generic;
using Rewired;

internal sealed class JoystickElementInspector : Rewired.Interfaces.IElementIdentifierTool {

    /// <summary>
    /// Written twice per Update: once with the header alone, then with the full readout, which the
    /// early return skips when no devices are listed.
    /// </summary>
    private Rewired.Internal.GUIText _displayText;
    private MacHidMonitor _joystickMgr;
    private string _displayString;
    /// <summary>
    /// Index into _deviceInfos of the device being shown; Update wraps it, e.g. with 3 devices,
    /// index 2 plus + becomes 3 and wraps to 0, and index 0 plus - becomes -1 and wraps to 2.
    /// </summary>
    private int _deviceIndex;
    /// <summary>
    /// Raised by RequestRefresh, NotifyDeviceChanged and the monitor callbacks; the list is only
    /// rebuilt when Update next consumes it.
    /// </summary>
    private bool _deviceInfoRefresh;
    /// <summary>
    /// Null until the first refresh, and element reports are ignored while it is null; each refresh
    /// replaces it with new entries, so previously recorded values start over.
    /// </summary>
    private List<JoystickEntry> _deviceInfos;

    /// <summary>
    /// Creates the monitor with its two boolean flags and three callbacks, then requests a refresh
    /// so the first Update builds the device list.
    /// </summary>
    public void Initialize(Rewired.Internal.GUIText guiText) {
        _displayText = guiText;

        _joystickMgr = new MacHidMonitor(true, true, OnJoystickElementValueChanged, OnJoystickReconnected, OnJoystickPreDisconnect);
        RequestRefresh();
    }
        
    public void Start() {}

    public void Update() {
        // The header is written immediately so it still shows when the early return below leaves
        // no devices to describe.
        _displayString = "OSX Joystick Element Identifier\n\n";
        _displayText.text = _displayString;

        // The refresh runs before the key checks, so the index reset to 0 happens first and a + or
        // - pressed in the same call applies to the new list.
        if(_deviceInfoRefresh) {
            RefreshConnectedDevicesInfo();
            _deviceInfoRefresh = false;
            _deviceIndex = 0;
        }

        // Change device that we are looking at
        if(Rewired.ReInput.controllers.Keyboard.GetKeyDown(KeyCode.Plus) || Rewired.ReInput.controllers.Keyboard.GetKeyDown(KeyCode.KeypadPlus) || Rewired.ReInput.controllers.Keyboard.GetKeyDown(KeyCode.Equals)) {
            _deviceIndex += 1;
        }
        if(Rewired.ReInput.controllers.Keyboard.GetKeyDown(KeyCode.Minus) || Rewired.ReInput.controllers.Keyboard.GetKeyDown(KeyCode.KeypadMinus)) {
            _deviceIndex -= 1;
        }

        // Get the number of joysticks returned
        int joystickQty = _deviceInfos != null ? _deviceInfos.Count : 0;
        if(joystickQty == 0) return;

        // Wraps the index into 0..joystickQty-1 so the list access below stays in range after the
        // list shrinks or a key moves it past either end.
        if(_deviceIndex >= joystickQty) _deviceIndex = 0;
        if(_deviceIndex < 0) _deviceIndex = joystickQty - 1;

        _displayString += joystickQty.ToString() + " connected devices:\n";
        for(int i = 0; i < joystickQty; i++) {
            _displayString = _displayString + _deviceInfos[i].Joystick.productName + "\n";
        }
        _displayString += "\n";
        JoystickEntry devInfo = _deviceInfos[_deviceIndex];

        _displayString += "Current OSX device " + _deviceIndex + ": " + devInfo.Joystick.productName + "\n";
        _displayString += "(Press + or - to change monitored device id.)\n\n";

        BuildAndAddInfoString("Product Name", devInfo.Joystick.productName);
        BuildAndAddInfoString("Manufacturer", devInfo.Joystick.manufacturer);
        BuildAndAddInfoString("Vendor Id", devInfo.Joystick.vendorId);
        BuildAndAddInfoString("Product Id", devInfo.Joystick.productId);
        BuildAndAddInfoString("Serial Number", devInfo.Joystick.serialNumber);
        _displayString += "\n";

        // Only devices whose joystickType is ToggleState.Off are read as HidAxisJoystick for a
        // stick count and per-stick values.
        if(devInfo.Joystick.joystickType == ToggleState.Off) {
            BuildAndAddInfoString("Stick Count", (devInfo.Joystick as HidAxisJoystick).stickCount);
        }
        BuildAndAddInfoString("Axis Count", devInfo.Joystick.axisCount);
        BuildAndAddInfoString("Button Count", devInfo.Joystick.buttonCount);
		BuildAndAddInfoString("Hat Count", devInfo.Joystick.hatCount);
		_displayString += "\n";

        if(devInfo.Joystick.joystickType == ToggleState.Off) {
            // Display axes
            int stickCount = (devInfo.Joystick as HidAxisJoystick).stickCount;
            for(int i = 0; i < stickCount; i++) {
                // The sticks array is filled by the JoystickEntry constructor for this joystick
                // type whenever its stick count is above zero.
                JoystickEntry.StickState stickInfo = devInfo.sticks[i];
                string id = "Stick " + i;
                string title = id + " Axis ";

                BuildAndAddInfoString(title + "X:", stickInfo.xValue);
                BuildAndAddInfoString(title + "Y:", stickInfo.yValue);
                for(int j = 0; j < stickInfo.otherAxisCount; j++) {
                    BuildAndAddInfoString(title + "Other " + j, stickInfo.otherAxisValues[j]);
                }

                title = id + "Hat ";
                // Hat values start at -1 in StickState, so a hat that has sent no report shows -1.
                for(int j = 0; j < stickInfo.hatCount; j++) {
                    BuildAndAddInfoString(title + j, stickInfo.hatValues[j]);
                }
            }
        } else if(devInfo.Joystick.joystickType == ToggleState.On) {
            // Devices of type ToggleState.On show element names from the driver rather than live
            // axis and hat values.
            HidJoystickDriver driver = devInfo.Joystick as HidJoystickDriver;

            // Display analog/button element info of the controller
            for(int i = 0; i < devInfo.Joystick.axisCount; i++) {
                BuildAndAddInfoString(" Axis " + i + ":", driver.GetAxisName(i) + " (" + driver.ControllerPOVIndexAxisName(i) + ")");
            }

            for(int i = 0; i < devInfo.Joystick.hatCount; i++) {
                BuildAndAddInfoString(" Hat " + i + ":", driver.GetHatName(i));
            }
        }

        // Display button element info of the controller with index numbers
        string elementList = "";
        // When buttonCount is 0 the buttons array is null, but the loop body never runs.
        for(int i = 0; i < devInfo.buttonCount; i++) {
            if(devInfo.buttons[i].isPressureSensitive) {
                float pressure = devInfo.buttons[i].pressure;
                if(pressure == 0f) continue;
                if(elementList != "") elementList += ", ";
                elementList += i + ": " + pressure.ToString("f2");
            } else {
                if(!devInfo.buttons[i].isPressed) continue;
                if(elementList != "") elementList += ", ";
                elementList += i;
            }
        }
        BuildAndAddInfoString("Buttons ", elementList);
        
        _displayText.text = _displayString;
    }
        

    /// <summary>
    /// Setting the field to null after disposing makes a second call do nothing.
    /// </summary>
    public void OnDestroy() {
        if(_joystickMgr != null) {
            _joystickMgr.Dispose();
            _joystickMgr = null;
        }
    }

    /// <summary>
    /// Appends one "title = detail" line, showing a null detail as NULL.
    /// </summary>
    private void BuildAndAddInfoString(string title, object detail) {
        if(detail == null) detail = "NULL";
        _displayString += title + " = " + detail.ToString() + "\n";
    }

    private void RefreshConnectedDevicesInfo() {
        RefreshConnectedDevicesInfo(RetrieveConnectedDevicesInfo());
    }

    /// <summary>
    /// Builds one JoystickEntry per device in the order the monitor returned them, logging each
    /// device's product name and manufacturer.
    /// </summary>
    private void RefreshConnectedDevicesInfo(List<HidController> connectedDevices) {

        _deviceInfos = new List<JoystickEntry>();
    
        for(int i = 0; i < connectedDevices.Count; i++) {
            _deviceInfos.Add(new JoystickEntry(connectedDevices[i]));
            Rewired.Logger.Log("Found joystick! :\n" + 
                "ProductName: \"" + connectedDevices[i].productName + "\"\n" +
                "Manufacturer: \"" + connectedDevices[i].manufacturer + "\"");
        }
    }
    
    private List<HidController> RetrieveConnectedDevicesInfo() {
        // The monitor is refreshed before its device list is read, and the list is copied into a
        // new List.
        _joystickMgr.RefreshAndCount();
        return new List<HidController>(_joystickMgr.GetDevices());
    }
    
    public void RequestRefresh() {
        _deviceInfoRefresh = true;
    }
    
    public void NotifyDeviceChanged() {
        _deviceInfoRefresh = true;
    }

    /// <summary>
    /// Called by the monitor for each element change; it forwards the report to every entry whose
    /// Joystick is the very same object, and any exception thrown by SetComponentValue propagates
    /// back to the monitor.
    /// </summary>
    private void OnJoystickElementValueChanged(HidDeviceReport joystick, int componentType, int stickIndex, int index, int value)
    {
        if (joystick == null || _deviceInfos == null)
        {
            return;
        }

        for (int i = 0; i < _deviceInfos.Count; i++)
        {
            if (ReferenceEquals(_deviceInfos[i].Joystick, joystick))
            {
                _deviceInfos[i].SetComponentValue((StickComponent)componentType, stickIndex, index, value);
            }
        }
    }

    private void OnJoystickReconnected() {
        RequestRefresh();
    }

    private void OnJoystickPreDisconnect() {
        NotifyDeviceChanged();
    }

    /// <summary>
    /// Per-device state built from a HidController at refresh time; counts are copied once in the
    /// constructor, and the arrays are sized from them.
    /// </summary>
    private class JoystickEntry {

        public int previousStickIndex;
        public int previousButtonIndex;

        public readonly HidController Joystick;
        public readonly int stickCount;

		public int axisCount;
		public int hatCount;
		public int buttonCount;
		public int elementSlotCount;
		public int pendingAxes;
		public int pendingButtons;
		public int pendingHats;

        public readonly ButtonState[] buttons;
		public readonly StickState[] sticks;

        public JoystickEntry(HidController joy) {
            this.Joystick = joy;

            this.stickCount = joy.joystickType == ToggleState.Off ? (joy as HidAxisJoystick).stickCount : 0;
            this.axisCount = joy.axisCount;
            this.hatCount = joy.hatCount;
            this.buttonCount = joy.buttonCount;
            this.pendingAxes = this.axisCount;
            this.pendingButtons = this.buttonCount;
            this.pendingHats = this.hatCount;
            // Both "previous" indices start at -1.
            this.previousButtonIndex = -1;
            this.previousStickIndex = -1;
            // Example: 12 buttons and 1 hat give 12 + 1 * 8 = 20 slots.
            this.elementSlotCount = this.buttonCount + this.hatCount * 8;

            // sticks stays null when the device has no sticks or is not of the ToggleState.Off
            // type.
            if (stickCount > 0 && joy.joystickType == ToggleState.Off) {
                this.sticks = new StickState[stickCount];
                for(int i = 0; i < this.stickCount; i++) {
                    sticks[i] = new StickState((joy as HidAxisJoystick).GetStick(i));
                }
            }

            // buttons stays null when there are no buttons; SetButton then rejects every index
            // because buttonCount is 0.
            if(this.buttonCount > 0) {
                this.buttons = new ButtonState[this.buttonCount];
                for(int i = 0; i < this.buttonCount; i++) {
                    this.buttons[i] = new ButtonState(joy.IsButtonPressureSensitive(i));
                }
            }
        }
        
        public void SetComponentValue(StickComponent component, int stickIndex, int index, int value) {
            // Button reports are applied whatever their stickIndex; any other report with a
            // stickIndex outside 0..stickCount-1 throws.
            if (component == StickComponent.Button) {
                SetButton(index, value);
                return;
            }
            // For an in-range stick, component value 0 writes xValue and requires an X axis, 1
            // writes yValue and requires a Y axis, 2 writes an other-axis slot and 3 writes a hat
            // slot.
            if (stickIndex >= 0 && stickIndex < this.stickCount) {
                StickState info = this.sticks[stickIndex];
                switch (component) {
                    case StickComponent.None:
                        if (!info.hasXAxis) {
                            throw new System.Exception("Stick " + stickIndex + " has no X-Axis but a value was assigned to it!");
                        }
                        info.xValue = value;
                        break;
                    case StickComponent.XAxis:
                        if (!info.hasYAxis) {
                            throw new System.Exception("Stick " + stickIndex + " has no Y-Axis but a value was assigned to it!");
                        }
                        info.yValue = value;
                        break;
                    case StickComponent.YAxis:
                        info.SetOtherAxisValue(index, value);
                        break;
                    case StickComponent.ZAxis:
                        info.SetHatValue(index, value);
                        break;
                    case StickComponent.Button:
                        SetButton(index, value);
                        break;
                    default:
                        throw new System.NotImplementedException();
                }
            } else {
                throw new System.ArgumentOutOfRangeException("stickIndex");
            }
        }

        /// <summary>
        /// Index must lie in 0..buttonCount-1; anything else throws ArgumentOutOfRangeException.
        /// </summary>
        private void SetButton(int index, int value) {
            if (index >= 0) {
                if (index >= this.buttonCount) {
                    throw new System.ArgumentOutOfRangeException("index");
                } else {
                    this.buttons[index].RawValue = value;
                }
            } else {
                throw new System.ArgumentOutOfRangeException("index");
            }
        }
        
        /// <summary>
        /// Live values of one stick; which axes exist and how many other axes and hats it has are
        /// fixed at construction.
        /// </summary>
        public class StickState {

            public readonly bool hasXAxis;
            public readonly bool hasYAxis;

            public readonly int otherAxisCount;
            public readonly int hatCount;

            public int xValue;
            public int yValue;

            public readonly int[] otherAxisValues;
            public readonly int[] hatValues;

            /// <summary>
            /// X and Y are present when the stick's axis objects are non-null; the value arrays are
            /// allocated only when their counts are above zero.
            /// </summary>
            public StickState(HidStickData stick) {
                this.hasXAxis = stick.xAxisAxis != null;
                this.hasYAxis = stick.yAxisAxis != null;
                this.otherAxisCount = stick.otherAxisCount;
                this.hatCount = stick.hatCount;

                if (otherAxisCount > 0) {
                    this.otherAxisValues = new int[otherAxisCount];
                }
                if (hatCount > 0) {
                    this.hatValues = new int[hatCount];
                    for (int i = 0; i < hatCount; i++) {
                        hatValues[i] = -1;
                    }
                }
            }

            /// <summary>
            /// Index must lie in 0..otherAxisCount-1; anything else throws
            /// ArgumentOutOfRangeException.
            /// </summary>
            public void SetOtherAxisValue(int index, int value) {
                if (index >= 0) {
                    if (index >= otherAxisCount) {
                        throw new System.ArgumentOutOfRangeException("index");
                    } else {
                        otherAxisValues[index] = value;
                    }
                } else {
                    throw new System.ArgumentOutOfRangeException("index");
                }
            }

            /// <summary>
            /// Index must lie in 0..hatCount-1; anything else throws ArgumentOutOfRangeException.
            /// </summary>
            public void SetHatValue(int index, int value) {
                if (index >= 0) {
                    if (index >= hatCount) {
                        throw new System.ArgumentOutOfRangeException("index");
                    } else {
                        hatValues[index] = value;
                    }
                } else {
                    throw new System.ArgumentOutOfRangeException("index");
                }
            }
        }

        /// <summary>
        /// Pressed state and pressure of one button, both derived from the raw value written
        /// through RawValue.
        /// </summary>
        public class ButtonState {

            public readonly bool isPressureSensitive;
            public float pressure;
            public bool isPressed;
            private int _rawValue;
            public int RawValue {
                // A plain button is pressed for any positive raw value, with pressure 1; a
                // pressure-sensitive one maps raw / 65536 into 0..1, e.g. 32768 gives 0.5 and
                // 70000 clamps to 1, while 0 or less gives pressure 0 and not pressed.
                set {
                    this._rawValue = value;
                    if (!this.isPressureSensitive) {
                        this.isPressed = value > 0;
                        this.pressure = isPressed ? 1f : 0f;
                    } else if (value > 0) {
                        this.pressure = Rewired.Utils.MathTools.Clamp(value / 65536f, 0f, 1f);
                        this.isPressed = true;
                    } else {
                        this.pressure = 0f;
                        this.isPressed = false;
                    }
                }
            }

            public ButtonState(bool isPressureSensitive) {
                this.isPressureSensitive = isPressureSensitive;
            }
        }
    }
    
    /// <summary>
    /// The integer componentType from the monitor is cast directly to these values, so the numbers
    /// must match what the monitor reports.
    /// </summary>
    private enum StickComponent: int {
        None = 0,
		XAxis = 1,
		YAxis = 2,
        ZAxis = 3,
        Button = 4
    }
}
