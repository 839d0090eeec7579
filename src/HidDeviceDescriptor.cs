/*
 * Hands out a fixed set of named CfStringRef values through static getters. Each getter builds its
 * value on first use and keeps it in a public static field for later calls. A getter builds a new
 * value whenever the cached one is null or reports IsDisposed, so a caller may dispose what it got
 * and the next read still gets a live object. Because the cache fields are public, other code can
 * also replace or clear a cached value directly. Two nested enums add fixed integer codes next to
 * these names.
 */
using UnityEngine;

#pragma warning disable 169

internal static class HidDeviceDescriptor {
	
	/// <summary>
	/// Cache behind Transport, null until the first read; each later *Cache field pairs with its
	/// property in the same way.
	/// </summary>
	public static CfStringRef TransportCache;
	public static CfStringRef Transport {
		get {
			// The same instance is returned to every caller, so once any of them disposes it, this
			// check makes the next read replace it instead of returning the disposed object.
			if (TransportCache == null || TransportCache.IsDisposed)
				TransportCache = new CfStringRef("Transport");
			return TransportCache;
		}
	}
	public static CfStringRef VendorIdCache;
	public static CfStringRef VendorId {
		get {
			if (VendorIdCache == null || VendorIdCache.IsDisposed)
				VendorIdCache = new CfStringRef("VendorID");
			return VendorIdCache;
		}
	}
	public static CfStringRef ProductIdCache;
	public static CfStringRef ProductId {
		get {
			if (ProductIdCache == null || ProductIdCache.IsDisposed)
				ProductIdCache = new CfStringRef("ProductID");
			return ProductIdCache;
		}
	}
	public static CfStringRef VersionNumberCache;
	public static CfStringRef VersionNumber {
		get {
			if (VersionNumberCache == null || VersionNumberCache.IsDisposed)
				VersionNumberCache = new CfStringRef("VersionNumber");
			return VersionNumberCache;
		}
	}
	public static CfStringRef ManufacturerCache;
	public static CfStringRef Manufacturer {
		get {
			if (ManufacturerCache == null || ManufacturerCache.IsDisposed)
				ManufacturerCache = new CfStringRef("Manufacturer");
			return ManufacturerCache;
		}
	}
	public static CfStringRef ProductCache;
	public static CfStringRef Product {
		get {
			if (ProductCache == null || ProductCache.IsDisposed)
				ProductCache = new CfStringRef("Product");
			return ProductCache;
		}
	}
	public static CfStringRef SerialNumberCache;
	public static CfStringRef SerialNumber {
		get {
			if (SerialNumberCache == null || SerialNumberCache.IsDisposed)
				SerialNumberCache = new CfStringRef("SerialNumber");
			return SerialNumberCache;
		}
	}
	public static CfStringRef LocationIdCache;
	public static CfStringRef LocationId {
		get {
			if (LocationIdCache == null || LocationIdCache.IsDisposed)
				LocationIdCache = new CfStringRef("LocationID");
			return LocationIdCache;
		}
	}
	public static CfStringRef DeviceUsageCache;
	public static CfStringRef DeviceUsage {
		get {
			if (DeviceUsageCache == null || DeviceUsageCache.IsDisposed)
				DeviceUsageCache = new CfStringRef("DeviceUsage");
			return DeviceUsageCache;
		}
	}
	public static CfStringRef DeviceUsagePageCache;
	public static CfStringRef DeviceUsagePage {
		get {
			if (DeviceUsagePageCache == null || DeviceUsagePageCache.IsDisposed)
				DeviceUsagePageCache = new CfStringRef("DeviceUsagePage");
			return DeviceUsagePageCache;
		}
	}
	public static CfStringRef PrimaryUsageCache;
	public static CfStringRef PrimaryUsage {
		get {
			if (PrimaryUsageCache == null || PrimaryUsageCache.IsDisposed)
				PrimaryUsageCache = new CfStringRef("PrimaryUsage");
			return PrimaryUsageCache;
		}
	}
	public static CfStringRef PrimaryUsagePageCache;
	public static CfStringRef PrimaryUsagePage {
		get {
			if (PrimaryUsagePageCache == null || PrimaryUsagePageCache.IsDisposed)
				PrimaryUsagePageCache = new CfStringRef("PrimaryUsagePage");
			return PrimaryUsagePageCache;
		}
	}
	public static CfStringRef MaxInputReportSizeCache;
	public static CfStringRef MaxInputReportSize {
		get {
			if (MaxInputReportSizeCache == null || MaxInputReportSizeCache.IsDisposed)
				MaxInputReportSizeCache = new CfStringRef("MaxInputReportSize");
			return MaxInputReportSizeCache;
		}
	}
	public static CfStringRef MaxOutputReportSizeCache;
	public static CfStringRef MaxOutputReportSize {
		get {
			if (MaxOutputReportSizeCache == null || MaxOutputReportSizeCache.IsDisposed)
				MaxOutputReportSizeCache = new CfStringRef("MaxOutputReportSize");
			return MaxOutputReportSizeCache;
		}
	}
	
	/// <summary>
	/// The values are not contiguous: four small codes 1 to 4 and three larger ones, 129, 257 and
	/// 513. Code that stores or compares these should use the listed members rather than assume a
	/// range.
	/// </summary>
	public enum HidItemTag {
		Code1 = 1,
		Code2 = 2,
		Code3 = 3,
		Code4 = 4,
		Flag101 = 257,
		Flag81 = 129,
		Flag201 = 513,
	}
	
	/// <summary>
	/// Unknown is 0, so a default-initialized field of this type reads as Unknown until a kind is
	/// assigned.
	/// </summary>
	public enum HidReportKind {
		Unknown = 0,
		Input = 1,
		Output = 2,
		Feature = 3,
	}

}
