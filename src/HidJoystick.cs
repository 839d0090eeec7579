/*
 * Wraps a HID device as a joystick whose button, axis and hat layout is read from
 * JoystickManager.Driver when it is built. Each incoming report raises OnReportReceived, which
 * copies the driver's raw button, axis and hat values into this object's element state under
 * locks. Public getters read that state under the same locks, and the per-frame Update and
 * UpdateFinished calls choose and reset the button state for the active update loop. Create is the
 * only way in, and it returns null on failure rather than throwing.
 */
using System;
using Rewired;
using Rewired.Utils;
using Rewired.HID;
using Rewired.HID.Drivers;

internal sealed class HidJoystick: JoystickBase, IDisposable, IHidDevice, IJoystick{
    private IElementChangeListener elementChangeListener;

    private ButtonLoopSet buttonLoopSet;
    private AxisElement[] axes;
    private HatSwitchElement[] hats;
    private int[] hatValues;
    private HIDAccelerometer[] accelerometers;
    private HIDGyroscope[] gyroscopes;
    private HIDTouchpad[] touchpads;

    private int buttonCount;
    private int axisCount;
    private int hatCount;

    private int accelerometerCount;
    private int gyroscopeCount;
    private int touchpadCount;

    private bool disposed;

    /// <summary>
    /// The steps run in this order so that the driver is attached before Initialize sizes the
    /// arrays, and the report handler is subscribed last so it never runs against unbuilt arrays.
    /// On any failure the warning is logged, the object is disposed and the exception is rethrown
    /// to Create.
    /// </summary>
    private HidJoystick(HidDevice hidDevice, HIDDeviceDriver driver, HidOutputReportHandler hidOutputReportHandler): base(hidDevice){
        try {
            if(driver == null) throw new ArgumentNullException("driver");
            hidDevice.SetDriver(hidOutputReportHandler, driver);
            Initialize();
            hidDevice.ReportReceived += new Action(OnReportReceived);
        }
        catch {
            Logger.LogWarning("Error creating Custom HID joystick!");
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Returns the live array of the current update loop's button state, read without the lock that
    /// GetButtonValue takes.
    /// </summary>
    public bool[] ButtonStates{
        get{
            return buttonLoopSet.Current.effectiveValue;
        }
    }

    public int[] HatValues{
        get{
            return hatValues;
        }
    }

    public int GyroscopeCount{
        get{
            return gyroscopeCount;
        }
    }

    public int AccelerometerCount{
        get{
            return accelerometerCount;
        }
    }

    public int TouchpadCount{
        get{
            return touchpadCount;
        }
    }

    public HIDGyroscope[] Gyroscopes{
        get{
            return gyroscopes;
        }
    }

    public HIDAccelerometer[] Accelerometers{
        get{
            return accelerometers;
        }
    }

    public HIDTouchpad[] Touchpads{
        get{
            return touchpads;
        }
    }

    public bool HasInputs{
        get{
            return buttonCount > 0 || axisCount > 0 || hatCount > 0;
        }
    }

    /// <summary>
    /// Out-of-range indices return false instead of throwing; this applies to every index when
    /// buttonCount is zero.
    /// </summary>
    public bool GetButtonValue(int a){
        if(a < 0 || a >= buttonCount){
            return false;
        }

        bool b;
        // Locks the same object as UpdateButtons, so a read never overlaps a report being copied
        // in.
        lock(buttonLoopSet){ b = buttonLoopSet.Current.effectiveValue[a]; }
        return b;
    }

    /// <summary>
    /// Out-of-range indices return 0; valid ones go through NormalizeAxisValue, whereas
    /// GetAxisRawValue returns the unscaled integer as a float.
    /// </summary>
    public float GetAxisValue(int a){
        if(a < 0 || a >= axisCount){
            return 0f;
        }

        float b;
        lock(axes){ b = NormalizeAxisValue(axes[a].ScaledValue); }
        return b;
    }

    public float GetAxisRawValue(int a){
        if(a < 0 || a >= axisCount){
            return 0f;
        }

        float b;
        lock(axes){ b = axes[a].ScaledValue; }
        return b;
    }

    /// <summary>
    /// Returns -1 for an out-of-range index, which is also the value every hat holds until the
    /// first report arrives.
    /// </summary>
    public int GetHatValue(int a){
        if(a < 0 || a >= hatCount){
            return -1;
        }

        int b;
        lock(hatValues){ b = hatValues[a]; }
        return b;
    }

    public override bool IsAvailable{
        get{
            return base.IsAvailable && !disposed;
        }
    }

    /// <summary>
    /// Matches only when the base comparison succeeds and the other joystick is also a HidJoystick.
    /// </summary>
    public override bool Matches(JoystickBase a, bool b){
        if(!base.Matches(a, b)){
            return false;
        }

        var f = a as HidJoystick;
        if(f == null) return false;

        return true;
    }

    public override void SetElementChangedDelegate(IElementChangeListener a){
        elementChangeListener = a;
    }

    /// <summary>
    /// The expression ends in "&amp;&amp; false", so this returns false for every index.
    /// </summary>
    public override bool IsButtonPressureSensitive(int a){
        return (a < 0 || a >= buttonCount) && false;
    }

    /// <summary>
    /// SetUpdateLoop makes the given loop's state the Current one that the getters and
    /// UpdateButtons use; gyroscopes are updated here per loop, while accelerometers and touchpads
    /// are not.
    /// </summary>
    public override void Update(UpdateLoopType a){
        base.Update(a);

        lock(buttonLoopSet){ buttonLoopSet.SetUpdateLoop(a); }

        for(var g = 0; g < gyroscopeCount; g++){
            gyroscopes[g].Update(a);
        }
    }

    public override void UpdateFinished(){
        base.UpdateFinished();

        lock(buttonLoopSet){ buttonLoopSet.Current.ClearWasTrueThisFrame(); }
    }

    public override ToggleState Elements{
        get{
            return ToggleState.Hid;
        }
    }

    public override InputSource Source{
        get{
            return (InputSource)49;
        }
    }

    public override int ButtonCount{
        get{
            return buttonCount;
        }
    }

    public override int AxisCount{
        get{
            return axisCount;
        }
    }

    public override int PovCount{
        get{
            return hatCount;
        }
    }

    public override bool IsForceFeedbackCapable{
        get{
            return JoystickManager.Driver.VibrationMotorCount > 0;
        }
    }

    public override int ActuatorCount{
        get{
            return JoystickManager.Driver.VibrationMotorCount;
        }
    }

    public override void SetVibration(int a, float b, bool f){
    }

    public override void StopVibration(){
    }

    /// <summary>
    /// Equivalent to a / 65535 clamped to [-1, 1]: 32768 gives about 0.50001, -65535 gives -1, and
    /// 70000 gives about 1.068, which is clamped to 1.
    /// </summary>
    private float NormalizeAxisValue(int a){
        if(a == 0){
            return 0f;
        }

        return MathTools.Clamp(MathTools.Abs(a) / 65535f * MathTools.Sign(a), -1f, 1f);
    }

    /// <summary>
    /// Every count and element list comes from JoystickManager.Driver, not from the driver passed
    /// to the constructor, so the two must describe the same device.
    /// </summary>
    private void Initialize(){
        buttonCount = JoystickManager.Driver.ButtonCount;
        axisCount = JoystickManager.Driver.AxisCount;
        hatCount = JoystickManager.Driver.HatCount;

        accelerometerCount = JoystickManager.Driver.AccelerometerCount;
        gyroscopeCount = JoystickManager.Driver.GyroscopeCount;
        touchpadCount = JoystickManager.Driver.TouchpadCount;

        buttonLoopSet = new ButtonLoopSet(ReInput.configVars.updateLoop, buttonCount);

        axes = new AxisElement[axisCount];
        hats = new HatSwitchElement[hatCount];
        hatValues = new int[hatCount];

        // Hats start at -1 so readers see that value, not 0, before any report.
        ArrayTools.Fill(hatValues, -1);

        accelerometers = JoystickManager.Driver.accelerometers;
        gyroscopes = JoystickManager.Driver.gyroscopes;
        touchpads = JoystickManager.Driver.touchpads;

        for(var a = 0; a < axisCount; a++){
            // CreateAxisElement returns null for a null driver axis, and UpdateAxes would then
            // fail on that slot.
            axes[a] = CreateAxisElement(JoystickManager.Driver.axes[a]);
        }

        for(var b = 0; b < hatCount; b++){
            hats[b] = CreateHatElement(JoystickManager.Driver.hats[b]);
        }
    }

    /// <summary>
    /// Each button's raw value and timestamp are copied into the current loop's state; the lock
    /// keeps this from interleaving with SetUpdateLoop or with reads.
    /// </summary>
    private void UpdateButtons(){
        if(buttonCount == 0){
            return;
        }

        lock(buttonLoopSet){
            var a = JoystickManager.Driver.buttons;
            for(var b = 0; b < buttonCount; b++){
                buttonLoopSet.SetValue(b, a[b].rawValue, a[b].timestamp);
            }
        }
    }

    private void UpdateHats(){
        if(hatCount == 0){
            return;
        }

        lock(hatValues){
            for(var a = 0; a < hatCount; a++){
                // Setting Value lets the element compute ScaledValue, which is cached in hatValues
                // for GetHatValue.
                hats[a].Value = (uint)JoystickManager.Driver.hats[a].rawValue;
                hatValues[a] = hats[a].ScaledValue;
            }
        }
    }

    private void UpdateAxes(){
        if(axisCount == 0){
            return;
        }

        lock(axes){
            for(var a = 0; a < axisCount; a++){
                // Only Value is stored here; normalization happens when the axis is read.
                axes[a].Value = (uint)JoystickManager.Driver.axes[a].rawValue;
            }
        }
    }

    private AxisElement CreateAxisElement(HIDAxis a){
        if(a == null){
            return null;
        }

        // The 0 argument and the button-usage flag are passed as they stand; the hat element below
        // gets the same fields except the flag.
        return new AxisElement(a.reportId, a.hidInfo.usagePage, a.hidInfo.usage, a.hidInfo.dataIndex, a.hidInfo.bitSize, a.hidInfo.logicalMin, a.hidInfo.logicalMax, a.hidInfo.physicalMin, a.hidInfo.physicalMax, a.hidInfo.units, a.hidInfo.unitsExp, 0, HidUsages.IsButtonUsage(a.hidInfo.usagePage, a.hidInfo.usage));
    }

    private HatSwitchElement CreateHatElement(HIDHat a){
        if(a == null){
            return null;
        }

        return new HatSwitchElement(a.reportId, a.hidInfo.usagePage, a.hidInfo.usage, a.hidInfo.dataIndex, a.hidInfo.bitSize, a.hidInfo.logicalMin, a.hidInfo.logicalMax, a.hidInfo.physicalMin, a.hidInfo.physicalMax, a.hidInfo.units, a.hidInfo.unitsExp, 0);
    }

    /// <summary>
    /// Runs once per received report and refreshes buttons, axes and hats in turn, each under its
    /// own lock.
    /// </summary>
    private void OnReportReceived(){
        UpdateButtons();
        UpdateAxes();
        UpdateHats();
    }

    ~HidJoystick(){
        Dispose(false);
    }

    /// <summary>
    /// The disposed flag makes repeat calls, including the later finalizer call, do nothing, and it
    /// makes IsAvailable false from then on.
    /// </summary>
    protected override void Dispose(bool a){
        if(disposed) return;

        disposed = true;

        base.Dispose(a);
    }

    /// <summary>
    /// Returns null for a null device or driver, and also when the constructor throws, because the
    /// exception is swallowed here after the constructor has logged it and disposed the object.
    /// </summary>
    public static HidJoystick Create(HidDevice a, HIDDeviceDriver b, HidOutputReportHandler f){
        if(a == null || b == null){
            return null;
        }

        try {
            return new HidJoystick(a, b, f);
        }
        catch {
            return null;
        }
    }
}
