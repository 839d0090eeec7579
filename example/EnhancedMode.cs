using System;
using MacStubs;
using Rewired;
using Rewired.Data;
using Rewired.HID.Drivers;

/// <summary>
/// Enhanced device support: with the config flag on, a pad that the host's driver claims
/// (ReportPadDriver, see its report layout) is read through that driver, and vibration set through
/// the driver's controller extension reaches the pad as an output report.
/// </summary>
internal static class EnhancedMode
{
    public static void Run()
    {
        Console.WriteLine("== Enhanced device support (pad read through a host HID driver) ==");
        ReportPadDriver.Register();
        VirtualHidDevice device = new VirtualHidDevice { VendorId = ReportPadDriver.VendorId, ProductId = ReportPadDriver.ProductId, Product = "Example Driver Pad", Manufacturer = "Example", SerialNumber = "SN-ENH", LocationId = 0x16100000, MaxInputReportSize = ReportPadDriver.InputReportLength, MaxOutputReportSize = ReportPadDriver.OutputReportLength };
        // A gamepad collection whose report is one vendor-defined field: the driver reads it.
        device.Elements.Add(new VirtualHidElement { Type = HidElementType.Collection, UsagePage = 1, Usage = 5, Cookie = 1 });
        device.Elements.Add(new VirtualHidElement { Type = HidElementType.Misc, UsagePage = 0xff00, Usage = 1, Min = 0, Max = 255, Cookie = 2, ParentCookie = 1, ReportSize = 8, ReportCount = 7 });
        uint pad = VirtualHid.Plug(device);
        using (HostLoop host = new HostLoop(new ConfigVars { useAppleGameController = false, useEnhancedDeviceSupport = true }))
        {
            Program.Run(host, 1);
            // Report id 1; axes X 127, Y -128, Z 0, Rz 64 (signed bytes); buttons 1 and 10; hat 2 (right).
            VirtualHid.SendInputReport(pad, 1, new byte[] { 1, 127, 0x80, 0, 64, 0x01, 0x02, 2 });
            Program.Run(host, 1);
            BridgedController c = host.Connected[0];
            Console.WriteLine("  extension: " + c.controllerExtension.GetType().Name + ", motors: " + c.hw_localVibrationMotorCount);
            ((ReportPadDriver.VibrationExtension)c.controllerExtension).SetVibration(0, 0.5f);
            foreach (HidReport r in VirtualHid.GetOutputReports(pad)) Console.WriteLine("  output report id " + r.ReportId + " [" + string.Join(", ", r.Data) + "]");
            VirtualHid.Unplug(pad);
            Program.Run(host, 1);
        }
    }
}
