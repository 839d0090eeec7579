/*
 * Abstract base for a HID joystick wrapping a MacHidDevice, which it requires to be non-null.
 * Identity and location data are read straight from the device, while element counts, element
 * values and vibration are left to subclasses. Each instance gets a process-wide id from a static
 * counter. IsSameDevice decides whether two wrappers describe the same physical controller, and
 * CompareDevices gives a stable order by location and then index.
 */
using System;
using System.Runtime.CompilerServices;
using Rewired;
using Rewired.HID;
using Rewired.HID.Drivers;
using Rewired.Utils;

internal abstract class HidJoystickBase : IUpdateLoopListener, Controller2, IDisposable
{
	/// <summary>
	/// Assigned once from the static counter and exposed as SystemId.
	/// </summary>
	protected readonly int InstanceId;

	protected readonly MacHidDevice device;

	private bool disposed;

	private static int nextInstanceId;

	public abstract void SetElementChangedDelegate(IJoystickElementListener del);

	public abstract void UpdateValueOfAllElements();

	public abstract bool IsElementActive(int index);

	public abstract FeedbackDriverKind CurrentReport { get; }

	public abstract Rewired.InputSource InputSource { get; }

	public abstract int ButtonCount { get; }

	public abstract int AxisCount { get; }

	public abstract int HatCount { get; }

	public abstract bool SupportsVibration { get; }

	public abstract int BallCount { get; }

	public abstract int VibrationMotorCount { get; }

	public abstract void SetVibration(int motorIndex, float level, bool stopOtherMotors);

	public abstract void StopVibration();

	protected HidJoystickBase(MacHidDevice device)
	{
		this.device = device;
		try
		{
			// A null device throws, gets logged, triggers Dispose and is rethrown, so no instance
			// with a null device is returned.
			this.device = device;
			if (this.device == null)
			{
				throw new ArgumentNullException();
			}
		}
		catch
		{
			Rewired.Logger.LogWarning("Error creating HID joystick!");
			Dispose();
			throw;
		}
		InstanceId = GetNextInstanceId();
	}

	/// <summary>
	/// False after disposal and while the device reports no elements.
	/// </summary>
	public virtual bool IsAvailable
	{
		get
		{
			if (!disposed && device != null)
			{
				return device.HasElements;
			}
			return false;
		}
	}

	/// <summary>
	/// Every identity field must match, with strings compared by value and InstanceIndex included
	/// so two identical models at the same index match; LocationId counts only when compareLocation
	/// is true, so the same pad moved to another port still matches when it is false.
	/// </summary>
	public virtual bool IsSameDevice(HidJoystickBase other, bool compareLocation)
	{
		if (other == null)
		{
			return false;
		}
		if (ButtonCount != other.ButtonCount)
		{
			return false;
		}
		if (AxisCount != other.AxisCount)
		{
			return false;
		}
		if (HatCount != other.HatCount)
		{
			return false;
		}
		if (VendorId != other.VendorId)
		{
			return false;
		}
		if (ProductId != other.ProductId)
		{
			return false;
		}
		if (Version != other.Version)
		{
			return false;
		}
		if (SerialNumber != other.SerialNumber)
		{
			return false;
		}
		if (ProductName != other.ProductName)
		{
			return false;
		}
		if (ManufacturerName != other.ManufacturerName)
		{
			return false;
		}
		if (InstanceIndex != other.InstanceIndex)
		{
			return false;
		}
		if (compareLocation && LocationId != other.LocationId)
		{
			return false;
		}
		return true;
	}

	[SpecialName]
	public int SystemId
	{
		get { return InstanceId; }
	}

	[SpecialName]
	public string HardwareIdentifier
	{
		// The product name, vendor and product are concatenated without separators, so different splits
		// of the same digits can produce the same identifier.
		get { return InputTools.FormatHardwareIdentifierString(string.Format("{0}{1}{2}{3}{4}", ReInput.currentPlatform.ToString(), InputSource, ProductName, VendorId, ProductId)); }
	}

