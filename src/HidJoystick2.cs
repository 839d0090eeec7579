/*
 * Wraps a HID device as a joystick by attaching a custom driver and copying the driver's parsed
 * buttons, axes and hats into local element state each time the device raises DataUpdated. Callers
 * obtain instances through Create, which returns null instead of throwing. The constructor
 * attaches the driver, sizes all state from the driver's counts in SetDeviceInfo, and only then
 * subscribes to updates. Getters and the update methods share a lock per element kind: buttons,
 * axes and hatValues. Each frame, Update selects the button set for the current loop and
 * UpdateFinished clears its per-frame flags.
 */
using System;
using Rewired;
using Rewired.HID;
using Rewired.Utils;

/// <summary>
/// Controller that uses custom HID device drivers for access to HID devices.
/// </summary>
internal sealed class HidJoystick2 : JoystickDevice, IDisposable, IHidDevice, IDeviceControl {

    private ElementChangedDelegate elementChangedDelegate;

    /// <summary>
    /// Button state kept per update loop; it is written from the data callback and read by getters,
    /// always under a lock on itself.
    /// </summary>
    private ButtonLoopSet buttons;
    /// <summary>
    /// A slot is null where the driver has no axis at that index; UpdateAxes and AxisValues skip
    /// such slots.
    /// </summary>
    private HidAxisElement[] axes;
    private HatElement[] hats;
    /// <summary>
    /// Decoded hat values cached for GetHatValue and guarded by their own lock; -1 means no reading
    /// yet.
    /// </summary>
    private int[] hatValues;

    private HIDAccelerometer[] accelerometers;
    private HIDGyroscope[] gyroscopes;
    private HIDTouchpad[] touchpads;

    /// <summary>
    /// Counts are copied once from the driver, and every index bounds check uses them rather than
    /// array lengths.
    /// </summary>
    private int buttonCount;
    private int axisCount;
    private int hatCount;
    private int accelerometerCount;
    private int gyroscopeCount;
    private int touchpadCount;

    private bool disposed;

    private HidJoystick2(HidDevice hidDevice, Rewired.HID.Drivers.HIDDeviceDriver driver, Rewired.HID.HidOutputReportHandler hidOutputReportHandler)
        : base(hidDevice) {
        // On any failure, including a null driver, this logs, disposes the partly built object and
        // rethrows; Create turns that into a null result.
        try {
            if (driver == null) throw new System.ArgumentNullException("driver");
            hidDevice.AttachDriver(hidOutputReportHandler, driver);

            // Query device info
            SetDeviceInfo();

            // Subscribing last ensures OnDataUpdated cannot run before the element arrays exist.
            hidDevice.DataUpdated += OnDataUpdated;
        } catch {
            Logger.LogWarning("Error creating Custom HID joystick!");
            Dispose();
            throw;
        }
    }

    public bool[] ButtonStates {
        get { return buttons.Current.effectiveValue; }
    }

    public int[] AxisValues {
        get {
            // Returns a fresh copy of the raw values, so null axis slots read as 0.
            int[] values = new int[axisCount];
            lock (axes) {
                for (int i = 0; i < axisCount; i++) {
                    if (axes[i] != null) values[i] = axes[i].Value;
                }
            }
            return values;
        }
    }

    public bool HasInputs {
        get { return (buttonCount > 0 || axisCount > 0 || hatCount > 0); }
    }

    public bool GetButtonValue(int index) {
        // An out-of-range index returns false rather than throwing.
        if (index < 0 || index >= buttonCount) return false;
        lock (buttons) {
            return buttons.Current.effectiveValue[index];
        }
    }

    public float GetAxisValue(int index) {
        if (index < 0 || index >= axisCount) return 0.0f;
        lock (axes) {
            // The raw value is divided by 65535 regardless of the axis range; for example, a raw
            // value of 13107 gives 0.2.
            return NormalizeAxisValue(axes[index].Value);
        }
    }

