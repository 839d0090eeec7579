/*
 * Wraps one HID device as a Rewired joystick. It picks one logical device from the top-level
 * collections, groups its leaf elements into axis/hat collections plus a flat button list, and
 * forwards value changes as scaled Rewired values. The constructor runs GetElements, then
 * SetupLogicalDevice on the logical device chosen by JoystickManager.LogicalDeviceIndex. It then
 * registers the elements from GetAllElements and subscribes OnElementListChanged to value events.
 * Incoming values are matched by cookie and passed to the listener from SetElementChangedDelegate,
 * which must be set before values arrive or UpdateValueOfAllElements runs.
 * CreateForceFeedbackHandler sets up force feedback separately, and each Update call drives the
 * resulting handler.
 */
using Rewired;
using System;
using System.Collections.Generic;

/// <summary>
/// The constructor is private, so instances come only from the static Create method, which turns
/// every construction failure into a null result.
/// </summary>
internal sealed class JoystickFactory : JoystickBase, IDisposable, IHidDevice, IJoystick
{
    // Parsed device info

    private List<HidCollection> deviceElements;
    /// <summary>
    /// Buttons of the selected logical device, sorted by usage after setup; a button's position
    /// here is the index reported to Rewired. Axes and hats go to deviceElements, one HidCollection
    /// per nested collection that accepted at least one of them.
    /// </summary>
    private List<HidElement> buttonElements;
    /// <summary>
    /// Each entry is one candidate logical device: a single-element list holding a Joystick,
    /// Gamepad or Multi-axis Controller top-level element, or the empty top-level list when the
    /// device has none.
    /// </summary>
    private List<List<HidElement>> logicalDevices;

    /// <summary>
    /// Receives every scaled value. The constructor resets it to null, and the callers use it
    /// without a null check, so SetElementChangedDelegate must be called before any value is
    /// pushed.
    /// </summary>
    private IElementChangeListener deviceElementChanged;
    /// <summary>
    /// Set only when CreateForceFeedbackHandler succeeds; its type decides IsForceFeedbackCapable,
    /// and its Priority is reported as ActuatorCount.
    /// </summary>
    private IUpdatableResource forceFeedbackHandler;

    /// <summary>
    /// Lets Dispose(bool) run once and makes HasElements report false afterwards.
    /// </summary>
    private bool isDisposed;
    /// <summary>
    /// Axes are scaled to SCALED_MIN..SCALED_MAX, and pressure-sensitive buttons to 0..SCALED_MAX.
    /// </summary>
    private const long SCALED_MAX = 65536;
    private const long SCALED_MIN = -65536;

    private JoystickFactory(HidDevice hidDevice) : base(hidDevice)
    {
        // Parse device information
        try
        {
            // Create lists
            this.buttonElements = new List<HidElement>();
            this.deviceElements = new List<HidCollection>();
            this.logicalDevices = new List<List<HidElement>>();

            // Get device elements
            GetElements();

            // Determine number of logical devices contained in this physical device
            int numLogicalDevices = this.logicalDevices.Count;
            // Zero happens when the device has top-level elements but none with an accepted usage;
            // the throw is handled by the catch below.
            if (numLogicalDevices == 0) throw new System.Exception(); // there should be at least 1
            // The index comes from JoystickManager, not a parameter; an index past the last
            // logical device also aborts construction.
            if (JoystickManager.LogicalDeviceIndex >= numLogicalDevices) throw new ArgumentOutOfRangeException("logicalDeviceNumber");

            // Set up element data from the selected logical device in this physical device
            SetupLogicalDevice(this.logicalDevices[JoystickManager.LogicalDeviceIndex]);
            // Sorting runs after all recursion, so button indices follow usage order rather than
            // report order; GetAllElements and event dispatch both see the sorted order.
            this.buttonElements.Sort(HidElement.CompareByUsage);

            // Register the elements with the device
            JoystickManager.SetPendingElements(GetAllElements());

            // Subscribe to element value events
            JoystickManager.ValueReceived += OnElementListChanged;
        }
        catch
        {
            // Disposes the partly built instance and rethrows, so Create can catch it and return
            // null.
            Logger.LogWarning("Error creating HID joystick!");
            Dispose();
            throw;
        }

        // Cleared after subscribing; see deviceElementChanged for the required call order.
        this.deviceElementChanged = null;

        // Create force feedback handler
        CreateForceFeedbackHandler();
    }

