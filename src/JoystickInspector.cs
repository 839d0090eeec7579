/*
 * Builds a text readout of connected game controllers and rewrites it into a GUIText label every
 * frame. A HidDeviceMonitor, created in Initialize, reports attach, detach and element changes
 * through callbacks. Attach and detach only set a flag, and the next Update rebuilds the
 * JoystickEntry list from the monitor. Update lets the +/- keys pick one device, then shows one of
 * two readouts: for devices whose Elements is Off, the stick and button state stored by
 * AxisChangedCallback; for devices whose Elements is On, values read straight from the
 * HidJoystick. Initialize must run before Update, and OnDestroy releases the monitor.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Rewired;
using Rewired.HID;
using Rewired.Utils;
using Rewired.Interfaces;

internal sealed class JoystickInspector : IElementIdentifierTool {
    
    private Rewired.Internal.GUIText _label;
    private HidDeviceMonitor _deviceManager;
    /// <summary>
    /// Text of the readout; Update starts it again from the header each frame, and Log and
    /// LogSection append to it.
    /// </summary>
    private string _log;
    /// <summary>
    /// Position of the selected device in _joysticks. Update wraps it into range after the +/- keys
    /// change it.
    /// </summary>
    private int _index;
    /// <summary>
    /// Set by the attach and detach callbacks. The next Update uses it to rebuild _joysticks, then
    /// clears it and resets _index to 0.
    /// </summary>
    private bool _isCustomDriver;
    /// <summary>
    /// Stays null until the first attach or detach triggers a rebuild, so Update shows only the
    /// header until then.
    /// </summary>
    private List<JoystickEntry> _joysticks;

    public void Initialize(Rewired.Internal.GUIText guiText) {
        _label = guiText;
        // Both callback flags are passed as true, and the three method groups route monitor events
        // into this instance.
        _deviceManager = new HidDeviceMonitor(true, true, this.AxisChangedCallback, this.AttachJoystickHandlingCallback, this.DetachJoystickHandlingCallback);
    }
    public void Start() {}
    public void Update() {  
        _log = "OSX Joystick Element Identifier\n\n";
        // The label is set here, before the early return further down, so the header still shows
        // when no devices are listed.
        _label.text = _log;

        if(_isCustomDriver) {
            UpdateJoysticks();
            _isCustomDriver = false;
            _index = 0;
        }

        if(ReInput.controllers.Keyboard.GetKeyDown(KeyCode.Equals) || ReInput.controllers.Keyboard.GetKeyDown(KeyCode.Plus) || ReInput.controllers.Keyboard.GetKeyDown(KeyCode.KeypadPlus)) {
            _index++;
        }
        if(ReInput.controllers.Keyboard.GetKeyDown(KeyCode.KeypadMinus) || ReInput.controllers.Keyboard.GetKeyDown(KeyCode.Minus)) {
            _index--;
        }

        // A null list counts as zero devices, so the code after the return can index _joysticks
        // without a null check.
        int count = _joysticks != null ? _joysticks.Count : 0;
        if(count == 0) return;
        // Wraps the selection in both directions: with 3 devices, index 3 becomes 0 and index -1
        // becomes 2.
        if(_index >= count) _index = 0;
        if(_index < 0) _index = count - 1;

        _log += count + " connected devices:\n";
        for(int i = 0; i < count; i++) {
            _log += _joysticks[i].joystick.ManufacturerName + "\n";
        }
        _log += "\n";

        UpdateLoopType updateLoop = ReInput.currentUpdateLoop;
        // Every device's Update runs before any device's UpdateFinished is called.
        for(int i = 0; i < _joysticks.Count; i++) {
            _joysticks[i].ProcessUpdate(updateLoop);
        }
        for(int i = 0; i < _joysticks.Count; i++) {
            _joysticks[i].FinishUpdate();
        }
        
        // Show some info about the selected joystick
        JoystickEntry joyInfo = _joysticks[_index];
        // Elements being On marks a device that is read through HidJoystick; Off marks one read
        // through JoystickFactory sticks.
        bool isCustomDriver = joyInfo.joystick.Elements == ToggleState.On;

        _log += "Current OSX device " + _index + ": " + joyInfo.joystick.ManufacturerName + "\n";
        _log += "(Press + or - to change monitored device id.)\n\n";

        Log("Product Name", joyInfo.joystick.ProductName);
        if(joyInfo.joystick.ConnectionType == DeviceConnectionType.Bluetooth) {
            Log("Connection Type", "Bluetooth");
        }
        if(isCustomDriver) Log("Using Custom Driver", "TRUE");
        Log("Manufacturer", joyInfo.joystick.ManufacturerName);
        Log("Vendor Id", joyInfo.joystick.VendorId);
        Log("Product Id", joyInfo.joystick.ProductId);
        Log("Serial Number", joyInfo.joystick.DevicePath);
        _log += "\n";
        if(joyInfo.joystick.Elements == ToggleState.Off) {
            // StickCount exists only on JoystickFactory, so the cast is guarded by the Elements
            // Off check.
            Log("Stick Count", ((JoystickFactory)joyInfo.joystick).StickCount);
        }
        Log("Axis Count", joyInfo.joystick.AxisCount);
        Log("Button Count", joyInfo.joystick.ButtonCount);
        Log("Hat Count", joyInfo.joystick.PovCount);
        _log += "\n";

        // Show the current values of all elements
        if(joyInfo.joystick.Elements == ToggleState.Off) {
            int stickCount = ((JoystickFactory)joyInfo.joystick).StickCount;
            for(int i = 0; i < stickCount; i++) {
                JoystickEntry.StickState stick = joyInfo.sticks[i];
                string stickLabel = "Stick " + i;
                string s = stickLabel + " Axis ";
                Log(s + "X:", stick.XValue);
                Log(s + "Y:", stick.YValue);
                for(int j = 0; j < stick.OtherAxisCount; j++) {
                    Log(s + "Other " + j, stick.otherAxisValues[j]);
                }
                s = stickLabel + "Hat ";
                for(int j = 0; j < stick.HatCount; j++) {
                    // Hat slots start at -1, so a hat with no reported value shows -1.
                    Log(s + j, stick.hatValues[j]);
                }
            }

            string buttons = "";
            for(int i = 0; i < joyInfo.buttonCount; i++) {
                JoystickEntry.ButtonState buttonInfo = joyInfo.buttons[i];
                // Pressure-sensitive buttons are listed with their pressure to two decimals, such
                // as "3: 0.50", and are skipped at zero. Other buttons are listed by index only
                // while pressed. The entries are joined by ", ".
                if(buttonInfo.IsPressureSensitive) {
                    float value = buttonInfo.Pressure;
                    if(value == 0.0f) continue;
                    if(buttons != "") buttons += ", ";
                    buttons += i + ": " + value.ToString("f2");
                } else {
                    if(!buttonInfo.IsPressed) continue;
                    if(buttons != "") buttons += ", ";
                    buttons += i;
                }
            }
            Log("Buttons ", buttons);
        } else if(joyInfo.joystick.Elements == ToggleState.On) {
            // Polls the HidJoystick directly each frame, so nothing here depends on
            // AxisChangedCallback.
            HidJoystick hid = joyInfo.joystick as HidJoystick;

            for(int i = 0; i < hid.AxisCount; i++) {
                float value = hid.GetAxisValue(i);
                string axisLabel = i.ToString();
                // If the raw read throws, the line still shows the processed value, prefixed with
                // FAILED.
                try {
                    Log(axisLabel, value.ToString() + " (" + hid.GetAxisRawValue(i) + ")");
                } catch {
                    Log(axisLabel, "FAILED! Axis value = " + value);
                }
            }

            for(int i = 0; i < hid.PovCount; i++) {
                int value = hid.GetHatValue(i);
                Log("Hat " + i, value);
            }

            for(int i = 0; i < hid.GyroscopeCount; i++) {
                int length = hid.Gyroscopes[i].valueLength;
                string s = "";
                // Builds one line per sensor, such as "[0]: 0.100 [1]: 0.200 [2]: 0.300", with a
                // space between entries and none at the end.
                for(int j = 0; j < length; j++) {
                    float value = hid.Gyroscopes[i].rawValue[j];
                    s += "[" + j + "]: " + value.ToString("f3");
                    if(j < length - 1) s += " ";
                }
                Log("Gyro " + i, s);
            }

            for(int i = 0; i < hid.AccelerometerCount; i++) {
                int length = hid.Accelerometers[i].valueLength;
                string s = "";
                for(int j = 0; j < length; j++) {
                    float value = hid.Accelerometers[i].rawValue[j];
                    s += "[" + j + "]: " + value.ToString("f3");
                    if(j < length - 1) s += " ";
                }
                Log("Accelerometer " + i, s);
            }

            for(int i = 0; i < hid.TouchpadCount; i++) {
                HIDTouchpad touchpad = hid.Touchpads[i];
                int touchCount = touchpad.values.Length;
                string s = "";
                for(int j = 0; j < touchCount; j++) {
                    HIDTouchpad.TouchData touch = touchpad.values[j];
                    s += "Touch " + j + ": Is Touching = " + touch.isTouching + "\n";
                    s += "Touch " + j + ": Touch Id = " + touch.touchId + "\n";
                    s += "Touch " + j + ": Position = " + touch.positionX + ", " + touch.positionY + "\n";
                    s += "Touch " + j + ": Abs Position = " + touch.positionAbsX + ", " + touch.positionAbsY + " (" + touch.positionRawX + ", " + touch.positionRawY + ")\n";
                }
                // Each touch adds four lines, so LogSection is used to put the label on its own
                // line before the block.
                LogSection("Touchpad " + i, s);
            }

            string buttons = "";
            for(int i = 0; i < hid.ButtonCount; i++) {
                if(!hid.GetButtonValue(i)) continue;
                if(buttons != "") buttons += ", ";
                buttons += i;
            }
            Log("Buttons ", buttons);
        }

        _label.text = _log;
    }

    private void Log(string label, object value) {
        // Null values print as "NULL" so the ToString call below cannot fail on them.
        if(value == null) value = "NULL";
        _log += label + " = " + value.ToString() + "\n";
    }

    private void LogSection(string label, object value) {
        _log += label + ":\n" + value.ToString() + "\n";
    }

    /// <summary>
    /// Disposes the monitor and nulls the field, so a second call does nothing.
    /// </summary>
    public void OnDestroy() {
        if(_deviceManager != null) {
            _deviceManager.Dispose();
            _deviceManager = null;
        }
    }

    private void UpdateJoysticks() {
        UpdateJoysticks(GetJoysticks());
    }

    /// <summary>
    /// Throws away the previous entries and any stick or button state they held; each device gets a
    /// new JoystickEntry and a log message.
    /// </summary>
    private void UpdateJoysticks(List<JoystickBase> joysticks) {
        _joysticks = new List<JoystickEntry>();
        for(int i = 0; i < joysticks.Count; i++) {
            _joysticks.Add(new JoystickEntry(joysticks[i]));
            string message = "Found joystick! :\n";
            message += "ProductName: \"" + joysticks[i].ProductName + "\"\n";
            message += "Manufacturer: \"" + joysticks[i].ManufacturerName + "\"";
            Rewired.Logger.Log(message);
        }
    }

    private List<JoystickBase> GetJoysticks() {
        // The monitor is refreshed before its device list is copied into a new list.
        _deviceManager.RefreshAndCount();
        return new List<JoystickBase>(_deviceManager.GetDevices());
    }
    
    #region Callback Handlers
    
    public void OnJoystickConnected() {
        _isCustomDriver = true;
    }

    public void OnJoystickDisconnected() {
        _isCustomDriver = true;
    }

    private void AxisChangedCallback(IJoystick joystick, int elementType, int stick, int index, int value) {
        // Search the joystick list to find the sender. The sender is needed to identify the joystick since
        // multiple joysticks can be attached.
        if(joystick == null) return;

        // The match is by reference, and every entry that matches is updated. The raw element type
        // is cast to AxisKind: 0 sets XValue, 1 sets YValue, 2 sets an other axis, 3 sets a hat
        // and 4 sets a button.
        for(int i = 0; i < _joysticks.Count; i++) {
            if(_joysticks[i].joystick != joystick) continue;
            _joysticks[i].SetStickValue((AxisKind)elementType, stick, index, value);
        }
    }

    private void AttachJoystickHandlingCallback() {
        OnJoystickConnected();
    }

    private void DetachJoystickHandlingCallback() {
        OnJoystickDisconnected();
    }
    
    #endregion
    
    #region Inner Classes
    
    /// <summary>
    /// Per-device state: the JoystickBase plus the stick and button values written by
    /// SetStickValue. For Off devices, Update displays these values.
    /// </summary>
    private class JoystickEntry {
        public int lastAxisIndex;
        public int lastStickIndex;
        public readonly JoystickBase joystick;
        public readonly int stickCount;
        public int axisCount;
        public int hatCount;
        public int buttonCount;
        public int reportLength;
        public int axisCapacity;
        public int buttonCapacity;
        public int hatCapacity;
        public readonly ButtonState[] buttons;
        public readonly StickState[] sticks;
        
        public JoystickEntry(JoystickBase joy) {
            joystick = joy;
            // Only Elements Off devices get sticks; any other device has stickCount 0 and a null
            // sticks array.
            stickCount = joy.Elements == ToggleState.Off ? ((JoystickFactory)joy).StickCount : 0;
            axisCount = joy.AxisCount;
            hatCount = joy.PovCount;
            buttonCount = joy.ButtonCount;
            axisCapacity = axisCount;
            buttonCapacity = buttonCount;
            hatCapacity = hatCount;
            lastStickIndex = -1;
            lastAxisIndex = -1;
            // For example, 12 buttons and 1 hat give 12 + 1 * 8 = 20.
            reportLength = buttonCount + hatCount * 8;
            if(stickCount > 0 && joy.Elements == ToggleState.Off) {
                sticks = new StickState[stickCount];
                for(int i = 0; i < stickCount; i++) {
                    sticks[i] = new StickState(((JoystickFactory)joy).GetStick(i));
                }
            }
            // With no buttons, the buttons array stays null.
            if(buttonCount > 0) {
                buttons = new ButtonState[buttonCount];
                for(int i = 0; i < buttonCount; i++) {
                    buttons[i] = new ButtonState(joy.IsButtonPressureSensitive(i));
                }
            }
        }
        
        public void ProcessUpdate(UpdateLoopType updateLoop) {
            joystick.Update(updateLoop);
        }

        public void FinishUpdate() {
            joystick.UpdateFinished();
        }

        public void SetStickValue(AxisKind type, int stickIndex, int index, int value) {
            // The stick index is checked for every element type, buttons included. For an entry
            // whose stickCount is 0, every call throws here.
            if(stickIndex < 0 || stickIndex >= stickCount) throw new ArgumentOutOfRangeException("stickIndex");
            StickState joyStick = sticks[stickIndex];
            switch(type) {
                case AxisKind.Unspecified:
                    // The HasXAxis and HasYAxis checks throw rather than store a value for an axis
                    // the stick does not report.
                    if(!joyStick.HasXAxis) throw new Exception("Stick " + stickIndex + " has no X-Axis but a value was assigned to it!");
                    joyStick.XValue = value;
                    break;    
                case AxisKind.XAxis:
                    if(!joyStick.HasYAxis) throw new Exception("Stick " + stickIndex + " has no Y-Axis but a value was assigned to it!");
                    joyStick.YValue = value;
                    break;    
                case AxisKind.OtherAxis:
                    joyStick.SetOtherAxisValue(index, value);
                    break;
                case AxisKind.YAxis:
                    joyStick.SetHatValue(index, value);
                    break;    
                case AxisKind.Button:
                    SetButtonValue(index, value);
                    break;
                default:
                    throw new NotSupportedException();
            }
        }
        
        private void SetButtonValue(int index, int value) {
            if(index < 0 || index >= buttonCount) throw new ArgumentOutOfRangeException("index");
            buttons[index].RawPressure = value;
        }

        private StickState GetStick(int index) {
            // Returns null instead of throwing for any index outside the sticks, and for any index
            // of 4 or more.
            if(index < 0 || index >= stickCount || index >= 4) return null;
            return sticks[index];
        }
        
        /// <summary>
        /// Holds the last values reported for one stick. The arrays are null when their counts are
        /// zero; the setters' range checks stop any access in that case.
        /// </summary>
        public class StickState {
            public readonly bool HasXAxis;
            public readonly bool HasYAxis;
            public readonly int OtherAxisCount;
            public readonly int HatCount;
            public int XValue;
            public int YValue;
            public readonly int[] otherAxisValues;
            public readonly int[] hatValues;

            public StickState(HidCollection stick) {
                HasXAxis = stick.XAxis != null;
                HasYAxis = stick.YAxis != null;
                OtherAxisCount = stick.OtherAxisCount;
                HatCount = stick.PovCount;
                if(OtherAxisCount > 0) {
                    otherAxisValues = new int[OtherAxisCount];
                }
                if(HatCount > 0) {
                    hatValues = new int[HatCount];
                    // Hat values start at -1, while other-axis values start at the default of 0.
                    for(int i = 0; i < HatCount; i++) {
                        hatValues[i] = -1;
                    }
                }
            }

            public void SetOtherAxisValue(int index, int value) {
                if(index < 0 || index >= OtherAxisCount) throw new ArgumentOutOfRangeException("index");
                otherAxisValues[index] = value;
            }

            public void SetHatValue(int index, int value) {
                if(index < 0 || index >= HatCount) throw new ArgumentOutOfRangeException("index");
                hatValues[index] = value;
            }
        }

        public class ButtonState {
            public readonly bool IsPressureSensitive;
            public float Pressure;
            public bool IsPressed;
            private int _rawPressure;

            public int RawPressure {
                get {
                    return _rawPressure;
                }
                // A raw value above 0 counts as pressed. For pressure-sensitive buttons, Pressure
                // is value / 65536 clamped to 0..1: 32768 gives 0.5, and 65536 or more gives 1.
                // Other buttons get Pressure 1 or 0.
                set {
                    _rawPressure = value;
                    if(IsPressureSensitive) {
                        if(value > 0) {
                            Pressure = MathTools.Clamp(value / 65536f, 0f, 1f);
                            IsPressed = true;
                        } else {
                            Pressure = 0f;
                            IsPressed = false;
                        }
                    } else {
                        IsPressed = value > 0;
                        Pressure = IsPressed ? 1f : 0f;
                    }
                }
            }

            public ButtonState(bool isPressureSensitive) {
                IsPressureSensitive = isPressureSensitive;
            }
            
            /// <summary>
            /// Copies the raw value and the derived state without recomputing them. A null source
            /// leaves this instance unchanged, and IsPressureSensitive keeps its own value.
            /// </summary>
            public void CopyFrom(ButtonState buttonInfo) {
                if(buttonInfo == null) return;
                _rawPressure = buttonInfo._rawPressure;
                Pressure = buttonInfo.Pressure;
                IsPressed = buttonInfo.IsPressed;
            }
        }
    }

    /// <summary>
    /// Numeric values are the element type codes passed to AxisChangedCallback; SetStickValue
    /// chooses its target from them.
    /// </summary>
    private enum AxisKind : int {
        Unspecified = 0,
        XAxis = 1,
        OtherAxis = 2,
        YAxis = 3,
        Button = 4,
    }
    
    #endregion
}
