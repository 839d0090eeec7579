internal sealed partial class HidJoystick : HidJoystickBase, IUpdateLoopListener, Controller2, System.IDisposable {
    /// <summary>
    /// Builds the joystick from one top-level HID collection of the device. It collects candidates,
    /// picks the one at device.Index, then splits its leaf elements between multi-axis routers and
    /// the flat button list. It sorts the buttons, hands every element to the device and subscribes
    /// to value queues. On any failure it logs, disposes the partial object and rethrows; Create
    /// turns that into a null result. Force feedback is set up outside the try, because it swallows
    /// its own failures.
    /// </summary>
    private HidJoystick(MacHidDevice hidDevice) : base(hidDevice) {
        try {
            elements = new System.Collections.Generic.List<HidElement>();
            multiAxisControllers = new System.Collections.Generic.List<HidInputRouter>();
            deviceCandidates = new System.Collections.Generic.List<System.Collections.Generic.List<HidElement>>();
            FindDeviceCandidates();
            int candidateCount = deviceCandidates.Count;
            // FindDeviceCandidates returns the empty element list itself for an element-less
            // device, so zero candidates means the device has elements but none of them is a
            // Generic Desktop joystick, gamepad or multi-axis collection.
            if(candidateCount == 0) throw new System.Exception();
            // device.Index chooses among the top-level candidates: with two gamepad collections,
            // Index 1 picks the second and Index 2 throws.
            if(device.Index >= candidateCount) throw new System.ArgumentOutOfRangeException("logicalDeviceNumber");
            ProcessElements(deviceCandidates[device.Index]);
            // Sorting fixes the button numbering: the index reported to the listener is the
            // element's position in this sorted list, not its position in the device report.
            elements.Sort(new System.Comparison<HidElement>(HidElement.CompareUsage));
            // The device receives all router elements first, then the flat button elements, as
            // built by CollectAllElements.
            device.SetElements(CollectAllElements());
            device.QueueValueReceived += new System.Action<HidValueQueue>(OnQueueValueReceived);
        } catch {
            Rewired.Logger.LogWarning("Error creating HID joystick!");
            Dispose();
            throw;
        }
        // The listener starts out empty, and both UpdateValueOfAllElements and
        // OnQueueValueReceived call it directly. SetElementChangedDelegate must therefore be
        // called before values are read or queued.
        elementListener = null;
        InitializeForceFeedback();
    }

    public System.Collections.Generic.List<HidElement> Elements { get { return elements; } }
    public int CollectionCount { get { return multiAxisControllers.Count; } }
    public HidInputRouter GetCollection(int index) {
        // An out-of-range index yields null instead of throwing.
        if(index < 0 || index >= multiAxisControllers.Count) return null;
        return multiAxisControllers[index];
    }

    /// <summary>
    /// Only the device's direct element list is scanned. Each matching top-level collection becomes
    /// its own one-element candidate list, to be expanded later by ProcessElements. Non-matching
    /// entries are ignored.
    /// </summary>
    private void FindDeviceCandidates() {
        var deviceElements = device.Elements;
        if(deviceElements.Count == 0) {
            deviceCandidates.Add(deviceElements);
            return;
        }
        for(int i = 0; i < deviceElements.Count; i++) {
            var element = deviceElements[i];
            // The unchecked casts truncate the usage page to 16 bits and the usage to 32 bits
            // before the comparisons.
            var usagePage = unchecked((ushort)element.Usage.UsagePage);
            var usage = unchecked((uint)element.Usage.Usage);

            // Check if element is a top-level device, is a joystick page
            if(usagePage == 1) { // Generic Desktop
                if(usage == 4u || usage == 5u || usage == 8u) { // Joystick, Gamepad, Multi-axis Controller
                    deviceCandidates.Add(new System.Collections.Generic.List<HidElement>() { element }); // add to list of candidates for joysticks
                }
            }
        }
    }

    /// <summary>
    /// Walks the collection tree recursively, and each call owns a fresh router. A nested
    /// collection's router is appended during the loop, before its parent's router, which is
    /// appended after the loop. The stick index used elsewhere is the router's position in
    /// multiAxisControllers. A router is kept only if it claimed at least one element.
    /// </summary>
    private void ProcessElements(System.Collections.Generic.List<HidElement> elementList) {
        HidInputRouter multiaxisController = new HidInputRouter(); // create a container for multi-axis controllers
        bool isMultiAxisControllerUsed = false;

        for(int i = 0; i < elementList.Count; i++) {
            HidElement element = elementList[i];

            var usagePage = unchecked((uint)element.Usage.UsagePage);
            var usage = unchecked((uint)element.Usage.Usage);
            var childElements = element.Children;
            // Any element with children is treated as a collection and descended into, whatever
            // its usage.
            if(childElements.Count > 0) { // collection
                ProcessElements(childElements);
            } else if(usagePage == 1u && usage == 1u) { // Generic Desktop, Pointer
                // This is a pointer collection under the root device. This is known to mean it is actually a sub device.

                // Get the child elements and process from there
                ProcessPointerCollection(childElements);
            } else if(multiaxisController.RouteElement(element)) {
                // This element is part of a Multi-Axis controller which will be added later
                isMultiAxisControllerUsed = true;
            } else if(HidUsageFilter.IsSupportedUsage(unchecked((ushort)usagePage), unchecked((ushort)usage))) {
                // Only leaf elements the router did not claim, and whose usage passes
                // HidUsageFilter, become buttons; every other leaf is dropped.
                elements.Add(element);
            }
        }
        // Routers that accepted nothing are discarded, so an empty collection adds no stick index.
        if(isMultiAxisControllerUsed) multiAxisControllers.Add(multiaxisController);
    }

    private void ProcessPointerCollection(System.Collections.Generic.List<HidElement> elementList) {
    }

    /// <summary>
    /// Each native call reports success as 0. A vibration controller is created only for services
    /// conforming to one of the two Xbox 360 driver classes that report at least one force-feedback
    /// axis. Any other force-feedback device ends with hasError set and its device reference
    /// released. A device for which FFIsForceFeedback returns nonzero is left untouched.
    /// </summary>
    private void InitializeForceFeedback() {
        System.IntPtr ffDeviceRef = System.IntPtr.Zero;
        bool hasError = false;
        try {
            if(ForceFeedbackNative.FFIsForceFeedback(device.ServiceHandle) == 0) {
                if(ForceFeedbackNative.FFCreateDevice(device.ServiceHandle, ref ffDeviceRef) == 0) {
                    if(ffDeviceRef == System.IntPtr.Zero) throw new System.Exception("ffDeviceRef was null!");

                    FFDeviceCapabilities ffCaps;
                    if(ForceFeedbackNative.FFDeviceGetForceFeedbackCapabilities(ffDeviceRef, out ffCaps) == 0) {
                        if((IOKitNative.IOObjectConformsTo(device.ServiceHandle, "Xbox360ControllerClass") || IOKitNative.IOObjectConformsTo(device.ServiceHandle, "Wireless360Controller"))) {
                            if(ffCaps.numFfAxes == 0) {
                                Rewired.Logger.LogWarning("Detected a force-feedback capable XBox-compatible gamepad with an invalid motor count. Vibration will be disabled. Make you have installed the latest version of 360Controller driver.");
                            } else {
                                forceFeedbackDevice = new VibrationController(ffDeviceRef, ffCaps);
                            }
                        }
                        if(forceFeedbackDevice == null) hasError = true;
                    } else {
                        hasError = true;
                    }
                } else {
                    hasError = true;
                }
            }
        } catch(System.Exception) {
            hasError = true;
        }

        // Cleanup disposes the controller when one exists. Otherwise it releases the raw reference
        // that no controller took ownership of.
        if(hasError) {
            // Force-feedback is not available on this device

            if(forceFeedbackDevice != null) {
                forceFeedbackDevice.Dispose();
                forceFeedbackDevice = null;
            } else if(ffDeviceRef != System.IntPtr.Zero) {
                try {
                    ForceFeedbackNative.FFReleaseDevice(ffDeviceRef);
                } catch {
                } finally {
                    ffDeviceRef = System.IntPtr.Zero;
                }
            }
        }
    }

    /// <summary>
    /// A range element (pressure-sensitive button) is normalized like an axis; a plain button
    /// reads 1 when pressed and 0 otherwise.
    /// </summary>
    private int ButtonValue(HidElement element, int v) {
        // Plain-button example: v = 3 gives 1, while 0 or a negative value gives 0. Normalized
        // example: with Min 0, Max 255 and v = 128, the result is 128 * 65536 / 255 = 32896.
        return element.IsUnrangedUsage ? NormalizeAxisValue(element, v, true) : (v > 0 ? 1 : 0);
    }

    /// <summary>
    /// Applies the element's wrap, then maps MinValue..MaxValue linearly onto the target range with
    /// integer division. The invert flag only selects 0..65536 instead of -65536..65536; it does
    /// not reverse direction. Example: Min 0, Max 1023, v 512, not inverted gives 512 * 131072 /
    /// 1023 = 65600, minus 65536 = 64. The element needs MaxValue greater than MinValue, since an
    /// equal pair makes the divisor zero.
    /// </summary>
    private int NormalizeAxisValue(HidElement element, int v, bool invert) {
        v = element.ApplyWrap(v);
        int axisMin, axisMax;
        if(invert) {
            axisMin = 0;
            axisMax = 65536;
        } else {
            axisMin = -65536;
            axisMax = 65536;
        }

        int axisRange = axisMax - axisMin;
        long elementRange = element.MaxValue - element.MinValue;
        return (int)((v - element.MinValue) * axisRange / elementRange) + axisMin;
    }

    /// <summary>
    /// Splits 36000 centidegrees into range + 1 equal steps. For Min 0 and Max 7, the step is 4500,
    /// so v = 2 gives 9000 (90 degrees) and v = 8 gives -1. For Min 1 and Max 6, the step is 6000.
    /// A value outside Min..Max returns -1.
    /// </summary>
    private int ConvertHatValue(HidElement element, int v) {
        // Convert an inclusive direction value to a centidegree value
        int max = (int)element.MaxValue;
        int min = (int)element.MinValue;
        if(v < min || v > max) return -1;
        int range = max - min;
        return (36000 / (range + 1)) * (v - min);
    }

    /// <summary>
    /// The usage argument carries the queued value's element reference and is compared with each
    /// router's X-axis cookie. The first matching router wins, and its list position becomes
    /// stickIndex. On a miss the outputs stay 0 and null.
    /// </summary>
    private bool FindXAxisElement(out int stickIndex, out HidElement element, uint usage) {
        // check sticks
        stickIndex = 0;
        element = null;
        for(int i = 0; i < multiAxisControllers.Count; i++) {
            var s = multiAxisControllers[i];
            HidElement e = s.XAxisElement;
            if(e == null) continue;
            if(e.Cookie == usage) {
                stickIndex = i;
                element = e;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Same search as FindXAxisElement, but against each router's Y-axis element.
    /// </summary>
    private bool FindYAxisElement(out int stickIndex, out HidElement element, uint usage) {
        // check sticks
        stickIndex = 0;
        element = null;
        for(int i = 0; i < multiAxisControllers.Count; i++) {
            var s = multiAxisControllers[i];
            HidElement e = s.YAxisElement;
            if(e == null) continue;
            if(e.Cookie == usage) {
                stickIndex = i;
                element = e;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Searches each router's other elements in order. axisIndex is the position within that
    /// router, which UpdateValueOfAllElements also uses as the axis number.
    /// </summary>
    private bool FindAxisElement(out int stickIndex, out int axisIndex, out HidElement element, uint usage) {
        // check sticks
        stickIndex = 0;
        axisIndex = 0;
        element = null;
        for(int i = 0; i < multiAxisControllers.Count; i++) {
            var s = multiAxisControllers[i];
            for(int j = 0; j < s.OtherElementCount; j++) {
                HidElement e = s.GetOtherElement(j);
                if(e == null) continue;
                if(e.Cookie == usage) {
                    stickIndex = i;
                    axisIndex = j;
                    element = e;
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Searches each router's filtered elements, which are reported as hats. hatIndex is the
    /// position within that router.
    /// </summary>
    private bool FindHatElement(out int stickIndex, out int hatIndex, out HidElement element, uint usage) {
        // check sticks
        stickIndex = 0;
        hatIndex = 0;
        element = null;
        for(int i = 0; i < multiAxisControllers.Count; i++) {
            var s = multiAxisControllers[i];
            for(int j = 0; j < s.FilteredElementCount; j++) {
                HidElement e = s.GetFilteredElement(j);
                if(e == null) continue;
                if(e.Cookie == usage) {
                    stickIndex = i;
                    hatIndex = j;
                    element = e;
                    return true;
                }
            }
        }
        return false;
    }

    private System.Collections.Generic.List<HidElement> CollectAllElements() {
        System.Collections.Generic.List<HidElement> r = new System.Collections.Generic.List<HidElement>();
        // Router elements come first, then the flat buttons.
        for(int i = 0; i < multiAxisControllers.Count; i++) {
            r.AddRange(multiAxisControllers[i].GetAllElements());
        }
        r.AddRange(elements);
        return r;
    }
    public override bool IsAvailable {
        get {
            // Reports availability only if the base is available, the object is not disposed, and
            // either some router holds elements or the button list has a non-null entry. Create
            // discards joysticks that fail this check.
            if(!base.IsAvailable || isDisposed) return false;
            if(multiAxisControllers != null) {
                for(int i = 0; i < multiAxisControllers.Count; i++) {
                    if(multiAxisControllers[i] == null) continue;
                    if(multiAxisControllers[i].HasElements) return true;
                }
            }
            if(elements != null) {
                for(int i = 0; i < elements.Count; i++) {
                    if(elements[i] == null) continue;
                    return true;
                }
            }
            return false;
        }
    }

    public override bool IsSameDevice(HidJoystickBase other, bool exhaustiveCheck) {
        if(!base.IsSameDevice(other, exhaustiveCheck)) return false;
        var otherDevice = other as HidJoystick;
        if(otherDevice == null) return false;
        // Two joysticks can pass the base comparison yet differ in how many multi-axis routers
        // they produced; this count check tells them apart.
        if(CollectionCount != otherDevice.CollectionCount) return false;
        return true;
    }

    public override void SetElementChangedDelegate(IJoystickElementListener del) {
        elementListener = del;
    }

    /// <summary>
    /// Pushes the current value of every element to the listener in a fixed order: buttons by
    /// sorted index, then for each router its X axis, Y axis, other axes and hats. The conversions
    /// match the queued-value path, so both paths report identical numbers.
    /// </summary>
    public override void UpdateValueOfAllElements() {
        for(int i = 0; i < elements.Count; i++) { // buttons
            HidElement element = elements[i];
            elementListener.ElementValueChanged_Button(this, i, ButtonValue(element, device.GetElementValue(element)));
        }
        for(int h = 0; h < multiAxisControllers.Count; h++) { // sticks
            HidInputRouter controller = multiAxisControllers[h];
            if(controller.XAxisElement != null) { // x axis
                HidElement element = controller.XAxisElement;
                elementListener.ElementValueChanged_XAxis(this, h, NormalizeAxisValue(element, device.GetElementValue(element), false));
            }
            if(controller.YAxisElement != null) { // y axis
                HidElement element = controller.YAxisElement;
                elementListener.ElementValueChanged_YAxis(this, h, NormalizeAxisValue(element, device.GetElementValue(element), false));
            }
            for(int axisIndex = 0; axisIndex < controller.OtherElementCount; axisIndex++) { // axes
                HidElement element = controller.GetOtherElement(axisIndex);
                elementListener.ElementValueChanged_OtherAxis(this, h, axisIndex, NormalizeAxisValue(element, device.GetElementValue(element), false));
            }
            for(int hatIndex = 0; hatIndex < controller.FilteredElementCount; hatIndex++) { // hats
                HidElement element = controller.GetFilteredElement(hatIndex);
                elementListener.ElementValueChanged_Pov(this, h, hatIndex, ConvertHatValue(element, device.GetElementValue(element)));
            }
        }
    }

    public override bool IsElementActive(int index) {
        // Indices follow the sorted flat button list.
        if(index < 0 || index >= ButtonCount) return false;
        return Elements[index].IsUnrangedUsage;
    }

    public override void Update2(Rewired.UpdateLoopType updateLoop) {
        base.Update2(updateLoop);
        // The effect list is refreshed once per update loop, after the base update.
        if(forceFeedbackDevice != null) forceFeedbackDevice.Update(); // Update FF effect list
    }

    public override FeedbackDriverKind CurrentReport {
        get { return FeedbackDriverKind.Hid; }
    }

    public override Rewired.InputSource InputSource { get { return Rewired.InputSource.OSX; } }
    /// <summary>
    /// The buttons are the flat elements list.
    /// </summary>
    public override int ButtonCount { get { return Elements.Count; } }
    /// <summary>
    /// Axes are counted per router with ElementCount, while hats use FilteredElementCount.
    /// </summary>
    public override int AxisCount { get {
        int count = 0;
        for(int i = 0; i < CollectionCount; i++) {
            HidInputRouter multiaxisController = multiAxisControllers[i];
            if(multiaxisController == null) continue;
            count += multiaxisController.ElementCount;
        }
        return count;
    } }
    public override int HatCount { get {
        int count = 0;
        for(int i = 0; i < CollectionCount; i++) {
            HidInputRouter multiaxisController = multiAxisControllers[i];
            if(multiaxisController == null) continue;
            count += multiaxisController.FilteredElementCount;
        }
        return count;
    } }
    public override int VibrationMotorCount { get {
        if(forceFeedbackDevice == null) return 0;
        return forceFeedbackDevice.motorCount;
    } }
    public override bool SupportsVibration { get {
        // A null controller also fails the type test, so devices without a vibration controller
        // report false.
        if(!(forceFeedbackDevice is IDeviceFeedback)) return false;
        return true;
    } }

    public override void SetVibration(int motorIndex, float level, bool stopOthers) {
        // Calls on a device without vibration support are silently ignored.
        if(!SupportsVibration) return;
        (forceFeedbackDevice as IDeviceFeedback).SetMagnitude(motorIndex, level, stopOthers);
    }

    public override void StopVibration() {
        if(!SupportsVibration) return;
        (forceFeedbackDevice as IDeviceFeedback).Stop();
    }


    /// <summary>
    /// Drains the queue completely. Each value's element reference is matched in priority order:
    /// router X axes, router Y axes, other axes, hats, and finally a linear scan of the buttons.
    /// Only the first match is reported, and values matching nothing are dropped.
    /// </summary>
    private void OnQueueValueReceived(HidValueQueue queue) {
        if(queue == null) return;

        // One value struct is reused, passed by reference, for every read.
        HidValue value = new HidValue();
        while(queue.TryReadNextValue(ref value)) {
            uint usage = value.ElementRefId;
            int v = value.IntegerValue;

            HidElement element;
            int sIndex, aIndex, hIndex;

            // Check the stick x-axis
            if(FindXAxisElement(out sIndex, out element, usage)) {
                int axisValue = NormalizeAxisValue(element, v, false);
                elementListener.ElementValueChanged_XAxis(this, sIndex, axisValue);
            }

            // Check the stick y-axis
            else if(FindYAxisElement(out sIndex, out element, usage)) {
                int axisValue = NormalizeAxisValue(element, v, false);
                elementListener.ElementValueChanged_YAxis(this, sIndex, axisValue);
            }

            // Check the stick axes
            else if(FindAxisElement(out sIndex, out aIndex, out element, usage)) {
                int axisValue = NormalizeAxisValue(element, v, false);
                elementListener.ElementValueChanged_OtherAxis(this, sIndex, aIndex, axisValue);
            }

            // Check the POV axes
            else if(FindHatElement(out sIndex, out hIndex, out element, usage)) {
                int axisValue = ConvertHatValue(element, v);
                elementListener.ElementValueChanged_Pov(this, sIndex, hIndex, axisValue);
            }

            else {
                // Look for the element in the buttons list
                int i = 0;
                bool found = false;
                HidElement foundElement = null;
                // The loop variable escapes the loop, so after the break it is the button's sorted
                // index.
                for(i = 0; i < elements.Count; i++) {
                    foundElement = elements[i];
                    if(usage == foundElement.Cookie) {
                        found = true;
                        break;
                    }
                }
                if(found) {
                    elementListener.ElementValueChanged_Button(this, i, ButtonValue(foundElement, v));
                }
            }

            // Every value read is released, whether or not it matched an element.
            value.Release();
        }
    }
    ~HidJoystick() {
        // The finalizer passes false. That skips unsubscribing, clearing the lists and disposing
        // force feedback, and only marks the object disposed and runs the base release.
        ReleaseResources(false);
    }

    protected override void ReleaseResources(bool calledFromDispose) {
        // The isDisposed flag makes repeated disposal a no-op.
        if(isDisposed) return;
        if(calledFromDispose) {
            if(device != null) {
                // Removing a new delegate instance works because delegates compare equal by target
                // and method.
                device.QueueValueReceived -= new System.Action<HidValueQueue>(OnQueueValueReceived); // unassign event
            }

            deviceCandidates = null;
            multiAxisControllers = null;
            elements = null;
            if(forceFeedbackDevice != null) forceFeedbackDevice.Dispose();
        }
        isDisposed = true;
        base.ReleaseResources(calledFromDispose);
    }
    public static HidJoystick Create(MacHidDevice hidDeviceInfo) {
        // Failure of any kind yields null: a null device, an exception from the constructor, or a
        // joystick with no usable elements, which is disposed before returning.
        if(hidDeviceInfo == null) return null;

        try {
            var o = new HidJoystick(hidDeviceInfo);
            if(!o.IsAvailable) {
                o.Dispose();
                return null;
            }
            return o;
        } catch {
            return null;
        }
    }
}
