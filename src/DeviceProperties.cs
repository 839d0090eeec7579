/// <summary>
/// Holds one shared CfString per device property name, created on first use. All callers share that
/// one object until it is disposed.
/// </summary>
internal static class DeviceProperties {
    /// <summary>
    /// These backing fields are public, so code outside this class can replace or dispose a key
    /// directly. The matching property is the only path that guarantees a live key.
    /// </summary>
    public static CfString TransportKey;
    public static CfString VendorIdKey;
    public static CfString ProductIdKey;
    public static CfString VersionNumberKey;
    public static CfString ManufacturerKey;
    public static CfString ProductKey;
    public static CfString SerialNumberKey;
    public static CfString LocationIdKey;
    public static CfString DeviceUsageKey;
    public static CfString DeviceUsagePageKey;
    public static CfString PrimaryUsageKey;
    public static CfString PrimaryUsagePageKey;
    public static CfString MaxInputReportSizeKey;
    public static CfString MaxOutputReportSizeKey;
    /// <summary>
    /// Each getter checks both null and IsDisposed, so a key that some caller has released is
    /// rebuilt on the next read instead of being handed out disposed. A caller that disposes a key
    /// must not keep its old reference, because the next read returns a new instance.
    /// </summary>
    public static CfString Transport { get { if (TransportKey == null || TransportKey.IsDisposed) { TransportKey = new CfString (@"Transport"); }	return TransportKey;	} }
    public static CfString VendorID { get { if (VendorIdKey == null || VendorIdKey.IsDisposed) { VendorIdKey = new CfString (@"VendorID"); }	return VendorIdKey;	} }
    public static CfString ProductID { get { if (ProductIdKey == null || ProductIdKey.IsDisposed) { ProductIdKey = new CfString (@"ProductID"); }	return ProductIdKey;	} }
    public static CfString VersionNumber { get { if (VersionNumberKey == null || VersionNumberKey.IsDisposed) { VersionNumberKey = new CfString (@"VersionNumber"); }	return VersionNumberKey;	} }
    public static CfString Manufacturer { get { if (ManufacturerKey == null || ManufacturerKey.IsDisposed) { ManufacturerKey = new CfString (@"Manufacturer"); }	return ManufacturerKey;	} }
    public static CfString Product { get { if (ProductKey == null || ProductKey.IsDisposed) { ProductKey = new CfString (@"Product"); }	return ProductKey;	} }
    public static CfString SerialNumber { get { if (SerialNumberKey == null || SerialNumberKey.IsDisposed) { SerialNumberKey = new CfString (@"SerialNumber"); }	return SerialNumberKey;	} }
    public static CfString LocationID { get { if (LocationIdKey == null || LocationIdKey.IsDisposed) { LocationIdKey = new CfString (@"LocationID"); }	return LocationIdKey;	} }
    public static CfString DeviceUsage { get { if (DeviceUsageKey == null || DeviceUsageKey.IsDisposed) { DeviceUsageKey = new CfString (@"DeviceUsage"); }	return DeviceUsageKey;	} }
    public static CfString DeviceUsagePage { get { if (DeviceUsagePageKey == null || DeviceUsagePageKey.IsDisposed) { DeviceUsagePageKey = new CfString (@"DeviceUsagePage"); }	return DeviceUsagePageKey;	} }
    public static CfString PrimaryUsage { get { if (PrimaryUsageKey == null || PrimaryUsageKey.IsDisposed) { PrimaryUsageKey = new CfString (@"PrimaryUsage"); }	return PrimaryUsageKey;	} }
    public static CfString PrimaryUsagePage { get { if (PrimaryUsagePageKey == null || PrimaryUsagePageKey.IsDisposed) { PrimaryUsagePageKey = new CfString (@"PrimaryUsagePage"); }	return PrimaryUsagePageKey;	} }
    public static CfString MaxInputReportSize { get { if (MaxInputReportSizeKey == null || MaxInputReportSizeKey.IsDisposed) { MaxInputReportSizeKey = new CfString (@"MaxInputReportSize"); }	return MaxInputReportSizeKey;	} }
    public static CfString MaxOutputReportSize { get { if (MaxOutputReportSizeKey == null || MaxOutputReportSizeKey.IsDisposed) { MaxOutputReportSizeKey = new CfString (@"MaxOutputReportSize"); }	return MaxOutputReportSizeKey;	} }
    /// <summary>
    /// The numbers must match the IOKit element type constants exactly, including the gaps before
    /// Output (129), Feature (257) and Collection (513). Casting a native value into this enum
    /// depends on them.
    /// </summary>
    public enum IOHIDElementType {
        kIOHIDElementTypeInput_Misc = 1,
        kIOHIDElementTypeInput_Button = 2,
        kIOHIDElementTypeInput_Axis = 3,
        kIOHIDElementTypeInput_ScanCodes = 4,
        kIOHIDElementTypeOutput = 129,
        kIOHIDElementTypeFeature = 257,
        kIOHIDElementTypeCollection = 513
    };
    public enum HidReportType {
        kIOHIDReportTypeInput = 0,
        kIOHIDReportTypeOutput,
        kIOHIDReportTypeFeature,
        /// <summary>
        /// This is a count, not a report type. With Input at 0, Output at 1 and Feature at 2, it
        /// equals 3.
        /// </summary>
        kIOHIDReportTypeCount
    };
}
