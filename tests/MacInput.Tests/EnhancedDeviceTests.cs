/*
 * Checks that, with enhanced device support on and GameController off, a HID pad carrying
 * ReportPadDriver's vendor and product ids is read through that driver, and that a pad no driver
 * claims falls back to the plain OSX joystick. The driver path decodes each input report into
 * axis, button and hat values and sends vibration back as an output report. Each test plugs its
 * virtual HID device before the HostLoop starts and lets the first Frame connect it. It reads
 * values after a later Frame and unplugs the device in a finally block.
 */
using System;
using System.Collections.Generic;
using MacStubs;
using Rewired;
using Rewired.Data;
using Rewired.HID.Drivers;
using Xunit;

// Job 5 through the start: with enhanced device support on, a pad the host's driver claims is read
// through that driver (CustomHidJoystick) and its output reports reach the device.
public class EnhancedDeviceTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so the native setup and the driver registration
    /// run before every test, ahead of that test's HostLoop.
    /// </summary>
    public EnhancedDeviceTests()
    {
        Native.Ensure();
        ReportPadDriver.Register();
    }

    private static HostLoop StartEnhanced()
    {
        // With GameController off, pads are reached only through HID, and enhanced support lets a
        // registered driver claim a matching device.
        return new HostLoop(new ConfigVars { useAppleGameController = false, useEnhancedDeviceSupport = true });
    }

    /// <summary>
    /// A pad with the driver's vendor and product id and report sizes: a gamepad collection whose
    /// report is one vendor-defined field (the seven bytes after the report id).
    /// </summary>
    private static VirtualHidDevice DriverPad(string name, long locationId)
    {
        // The report sizes come from the driver, so they match what it reads and writes. The
        // serial number is built from the location id, so pads at different locations get
        // different serials.
        VirtualHidDevice pad = new VirtualHidDevice { VendorId = ReportPadDriver.VendorId, ProductId = ReportPadDriver.ProductId, Product = name, Manufacturer = "Test", SerialNumber = "SN" + locationId, LocationId = locationId, MaxInputReportSize = ReportPadDriver.InputReportLength, MaxOutputReportSize = ReportPadDriver.OutputReportLength };
        pad.Elements.Add(new VirtualHidElement { Type = HidElementType.Collection, UsagePage = 1, Usage = 5, Cookie = 1 });
        // ParentCookie 1 places this field under the gamepad collection (usage page 1, usage 5).
        // Its 8 bits times 7 counts give the seven report bytes that follow the report id.
        pad.Elements.Add(new VirtualHidElement { Type = HidElementType.Misc, UsagePage = 0xff00, Usage = 1, Min = 0, Max = 255, Cookie = 2, ParentCookie = 1, ReportSize = 8, ReportCount = 7 });
        return pad;
    }

    [Fact]
    public void DriverReadsReportsIntoValuesAndWritesVibrationAsOutputReport()
    {
        uint pad = VirtualHid.Plug(DriverPad("Job5 Driver Pad", 0x61000000));
        using (HostLoop host = StartEnhanced())
        {
            try
            {
                host.Frame();
                BridgedController c = Assert.Single(host.Connected);
                // These counts come from the driver, not from the element list, which holds only
                // one vendor-defined field.
                Assert.Equal(4, c.hardwareAxisCount);
                Assert.Equal(16, c.hardwareButtonCount);
                Assert.Equal(1, c.hardwareHatCount);
                Assert.Equal(2, c.hw_localVibrationMotorCount);

                // Axes 127, -128, 0, 64; buttons 1 and 16; hat 2 (right).
                VirtualHid.SendInputReport(pad, 1, new byte[] { 1, 127, 0x80, 0, 64, 0x01, 0x80, 2 });
                // Bytes 0x01 and 0x80 carry the buttons: bit 0 of the first gives button index 0,
                // and bit 7 of the second gives index 15. The byte 0x80 in the axis block is the
                // -128.
                host.Frame();
                ControllerDataUpdater data = host.Read(c);
                Assert.Equal(1f, data.axisValues[0], 2);
                Assert.Equal(-1f, data.axisValues[1], 2);
                Assert.Equal(0f, data.axisValues[2], 2);
                // The value 64 gives about 0.5, checked only to one decimal place.
                Assert.Equal(0.5f, data.axisValues[3], 1);
                Assert.True(data.buttonValues[0]);
                Assert.False(data.buttonValues[1]);
                Assert.True(data.buttonValues[15]);
                // The hat reads as four buttons after the sixteen (up, right, down, left).
                Assert.False(data.buttonValues[16]);
                // Index 17 is the second hat button (right), set by hat value 2. Index 16 (up)
                // stays off.
                Assert.True(data.buttonValues[17]);

                ReportPadDriver.VibrationExtension vibration = Assert.IsType<ReportPadDriver.VibrationExtension>(c.controllerExtension);
                Assert.True(vibration.SetVibration(1, 1f));
                HidReport report = Assert.Single(VirtualHid.GetOutputReports(pad));
                Assert.Equal(1u, report.Type);
                Assert.Equal(2u, report.ReportId);
                // The data begins with the report id byte 2, then motor 0 at 0 and motor 1 at full
                // strength, 255.
                Assert.Equal(new byte[] { 2, 0, 255 }, report.Data);
            }
            finally
            {
                // Unplugging in finally keeps a failed assertion from leaving the pad on the
                // shared static device list for the next test.
                VirtualHid.Unplug(pad);
            }
        }
    }

    [Fact]
    public void PadNoDriverClaimsIsReadAsPlainHidJoystick()
    {
        uint pad = VirtualHid.Plug(Pads.Gamepad("Job5 Plain Pad", 0x62000000));
        using (HostLoop host = StartEnhanced())
        {
            try
            {
                host.Frame();
                BridgedController c = Assert.Single(host.Connected);
                // No registered driver matches this pad's ids, so it comes through the OSX input
                // source with no extension.
                Assert.Equal(InputSource.OSX, c.inputSource);
                Assert.Null(c.controllerExtension);
                VirtualHid.SetValue(pad, Pads.ButtonCookie, 1);
                VirtualHid.SetValue(pad, Pads.StickXCookie, 255);
                host.Frame();
                ControllerDataUpdater data = host.Read(c);
                Assert.True(data.buttonValues[0]);
                Assert.Equal(1f, data.axisValues[0], 2);
            }
            finally
            {
                VirtualHid.Unplug(pad);
            }
        }
    }
}
