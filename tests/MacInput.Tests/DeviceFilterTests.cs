using System;
using Xunit;

// Job 7: devices named in SDL_GAMECONTROLLER_IGNORE_DEVICES are ignored; the _EXCEPT list inverts it.
public class DeviceFilterTests
{
    [Fact]
    public void IgnoreListAndExceptListDecideWhichDevicesAreIgnored()
    {
        try
        {
            // Vendor 0x045e / product 0x028e, a second pad, and one malformed entry (too short) that is skipped.
            Environment.SetEnvironmentVariable("SDL_GAMECONTROLLER_IGNORE_DEVICES", "0x045e/0x028e, 0x054c/0x09cc, 0x12/0x34");
            Environment.SetEnvironmentVariable("SDL_GAMECONTROLLER_IGNORE_DEVICES_EXCEPT", null);
            IoKitInitializer.LoadIgnoreEnvironment();
            Assert.True(IoKitInitializer.IsIgnoredDevice(0x045e, 0x028e));
            Assert.True(IoKitInitializer.IsIgnoredDevice(0x054c, 0x09cc));
            Assert.False(IoKitInitializer.IsIgnoredDevice(0x028e, 0x045e));
            Assert.False(IoKitInitializer.IsIgnoredDevice(0x0012, 0x0034));

            // With an except list, everything outside it is ignored (Valve's own devices excepted).
            Environment.SetEnvironmentVariable("SDL_GAMECONTROLLER_IGNORE_DEVICES_EXCEPT", "0x054c/0x09cc");
            IoKitInitializer.LoadIgnoreEnvironment();
            Assert.False(IoKitInitializer.IsIgnoredDevice(0x054c, 0x09cc));
            Assert.True(IoKitInitializer.IsIgnoredDevice(0x045e, 0x028e));
            Assert.True(IoKitInitializer.IsIgnoredDevice(0x1234, 0x5678));
            Assert.False(IoKitInitializer.IsIgnoredDevice(0x28de, 0x1142));
        }
        finally
        {
            Environment.SetEnvironmentVariable("SDL_GAMECONTROLLER_IGNORE_DEVICES", null);
            Environment.SetEnvironmentVariable("SDL_GAMECONTROLLER_IGNORE_DEVICES_EXCEPT", null);
            IoKitInitializer.LoadIgnoreEnvironment();
        }
    }
}