    public float GetAxisRawValue(int index) {
        if (index < 0 || index >= axisCount) return 0.0f;
        lock (axes) {
            return axes[index].Value;
        }
    }

    public int GetHatValue(int index) {
        // An out-of-range index returns -1, the same value as a hat with no reading.
        if (index < 0 || index >= hatCount) return -1;
        lock (hatValues) {
            return hatValues[index];
        }
    }

    public override bool IsAvailable {
        get { return base.IsAvailable && !disposed; }
    }

    public override bool Matches(JoystickDevice other, bool strict) {
        // Two devices match only if base matching passes and the other device is also of this
        // sealed type.
        if (!base.Matches(other, strict)) return false;
        if (!(other is HidJoystick2)) return false;
        return true;
    }

    public override void SetElementChangedDelegate(ElementChangedDelegate elementChangedDelegate) {
        this.elementChangedDelegate = elementChangedDelegate;
    }

    public override void UpdateValueOfAllElements() {
    }

    public override bool IsButtonPressureSensitive(int index) {
        if (index < 0 || index >= buttonCount) return false;
        return false;
    }

    public override void Update(UpdateLoopType updateLoop) {
        base.Update(updateLoop);
        // The lock is needed because the data callback may write buttons on another thread while
        // the loop changes.
        lock (buttons) buttons.SetUpdateLoop(updateLoop);
        for (int i = 0; i < gyroscopeCount; i++) gyroscopes[i].Update(updateLoop);
    }

    public override void UpdateFinished() {
        base.UpdateFinished();
        // Clearing after the frame means the was-true flags cover exactly one frame of the current
        // loop.
        lock (buttons) buttons.Current.ClearWasTrueThisFrame();
    }

    public override ControllerType ControllerType { // controllerType
        get { return ControllerType.HidJoystick2; }
    }

    public override InputSource Source {
        get { return InputSource.NativeMac; }
    }

    public override int ButtonCount { // ButtonCount
        get { return buttonCount; }
    }

    public override int AxisCount { // AxisCount
        get { return axisCount; }
    }

    public override int HatCount { // HatCount
        get { return hatCount; }
    }

    public override bool SupportsVibration { // SupportsVibration
        get { return hidDevice.Driver.VibrationMotorCount > 0; }
    }

    public override int VibrationMotorCount { // VibrationMotorCount
        get { return hidDevice.Driver.VibrationMotorCount; }
    }

    public override void SetVibration(int motorIndex, float motorLevel, bool stopOtherMotors) {
    }

    public override void StopVibration() {

    }

    // Private

    private float NormalizeAxisValue(int value) {
        // Zero returns early. Otherwise the sign is reapplied to the scaled magnitude and clamped,
        // so -65535 maps to -1 and 131070 clamps to 1.
        if (value == 0) return 0.0f;
        return MathTools.Clamp(MathTools.Abs(value) / 65535f * MathTools.Sign(value), -1f, 1f);
    }

    /// <summary>
    /// Sets the device info from the device driver.
    /// </summary>
    private void SetDeviceInfo() {
        buttonCount = hidDevice.Driver.ButtonCount;
        axisCount = hidDevice.Driver.AxisCount;
        hatCount = hidDevice.Driver.HatCount;
        accelerometerCount = hidDevice.Driver.AccelerometerCount;
        gyroscopeCount = hidDevice.Driver.GyroscopeCount;
        touchpadCount = hidDevice.Driver.TouchpadCount;

        // Initialize button/axis/hat sets
        buttons = new Rewired.ButtonLoopSet(ReInput.configVars.updateLoop, buttonCount);
        axes = new HidAxisElement[axisCount];
        hats = new HatElement[hatCount];
        hatValues = new int[hatCount];
        // Hats start at -1, meaning no direction, until the first data update.
        ArrayTools.Fill(hatValues, -1);

        for (int i = 0; i < axisCount; i++) {
            axes[i] = CreateAxisElement(hidDevice.Driver.axes[i]);
        }
        for (int i = 0; i < hatCount; i++) {
            hats[i] = CreateHatElement(hidDevice.Driver.hats[i]);
        }

        // The sensor arrays are the driver's own array references, not copies, so the driver's
        // changes show through.
        accelerometers = hidDevice.Driver.accelerometers;
        gyroscopes = hidDevice.Driver.gyroscopes;
        touchpads = hidDevice.Driver.touchpads;
    }

