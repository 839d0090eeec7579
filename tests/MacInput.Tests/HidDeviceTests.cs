/*
 * Tests the HID device layer directly, without HostLoop. MacHidDevice.Create reads a plugged
 * virtual device's properties and element tree, and HidElement reports ranges and wraps readings.
 * HidDeviceMonitor scans for joystick devices and passes value changes to its callback once the
 * run loop runs. Pads.Gamepad builds a standard pad whose location id also forms its serial
 * string. Each test unplugs what it plugged and disposes what it created.
 */
using System.Collections.Generic;
using MacStubs;
using Rewired.HID;
using Xunit;

// The HID device layer on the IOKit stand-in: MacHidDevice, the value queue, the monitor's device scan.
public class HidDeviceTests
{
    public HidDeviceTests()
    {
        Native.Ensure();
    }

    [Fact]
    public void MacHidDeviceReadsPropertiesAndElements()
    {
        uint service = VirtualHid.Plug(Pads.Gamepad("Props Pad", 0x22000000));
        try
        {
            MacHidDevice device = MacHidDevice.Create(service, -1);
            Assert.Equal(0x046d, device.VendorId);
            Assert.Equal(0xc216, device.ProductId);
            Assert.Equal(0x0110, device.VersionNumber);
            Assert.Equal("Props Pad", device.ProductName);
            Assert.Equal("Logitech", device.ManufacturerName);
            // C# turns the int into decimal text, so the serial reads "SN" followed by the
            // location id in decimal.
            Assert.Equal("SN" + 0x22000000, device.SerialNumber);
            Assert.Equal(0x22000000, device.LocationId);
            Assert.Equal(DeviceConnectionType.USB, device.ConnectionType);
            // Usage page 1, usage 5 is the game pad usage of the generic desktop page in the HID
            // usage tables.
            Assert.Equal(1, device.PrimaryUsagePage);
            Assert.Equal(5, device.PrimaryUsage);

            // One gamepad collection holding 4 axes, the hat and 12 buttons.
            HidElement collection = Assert.Single(device.Elements);
            Assert.Equal(5, collection.Usage.Usage);
            List<HidElement> children = collection.Children;
            Assert.Equal(17, children.Count);
            HidElement x = children.Find(e => e.Cookie == Pads.StickXCookie);
            // The stick's declared 0..255 range is usable, so it is kept and marked fixed.
            Assert.True(x.IsFixedRange);
            Assert.Equal(0, x.MinValue);
            Assert.Equal(255, x.MaxValue);
            HidElement hat = children.Find(e => e.Cookie == Pads.HatCookie);
            // The hat declares 0..7 but is not marked as a fixed range.
            Assert.False(hat.IsFixedRange);
            Assert.Equal(7, hat.MaxValue);
            HidElement button = children.Find(e => e.Cookie == Pads.ButtonCookie);
            // Page 9 is the HID button page.
            Assert.Equal(9, button.Usage.UsagePage);
            // A plain button is neither fixed-range nor unranged.
            Assert.False(button.IsFixedRange || button.IsUnrangedUsage);
            device.Dispose();
        }
        finally
        {
            VirtualHid.Unplug(service);
        }
    }

    [Fact]
    public void AxisWithAnUnusableRangeUsesItsBitSizeAndWrapsNegativeReadings()
    {
        VirtualHidDevice pad = Pads.Gamepad("Range Pad", 0x25000000);
        // Min and max are both 5, which is no usable range, so the element falls back to its 8-bit
        // report size and gets 0..255.
        pad.Elements.Add(new VirtualHidElement { Type = HidElementType.Misc, UsagePage = 1, Usage = 0x36, Min = 5, Max = 5, Cookie = 40, ParentCookie = 1, ReportSize = 8 });
        // A button-page element with a 0..255 range in a 16-bit field is the pressure-button case
        // checked below.
        pad.Elements.Add(new VirtualHidElement { Type = HidElementType.Button, UsagePage = 9, Usage = 13, Min = 0, Max = 255, Cookie = 41, ParentCookie = 1, ReportSize = 16 });
        uint service = VirtualHid.Plug(pad);
        try
        {
            MacHidDevice device = MacHidDevice.Create(service, -1);
            HidElement slider = device.Elements[0].Children.Find(e => e.Cookie == 40);
            Assert.Equal(0, slider.MinValue);
            Assert.Equal(255, slider.MaxValue);
            // With the 8-bit fallback, -1 wraps to 255, that is -1 + 256.
            Assert.Equal(255, slider.ApplyWrap(-1));
            // A usable declared range is kept and never wrapped.
            HidElement x = device.Elements[0].Children.Find(e => e.Cookie == Pads.StickXCookie);
            Assert.Equal(-1, x.ApplyWrap(-1));
            // So is that of a pressure button in a wider field.
            HidElement pressure = device.Elements[0].Children.Find(e => e.Cookie == 41);
            Assert.True(pressure.IsUnrangedUsage);
            Assert.Equal(255, pressure.MaxValue);
            Assert.Equal(-1, pressure.ApplyWrap(-1));
            device.Dispose();
        }
        finally
        {
            VirtualHid.Unplug(service);
        }
    }

    [Fact]
    public void ValueChangeReachesTheListenerWhenTheRunLoopRuns()
    {
        uint pad = VirtualHid.Plug(Pads.Gamepad("Queue Pad", 0x23000000));
        // A keyboard is not a joystick usage and is left out of the scan.
        VirtualHidDevice keyboard = new VirtualHidDevice { VendorId = 0x05ac, ProductId = 0x0250, Product = "Keyboard", LocationId = 0x24000000, PrimaryUsage = 6 };
        // The keyboard's only child is a key on usage page 7, so the scan has no joystick element
        // to find in it.
        keyboard.Elements.Add(new VirtualHidElement { Type = HidElementType.Collection, UsagePage = 1, Usage = 6, Cookie = 1 });
        keyboard.Elements.Add(new VirtualHidElement { Type = HidElementType.Button, UsagePage = 7, Usage = 4, Max = 1, Cookie = 2, ParentCookie = 1, ReportSize = 1 });
        uint kb = VirtualHid.Plug(keyboard);
        List<string> events = new List<string>();
        // The callback gets element type, stick, element index and value, which the test joins as
        // type/stick/index=value.
        HidDeviceMonitor monitor = new HidDeviceMonitor(true, false, false, (j, type, stick, index, value) => events.Add(type + "/" + stick + "/" + index + "=" + value), null, null);
        try
        {
            // The scan counts 1 because the keyboard is left out.
            Assert.Equal(1, monitor.RefreshAndGetDeviceCount());
            HidJoystickBase joystick = monitor.GetDevices()[0];
            Assert.Equal("Queue Pad", joystick.ProductName);
            Assert.Equal(12, joystick.ButtonCount);
            Assert.Equal(4, joystick.AxisCount);
            Assert.Equal(1, joystick.HatCount);

            VirtualHid.SetValue(pad, Pads.ButtonCookie + 2, 1);
            // Setting a value only queues it; nothing reaches the callback yet.
            Assert.Empty(events);
            // One run-loop pass delivers the change: ButtonCookie + 2 is button index 2 on stick 0
            // with value 1, giving "4/0/2=1".
            RunLoop.RunOnce();
            // Buttons come as element type 4 with the button index.
            Assert.Equal(new[] { "4/0/2=1" }, events);
        }
        finally
        {
            // The monitor is disposed before its devices are unplugged.
            monitor.Dispose();
            VirtualHid.Unplug(pad);
            VirtualHid.Unplug(kb);
        }
    }
}
