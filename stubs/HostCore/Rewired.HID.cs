// Stand-in for the host input system's core assembly: HID devices and HID drivers (namespaces Rewired.HID, Rewired.HID.Drivers).
using System;
using System.Collections.Generic;
using Rewired.Config;
using Rewired.HID;

namespace Rewired.HID
{
    public enum DeviceConnectionType
    {
        Unknown,
        USB,
        Bluetooth
    }

    /// <summary>An output report in unmanaged memory; the first byte is the report id.</summary>
    public struct OutputReport
    {
        public IntPtr buffer;
        public int reportLength;

        public OutputReport(IntPtr buffer, int reportLength)
        {
            this.buffer = buffer;
            this.reportLength = reportLength;
        }

        public bool IsValid => buffer != IntPtr.Zero && reportLength > 0;
    }

    /// <summary>Passes output reports to the device's writer until disposed.</summary>
    public sealed class HidOutputReportHandler : IDisposable
    {
        private Func<OutputReport, bool> writer;

        public HidOutputReportHandler(Func<OutputReport, bool> writer)
        {
            this.writer = writer;
        }

        public bool WriteReport(OutputReport report)
        {
            Func<OutputReport, bool> w = writer;
            return w != null && w(report);
        }

        public void Dispose()
        {
            writer = null;
        }
    }

    /// <summary>An element of a HID report as a driver describes it.</summary>
    public class HIDControllerElement
    {
        public byte reportId;
        public HIDInfo hidInfo;

        public struct HIDInfo
        {
            public ushort usagePage;
            public ushort usage;
            public int dataIndex;
            public int bitSize;
            public int logicalMin;
            public int logicalMax;
            public int physicalMin;
            public int physicalMax;
            public uint units;
            public uint unitsExp;
        }
    }

    /// <summary>Axis value in the driver's axis range.</summary>
    public class HIDAxis : HIDControllerElement
    {
        public int rawValue;
    }

    /// <summary>Hat value in the driver's hat units, or the centred value.</summary>
    public class HIDHat : HIDControllerElement
    {
        public int rawValue;
    }

    public class HIDButton : HIDControllerElement
    {
        public bool rawValue;
        public double timestamp;
    }

    public class HIDGyroscope
    {
        public int valueLength;
        public float[] rawValue;

        /// <summary>Values are not kept per update loop, so there is nothing to switch.</summary>
        public void Update(UpdateLoopType updateLoop)
        {
        }
    }

    public class HIDAccelerometer
    {
        public int valueLength;
        public float[] rawValue;
    }

    public class HIDTouchpad
    {
        public TouchData[] values;

        public struct TouchData
        {
            public bool isTouching;
            public int touchId;
            public float positionX;
            public float positionY;
            public float positionAbsX;
            public float positionAbsY;
            public int positionRawX;
            public int positionRawY;
        }
    }
}

namespace Rewired.HID.Drivers
{
    /// <summary>
    /// A driver that reads a device's input reports into its element arrays and may write output
    /// reports. Drivers are registered for a vendor and product id with Register; FindDriverId
    /// looks a device up, GetDriver creates the driver.
    /// </summary>
    public abstract class HIDDeviceDriver : IDisposable
    {
        private static readonly List<Registration> registrations = new List<Registration>();

        protected readonly InitArgs initArgs;
        public HIDAxis[] axes = new HIDAxis[0];
        public HIDHat[] hats = new HIDHat[0];
        public HIDButton[] buttons = new HIDButton[0];
        public HIDAccelerometer[] accelerometers = new HIDAccelerometer[0];
        public HIDGyroscope[] gyroscopes = new HIDGyroscope[0];
        public HIDTouchpad[] touchpads = new HIDTouchpad[0];
        public int VibrationMotorCount;

        protected HIDDeviceDriver(InitArgs initArgs)
        {
            this.initArgs = initArgs;
        }

        public int AxisCount => axes.Length;

        public int HatCount => hats.Length;

