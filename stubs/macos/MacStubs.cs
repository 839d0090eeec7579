// Installs the stand-ins for the macOS libraries (macos_system.c, rewired_macos.c beside this file) and wraps their control calls: the run loop and virtual HID devices.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MacStubs
{
    /// <summary>
    /// Maps the macOS library paths that an assembly imports to the stand-in libraries beside this assembly.
    /// </summary>
    public static class Stubs
    {
        public const string SystemLibrary = "libmacos_system.so";
        public const string BridgeLibrary = "libRewired_MacOS.so";

        public static void Install(Assembly pluginAssembly)
        {
            NativeLibrary.SetDllImportResolver(pluginAssembly, Resolve);
        }

        public static string PathOf(string file)
        {
            return Path.Combine(Path.GetDirectoryName(typeof(Stubs).Assembly.Location), file);
        }

        // This assembly's own imports ("macos_system", "Rewired_MacOS") load the same files as the plug-in's.
#pragma warning disable CA2255 // a library's own imports are what this initializer is for
        [ModuleInitializer]
        internal static void InstallSelf()
        {
            NativeLibrary.SetDllImportResolver(typeof(Stubs).Assembly, Resolve);
        }
#pragma warning restore CA2255

        private static IntPtr Resolve(string name, Assembly assembly, DllImportSearchPath? searchPath)
        {
            if (name == "Rewired_MacOS") return NativeLibrary.Load(PathOf(BridgeLibrary));
            if (name == "macos_system" || name == "/usr/lib/libSystem.dylib" || name.StartsWith("/System/Library/Frameworks/", StringComparison.Ordinal)) return NativeLibrary.Load(PathOf(SystemLibrary));
            return IntPtr.Zero;
        }
    }

    /// <summary>
    /// The calling thread's run loop: the callbacks the plug-in scheduled on it fire while it runs (the host runs it once a frame).
    /// </summary>
    public static class RunLoop
    {
        private static readonly IntPtr defaultMode = Marshal.ReadIntPtr(NativeLibrary.GetExport(NativeLibrary.Load(Stubs.PathOf(Stubs.SystemLibrary)), "kCFRunLoopDefaultMode"));

        /// <summary>Fires every callback pending on this thread's run loop, then returns (a CFRunLoopRunInMode result).</summary>
        public static int RunOnce()
        {
            return Run(0);
        }

        /// <summary>Runs for the given time, firing callbacks as they arrive.</summary>
        public static int Run(double seconds)
        {
            return CFRunLoopRunInMode(defaultMode, seconds, false);
        }

        [DllImport("macos_system")]
        private static extern int CFRunLoopRunInMode(IntPtr mode, double seconds, [MarshalAs(UnmanagedType.U1)] bool returnAfterSourceHandled);
    }

    public enum HidElementType
    {
        Misc = 1,
        Button = 2,
        Axis = 3,
        ScanCodes = 4,
        Output = 129,
        Feature = 257,
        Collection = 513
    }

    [Flags]
    public enum HidElementFlags
    {
        None = 0,
        NullState = 1,
        Array = 2,
        Relative = 4,
        Wrapping = 8
    }

    public sealed class VirtualHidElement
    {
        public HidElementType Type { get; set; }
        public uint UsagePage { get; set; }
        public uint Usage { get; set; }
        public long Min { get; set; }
        public long Max { get; set; }
        public uint Cookie { get; set; }
        /// <summary>Cookie of the collection that holds the element (added before it); 0 for a top-level element.</summary>
        public uint ParentCookie { get; set; }
        public uint ReportSize { get; set; }
        public uint ReportCount { get; set; } = 1;
        public HidElementFlags Flags { get; set; }
    }

    /// <summary>
    /// A HID device as IOKit shows it. Null strings and zero report sizes are left out of its properties.
    /// </summary>
    public sealed class VirtualHidDevice
    {
        public int VendorId { get; set; }
        public int ProductId { get; set; }
        public int VersionNumber { get; set; }
        public string Product { get; set; }
        public string Manufacturer { get; set; }
        public string SerialNumber { get; set; }
        public long LocationId { get; set; }
        public string Transport { get; set; } = "USB";
        public uint PrimaryUsagePage { get; set; } = 1;
        public uint PrimaryUsage { get; set; } = 5;
        public int MaxInputReportSize { get; set; }
        public int MaxOutputReportSize { get; set; }
        /// <summary>The IOKit class of the service (IOObjectConformsTo answers for it and for IOHIDDevice).</summary>
        public string ClassName { get; set; } = "IOHIDDevice";
        public bool HasForceFeedback { get; set; }
        public uint MotorCount { get; set; }
        public List<VirtualHidElement> Elements { get; } = new List<VirtualHidElement>();
    }

    public struct HidReport
    {
        public uint Type;
        public uint ReportId;
        public byte[] Data;
    }

    public struct ForceFeedbackEscape
    {
        public uint Command;
        public byte[] Data;
    }

    public struct PowerAssertion
    {
        public uint Id;
        public string Type;
        public string Name;
    }

    /// <summary>
    /// Virtual HID devices (identified by their IOKit service id) and what the plug-in wrote to them.
    /// </summary>
    public static class VirtualHid
    {
        private const string Library = "macos_system";

        /// <summary>Creates the device with its properties and elements and plugs it in; returns its service id.</summary>
        public static uint Plug(VirtualHidDevice device)
        {
            uint service = VHid_Create(device.ClassName, device.HasForceFeedback, device.MotorCount);
            if (service == 0) throw new InvalidOperationException("No more virtual HID devices fit.");
            VHid_SetNumberProperty(service, "VendorID", device.VendorId);
            VHid_SetNumberProperty(service, "ProductID", device.ProductId);
            VHid_SetNumberProperty(service, "VersionNumber", device.VersionNumber);
            VHid_SetNumberProperty(service, "LocationID", device.LocationId);
            VHid_SetNumberProperty(service, "PrimaryUsagePage", device.PrimaryUsagePage);
            VHid_SetNumberProperty(service, "PrimaryUsage", device.PrimaryUsage);
            if (device.MaxInputReportSize > 0) VHid_SetNumberProperty(service, "MaxInputReportSize", device.MaxInputReportSize);
            if (device.MaxOutputReportSize > 0) VHid_SetNumberProperty(service, "MaxOutputReportSize", device.MaxOutputReportSize);
            SetString(service, "Product", device.Product);
            SetString(service, "Manufacturer", device.Manufacturer);
            SetString(service, "SerialNumber", device.SerialNumber);
            SetString(service, "Transport", device.Transport);
            foreach (VirtualHidElement e in device.Elements)
            {
                if (!VHid_AddElement(service, e.ParentCookie, (uint)e.Type, e.UsagePage, e.Usage, e.Min, e.Max, e.Cookie, e.ReportSize, e.ReportCount, (uint)e.Flags)) throw new ArgumentException("Element " + e.Cookie + ": its parent " + e.ParentCookie + " is not added yet.");
            }
            Plug(service);
            return service;
        }

        /// <summary>Plugs an unplugged device in again (same service id).</summary>
        [DllImport(Library, EntryPoint = "VHid_Plug")]
        public static extern bool Plug(uint service);

        [DllImport(Library, EntryPoint = "VHid_Unplug")]
        public static extern bool Unplug(uint service);

        /// <summary>Sets an element's value: IOHIDDeviceGetValue reads it and started value queues get it (their callbacks fire on their run loop).</summary>
        [DllImport(Library, EntryPoint = "VHid_SetValue")]
        public static extern bool SetValue(uint service, uint cookie, long value);

        /// <summary>Sends an input report to the registered input-report callbacks (fired on their run loop).</summary>
        public static bool SendInputReport(uint service, uint reportId, byte[] report)
        {
            return VHid_SendInputReport(service, reportId, report, report.Length);
        }

        /// <summary>Sets the report IOHIDDeviceGetReport returns for this type (0 input, 1 output, 2 feature) and id.</summary>
        public static bool SetReport(uint service, uint type, uint reportId, byte[] report)
        {
            return VHid_SetReport(service, type, reportId, report, report.Length);
        }

        /// <summary>The reports written with IOHIDDeviceSetReport, oldest first.</summary>
        public static List<HidReport> GetOutputReports(uint service)
        {
            List<HidReport> list = new List<HidReport>();
            for (int i = 0; i < VHid_GetOutputReportCount(service); i++)
            {
                uint type, reportId;
                byte[] data = new byte[VHid_GetOutputReport(service, i, out type, out reportId, null, 0)];
                VHid_GetOutputReport(service, i, out type, out reportId, data, data.Length);
                list.Add(new HidReport { Type = type, ReportId = reportId, Data = data });
            }
            return list;
        }

        /// <summary>The FFDeviceEscape calls made to the device, oldest first.</summary>
        public static List<ForceFeedbackEscape> GetEscapes(uint service)
        {
            List<ForceFeedbackEscape> list = new List<ForceFeedbackEscape>();
            for (int i = 0; i < VHid_GetEscapeCount(service); i++)
            {
                uint command;
                byte[] data = new byte[VHid_GetEscape(service, i, out command, null, 0)];
                VHid_GetEscape(service, i, out command, data, data.Length);
                list.Add(new ForceFeedbackEscape { Command = command, Data = data });
            }
            return list;
        }

        /// <summary>Force-feedback devices created for the service and not released yet.</summary>
        [DllImport(Library, EntryPoint = "VHid_GetForceFeedbackDeviceCount")]
        public static extern int GetForceFeedbackDeviceCount(uint service);

        /// <summary>The power assertions held now.</summary>
        public static List<PowerAssertion> GetPowerAssertions()
        {
            List<PowerAssertion> list = new List<PowerAssertion>();
            char[] type = new char[256], name = new char[256];
            for (int i = 0; i < VHid_GetPowerAssertionCount(); i++)
            {
                uint id;
                if (VHid_GetPowerAssertion(i, out id, type, name, type.Length)) list.Add(new PowerAssertion { Id = id, Type = new string(type, 0, Array.IndexOf(type, '\0')), Name = new string(name, 0, Array.IndexOf(name, '\0')) });
            }
            return list;
        }

        /// <summary>How many times UpdateSystemActivity was called.</summary>
        public static int SystemActivityCount
        {
            get { return VHid_GetSystemActivityCount(); }
        }

        private static void SetString(uint service, string key, string value)
        {
            if (value != null) VHid_SetStringProperty(service, key, value, value.Length);
        }

        [DllImport(Library)]
        private static extern uint VHid_Create([MarshalAs(UnmanagedType.LPStr)] string className, bool forceFeedback, uint motorCount);

        [DllImport(Library)]
        private static extern bool VHid_SetNumberProperty(uint service, [MarshalAs(UnmanagedType.LPStr)] string key, long value);

        [DllImport(Library)]
        private static extern bool VHid_SetStringProperty(uint service, [MarshalAs(UnmanagedType.LPStr)] string key, [MarshalAs(UnmanagedType.LPWStr)] string value, int length);

        [DllImport(Library)]
        private static extern bool VHid_AddElement(uint service, uint parentCookie, uint type, uint usagePage, uint usage, long min, long max, uint cookie, uint reportSize, uint reportCount, uint flags);

        [DllImport(Library)]
        private static extern bool VHid_SendInputReport(uint service, uint reportId, byte[] report, int length);

        [DllImport(Library)]
        private static extern bool VHid_SetReport(uint service, uint type, uint reportId, byte[] report, int length);

        [DllImport(Library)]
        private static extern int VHid_GetOutputReportCount(uint service);

        [DllImport(Library)]
        private static extern int VHid_GetOutputReport(uint service, int index, out uint type, out uint reportId, [Out] byte[] buffer, int capacity);

        [DllImport(Library)]
        private static extern int VHid_GetEscapeCount(uint service);

        [DllImport(Library)]
        private static extern int VHid_GetEscape(uint service, int index, out uint command, [Out] byte[] buffer, int capacity);

        [DllImport(Library)]
        private static extern int VHid_GetPowerAssertionCount();

        [DllImport(Library, CharSet = CharSet.Unicode)]
        private static extern bool VHid_GetPowerAssertion(int index, out uint id, [Out] char[] type, [Out] char[] name, int capacity);

        [DllImport(Library)]
        private static extern int VHid_GetSystemActivityCount();
    }
}
