/*
 * Builds a text readout of connected HID joysticks for a Unity GUI text element and rewrites it
 * every frame. Initialize stores the text target and creates a device monitor whose three
 * callbacks feed this class. Device notifications and actions only set a flag, while axis
 * callbacks write element values into per-device JoystickInfo records. On the next Update after
 * the flag is set, the device list is rebuilt from the monitor and the selection resets to 0. Each
 * Update then steps every device, reads the +/- keys to pick one, and prints its identity, element
 * counts and live values, with a layout chosen by the device's report kind.
 */
using UnityEngine;
using System.Collections.Generic;
using Rewired;
using Rewired.Interfaces;
using Rewired.Utils;
using Rewired.Internal;
using Rewired.HID;

/// <summary>
/// Initialize must run before Update, since Update writes to the text target stored there.
/// </summary>
sealed class JoystickReporter : IElementIdentifierTool {

    private Rewired.Internal.GUIText displayText;
    private HidDeviceMonitor monitor;
    /// <summary>
    /// Text buffer restarted from the header on each Update. AddLine and WriteLine append to it,
    /// and it is pushed to displayText at both the start and the end of Update.
    /// </summary>
    private string str;
    /// <summary>
    /// Index into joyInfoList of the device shown in detail; Update wraps it back into range every
    /// frame.
    /// </summary>
    private int showJoystickId;
    /// <summary>
    /// Set by the monitor callbacks or by RequestRefresh/MarkDirty, and consumed at the start of
    /// the next Update, which rebuilds joyInfoList.
    /// </summary>
    private bool recreateMonitor;

    /// <summary>
    /// Stays null until the first refresh, so until then Update shows only the header and
    /// AxisChanged ignores every callback.
    /// </summary>
    List<JoystickInfo> joyInfoList;

    public void Initialize(Rewired.Internal.GUIText guiText) {
        this.displayText = guiText;

        // The two platform flags come from Rewired's config vars, and the three method groups are
        // the callbacks through which device changes reach this class.
        this.monitor = new HidDeviceMonitor(
            true,
            ReInput.configVars.GetPlatformVar_useEnhancedDeviceSupport(),
            ReInput.configVars.GetPlatformVar_useAppleGameController(),
            AxisChanged,
            OnDeviceNotify,
            OnDeviceAction
        );
    }

    public void Start() {

    }

