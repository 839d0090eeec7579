/*
 * Wraps a native HID device in an abstract joystick base. Subclasses supply element counts,
 * vibration and value updates, while this base forwards update, listening and disposal calls to
 * the wrapped device and exposes its identity fields. Each instance takes an id from a static
 * counter during construction. Matches compares element counts and identity fields, and
 * CompareByOrder sorts devices by location and then by logical index.
 */
using System;
using Rewired;
using Rewired.Utils;

/// <summary>
/// Class contains information about and provides access to a HID Joystick device.
/// </summary>
internal abstract class Device : IDisposable, HidElement2 {

    #region Fields

    protected readonly int InstanceIdentifier;
    protected readonly NativeHidDevice Device2;

    // Misc
    private bool disposed;

    /// <summary>
    /// Shared by all instances. GetNewUniqueId hands out its current value and then advances it.
    /// </summary>
    private static int uniqueIdSeedCounter = 0;

    #endregion

    #region Abstract Members

    public abstract void SetElementChangedDelegate(IJoystickValueListener listener);
    public abstract void UpdateValueOfAllElements();
    public abstract bool IsButtonPressureSensitive(int buttonIndex);

    public abstract DeviceKind2 HardwareKind { get; }
    public abstract InputSource Source { get; }
    public abstract int AxisCount { get; }
    public abstract int ButtonCount { get; }
    public abstract int HatCount { get; }
    public abstract bool SupportsVibration { get; }
    public abstract int BallCount { get; }

    public abstract void SetVibration(int motorIndex, float motorLevel, bool stopOtherMotors);
    public abstract void StopVibration();

    #endregion

    #region Constructors

    /// <summary>
    /// Creates an instance from the HID device definition and does basic initialization.
    /// </summary>
    /// <param name="hidDevice">The HID device definition.</param>
    protected Device(NativeHidDevice hidDevice) {
        this.Device2 = hidDevice;

        // A null device throws here. The exception is caught, logged, and Dispose runs; with
        // Device2 null, that only sets the disposed flag. The exception is then rethrown, so
        // construction fails.
        try {
            this.Device2 = hidDevice;
            if (this.Device2 == null) throw new System.ArgumentNullException();
        } catch {
            Logger.LogWarning("Error creating HID joystick!");
            Dispose();
            throw;
        }

        // Reached only when the null check passes, so a failed construction does not consume an
        // id.
        this.InstanceIdentifier = GetNewUniqueId();
    }

    #endregion

    #region Properties

    public virtual bool IsConnected {
        get {
            // Returns false after Dispose even if the native device still reports itself usable.
            return !disposed && Device2 != null && Device2.IsUsable;
        }
    }

    /// <summary>
    /// Every listed count and identity field must be equal. Strings compare by value. DeviceOrder
    /// is checked only when matchDeviceOrder is true, so the same hardware at another location can
    /// still match.
    /// </summary>
    public virtual bool Matches(Device other, bool matchDeviceOrder) {
        if (other == null) return false;
        if (AxisCount != other.AxisCount) return false;
        if (ButtonCount != other.ButtonCount) return false;
        if (HatCount != other.HatCount) return false;
        if (VendorId != other.VendorId) return false;
        if (ProductId != other.ProductId) return false;
        if (HardwareUniqueId != other.HardwareUniqueId) return false;
        if (SerialNumber != other.SerialNumber) return false;
        if (ProductName != other.ProductName) return false;
        if (ManufacturerName != other.ManufacturerName) return false;
        if (SubOrder != other.SubOrder) return false;
        if (matchDeviceOrder && DeviceOrder != other.DeviceOrder) return false;
        return true;
    }

    public int InstanceId { get { return InstanceIdentifier; } }
    /// <summary>
    /// Built from platform, source, product name, vendor id and product id only, so two units of
    /// the same model yield the same identifier.
    /// </summary>
    public string HardwareIdentifier { get { return InputTools.FormatHardwareIdentifierString(Rewired.ReInput.currentPlatform.ToString() + Source.ToString() + ProductName + VendorId + ProductId); } }
    public string ProductName { get { return Device2.ProductName; } }
    public string ManufacturerName { get { return Device2.Manufacturer; } }
    public int VendorId { get { return Device2.VendorId; } }
    public int ProductId { get { return Device2.ProductId; } }
    public System.Guid DeviceGuid { get { return Device2.InstanceGuid; } }
    public Rewired.Controller.Extension ControllerExtension { get { return Device2.ControllerExtension; } }
    public string SerialNumber { get { return Device2.SerialNumber; } }
    public long HardwareUniqueId { get { return Device2.VersionNumber; } }
    public long DeviceOrder { get { return Device2.LocationId; } }
    public int SubOrder { get { return Device2.LogicalIndex; } }

    #endregion

    #region Public Methods

    public virtual void Update() {
        // Uses the update loop Rewired reports as current.
        Update(ReInput.currentUpdateLoop);
    }

    public virtual void Update(UpdateLoopType updateLoop) {
        Device2.Update(updateLoop);
    }

    public virtual void UpdateFinished() {
        Device2.UpdateFinished();
    }

    public virtual void StartListening() {
        Device2.StartListening();
    }

    #endregion

    #region IDisposable

    /// <summary>
    /// Passes false, so a finalized instance never disposes the native device and only sets the
    /// disposed flag.
    /// </summary>
    ~Device() {
        Dispose(false);
    }

    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing) {
        // Makes repeated Dispose calls no-ops.
        if (disposed) return;

        if (disposing) {
            // Dispose of managed resources
            if (Device2 != null) Device2.Dispose();
        }

        disposed = true;
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Returns the value before advancing it. Ids run 0, 1, 2 and so on. After int.MaxValue is
    /// handed out, the counter wraps to 0 instead of overflowing.
    /// </summary>
    private static int GetNewUniqueId() {
        int current = uniqueIdSeedCounter;
        if (uniqueIdSeedCounter == int.MaxValue) {
            // overflow - reset to 0
            uniqueIdSeedCounter = 0; // overflow
        } else {
            // no overflow - increment
            uniqueIdSeedCounter++; // increments each time
        }
        return current;

    }

    #endregion

    #region Static Methods

    /// <summary>
    /// Sorts ascending by DeviceOrder, then by SubOrder. For example, (5, 1) against (5, 0) returns
    /// 1. A null argument throws NullReferenceException.
    /// </summary>
    public static int CompareByOrder(Device x, Device y) {
        // First compare by device order
        if (x.DeviceOrder > y.DeviceOrder) return 1;
        if (x.DeviceOrder < y.DeviceOrder) return -1;

        // Then compare by sub order
        if (x.SubOrder > y.SubOrder) return 1;
        if (x.SubOrder < y.SubOrder) return -1;

        return 0;
    }

    #endregion
}
