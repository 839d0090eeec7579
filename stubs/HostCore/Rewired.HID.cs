// Stand-in for the host input system's core assembly: HID devices and HID drivers (namespaces Rewired.HID, Rewired.HID.Drivers).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rewired.Config;
using Rewired.HID;
using Rewired.Interfaces;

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

    /// <summary>The axis's raw report value, in the logical range its hidInfo gives.</summary>
    public class HIDAxis : HIDControllerElement
    {
        public int rawValue;
    }

    /// <summary>The hat's raw report value, in the logical range its hidInfo gives; outside it, centred.</summary>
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

    /// <summary>
    /// The one concrete driver: it claims the pad VendorId/ProductId (Register) and reads this
    /// fixed input report (InputReportLength bytes):
    ///   byte 0     report id 1
    ///   bytes 1-4  axes X, Y, Z, Rz, one signed byte each (-128..127, 0 at rest)
    ///   bytes 5-6  buttons 1-16, one bit each (bit 0 of byte 5 is button 1)
    ///   byte 7     hat in the low nibble: 0..7 clockwise from up in 45-degree steps, 8..15 centred
    /// Other reports are ignored. Setting vibration through its controller extension writes the
    /// output report (OutputReportLength bytes): byte 0 report id 2, bytes 1-2 the levels of
    /// motors 0 and 1 (0..255).
    /// </summary>
    public sealed class ReportPadDriver : HIDDeviceDriver
    {
        public const int VendorId = 0x7e57;
        public const int ProductId = 0x0005;
        public const int InputReportLength = 8;
        public const int OutputReportLength = 3;
        private static readonly ushort[] axisUsages = { 0x30, 0x31, 0x32, 0x35 };

        public ReportPadDriver(InitArgs initArgs) : base(initArgs)
        {
            axes = new HIDAxis[axisUsages.Length];
            for (int i = 0; i < axes.Length; i++)
            {
                axes[i] = new HIDAxis { reportId = 1, hidInfo = new HIDControllerElement.HIDInfo { usagePage = 1, usage = axisUsages[i], dataIndex = 1 + i, bitSize = 8, logicalMin = -128, logicalMax = 127 } };
            }
            buttons = new HIDButton[16];
            for (int i = 0; i < buttons.Length; i++)
            {
                buttons[i] = new HIDButton();
            }
            hats = new HIDHat[] { new HIDHat { reportId = 1, rawValue = 8, hidInfo = new HIDControllerElement.HIDInfo { usagePage = 1, usage = 0x39, dataIndex = 7, bitSize = 4, logicalMax = 7 } } };
            VibrationMotorCount = 2;
        }

        /// <summary>Registers the driver for its vendor and product id, once.</summary>
        public static void Register()
        {
            if (FindDriverId(VendorId, ProductId) == DriverType.None)
            {
                Register(VendorId, ProductId, args => new ReportPadDriver(args));
            }
        }

        public override void ParseInputReport(IntPtr report, int reportLength, double timestamp)
        {
            if (reportLength < InputReportLength || Marshal.ReadByte(report, 0) != 1)
            {
                return;
            }
            for (int i = 0; i < axes.Length; i++)
            {
                axes[i].rawValue = Marshal.ReadByte(report, 1 + i);
            }
            for (int i = 0; i < buttons.Length; i++)
            {
                buttons[i].rawValue = (Marshal.ReadByte(report, 5 + i / 8) & (1 << (i % 8))) != 0;
                buttons[i].timestamp = timestamp;
            }
            hats[0].rawValue = Marshal.ReadByte(report, 7) & 0x0f;
        }

        public override Controller.Extension CreateControllerExtension()
        {
            return new VibrationExtension(initArgs.writeOutputReportThroughHandler);
        }

        /// <summary>The pad's controller extension: the host sets its vibration here.</summary>
        public sealed class VibrationExtension : Controller.Extension
        {
            private readonly Func<OutputReport, bool> writeOutputReport;
            private readonly byte[] report = { 2, 0, 0 };

            public VibrationExtension(Func<OutputReport, bool> writeOutputReport) : base((IControllerExtensionSource)null)
            {
                this.writeOutputReport = writeOutputReport;
            }

            private VibrationExtension(VibrationExtension other) : base(other)
            {
                writeOutputReport = other.writeOutputReport;
            }

            /// <summary>Sets motor 0 or 1 to a level 0..1 and writes the output report; false if it was not written.</summary>
            public bool SetVibration(int motorIndex, float level)
            {
                report[1 + motorIndex] = (byte)Math.Round(Math.Clamp(level, 0f, 1f) * 255f);
                IntPtr buffer = Marshal.AllocHGlobal(report.Length);
                try
                {
                    Marshal.Copy(report, 0, buffer, report.Length);
                    return writeOutputReport(new OutputReport(buffer, report.Length));
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }

            internal override void ResetNative()
            {
            }

            internal override void UpdateData(UpdateLoopType updateLoop)
            {
            }

            internal override void SourceUpdated(IControllerExtensionSource source)
            {
            }

            internal override Controller.Extension Clone()
            {
                return new VibrationExtension(this);
            }
        }
    }
}
