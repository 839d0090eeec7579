using System;
using System.Collections.Generic;

static class PlatformNativeBridge
{
}
static class NativeEventBridge
{
}
#if OTHER_VERSIONS // copies of classes of other versions, left out of the build (see README)
sealed partial class ElementIdentifierTool : Rewired.Interfaces.IElementIdentifierTool
{
	Rewired.Internal.GUIText guiText;
	DeviceMonitor deviceMonitor;
	string displayText;
	int currentIndex;
	bool isActive;
	List<ElementIdentifierTool.ElementLayoutData> layouts;
	/// <summary>
	/// Grid layout for the element identifier display. CellInfos and RowInfos are readonly
	/// references, but their elements can still be changed.
	/// </summary>
	class ElementLayoutData
	{
		public int ColumnIndex;
		public int RowIndex;
		public readonly int ElementCount;
		public int Spacing;
		public int Padding;
		public int OffsetX;
		public int OffsetY;
		public int Width;
		public int Height;
		public int Depth;
		public readonly ElementIdentifierTool.ElementLayoutData.ElementCellInfo[] CellInfos;
		public readonly ElementIdentifierTool.ElementLayoutData.ElementRowInfo[] RowInfos;
		public class ElementRowInfo
		{
			public readonly bool IsVisible;
			public readonly bool IsLocked;
			public readonly int FirstIndex;
			public readonly int LastIndex;
			public int ScrollOffset;
			public int ScrollSpeed;
			public readonly int[] ColumnWidths;
			public readonly int[] ColumnHeights;
		}
		public class ElementCellInfo
		{
			public readonly bool IsEnabled;
			public float Weight;
			public bool IsSelected;
			int alignment;
		}
	}
	enum ElementMode
	{
		Default = 0x0,
		Active = 0x1,
		Pending = 0x2,
		Complete = 0x3,
		Failed = 0x4,
	}
}
static class InputDeviceRegistry
{
	const string SteamApiLibrary = "libsteam_api";
	/// <summary>
	/// Vendor id 10462, which is 0x28DE in hex. It is kept as ushort to match the 16-bit vendor
	/// field of Rewired.PidVid.
	/// </summary>
	const ushort ValveVendorId = 10462;
	static readonly List<Rewired.PidVid> primaryDeviceIds;
	static readonly List<Rewired.PidVid> secondaryDeviceIds;
	static bool initialized;
	static bool devicesRegistered;
}
class ScreenLayoutBase : ScreenMetricsSource
{
	public readonly bool IsFullScreen;
	int storedWidth; int storedHeight; bool isApplied;
	public readonly int MarginLeft;
	public readonly int MarginRight;
	public readonly int MarginTop;
	public readonly int MarginBottom;
	public readonly int SafeInsetLeft;
	public readonly int SafeInsetRight;
	public readonly uint DpiScale;
	public readonly uint RefreshRate;
	public readonly int ColorDepth;
	public uint Flags;
}
class ScreenLayoutVariant : ScreenLayoutBase
{
}
class ScreenLayoutAlternate : ScreenMetricsSource
{
	public readonly int MarginLeft;
	public readonly int MarginRight;
	public readonly int MarginTop;
	public readonly int MarginBottom;
	public readonly int SafeInsetLeft;
	public readonly int SafeInsetRight;
	public readonly uint DpiScale;
	public readonly uint ScaleFactor;
	public readonly int ColorDepth;
	readonly int baseOrientation;
	public uint Flags;
}
#endif
static class IOKitNative
{
	public const string IOKitLibraryPath = "/System/Library/Frameworks/IOKit.framework/IOKit";
	/// <summary>
	/// Adds one user reference to an IOKit object. Each call needs a matching IOObjectRelease, or
	/// the object leaks.
	/// </summary>
	[System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl, EntryPoint = "IOObjectRetain")]
	[Rewired.CustomObfuscation(rename = false)]
	public static extern int IOObjectRetain(uint obj);
	/// <summary>
	/// Drops one reference. Do not use the handle after its last release.
	/// </summary>
	[System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl, EntryPoint = "IOObjectRelease")]
	[Rewired.CustomObfuscation(rename = false)]
	public static extern int IOObjectRelease(uint obj);
	/// <summary>
	/// Returns a new matching dictionary, or IntPtr.Zero on failure. The name is marshaled as a
	/// null-terminated ANSI string.
	/// </summary>
	[System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl, EntryPoint = "IOServiceMatching")]
	[Rewired.CustomObfuscation(rename = false)]
	public static extern IntPtr IOServiceMatching([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)] string c_StringName);
	/// <summary>
	/// Consumes one reference to the matching dictionary, so do not release it yourself after this
	/// call. Passing 0 for masterPort selects the default port. A nonzero return is an error code,
	/// and in that case the iterator should not be used.
	/// </summary>
	[System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl, EntryPoint = "IOServiceGetMatchingServices")]
	[Rewired.CustomObfuscation(rename = false)]
	public static extern int IOServiceGetMatchingServices([System.Runtime.InteropServices.InAttribute()] uint masterPort, [System.Runtime.InteropServices.InAttribute()] IntPtr matching, out uint existing);
	/// <summary>
	/// Returns 0 when the iteration is done. Every nonzero object it returns must be released, and
	/// the iterator itself must also be released when finished.
	/// </summary>
	[System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl, EntryPoint = "IOIteratorNext")]
	[Rewired.CustomObfuscation(rename = false)]
	public static extern uint IOIteratorNext(uint iterator);
	/// <summary>
	/// Follows the Create rule: the caller owns the returned CF object and must CFRelease it.
	/// IntPtr.Zero means the property is absent.
	/// </summary>
	[System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl, EntryPoint = "IORegistryEntryCreateCFProperty")]
	[Rewired.CustomObfuscation(rename = false)]
	public static extern IntPtr IORegistryEntryCreateCFProperty(uint entry, IntPtr key, IntPtr allocator, uint options);
	/// <summary>
	/// On success (a return of 0) the caller owns the properties dictionary and must CFRelease it.
	/// </summary>
	[System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl, EntryPoint = "IORegistryEntryCreateCFProperties")]
	[Rewired.CustomObfuscation(rename = false)]
	public static extern int IORegistryEntryCreateCFProperties(uint entry, out IntPtr properties, IntPtr allocator, uint options);
	/// <summary>
	/// The retain-count getters only report counts and do not change them.
	/// </summary>
	[System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl, EntryPoint = "IOObjectGetKernelRetainCount")]
	[Rewired.CustomObfuscation(rename = false)]
	public static extern uint IOObjectGetKernelRetainCount(uint @object);
	[System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl, EntryPoint = "IOObjectGetUserRetainCount")]
	[Rewired.CustomObfuscation(rename = false)]
	public static extern uint IOObjectGetUserRetainCount(uint @object);
	[System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl, EntryPoint = "IOObjectGetRetainCount")]
	[Rewired.CustomObfuscation(rename = false)]
	public static extern uint IOObjectGetRetainCount(uint @object);
	/// <summary>
	/// Returns true if the object is the named class or a subclass of it.
	/// </summary>
	[System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl, EntryPoint = "IOObjectConformsTo")]
	[Rewired.CustomObfuscation(rename = false)]
	public static extern bool IOObjectConformsTo(uint @object, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)] string className);
}
#if OTHER_VERSIONS // copies of classes of other versions, left out of the build (see README)
struct DeviceInfoRecord
{
	/// <summary>
	/// Field order defines the marshaled layout, so do not reorder, insert or remove fields. Each
	/// FourByteBlock takes four bytes.
	/// </summary>
	public StructLayoutConstants.FourByteBlock ColorBlock;
	public ChannelInfo PrimaryChannel;
	public ChannelInfo SecondaryChannel;
	public ChannelAccess ChannelFlags;
	public uint SerialNumber;
	/// <summary>
	/// ByValArray marshals exactly 32 inline bytes. A managed array of any other length does not
	/// fit this layout, so allocate it as new byte[32].
	/// </summary>
	[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 32, ArraySubType = System.Runtime.InteropServices.UnmanagedType.U1)]
	public byte[] Payload;
	public uint Revision;
	public uint Checksum;
	public StructLayoutConstants.FourByteBlock ColorHighlight;
	public StructLayoutConstants.FourByteBlock ColorShadow;
	public StructLayoutConstants.FourByteBlock ColorBackground;
}
/// <summary>
/// Read | Write gives 3.
/// </summary>
enum ChannelAccess : uint
{
	Read = 0x00000001,
	Write = 0x00000002,
}
delegate void ActionCallback();
#endif
/// <summary>
/// Unknown is -1, so the backing type must stay signed. Off and On map to 0 and 1.
/// </summary>
enum TriState : int
{
	Unknown = -0x00000001,
	Off = 0x00000000,
	On = 0x00000001,
}
/// <summary>
/// Flag bits can be combined, and a value of 0 means none are set.
/// </summary>
enum DeviceFlags : uint
{
	Connected = 0x00000001,
	Wireless = 0x00000002,
	Charging = 0x00000004,
	Rumble = 0x00000008,
}
enum PlatformFeatures : uint
{
	Enabled = 0x00000001,
	Visible = 0x00000002,
	Locked = 0x00000004,
	Hidden = 0x00000010,
	Dirty = 0x00000020,
	Cached = 0x00000040,
	Pooled = 0x00000080,
	Pinned = 0x00000100,
	Shared = 0x00000200,
	Exclusive = 0x00000400,
	Deferred = 0x00000800,
	/// <summary>
	/// Top bit (0x80000000), which is why the enum is backed by uint. A signed backing type could
	/// not hold this value. The value 0x8 has no name here.
	/// </summary>
	Persistent = 0x80000000,
}
#if OTHER_VERSIONS // copies of classes of other versions, left out of the build (see README)
static class StructLayoutConstants
{
	/// <summary>
	/// Zero constant used with uint values.
	/// </summary>
	public const uint ZeroValue = 0;
	internal struct FourByteBlock
	{
		byte Byte0;
		byte Byte1;
		byte Byte2;
		byte Byte3;
	}
}
#endif