    public void Update() {
        str = "OSX Joystick Element Identifier\n\n";

        // Writing the header now means the display still shows it when Update returns early below
        // with no devices.
        displayText.text = str;

        // The rebuild runs here on Update rather than inside the monitor callbacks. The selection
        // resets because the old index may not fit the new list.
        if(recreateMonitor) {
            CreateJoyList();
            recreateMonitor = false;
            showJoystickId = 0;
        }

        if(ReInput.controllers.Keyboard.GetKeyDown(KeyCode.Equals) || ReInput.controllers.Keyboard.GetKeyDown(KeyCode.Plus) || ReInput.controllers.Keyboard.GetKeyDown(KeyCode.KeypadPlus)) {
            showJoystickId++;
        }

        if(ReInput.controllers.Keyboard.GetKeyDown(KeyCode.KeypadMinus) || ReInput.controllers.Keyboard.GetKeyDown(KeyCode.Minus)) {
            showJoystickId--;
        }

        int joystickCount = joyInfoList != null ? joyInfoList.Count : 0;
        if(joystickCount == 0) return;

        // Wraps the selection both ways: with 3 devices, + on index 2 gives 3, which becomes 0,
        // and - on index 0 gives -1, which becomes 2.
        if(showJoystickId < 0) showJoystickId = joystickCount - 1;
        else if(showJoystickId >= joystickCount) showJoystickId = 0;

        if(joystickCount > 0) {
            str += joystickCount.ToString() + " connected devices:\n";
        }
        for(int i = 0; i < joystickCount; i++) {
            str += joyInfoList[i].Device.ProductName + "\n";
        }
        str += "\n";

        // Every device is stepped with Update2 for the current Rewired loop before Initialize is
        // called on any of them, so the values printed below come after both passes.
        var loopType = Rewired.ReInput.currentUpdateLoop;
        for(int i = 0; i < joyInfoList.Count; i++) {
            joyInfoList[i].UpdateLoop(loopType);
        }
        for(int i = 0; i < joyInfoList.Count; i++) {
            joyInfoList[i].LateUpdateDevice();
        }

        JoystickInfo info = joyInfoList[showJoystickId];
        // Custom-driver devices are read below through direct CustomHidJoystick calls, while Hid
        // devices are read from the JoystickInfo values that AxisChanged filled in.
        bool useCustomDriver = info.Device.CurrentReport == FeedbackDriverKind.HidCustomDriver;

        str += "Current OSX device " + showJoystickId.ToString() + ": " + info.Device.ProductName + "\n";
        str += "(Press + or - to change monitored device id.)\n\n";
        AddLine("Product Name", info.Device.ProductName);
        if(info.Device.ConnectionType == DeviceConnectionType.Bluetooth) {
            AddLine("Connection Type", "Bluetooth");
        }
        if(useCustomDriver) AddLine("Using Custom Driver", "TRUE");
        AddLine("Manufacturer", info.Device.ManufacturerName);
        AddLine("Vendor Id", info.Device.VendorId);
        AddLine("Product Id", info.Device.ProductId);
        AddLine("Serial Number", info.Device.SerialNumber);
        str += "\n";
        // Only Hid devices are cast to HidJoystick; other report kinds skip the stick count line.
        if(info.Device.CurrentReport == FeedbackDriverKind.Hid) {
            AddLine("Stick Count", ((HidJoystick)info.Device).CollectionCount);
        }
        AddLine("Axis Count", info.Device.AxisCount);
        AddLine("Button Count", info.Device.ButtonCount);
        AddLine("Hat Count", info.Device.HatCount);
        str += "\n";
        if(info.Device.CurrentReport == FeedbackDriverKind.Hid) {
            int numSticks = ((HidJoystick)info.Device).CollectionCount;
            for(int i = 0; i < numSticks; i++) {
                // Sticks holds one entry per collection counted at construction. Its values are
                // the last ones AxisChanged delivered, or their starting values if none arrived
                // yet.
                JoystickInfo.StickInfo stick = info.Sticks[i];
                string title = "Stick " + i.ToString();
                string subTitle = title + " Axis ";
                AddLine(subTitle + "X:", stick.XValue);
                AddLine(subTitle + "Y:", stick.YValue);
                for(int axes = 0; axes < stick.OtherAxisCount; axes++) {
                    AddLine(subTitle + "Other " + axes.ToString(), stick.OtherValues[axes]);
                }
                subTitle = title + " Hat ";
                for(int hats = 0; hats < stick.PovCount; hats++) {
                    AddLine(subTitle + hats.ToString(), stick.PovValues[hats]);
                }
            }
            string active = "";
            // Builds a comma-separated list of active buttons. Analog buttons show index and value
            // to two places and are left out at exactly 0, while digital ones show the index
            // alone, e.g. "0, 3: 0.50".
            for(int i = 0; i < info.ButtonCount; i++) {
                if(info.Buttons[i].IsAnalog) {
                    float axisValue = info.Buttons[i].Value;
                    if(axisValue == 0.0f) continue; // not active
                    if(active != "") active += ", ";
                    active += i.ToString() + ": " + axisValue.ToString("f2");
                } else {
                    if(info.Buttons[i].IsPressed) {
                        if(active != "") active += ", ";
                        active += i.ToString();
                    }
                }
            }
            AddLine("Buttons ", active);
        } else if(info.Device.CurrentReport == FeedbackDriverKind.HidCustomDriver) {
            // The try/catch covers only the raw-value read; if that throws, the scaled value
            // already read is still printed.
            var hid = (CustomHidJoystick)info.Device;
            for(int i = 0; i < hid.AxisCount; i++) {
                float value = hid.GetAxisValue(i);
                string title = i.ToString();
                try {
                    AddLine(title, value.ToString() + " (" + hid.GetAxisRawValue(i).ToString() + ")");
                } catch {
                    AddLine(title, "FAILED! Axis value = " + value.ToString());
                }
            }
            for(int i = 0; i < hid.HatCount; i++) {
                int value = hid.GetHatValue(i);
                string title = "Hat " + i.ToString();
                AddLine(title, value);
            }
            for(int i = 0; i < hid.GyroscopeCount; i++) {
                // Each gyroscope prints its first valueLength raw components with three decimals,
                // separated by spaces, e.g. "[0]: 0.125 [1]: -0.500"; accelerometers below use the
                // same format.
                int len = hid.Gyroscopes[i].valueLength;
                string v = "";
                for(int x = 0; x < len; x++) {
                    float val = hid.Gyroscopes[i].rawValue[x];
                    v += "[" + x + "]: " + val.ToString("f3");
                    if(x < len - 1) v += " ";
                }
                AddLine("Gyro " + i.ToString(), v);
            }
            for(int i = 0; i < hid.AccelerometerCount; i++) {
                int len = hid.Accelerometers[i].valueLength;
                string v = "";
                for(int x = 0; x < len; x++) {
                    float val = hid.Accelerometers[i].rawValue[x];
                    v += "[" + x + "]: " + val.ToString("f3");
                    if(x < len - 1) v += " ";
                }
                AddLine("Accelerometer " + i.ToString(), v);
            }
            // Each touch adds four lines, so the touchpad output goes through WriteLine, which
            // puts the label on its own line above the value.
            for(int i = 0; i < hid.TouchpadCount; i++) {
                var touchpad = hid.Touchpads[i];
                int len = touchpad.values.Length;
                string v = "";
                for(int x = 0; x < len; x++) {
                    var touchData = touchpad.values[x];
                    v += "Touch " + x + ": Is Touching = " + touchData.isTouching + "\n";
                    v += "Touch " + x + ": Touch Id = " + touchData.touchId.ToString() + "\n";
                    v += "Touch " + x + ": Position = " + touchData.positionX + ", " + touchData.positionY + "\n";
                    v += "Touch " + x + ": Abs Position = " + touchData.positionAbsX + ", " + touchData.positionAbsY
                        + " (" + touchData.positionRawX + ", " + touchData.positionRawY + ")\n";
                }
                WriteLine("Touchpad " + i.ToString(), v);
            }
            // Custom-driver buttons are read as booleans, so only the indices of pressed ones are
            // listed.
            string active = "";
            int length = hid.ButtonCount;
            for(int i = 0; i < length; i++) {
                if(hid.GetButtonValue(i)) {
                    if(active != "") active += ", ";
                    active += i.ToString();
                }
            }
            AddLine("Buttons ", active);
        }

        // Replaces the header-only text written at the top of Update with the full readout.
        displayText.text = str;
    }