    /// <summary>
    /// Includes the placeholder empty list that GetElements adds for a device with no top-level
    /// elements.
    /// </summary>
    public int numLogicalDevices { get { return this.logicalDevices.Count; } }

    public List<HidElement> ButtonElements { get { return this.buttonElements; } }

    public int CollectionCount { get { return this.deviceElements.Count; } }

    public HidCollection GetDeviceElement(int index)
    {
        // Out-of-range indices give null instead of throwing.
        if (index < 0 || index >= this.deviceElements.Count) return null;
        return this.deviceElements[index];
    }

    public void HandleDeviceInputReport(HidValueQueue inputReport)
    {
    }

    // Gets all device elements which will be used by Rewired
    private List<HidElement> GetAllElements()
    {
        // Order matters: the axes and hats of each collection in collection order, then the sorted
        // buttons; JoystickManager.SetPendingElements receives this list.
        List<HidElement> elements = new List<HidElement>();

        // get axes/hats in each collection
        for (int i = 0; i < this.deviceElements.Count; i++)
        {
            elements.AddRange(this.deviceElements[i].GetAllElements());
        }
        // add buttons
        elements.AddRange(this.buttonElements);

        return elements;
    }

    /// <summary>
    /// Adds all HID elements that represent logical devices
    /// </summary>
    private void GetElements()
    {
        // Add elements contained in top-level collection
        List<HidElement> topElements = JoystickManager.Elements;
        // Device has no top-level elements - use the empty list as the only logical device
        if (topElements.Count == 0)
        {
            // The empty list becomes the single logical device, so the constructor's count check
            // passes. SetupLogicalDevice then finds nothing, HasElements is false, and Create
            // discards the instance.
            logicalDevices.Add(topElements);
            return;
        }

        // Add elements in each logical device
        for (int i = 0; i < topElements.Count; i++)
        {
            // Only direct children of the top level are checked; each match becomes its own
            // logical device holding just that element, whose children SetupLogicalDevice walks
            // recursively.
            HidElement element = topElements[i];
            uint usagePage = element.Usage.UsagePage;
            // Usage page 1 is HID Generic Desktop; the usages 4, 5 and 8 tested below are the ones
            // accepted as logical devices.
            uint usage = element.Usage.Usage;

            // Logical device (Joystick, Gamepad, or Multi-axis Controller usage)
            if (usagePage == 1 && (
                    usage == 4 ||   // Joystick
                    usage == 5 ||   // Gamepad
                    usage == 8))    // Multi-axis Controller
            {
                // Found a usage for a logical device
                this.logicalDevices.Add(new List<HidElement> { element });
            }
        }
    }

    /// <summary>
    /// Sets up element data for buttons and axes in the logical device
    /// </summary>
    /// <param name="logicalDeviceElements"></param>
    private void SetupLogicalDevice(List<HidElement> logicalDeviceElements)
    {
        // Becomes true only when AddElement accepts an axis or hat; a collection holding only
        // buttons is not kept.
        bool hasElements = false;
        // A fresh collection per call, so every nested HID collection becomes its own stick.
        // Because recursion adds child collections before the parent's own Add below, children
        // come first in deviceElements.
        HidCollection deviceElement = new HidCollection();

        for (int i = 0; i < logicalDeviceElements.Count; i++)
        {
            HidElement element = logicalDeviceElements[i];
            uint usagePage = element.Usage.UsagePage;
            uint usage = element.Usage.Usage;
            List<HidElement> childElements = element.Children;

            // Nested collection
            if (childElements.Count > 0)
            {
                // A nested collection is processed fully before later siblings and never shares
                // the caller's HidCollection.
                SetupLogicalDevice(childElements);
                continue;
            }

            // Usage: Pointer
            if (usagePage == 1 && usage == 1)
            {
                protocol_engine(childElements);
                continue;
            }

            // Axis or hat
            if (deviceElement.AddElement(element))
            {
                // AddElement both tests and stores, so an element accepted as an axis or hat is
                // never also treated as a button.
                hasElements = true;
                continue;
            }

            // Button
            if (HidUsages.IsButtonUsage((ushort)usagePage, (ushort)usage))
            {
                // Buttons from every nesting level go into one shared list, while axes stay
                // grouped per collection.
                this.buttonElements.Add(element);
            }
        }

        // Ignore a collection if it doesn't contain any axes or hats
        if (!hasElements)
            return;

        this.deviceElements.Add(deviceElement);
    }