        public int ButtonCount => buttons.Length;

        public int AccelerometerCount => accelerometers.Length;

        public int GyroscopeCount => gyroscopes.Length;

        public int TouchpadCount => touchpads.Length;

        /// <summary>Registers a driver for a device; returns the id FindDriverId gives for it.</summary>
        public static DriverType Register(int vendorId, int productId, Func<InitArgs, HIDDeviceDriver> create)
        {
            lock (registrations)
            {
                registrations.Add(new Registration(vendorId, productId, create));
                return (DriverType)registrations.Count;
            }
        }

        /// <summary>The driver id registered for the device, or DriverType.None.</summary>
        public static DriverType FindDriverId(int vendorId, int productId)
        {
            lock (registrations)
            {
                for (int i = 0; i < registrations.Count; i++)
                {
                    if (registrations[i].vendorId == vendorId && registrations[i].productId == productId)
                    {
                        return (DriverType)(i + 1);
                    }
                }
            }
            return DriverType.None;
        }

        public static HIDDeviceDriver GetDriver(DriverType driverType, InitArgs args)
        {
            Func<InitArgs, HIDDeviceDriver> create;
            lock (registrations)
            {
                int index = (int)driverType - 1;
                if (index < 0 || index >= registrations.Count)
                {
                    return null;
                }
                create = registrations[index].create;
            }
            return create(args);
        }

        /// <summary>Reads one input report (report id first) into the element arrays.</summary>
        public abstract void ParseInputReport(IntPtr report, int reportLength, double timestamp);

        public virtual void Update(UpdateLoopType updateLoop)
        {
        }

        /// <summary>The extension the controller gets for this driver; none by default.</summary>
        public virtual Controller.Extension CreateControllerExtension()
        {
            return null;
        }

        public virtual void Dispose()
        {
        }

        /// <summary>Ids of registered drivers count from 1; None is no driver.</summary>
        public enum DriverType
        {
            None = 0
        }

        /// <summary>What a driver is created with: value ranges, report sizes and the device's report functions.</summary>
        public class InitArgs
        {
            public readonly UpdateLoopSetting updateLoop;
            public readonly string transport;
            public readonly int axisMaxValue;
            public readonly int axisMinValue;
            public readonly int hatCenteredValue;
            public readonly int hatValuePerDirection;
            public readonly int maxInputReportSize;
            public readonly int maxOutputReportSize;
            public readonly Func<OutputReport, bool> writeOutputReport;
            public readonly Func<OutputReport, bool> writeOutputReportThroughHandler;
            public readonly Func<byte, byte[]> getFeatureReport;

            public InitArgs(UpdateLoopSetting updateLoop, string transport, int axisMaxValue, int axisMinValue, int hatCenteredValue, int hatValuePerDirection, int maxInputReportSize, int maxOutputReportSize, Func<OutputReport, bool> writeOutputReport, Func<OutputReport, bool> writeOutputReportThroughHandler, Func<byte, byte[]> getFeatureReport)
            {
                this.updateLoop = updateLoop;
                this.transport = transport;
                this.axisMaxValue = axisMaxValue;
                this.axisMinValue = axisMinValue;
                this.hatCenteredValue = hatCenteredValue;
                this.hatValuePerDirection = hatValuePerDirection;
                this.maxInputReportSize = maxInputReportSize;
                this.maxOutputReportSize = maxOutputReportSize;
                this.writeOutputReport = writeOutputReport;
                this.writeOutputReportThroughHandler = writeOutputReportThroughHandler;
                this.getFeatureReport = getFeatureReport;
            }
        }

        private struct Registration
        {
            public readonly int vendorId;
            public readonly int productId;
            public readonly Func<InitArgs, HIDDeviceDriver> create;

            public Registration(int vendorId, int productId, Func<InitArgs, HIDDeviceDriver> create)
            {
                this.vendorId = vendorId;
                this.productId = productId;
                this.create = create;
            }
        }
    }
}