    /// <summary>
    /// A null value prints as NULL instead of throwing in ToString.
    /// </summary>
    void AddLine(string label, object value) {
        if(value == null) value = "NULL";
        str += label + " = " + value.ToString() + "\n";
    }

    void WriteLine(string label, string value) {
        str += label + ":\n" + value + "\n";
    }

    /// <summary>
    /// Disposes the monitor at most once, because the field is cleared and a second call finds it
    /// null.
    /// </summary>
    public void OnDestroy() {
        if(monitor != null) {
            monitor.Dispose();
            monitor = null;
        }
    }

    /// <summary>
    /// A fresh list is built on every refresh, so values held for old devices are dropped and each
    /// record starts from its initial state.
    /// </summary>
    private void CreateJoyList() {
        CreateJoyList(GetJoysticks());
    }

    private void CreateJoyList(List<HidJoystickBase> joysticks) {
        joyInfoList = new List<JoystickInfo>();
        for(int i = 0; i < joysticks.Count; i++) {
            joyInfoList.Add(new JoystickInfo(joysticks[i]));
            Rewired.Logger.Log("Found joystick! :\n" +
                "ProductName: \"" + joysticks[i].ProductName + "\"\n" +
                "Manufacturer: \"" + joysticks[i].ManufacturerName + "\""
            );
        }
    }

    private List<HidJoystickBase> GetJoysticks() {
        monitor.RefreshAndGetDeviceCount(); // refresh the list first - don't wait until next update
        // The device set is copied into a new list, so the caller's list does not change when the
        // monitor's set does.
        return new List<HidJoystickBase>(monitor.GetDevices());
    }