    private static void protocol_engine(List<HidElement> joinElements)
    {
        for (int i = 0; i < joinElements.Count; i++)
        {

        }
    }

    private void CreateForceFeedbackHandler()
    {
        ForceFeedbackCapabilities ffCapabilities;
        // Declared outside the try so the cleanup after it can release a device created before a
        // failure.
        IntPtr ffDevice = IntPtr.Zero;

        bool failed = false;
        try
        {
            // Zero from these ForceFeedback calls means success. A device that reports no force
            // feedback leaves failed false and simply gets no handler.
            if (ForceFeedbackNative.FFIsForceFeedback(JoystickManager.ProductVersion) == 0)
            {
                if (ForceFeedbackNative.FFCreateDevice(JoystickManager.ProductVersion, ref ffDevice) != 0)
                {
                    failed = true;
                }
                else
                {
                    // A success code with a null device is turned into a failure through the catch
                    // below.
                    if (ffDevice == IntPtr.Zero) throw new System.Exception("ffDeviceRef was null!");

                    // Check for valid ff device
                    if (ForceFeedbackNative.FFDeviceGetForceFeedbackCapabilities(ffDevice, out ffCapabilities) != 0)
                    {
                        failed = true;
                    }
                    else
                    {
                        // Only the 360Controller driver devices are supported
                        if (IoKitNative.IOObjectConformsTo(JoystickManager.ProductVersion, "Xbox360ControllerClass") || IoKitNative.IOObjectConformsTo(JoystickManager.ProductVersion, "Wireless360Controller"))
                        {
                            // Only devices whose IOKit object conforms to one of the two
                            // 360Controller driver classes get here; a Revision of zero is treated
                            // as an invalid motor count and leaves vibration off.
                            if (ffCapabilities.Revision == 0)
                            {
                                Logger.LogWarning(
                                    "Detected a force-feedback capable XBox-compatible gamepad with an invalid motor count. Vibration will be disabled." +
                                    " Make you have installed the latest version of 360Controller driver.");
                            }
                            else
                            {
                                // From here the handler holds ffDevice; the cleanup below disposes
                                // the handler instead of releasing the raw device.
                                this.forceFeedbackHandler = new RumbleDevice(ffDevice, ffCapabilities);
                            }
                        }

                        // Every path that leaves no handler, unsupported drivers included, is
                        // marked failed, so a device created above gets released.
                        if (this.forceFeedbackHandler == null) failed = true;
                    }
                }
            }
        }
        catch (System.Exception)
        {
            failed = true;
        }
        if (failed)
        {
            if (this.forceFeedbackHandler != null)
            {
                this.forceFeedbackHandler.Dispose();
                this.forceFeedbackHandler = null;
            }
            else if (ffDevice != IntPtr.Zero)
            {
                try
                {
                    // Release errors are swallowed, so a failed force feedback setup never stops
                    // the joystick from being built.
                    ForceFeedbackNative.FFReleaseDevice(ffDevice);
                }
                catch { }
                finally
                {
                    ffDevice = IntPtr.Zero;
                }
            }
        }
    }

