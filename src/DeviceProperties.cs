/// <summary>
/// Holds one shared CFKeyResolver per device property name, created on first use. All callers share that
/// one object until it is disposed.
/// </summary>
internal static class DeviceProperties {
    /// <summary>
    /// The fourteen public fields cache the resolvers behind the matching properties below. Writing
    /// null to a field, or disposing its object, makes the next property read build a new resolver.
    /// Code that reads a field directly gets null until the property has run once.
    /// </summary>
    public static CFKeyResolver TransportKey;
    public static CFKeyResolver VendorIdKey;
    public static CFKeyResolver ProductIdKey;
    public static CFKeyResolver VersionNumberKey;
    public static CFKeyResolver ManufacturerKey;
    public static CFKeyResolver ProductKey;
    public static CFKeyResolver SerialNumberKey;
    public static CFKeyResolver LocationIdKey;
    public static CFKeyResolver DeviceUsageKey;
    public static CFKeyResolver DeviceUsagePageKey;
    public static CFKeyResolver PrimaryUsageKey;
    public static CFKeyResolver PrimaryUsagePageKey;
    public static CFKeyResolver MaxInputReportSizeKey;
    public static CFKeyResolver MaxOutputReportSizeKey;
    /// <summary>
    /// Each getter returns the cached resolver unless the field is null or IsDisposed, in which
    /// case it builds one from the literal property name and stores it. For example, the first read
    /// of Transport creates CFKeyResolver("Transport"), and later reads return that same object.
    /// After it is disposed, the next read stores and returns a fresh instance, while callers that
    /// kept the old reference still hold the disposed one.
    /// </summary>
    public static CFKeyResolver Transport { get { if (TransportKey == null || TransportKey.IsDisposed) { TransportKey = new CFKeyResolver (@"Transport"); }	return TransportKey;	} }
    public static CFKeyResolver VendorID { get { if (VendorIdKey == null || VendorIdKey.IsDisposed) { VendorIdKey = new CFKeyResolver (@"VendorID"); }	return VendorIdKey;	} }
    public static CFKeyResolver ProductID { get { if (ProductIdKey == null || ProductIdKey.IsDisposed) { ProductIdKey = new CFKeyResolver (@"ProductID"); }	return ProductIdKey;	} }
    public static CFKeyResolver VersionNumber { get { if (VersionNumberKey == null || VersionNumberKey.IsDisposed) { VersionNumberKey = new CFKeyResolver (@"VersionNumber"); }	return VersionNumberKey;	} }
    public static CFKeyResolver Manufacturer { get { if (ManufacturerKey == null || ManufacturerKey.IsDisposed) { ManufacturerKey = new CFKeyResolver (@"Manufacturer"); }	return ManufacturerKey;	} }
    public static CFKeyResolver Product { get { if (ProductKey == null || ProductKey.IsDisposed) { ProductKey = new CFKeyResolver (@"Product"); }	return ProductKey;	} }
    public static CFKeyResolver SerialNumber { get { if (SerialNumberKey == null || SerialNumberKey.IsDisposed) { SerialNumberKey = new CFKeyResolver (@"SerialNumber"); }	return SerialNumberKey;	} }
    /// <summary>
    /// The literal passed to the constructor is the only thing that differs between getters, so a
    /// spelling change here alters which key the resolver is built from.
    /// </summary>
    public static CFKeyResolver LocationID { get { if (LocationIdKey == null || LocationIdKey.IsDisposed) { LocationIdKey = new CFKeyResolver (@"LocationID"); }	return LocationIdKey;	} }
    public static CFKeyResolver DeviceUsage { get { if (DeviceUsageKey == null || DeviceUsageKey.IsDisposed) { DeviceUsageKey = new CFKeyResolver (@"DeviceUsage"); }	return DeviceUsageKey;	} }
    public static CFKeyResolver DeviceUsagePage { get { if (DeviceUsagePageKey == null || DeviceUsagePageKey.IsDisposed) { DeviceUsagePageKey = new CFKeyResolver (@"DeviceUsagePage"); }	return DeviceUsagePageKey;	} }
    public static CFKeyResolver PrimaryUsage { get { if (PrimaryUsageKey == null || PrimaryUsageKey.IsDisposed) { PrimaryUsageKey = new CFKeyResolver (@"PrimaryUsage"); }	return PrimaryUsageKey;	} }
    public static CFKeyResolver PrimaryUsagePage { get { if (PrimaryUsagePageKey == null || PrimaryUsagePageKey.IsDisposed) { PrimaryUsagePageKey = new CFKeyResolver (@"PrimaryUsagePage"); }	return PrimaryUsagePageKey;	} }
    public static CFKeyResolver MaxInputReportSize { get { if (MaxInputReportSizeKey == null || MaxInputReportSizeKey.IsDisposed) { MaxInputReportSizeKey = new CFKeyResolver (@"MaxInputReportSize"); }	return MaxInputReportSizeKey;	} }
    public static CFKeyResolver MaxOutputReportSize { get { if (MaxOutputReportSizeKey == null || MaxOutputReportSizeKey.IsDisposed) { MaxOutputReportSizeKey = new CFKeyResolver (@"MaxOutputReportSize"); }	return MaxOutputReportSizeKey;	} }
    /// <summary>
    /// Every member has an explicit value. The four input kinds run 1 to 4, and Output, Feature and
    /// Collection jump to 129, 257 and 513. Casting any other integer gives an unnamed value rather
    /// than an error.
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
    /// <summary>
    /// Members are numbered implicitly from 0: Input 0, Output 1, Feature 2. Count therefore takes
    /// 3, the number of kinds before it. Adding a member before Count shifts Count.
    /// </summary>
    public enum HidReportType {
        kIOHIDReportTypeInput = 0,
        kIOHIDReportTypeOutput,
        kIOHIDReportTypeFeature,
        kIOHIDReportTypeCount
    };
}