    private void UpdateButtons() {

        // With zero buttons, the early return skips taking the lock.
        if (buttonCount == 0) return;

        lock (buttons) {
            var driverButtons = hidDevice.Driver.buttons;
            for (int i = 0; i < buttonCount; i++) {
                // The driver's timestamp travels with each raw value into the loop set.
                buttons.SetValue(i, driverButtons[i].rawValue, driverButtons[i].timestamp);
            }
        }
    }

    private void UpdateHats() {
        if (hatCount == 0) return;

        lock (hatValues) {
            for (int i = 0; i < hatCount; i++) {
                if (hats[i] == null) continue;
                // The hat element decodes the raw bits into Value, which is cached so readers need
                // not touch the elements.
                hats[i].RawValue = (uint)(hidDevice.Driver.hats[i].rawValue);
                hatValues[i] = hats[i].Value;
            }
        }
    }

    private void UpdateAxes() {
        if (axisCount == 0) return;

        lock (axes) {
            for (int i = 0; i < axisCount; i++) {
                if (axes[i] == null) continue;
                // The raw value is cast to uint before the element interprets it.
                axes[i].RawValue = (uint)(hidDevice.Driver.axes[i].rawValue);
            }
        }
    }

    private HidAxisElement CreateAxisElement(HIDAxis axis) {

        if (axis == null) return null; // element doesn't exist

        // The filter is chosen from the usage page and usage pair.
        return new HidAxisElement(axis.reportId, axis.hidInfo.usagePage, axis.hidInfo.usage, axis.hidInfo.dataIndex,
            axis.hidInfo.bitSize, axis.hidInfo.logicalMin, axis.hidInfo.logicalMax, axis.hidInfo.physicalMin, axis.hidInfo.physicalMax, axis.hidInfo.units, axis.hidInfo.unitsExp, 0, HidUsageTable.GetFilter(axis.hidInfo.usagePage, axis.hidInfo.usage)
            );
    }

    private HatElement CreateHatElement(HIDHat hat) {

        if (hat == null) return null; // element doesn't exist

        return new HatElement(hat.reportId, hat.hidInfo.usagePage, hat.hidInfo.usage, hat.hidInfo.dataIndex,
            hat.hidInfo.bitSize, hat.hidInfo.logicalMin, hat.hidInfo.logicalMax, hat.hidInfo.physicalMin, hat.hidInfo.physicalMax, hat.hidInfo.units, hat.hidInfo.unitsExp, 0
            );
    }

    /// <summary>
    /// Each kind is updated under its own lock in turn, so a reader may see new buttons alongside
    /// old hats within one callback.
    /// </summary>
    private void OnDataUpdated() {
        UpdateButtons();
        UpdateAxes();
        UpdateHats();
    }

    #region Disposable

    /// <summary>
    /// The finalizer path passes false, so disposal there runs without disposing.
    /// </summary>
    ~HidJoystick2() { Dispose(false); }

    protected override void Dispose(bool disposing) {
        // The flag makes repeated disposal a no-op, and from then on IsAvailable reports false.
        if (disposed) return;
        disposed = true;

        base.Dispose(disposing);
    }

    #endregion

    /// <summary>
    /// Return a joystick or null if a problem occurs.
    /// </summary>
    public static HidJoystick2 Create(HidDevice device, Rewired.HID.Drivers.HIDDeviceDriver driver, Rewired.HID.HidOutputReportHandler outputReportHandler) {
        // Missing arguments yield null, and any constructor exception is swallowed below to give
        // the same result.
        if (device == null || driver == null) return null; // can't create without device driver

        try {
            return new HidJoystick2(device, driver, outputReportHandler);
        } catch {
            return null;
        }
    }

}