    private int ScaleValueToRewired(HidElement element, int value, bool isButton)
    {
        // The raw value first passes through ApplyUnsignedWrap; then MinValue..MaxValue is mapped
        // linearly onto the Rewired range.
        value = element.ApplyUnsignedWrap(value);

        var physicalMin = element.MinValue;
        var physicalMax = element.MaxValue;

        // Example, axis with range 0..255: value 128 gives 128 * 131072 / 255 = 65793 by integer
        // division, minus 65536 = 257; 0 gives -65536 and 255 gives 65536. A pressure button with
        // the same range maps 255 to 65536.
        long logicalMin, logicalSpan, physicalSpan;

        // Scale pressure sensitive button elements
        if (isButton)
        {
            logicalMin = 0;
            logicalSpan = SCALED_MAX - logicalMin;
            physicalSpan = (long)physicalMax - physicalMin;
        }
        // Scale axis
        else
        {
            logicalMin = SCALED_MIN;
            logicalSpan = SCALED_MAX - SCALED_MIN;
            physicalSpan = (long)physicalMax - physicalMin;
        }

        // Scale the physical value to rewired value
        return (int)(((value - physicalMin) * logicalSpan) / physicalSpan) + (int)logicalMin;
    }

    // generates hat angles of 0, 4500, 9000, ... if physical has 8 positions, and converts
    // values outside of physicalMin / physicalMax to -1 for rewired.
    private int ScaleHatValue(HidElement element, int value)
    {
        // Positions are counted inclusively, so a range 0..7 has 8 positions.
        int physicalMax = (int)element.MaxValue;
        int physicalMin = (int)element.MinValue;

        if (value < physicalMin || value > physicalMax)
        {
            // Values outside the range, such as a hat's null state, become -1.
            return -1;
        }

        // Integer division: range 0..7 gives 4500 per step, so value 3 yields 13500; range 0..3
        // gives 9000 per step.
        return (36000 / (physicalMax - physicalMin + 1)) * (value - physicalMin);
    }