    /// <summary>
    /// RequestRefresh and MarkDirty both only set the flag; the list is rebuilt on the next Update.
    /// </summary>
    public void RequestRefresh() {
        recreateMonitor = true;
    }

    public void MarkDirty() {
        recreateMonitor = true;
    }

    private void AxisChanged(Controller2 controller, int elementType, int stickIndex, int index, int value) {
        // A callback that arrives before the first refresh has no list to update.
        if(controller == null || joyInfoList == null) return;
        // Devices are matched by reference, so callbacks for a device missing from the current
        // list change nothing. An index or type rejected by SetElementValue throws out of this
        // callback.
        for(int i = 0; i < joyInfoList.Count; i++) {
            if(ReferenceEquals(joyInfoList[i].Device, controller)) {
                joyInfoList[i].SetElementValue((StickElement)elementType, stickIndex, index, value);
            }
        }
    }

    /// <summary>
    /// Both monitor notifications lead to the same flag, so either one triggers a rebuild on the
    /// next Update.
    /// </summary>
    private void OnDeviceNotify() {
        RequestRefresh();
    }

    private void OnDeviceAction() {
        MarkDirty();
    }

    /// <summary>
    /// Per-device record holding the counts read at construction and the latest element values
    /// pushed through SetElementValue.
    /// </summary>
    class JoystickInfo {

        public int LastStickIndex;
        public int LastAxisIndex;
        public readonly HidJoystickBase Device;
        public readonly int StickCount;
        public int AxisCount;
        public int HatCount;
        public int ButtonCount;
        public int ElementCount;
        public int AxisCapacity;
        public int ButtonCapacity;
        public int HatCapacity;
        public readonly ButtonInfo[] Buttons;
        public readonly StickInfo[] Sticks;

        public JoystickInfo(HidJoystickBase device) {
            this.Device = device;
            // Only Hid devices get a stick count; for every other kind StickCount is 0 and Sticks
            // stays null.
            StickCount = device.CurrentReport == FeedbackDriverKind.Hid ? ((HidJoystick)device).CollectionCount : 0;
            AxisCount = device.AxisCount;
            HatCount = device.HatCount;
            ButtonCount = device.ButtonCount;

            AxisCapacity = AxisCount;
            ButtonCapacity = ButtonCount;
            HatCapacity = HatCount;
            LastAxisIndex = -1;
            LastStickIndex = -1;
            // Each hat counts as eight elements on top of the buttons: 12 buttons and 1 hat give
            // 20.
            ElementCount = ButtonCount + HatCount * 8;
            if(StickCount > 0 && device.CurrentReport == FeedbackDriverKind.Hid) {
                Sticks = new StickInfo[StickCount];
                for(int i = 0; i < StickCount; i++) {
                    Sticks[i] = new StickInfo(((HidJoystick)device).GetCollection(i));
                }
            }
            if(ButtonCount > 0) {
                Buttons = new ButtonInfo[ButtonCount];
                for(int i = 0; i < ButtonCount; i++) {
                    // Each button's IsAnalog flag is taken from device.IsElementActive for its
                    // index at construction and cannot change afterwards.
                    Buttons[i] = new ButtonInfo(device.IsElementActive(i));
                }
            }
        }

        public void UpdateLoop(UpdateLoopType loopType) {
            Device.Update2(loopType);
        }

        public void LateUpdateDevice() {
            Device.Initialize();
        }