	[SpecialName]
	public uint SourceHandle
	{
		get { return device.ServiceHandle; }
	}

	[SpecialName]
	public DeviceConnectionType ConnectionType
	{
		get { return device.ConnectionType; }
	}

	[SpecialName]
	public string ProductName
	{
		get { return device.ProductName; }
	}

	[SpecialName]
	public string ManufacturerName
	{
		get { return device.ManufacturerName; }
	}

	[SpecialName]
	public int VendorId
	{
		get { return device.VendorId; }
	}

	[SpecialName]
	public int ProductId
	{
		get { return device.ProductId; }
	}

	[SpecialName]
	public Guid InstanceGuid
	{
		get { return device.UniqueGuid; }
	}

	[SpecialName]
	public HIDDeviceDriver GetDriver()
	{
		return device.Driver;
	}

	[SpecialName]
	public Controller.Extension Extension
	{
		get { return device.Extension; }
	}

	[SpecialName]
	public string SerialNumber
	{
		get { return device.SerialNumber; }
	}

	[SpecialName]
	public string GetDevicePath()
	{
		return device.Transport;
	}

	[SpecialName]
	public long Version
	{
		get { return device.VersionNumber; }
	}

	[SpecialName]
	public ushort GetUsagePage()
	{
		return device.PrimaryUsagePage;
	}

	[SpecialName]
	public ushort GetUsage()
	{
		return device.PrimaryUsage;
	}

	[SpecialName]
	public long LocationId
	{
		get { return device.LocationId; }
	}

	public int InstanceIndex
	{
		get
		{
			return device.Index;
		}
	}

	/// <summary>
	/// Uses the update loop ReInput reports as current; Update2 lets a caller name the loop
	/// explicitly.
	/// </summary>
	public virtual void Update3()
	{
		Update2(ReInput.currentUpdateLoop);
	}

	public virtual void Update2(UpdateLoopType updateLoop)
	{
		device.Update2(updateLoop);
	}

	public virtual void Initialize()
	{
		device.Initialize();
	}

	public virtual void Reset()
	{
		device.Reset();
	}

	public virtual void Shutdown()
	{
		device.Shutdown();
	}

	~HidJoystickBase()
	{
		ReleaseResources(disposing: false);
	}

	public void Dispose()
	{
		ReleaseResources(disposing: true);
		GC.SuppressFinalize(this);
	}

	/// <summary>
	/// The device is disposed only on an explicit Dispose; from the finalizer the object is just
	/// marked disposed. Overrides should call this base version so the device is disposed and the
	/// disposed flag is set.
	/// </summary>
	protected virtual void ReleaseResources(bool disposing)
	{
		if (!disposed)
		{
			if (disposing && device != null)
			{
				device.Dispose();
			}
			disposed = true;
		}
	}

	/// <summary>
	/// Returns the current value and then advances; at int.MaxValue it returns int.MaxValue and
	/// resets the counter to 0, so ids repeat after wrapping.
	/// </summary>
	private static int GetNextInstanceId()
	{
		int result = nextInstanceId;
		if (nextInstanceId >= int.MaxValue)
		{
			nextInstanceId = 0;
		}
		else
		{
			nextInstanceId++;
		}
		return result;
	}

	/// <summary>
	/// Orders by LocationId and then InstanceIndex, for example equal locations with indexes 0 and
	/// 1 give -1; both arguments must be non-null.
	/// </summary>
	public static int CompareDevices(HidJoystickBase first, HidJoystickBase second)
	{
		if (first.LocationId > second.LocationId)
		{
			return 1;
		}
		if (first.LocationId < second.LocationId)
		{
			return -1;
		}
		if (first.InstanceIndex > second.InstanceIndex)
		{
			return 1;
		}
		if (first.InstanceIndex < second.InstanceIndex)
		{
			return -1;
		}
		return 0;
	}
}