    private bool GetElementFromReader(out int deviceElementIndex, out HidElement element, uint cookie)
    {
        // Scans collections in order and returns the first cookie match on XAxis; on a miss the
        // outs stay 0 and null.
        deviceElementIndex = 0;
        element = null;

        for (int i = 0; i < this.deviceElements.Count; i++)
        {
            HidElement e = this.deviceElements[i].XAxis;
            if (e == null || e.Cookie != cookie) continue;
            deviceElementIndex = i;
            element = e;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Same scan, against each collection's YAxis.
    /// </summary>
    private bool GetElementFromAxis(out int deviceElementIndex, out HidElement element, uint cookie)
    {
        deviceElementIndex = 0;
        element = null;

        for (int i = 0; i < this.deviceElements.Count; i++)
        {
            HidElement e = this.deviceElements[i].YAxis;
            if (e == null || e.Cookie != cookie) continue;
            deviceElementIndex = i;
            element = e;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Searches each collection's other axes, not the button list, and returns the collection index
    /// plus the axis position within it.
    /// </summary>
    private bool GetElementFromButton(out int deviceElementIndex, out int elementIndex, out HidElement element, uint cookie)
    {
        deviceElementIndex = 0;
        elementIndex = 0;
        element = null;

        for (int d = 0; d < this.deviceElements.Count; d++)
        {
            for (int i = 0; i < this.deviceElements[d].OtherAxisCount; i++)
            {
                HidElement e = this.deviceElements[d].GetOtherAxis(i);
                if (e == null || e.Cookie != cookie) continue;
                deviceElementIndex = d;
                elementIndex = i;
                element = e;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Same two-level scan over each collection's hats.
    /// </summary>
    private bool GetElementFromPov(out int deviceElementIndex, out int elementIndex, out HidElement element, uint cookie)
    {
        deviceElementIndex = 0;
        elementIndex = 0;
        element = null;

        for (int d = 0; d < this.deviceElements.Count; d++)
        {
            for (int i = 0; i < this.deviceElements[d].PovCount; i++)
            {
                HidElement e = this.deviceElements[d].GetPov(i);
                if (e != null && e.Cookie == cookie)
                {
                    deviceElementIndex = d;
                    elementIndex = i;
                    element = e;
                    return true;
                }
            }
        }
        return false;
    }

    private string DebugElementsAsString()
    {
        // Text dump: JoystickManager's own debug string, then each stick's description, then each
        // button's usage page, usage (decimal and hex) and cookie.
        var str = JoystickManager != null ? JoystickManager.ToDebugString() : string.Empty;
        str = str + "Stick Count = " + this.CollectionCount + "\n";
        for (int i = 0; i < this.deviceElements.Count; i++)
        {
            str = str + "Stick " + i + ":\n";
            str += this.deviceElements[i].BuildDescription();
        }
        str = str + "Button Count = " + this.ButtonCount + "\n";
        for (int i = 0; i < this.buttonElements.Count; i++)
        {
            str +=
                "Button " + i +
                "\n    usagePage = " + this.buttonElements[i].Usage.UsagePage + " (0x" + this.buttonElements[i].Usage.UsagePage.ToString("x") + ")" +
                "\n    usage = " + this.buttonElements[i].Usage.Usage + " (0x" + this.buttonElements[i].Usage.Usage.ToString("x") + ")" +
                "\n    cookie = " + this.buttonElements[i].Cookie +
                "\n";
        }

        return str;
    }

    // Gets whether this joystick device is actually supported.
    public override bool HasElements
    {
        get
        {
            // The base check and the disposed flag come first, before the lists that Dispose nulls
            // are touched.
            if (!base.HasElements) return false;

            if (isDisposed) return false;

            if (this.deviceElements != null)
            {
                for (int i = 0; i < this.deviceElements.Count; i++)
                {
                    // True as soon as any collection has elements or any button exists; Create
                    // uses this to discard devices with nothing usable.
                    if (this.deviceElements[i] != null && this.deviceElements[i].HasElements)
                        return true;
                }
            }

            if (this.buttonElements != null)
            {
                for (int i = 0; i < this.buttonElements.Count; i++)
                {
                    if (this.buttonElements[i] != null)
                        return true;
                }
            }

            return false;
        }
    }

    // Determines if another joystick matches this device.
    public override bool Matches(JoystickBase other, bool skipControllerType)
    {
        // Beyond the base checks, only the type and the number of axis/hat collections are
        // compared; button and axis counts are not.
        if (!base.Matches(other, skipControllerType)) return false;

        JoystickFactory otherGenericControllerWrapper = other as JoystickFactory;
        if (otherGenericControllerWrapper == null)
            return false;

        if (this.CollectionCount != otherGenericControllerWrapper.CollectionCount) return false;

        return true;
    }

    // Sets the control element changed delegate.
    public override void SetElementChangedDelegate(IElementChangeListener value)
    {
        // Must be called before values flow; see deviceElementChanged.
        this.deviceElementChanged = value;
    }

    // Updates the value of all elements in the controller.
    // Do not call this method. It is an internal Rewired method.
    public override void UpdateValueOfAllElements()
    {
        // Polls current values and applies the same scaling as OnElementListChanged: buttons
        // first, then each collection's X, Y, other axes and hats.
        for (int b = 0; b < this.buttonElements.Count; b++)
        {
            HidElement buttonElement = this.buttonElements[b];
            int value = JoystickManager.GetElementValue(buttonElement);
            // Pressure-sensitive buttons are scaled to 0..65536; other buttons become 1 for
            // positive values and 0 otherwise, negatives included.
            value = buttonElement.IsSpecialUsage ? ScaleValueToRewired(buttonElement, value, true) : (value > 0 ? 1 : 0);
            this.deviceElementChanged.ElementValueChanged_Button(this, b, value);
        }
        for (int d = 0; d < this.deviceElements.Count; d++)
        {
            HidCollection deviceElement = this.deviceElements[d];
            if (deviceElement.XAxis != null)
            {
                HidElement element = deviceElement.XAxis;
                this.deviceElementChanged.ElementValueChanged_XAxis(this, d, this.ScaleValueToRewired(element, JoystickManager.GetElementValue(element), false));
            }
            if (deviceElement.YAxis != null)
            {
                HidElement element = deviceElement.YAxis;
                this.deviceElementChanged.ElementValueChanged_YAxis(this, d, this.ScaleValueToRewired(element, JoystickManager.GetElementValue(element), false));
            }
            for (int e = 0; e < deviceElement.OtherAxisCount; e++)
            {
                HidElement element = deviceElement.GetOtherAxis(e);
                this.deviceElementChanged.ElementValueChanged_OtherAxis(this, d, e, this.ScaleValueToRewired(element, JoystickManager.GetElementValue(element), false));
            }
            for (int p = 0; p < deviceElement.PovCount; p++)
            {
                HidElement element = deviceElement.GetPov(p);
                this.deviceElementChanged.ElementValueChanged_Pov(this, d, p, this.ScaleHatValue(element, JoystickManager.GetElementValue(element)));
            }
        }
    }

    // Determines if a button is pressure sensitive. It does not check if a specific device instance supports pressure sensitivity.
    // Use State.supportsPressure to check at run-time.
    public override bool IsButtonPressureSensitive(int index)
    {
        // The index is a position in the sorted button list.
        if (index < 0 || index >= this.ButtonCount) return false;
        return this.ButtonElements[index].IsSpecialUsage;
    }

    // Updates the force feedback device
    public override void Update(UpdateLoopType updateLoop)
    {
        // The base update runs first, then the force feedback handler, if any.
        base.Update(updateLoop);

        if (this.forceFeedbackHandler != null)
            this.forceFeedbackHandler.Update();
    }

    public override ToggleState Elements
    {
        // Fixed values that do not depend on the device.
        get { return ToggleState.Off; }
    }

    public override InputSource Source
    {
        get { return InputSource.XInput; }
    }

    // Gets the button count.
    public override int ButtonCount
    {
        get
        {
            // Buttons from all nested collections of the selected logical device.
            return this.buttonElements.Count;
        }
    }

    // Gets the axis count.
    public override int AxisCount
    {
        get
        {
            // Sums each collection's ElementCount, skipping null entries.
            int count = 0;
            for (int i = 0; i < this.CollectionCount; i++)
            {
                HidCollection deviceElement = this.deviceElements[i];
                if (deviceElement == null) continue;
                count += deviceElement.ElementCount;
            }
            return count;
        }
    }

    // Gets the hat count.
    public override int PovCount
    {
        get
        {
            // Total hats across all collections, skipping null entries.
            int count = 0;
            for (int i = 0; i < this.CollectionCount; i++)
            {
                HidCollection deviceElement = this.deviceElements[i];
                if (deviceElement == null) continue;
                count += deviceElement.PovCount;
            }
            return count;
        }
    }

    // Gets the number of force feedback actuators supported by this device instance.
    public override int ActuatorCount
    {
        get
        {
            if (this.forceFeedbackHandler == null) return 0;
            // Zero without a handler; otherwise the handler's Priority value.
            return this.forceFeedbackHandler.Priority;
        }
    }

    public override bool IsForceFeedbackCapable
    {
        get
        {
            // Only a handler implementing IVibrationDevice counts; without one, SetVibration and
            // StopVibration return without doing anything.
            return (this.forceFeedbackHandler is IVibrationDevice);
        }
    }

    // Sets the vibration for a given motor.
    public override void SetVibration(int motorIndex, float motorLevel, bool sendEvent)
    {
        if (!IsForceFeedbackCapable) return;

        (this.forceFeedbackHandler as IVibrationDevice).SetVibration(motorIndex, motorLevel, sendEvent);
    }

    public override void StopVibration()
    {
        if (!IsForceFeedbackCapable) return;

        (this.forceFeedbackHandler as IVibrationDevice).StopVibration();
    }

    private void OnElementListChanged(HidValueQueue listEvent)
    {
        if (listEvent == null) return;

        ElementRefHandle valueRef = default(ElementRefHandle);
        // Drains the queue; each value read is looked up by cookie and released afterwards.
        while (listEvent.TryReadValue(ref valueRef))
        {
            uint cookie = valueRef.Cookie;
            int value = valueRef.IntegerValue;

            int deviceElementIndex;
            int elementIndex;
            HidElement element;
            // Lookup order decides the target: X axis, Y axis, other axes, hats, then buttons. The
            // first match wins, and each lookup is a linear scan.
            if (GetElementFromReader(out deviceElementIndex, out element, cookie))
            {
                int scaledValue = ScaleValueToRewired(element, value, false);
                this.deviceElementChanged.ElementValueChanged_XAxis(this, deviceElementIndex, scaledValue);
            }
            else if (GetElementFromAxis(out deviceElementIndex, out element, cookie))
            {
                int scaledValue = ScaleValueToRewired(element, value, false);
                this.deviceElementChanged.ElementValueChanged_YAxis(this, deviceElementIndex, scaledValue);
            }
            else if (GetElementFromButton(out deviceElementIndex, out elementIndex, out element, cookie))
            {
                int scaledValue = ScaleValueToRewired(element, value, false);
                this.deviceElementChanged.ElementValueChanged_OtherAxis(this, deviceElementIndex, elementIndex, scaledValue);
            }
            else if (GetElementFromPov(out deviceElementIndex, out elementIndex, out element, cookie))
            {
                int scaledValue = this.ScaleHatValue(element, value);
                this.deviceElementChanged.ElementValueChanged_Pov(this, deviceElementIndex, elementIndex, scaledValue);
            }
            else
            {
                // Buttons are searched last; a cookie matching nothing is dropped without an
                // event.
                bool isButtonEvent = false;
                HidElement buttonElement = null;
                int buttonIndex;

                for (buttonIndex = 0; buttonIndex < this.buttonElements.Count; buttonIndex++)
                {
                    buttonElement = this.buttonElements[buttonIndex];
                    if (cookie != buttonElement.Cookie) continue;
                    isButtonEvent = true;
                    break;
                }

                if (isButtonEvent)
                {
                    // Same button rule as UpdateValueOfAllElements: pressure buttons are scaled to
                    // 0..65536, others reduced to 0 or 1.
                    if (buttonElement.IsSpecialUsage)
                    {
                        int scaledValue = ScaleValueToRewired(buttonElement, value, true);
                        this.deviceElementChanged.ElementValueChanged_Button(this, buttonIndex, scaledValue);
                    }
                    else
                    {
                        this.deviceElementChanged.ElementValueChanged_Button(this, buttonIndex, value > 0 ? 1 : 0);
                    }
                }
            }

            // Runs for every value read, matched or not.
            valueRef.Release();
        }
    }

    ~JoystickFactory()
    {
        // The finalizer passes false, so only the flag and base cleanup run; the lists, event
        // subscription and handler are left alone.
        Dispose(false);
    }

    protected override void Dispose(bool disposing)
    {
        // A second call returns at once.
        if (isDisposed) return;

        if (disposing)
        {
            // Unsubscribing before nulling the lists stops further value events from reaching this
            // instance.
            if (JoystickManager != null) JoystickManager.ValueReceived -= OnElementListChanged;

            this.logicalDevices = null;
            this.deviceElements = null;
            this.buttonElements = null;

            if (this.forceFeedbackHandler != null) this.forceFeedbackHandler.Dispose();
        }

        isDisposed = true;

        // Call base Dispose(bool) method
        base.Dispose(disposing);
    }

    public static JoystickFactory Create(HidDevice device)
    {
        // A null device gives null without construction.
        if (device == null) return null;
        try
        {
            var controller = new JoystickFactory(device);
            // A device that parsed but has no axes, hats or buttons is disposed here rather than
            // returned.
            if (!controller.HasElements)
            {
                controller.Dispose();
                return null;
            }
            return controller;
        }
        catch
        {
            // Constructor exceptions, including the rethrow after its own cleanup, end as a null
            // result.
            return null;
        }
    }
}