        /// <summary>
        /// Buttons are checked against ButtonCount. Every other type is checked against StickCount
        /// and then the stick's own layout, and a missing index or axis throws.
        /// </summary>
        public void SetElementValue(StickElement type, int stickIndex, int index, int value) {
            // Buttons belong to no stick, so their stick index is not checked.
            if(type == StickElement.Button) {
                SetCurrentButton(index, value);
                return;
            }
            if(stickIndex < 0 || stickIndex >= this.StickCount) {
                throw new System.ArgumentOutOfRangeException("stickIndex");
            }
            StickInfo stick = this.Sticks[stickIndex];
            if(type == StickElement.XAxis) {
                if(!stick.HasXAxis) {
                    throw new System.Exception("Stick " + stickIndex.ToString() + " has no X-Axis but a value was assigned to it!");
                }
                stick.XValue = value;
                return;
            }
            if(type == StickElement.YAxis) {
                if(!stick.HasYAxis) {
                    throw new System.Exception("Stick " + stickIndex.ToString() + " has no Y-Axis but a value was assigned to it!");
                }
                stick.YValue = value;
                return;
            }
            if(type == StickElement.OtherAxis) {
                stick.SetOtherAxis(index, value);
                return;
            }
            if(type == StickElement.POV) {
                stick.SetPov(index, value);
                return;
            }
            // Reached by any type outside the five handled values, which can arrive because
            // AxisChanged casts a raw int to StickElement.
            throw new System.ArgumentOutOfRangeException("type");
        }

        /// <summary>
        /// Sets the current element (button only)
        /// </summary>
        void SetCurrentButton(int index, int value) {
            if(index < 0 || index >= this.ButtonCount) {
                throw new System.ArgumentOutOfRangeException("index");
            }
            Buttons[index].RawValue = value;
        }

        /// <summary>
        /// Layout flags and counts are fixed from the router at construction; only the value fields
        /// change afterwards, through SetElementValue.
        /// </summary>
        public class StickInfo {
            public readonly bool HasXAxis;
            public readonly bool HasYAxis;
            public readonly int OtherAxisCount;
            public readonly int PovCount;
            public int XValue;
            public int YValue;
            public readonly int[] OtherValues;
            public readonly int[] PovValues;

            public StickInfo(HidInputRouter stick) {
                this.HasXAxis = stick.XAxisElement != null;
                this.HasYAxis = stick.YAxisElement != null;
                this.OtherAxisCount = stick.OtherElementCount;
                this.PovCount = stick.FilteredElementCount;
                // OtherValues stays null when the count is 0. SetOtherAxis then rejects every
                // index, so the null array is never indexed.
                if(OtherAxisCount > 0) {
                    this.OtherValues = new int[OtherAxisCount];
                }
                // Hat values start at -1, so a hat with no callback yet prints -1 rather than 0.
                if(PovCount > 0) {
                    this.PovValues = new int[PovCount];
                    for(int i = 0; i < PovCount; i++) {
                        this.PovValues[i] = -1;
                    }
                }
            }

            public void SetOtherAxis(int index, int value) {
                if(index < 0 || index >= OtherAxisCount) {
                    throw new System.ArgumentOutOfRangeException("index");
                }
                OtherValues[index] = value;
            }

            public void SetPov(int index, int value) {
                if(index < 0 || index >= PovCount) {
                    throw new System.ArgumentOutOfRangeException("index");
                }
                PovValues[index] = value;
            }
        }

        public class ButtonInfo {
            public readonly bool IsAnalog;
            public float Value;
            public bool IsPressed;
            private int _rawValue;

            /// <summary>
            /// Setting RawValue updates Value and IsPressed together. Analog buttons are divided by
            /// 65536 and clamped to 0..1: 32768 gives 0.5, 131072 gives 1, and 0 or below gives 0
            /// and not pressed. Digital buttons count as pressed for any positive value and report
            /// 1 or 0.
            /// </summary>
            public int RawValue {
                set {
                    _rawValue = value;
                    if(IsAnalog) {
                        if(value <= 0) {
                            this.Value = 0.0f;
                            this.IsPressed = false;
                            return;
                        } else {
                            this.Value = Rewired.Utils.MathTools.Clamp(((float)value) / 65536.0f, 0.0f, 1.0f);
                            this.IsPressed = true;
                            return;
                        }
                    }
                    this.IsPressed = value > 0;
                    this.Value = this.IsPressed ? 1.0f : 0.0f;
                }
            }

            public ButtonInfo(bool isAnalog) {
                this.IsAnalog = isAnalog;
            }
        }
    }

    /// <summary>
    /// These values match the int elementType that AxisChanged receives and casts straight to this
    /// enum.
    /// </summary>
    private enum StickElement {
        XAxis = 0,
        YAxis = 1,
        OtherAxis = 2,
        POV = 3,
        Button = 4,
    }
}
