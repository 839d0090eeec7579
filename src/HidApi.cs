/*
 * Binds IOKit's HID device, element, manager, queue and value functions through P/Invoke, and adds
 * helpers that read and write numeric device properties through CoreFoundation numbers. Callers
 * work with raw IntPtr handles. A manager finds devices, a device yields elements and values, and
 * a queue delivers values through a run loop. The property helpers wrap a managed integer in a
 * CFNumber before setting it, and unwrap a CFNumber into an unmanaged buffer when reading.
 * SetNativeIntProperty and GetNativeIntProperty store and recover a pointer-sized value under the
 * DeviceQueueRefName key, choosing a 64-bit or 32-bit path from HidDeviceMonitor.Is64Bit, so both
 * calls must see the same setting for a value to round-trip.
 */
using System;
using System.Runtime.InteropServices;
using Rewired;

/// <summary>
/// The class holds no state; handles passed in stay owned by the caller, and the helpers release
/// only the CF objects they create themselves.
/// </summary>
internal static class HidNativeApi {

    #region Constants

    /// <summary>
    /// Key name shared by SetNativeIntProperty and GetNativeIntProperty; both build their CF key
    /// from this string, so the two must agree on it for a stored value to be found again.
    /// </summary>
    public const string DeviceQueueRefName = "DeviceQueueRef";

    #endregion

    #region Enums

    /// <summary>
    /// Backed by uint with explicit values 0 and 1, so each name maps to a fixed native number
    /// whatever the member order.
    /// </summary>
    public enum ValueScaleType : uint {

        kIOHIDValueScaleTypeCalibrated        = 0,
        kIOHIDValueScaleTypePhysical        = 1
    }

    /// <summary>
    /// Backed by int and numbered implicitly from 0 to 6 in declaration order, which is how the
    /// return of IOHIDElementGetCollectionType is mapped to names; reordering or inserting members
    /// would change what each native value means.
    /// </summary>
    internal enum ElementCollectionType : int {
        kIOHIDElementCollectionTypePhysical,
        kIOHIDElementCollectionTypeApplication,
        kIOHIDElementCollectionTypeLogical,
        kIOHIDElementCollectionTypeReport,
        kIOHIDElementCollectionTypeNamedArray,
        kIOHIDElementCollectionTypeUsageSwitch,
        kIOHIDElementCollectionTypeUsageModifier
    }

    /// <summary>
    /// Explicit values pin Input to 0 and Output to 1, independent of member order.
    /// </summary>
    public enum TransactionDirection : uint {
        kIOHIDTransactionDirectionTypeInput = 0,
        kIOHIDTransactionDirectionTypeOutput = 1
    }

    /// <summary>
    /// The single member sets bit 0 of a uint options word.
    /// </summary>
    public enum TransactionOptions : uint {

        kIOHIDTransactionOptionDefaultOutputValue = 0x00000001
    }
    #endregion

    #region Callbacks

    /// <summary>
    /// Every callback delegate is marked Cdecl to match how native code invokes it. Any delegate
    /// instance handed to a Register or WithCallback function must stay referenced from managed
    /// code for as long as native code may call it; otherwise the garbage collector can reclaim it
    /// and the native call lands on a freed thunk.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ValueMultipleCallback(IntPtr context, int result, IntPtr sender, IntPtr multiple);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void DeviceRemovedCallback(IntPtr context, int result, IntPtr sender);

    /// <summary>
    /// type and reportID arrive as plain values, while report is a native pointer to reportLength
    /// bytes.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void InputReportCallback(IntPtr context, int result, IntPtr sender, DeviceProperties.HidReportType type, uint reportID, IntPtr report, CfIndex reportLength);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void DeviceCallback(IntPtr context, int result, IntPtr sender, IntPtr device);

    /// <summary>
    /// value is an IOHIDValue handle, read with the accessors in the Value region below.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void InputValueCallback(IntPtr context, int result, IntPtr sender, IntPtr value);

    #endregion

    /// <summary>
    /// Zero handle for comparing native results and for passing null arguments, such as the default
    /// allocator to the Create functions.
    /// </summary>
    public static readonly IntPtr NullHandle = IntPtr.Zero;

    /// <summary>
    /// Absolute path to the IOKit framework binary, so the runtime loads that file directly instead
    /// of searching by library name; every import in this class resolves against it.
    /// </summary>
    private const string IOKitLibrary = "/System/Library/Frameworks/IOKit.framework/IOKit";

    #region Device

    /// <summary>
    /// The explicit EntryPoint pins the export name here. The other imports rely on the method name
    /// itself being the symbol looked up, so those names must match the exported functions exactly.
    /// </summary>
    [DllImport(IOKitLibrary, EntryPoint = "IOHIDDeviceGetTypeID", CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern CFTypeId IOHIDDeviceGetTypeID();

    /// <summary>
    /// Create rule: a nonzero result is owned by the caller and must be released with CFRelease.
    /// </summary>
    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern IntPtr IOHIDDeviceCreate(IntPtr allocator, uint service);

    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern IntPtr IOHIDDeviceGetService(IntPtr device);

    /// <summary>
    /// Returns an IOReturn status where 0 means success; options are passed to IOKit unchanged.
    /// </summary>
    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern int IOHIDDeviceOpen(IntPtr device, uint options);

    /// <summary>
    /// Counterpart of IOHIDDeviceOpen; also returns an IOReturn status.
    /// </summary>
    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern int IOHIDDeviceClose(IntPtr device, uint options);


    // Properties
    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern IntPtr IOHIDDeviceGetProperty(IntPtr device, IntPtr key);

    /// <summary>
    /// The bool reports whether the device accepted the property; SetUInt32Property and
    /// SetInt64Property below ignore it.
    /// </summary>
    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern bool IOHIDDeviceSetProperty(IntPtr device, IntPtr key, IntPtr property);

    // Element
    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern IntPtr IOHIDDeviceCopyMatchingElements(IntPtr device, IntPtr matching, uint options);

    // Device Interface
    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern void IOHIDDeviceScheduleWithRunLoop(IntPtr device, IntPtr runLoop, IntPtr runLoopMode);

    /// <summary>
    /// Takes the same run loop and mode pair that was passed to IOHIDDeviceScheduleWithRunLoop.
    /// </summary>
    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern void IOHIDDeviceUnscheduleFromRunLoop(IntPtr device, IntPtr runLoop, IntPtr runLoopMode);

    /// <summary>
    /// Unlike the manager and queue registrations, these device registrations take typed delegates,
    /// so the marshaller builds the native function pointer; the delegate object still has to be
    /// kept referenced.
    /// </summary>
    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern void IOHIDDeviceRegisterRemovalCallback(IntPtr device, DeviceRemovedCallback callback, IntPtr context);

    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern void IOHIDDeviceRegisterInputValueCallback(IntPtr device, InputValueCallback callback, IntPtr context);

    /// <summary>
    /// The report buffer and reportLength are supplied by the caller and must stay allocated while
    /// the callback is registered, since incoming reports are written into that memory.
    /// </summary>
    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern void IOHIDDeviceRegisterInputReportCallback(IntPtr device, IntPtr report, CfIndex reportLength, InputReportCallback callback, IntPtr context);

    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern void IOHIDDeviceSetInputValueMatching(IntPtr device, IntPtr matching);

    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern void IOHIDDeviceSetInputValueMatchingMultiple(IntPtr device, IntPtr multiple);

    /// <summary>
    /// The setters and getters in this group return an IOReturn status instead of throwing, so
    /// callers must check the int for a nonzero result.
    /// </summary>
    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern int IOHIDDeviceSetValue(IntPtr device, IntPtr element, IntPtr value);

    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern int IOHIDDeviceSetValueMultiple(IntPtr device, IntPtr multiple);

    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern int IOHIDDeviceSetValueWithCallback(IntPtr device, IntPtr element, IntPtr value, double timeout, InputValueCallback callback, IntPtr context);

    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern int IOHIDDeviceSetValueMultipleWithCallback(IntPtr device, IntPtr multiple, double timeout, ValueMultipleCallback callback, IntPtr context);

    /// <summary>
    /// Get rule: the value handed back through pValue is not owned by the caller and is not
    /// released.
    /// </summary>
    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern int IOHIDDeviceGetValue(IntPtr device, IntPtr element, out IntPtr pValue);

    /// <summary>
    /// Copy rule: the collection returned through pMultiple is owned by the caller and must be
    /// released.
    /// </summary>
    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern int IOHIDDeviceCopyValueMultiple(IntPtr device, IntPtr elements, out IntPtr pMultiple);

    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern int IOHIDDeviceGetValueWithCallback(IntPtr device, IntPtr element, out IntPtr pValue, double timeout, InputValueCallback callback, IntPtr context);

    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern int IOHIDDeviceCopyValueMultipleWithCallback(IntPtr device, IntPtr elements, out IntPtr pMultiple, double timeout, ValueMultipleCallback callback, IntPtr context);

    /// <summary>
    /// HidReportType comes from DeviceProperties and is marshalled as its underlying numeric type;
    /// reportLength gives the number of bytes at report.
    /// </summary>
    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern int IOHIDDeviceSetReport(IntPtr device, DeviceProperties.HidReportType reportType, CfIndex reportID, IntPtr report, CfIndex reportLength);

    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern int IOHIDDeviceSetReportWithCallback(IntPtr device, DeviceProperties.HidReportType reportType, CfIndex reportID, IntPtr report, CfIndex reportLength, double timeout, InputReportCallback callback, IntPtr context);

    /// <summary>
    /// pReportLength is ref because it carries the buffer capacity in and the number of bytes
    /// actually received out.
    /// </summary>
    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern int IOHIDDeviceGetReport(IntPtr device, DeviceProperties.HidReportType reportType, CfIndex reportID, IntPtr report, ref CfIndex pReportLength);

    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern int IOHIDDeviceGetReportWithCallback(IntPtr device, DeviceProperties.HidReportType reportType, CfIndex reportID, IntPtr report, out CfIndex pReportLength, double timeout, InputReportCallback callback, IntPtr context);

    #endregion

    #region Element

    /// <summary>
    /// Element type ID, comparable with CFGetTypeID on a handle, the same way the property helpers
    /// below check that a handle is a device.
    /// </summary>
    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern CFTypeId IOHIDElementGetTypeID();

    /// <summary>
    /// Create rule: the caller owns a nonzero result.
    /// </summary>
    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern IntPtr IOHIDElementCreateWithDictionary(IntPtr allocator, IntPtr dictionary);

    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern IntPtr IOHIDElementGetDevice(IntPtr element);

    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern IntPtr IOHIDElementGetParent(IntPtr element);

    /// <summary>
    /// Get rule: the returned children collection is not owned and must not be released.
    /// </summary>
    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern IntPtr IOHIDElementGetChildren(IntPtr element);

    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern void IOHIDElementAttach(IntPtr element, IntPtr toAttach);

    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern void IOHIDElementDetach(IntPtr element, IntPtr toDetach);

    /// <summary>
    /// Copy rule: the caller releases the returned collection.
    /// </summary>
    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern IntPtr IOHIDElementCopyAttached(IntPtr element);

    #region IOHIDElementGetCookie

    /// <summary>
    /// Two imports bind the same IOHIDElementGetCookie export with different return types, one
    /// pointer-sized and one four-byte. GetElementCookieObject picks which one to call, and the
    /// chosen signature decides how much of the native return value is read.
    /// </summary>
    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl, EntryPoint = "IOHIDElementGetCookie")]
    private static extern IntPtr GetElementCookiePointer(IntPtr element);

    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl, EntryPoint = "IOHIDElementGetCookie")]
    private static extern uint GetElementCookieUInt32(IntPtr element);

    #endregion

    /// <summary>
    /// The native return is reinterpreted as the DeviceProperties enum with no range check, so
    /// unknown native values come through as unnamed enum values.
    /// </summary>
    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern DeviceProperties.IOHIDElementType IOHIDElementGetType(IntPtr element);

    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern ElementCollectionType IOHIDElementGetCollectionType(IntPtr element);

    /// <summary>
    /// Usage page and usage together identify what an element controls under the HID usage tables.
    /// </summary>
    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern uint IOHIDElementGetUsagePage(IntPtr element);

    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern uint IOHIDElementGetUsage(IntPtr element);

    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern bool IOHIDElementIsVirtual(IntPtr element);

    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern bool IOHIDElementIsRelative(IntPtr element);

    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern bool IOHIDElementIsWrapping(IntPtr element);

    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern bool IOHIDElementIsArray(IntPtr element);

    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern bool IOHIDElementIsNonLinear(IntPtr element);

    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern bool IOHIDElementHasPreferredState(IntPtr element);

    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern bool IOHIDElementHasNullState(IntPtr element);

    /// <summary>
    /// Returns a CFString handle or zero, under the Get rule.
    /// </summary>
    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern IntPtr IOHIDElementGetName(IntPtr element);

    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern uint IOHIDElementGetReportID(IntPtr element);

    /// <summary>
    /// Report size is the bit width of one field, and report count is the number of such fields.
    /// </summary>
    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern uint IOHIDElementGetReportSize(IntPtr element);

    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern uint IOHIDElementGetReportCount(IntPtr element);

    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern uint IOHIDElementGetUnit(IntPtr element);

    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern uint IOHIDElementGetUnitExponent(IntPtr element);

    /// <summary>
    /// The logical range bounds the raw integer values an element reports; the physical range
    /// expresses the same span in the element's units.
    /// </summary>
    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern CfIndex IOHIDElementGetLogicalMin(IntPtr element);

    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern CfIndex IOHIDElementGetLogicalMax(IntPtr element);

    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern CfIndex IOHIDElementGetPhysicalMin(IntPtr element);

    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern CfIndex IOHIDElementGetPhysicalMax(IntPtr element);

    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern IntPtr IOHIDElementGetProperty(IntPtr element, IntPtr key);

    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern bool IOHIDElementSetProperty(IntPtr element, IntPtr key, IntPtr property);

    #endregion

    #region Manager

    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern CFTypeId IOHIDManagerGetTypeID();

    /// <summary>
    /// Create rule: the caller owns the manager and releases it.
    /// </summary>
    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern IntPtr IOHIDManagerCreate(IntPtr allocator, uint options);


    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern void IOHIDManagerSetDeviceMatching(IntPtr manager, IntPtr matching);

    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern void IOHIDManagerSetDeviceMatchingMultiple(IntPtr manager, IntPtr multiple);

    /// <summary>
    /// These manager registrations take the callback as a raw IntPtr, so callers convert a delegate
    /// themselves, for example with Marshal.GetFunctionPointerForDelegate, and must keep that
    /// delegate alive.
    /// </summary>
    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern void IOHIDManagerRegisterDeviceMatchingCallback(IntPtr manager, IntPtr callback, IntPtr context);

    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern void IOHIDManagerRegisterDeviceRemovalCallback(IntPtr maanger, IntPtr callback, IntPtr context);

    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern void IOHIDManagerScheduleWithRunLoop(IntPtr manager, IntPtr runLoop, IntPtr runLoopMode);

    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern void IOHIDManagerUnscheduleFromRunLoop(IntPtr manager, IntPtr runLoop, IntPtr runLoopMode);


    /// <summary>
    /// Returns an IOReturn status; pairs with IOHIDManagerClose.
    /// </summary>
    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern int IOHIDManagerOpen(IntPtr manager, uint options);

    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern int IOHIDManagerClose(IntPtr manager, uint options);


    /// <summary>
    /// Copy rule: a nonzero set is owned by the caller and must be released.
    /// </summary>
    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern IntPtr IOHIDManagerCopyDevices(IntPtr manager);

    #endregion


    #region Queue

    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern CFTypeId IOHIDQueueGetTypeID();

    /// <summary>
    /// depth is the number of values the queue can hold; Create rule applies to the result.
    /// </summary>
    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern IntPtr IOHIDQueueCreate(IntPtr allocator, IntPtr device, CfIndex depth, uint options);

    /// <summary>
    /// Takes a raw function pointer, like the manager registrations.
    /// </summary>
    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern void IOHIDQueueRegisterValueAvailableCallback(IntPtr queue, IntPtr callback, IntPtr context);

    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern void IOHIDQueueStart(IntPtr queue);

    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern void IOHIDQueueStop(IntPtr queue);

    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern void IOHIDQueueScheduleWithRunLoop(IntPtr queue, IntPtr runLoop, IntPtr runLoopMode);

    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern void IOHIDQueueUnscheduleFromRunLoop(IntPtr queue, IntPtr runLoop, IntPtr runLoopMode);

    /// <summary>
    /// Copy rule: each returned value must be released, and a zero result means no value was
    /// waiting.
    /// </summary>
    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern IntPtr IOHIDQueueCopyNextValue(IntPtr queue);

    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern IntPtr IOHIDQueueCopyNextValueWithTimeout(IntPtr queue, double timeout);

    /// <summary>
    /// Only elements added to the queue have their values delivered through it.
    /// </summary>
    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern void IOHIDQueueAddElement(IntPtr queue, IntPtr element);

    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern void IOHIDQueueRemoveElement(IntPtr queue, IntPtr element);

    #endregion

    #region Value

    /// <summary>
    /// These accessors read a value handle without taking ownership of it.
    /// </summary>
    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern CfIndex IOHIDValueGetIntegerValue(IntPtr value);

    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern IntPtr IOHIDValueGetElement(IntPtr value);

    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern CfIndex IOHIDValueGetLength(IntPtr value);

    /// <summary>
    /// Points at IOHIDValueGetLength bytes owned by the value; copy them out before the value is
    /// released.
    /// </summary>
    [DllImport(IOKitLibrary, CallingConvention = CallingConvention.Cdecl)]
    [Rewired.CustomObfuscation(rename = false)]
    public static extern IntPtr IOHIDValueGetBytePtr(IntPtr value);

    #endregion

    /// <summary>
    /// Reads a numeric device property into a uint. Returns false, with value 0, when device is
    /// zero, is not an IOHIDDevice, lacks the key, or holds a non-CFNumber under it. The read uses
    /// type code 3, the same code SetUInt32Property creates numbers with, so
    /// SetUInt32Property(device, key, 42) followed by this call yields true and 42.
    /// </summary>
    public static bool TryGetUInt32Property(IntPtr device, IntPtr key, out uint value) {
        bool success = false;
        // Assigned before any return so the out parameter is defined on every path.
        value = 0;
        if (device != IntPtr.Zero) {
            // Checking the CF type ID first keeps a non-device object out of
            // IOHIDDeviceGetProperty.
            if (CFTypeId.ToInt(IOHIDDeviceGetTypeID()) != CFTypeId.ToInt(CoreFoundation.CFGetTypeID(device))) {
                return false;
            }

            // Get rule: the property is not owned here, so it is not released.
            IntPtr property = IOHIDDeviceGetProperty(device, key);
            if (property != IntPtr.Zero && CFTypeId.ToInt(CoreFoundation.CFNumberGetTypeID()) == CFTypeId.ToInt(CoreFoundation.CFGetTypeID(property))) {
                // Four-byte unmanaged scratch space for CFNumberGetValue to write into; it is
                // freed right after the read.
                IntPtr buffer = Marshal.AllocHGlobal(4);
                success = CoreFoundation.CFNumberGetValue(property, 3, buffer);
                // ReadInt32 followed by the uint cast keeps the bits, so a stored value with all
                // 32 bits set reads as 4294967295 rather than -1.
                value = (uint)Marshal.ReadInt32(buffer);
                Marshal.FreeHGlobal(buffer);
            }
        }

        // Carries CFNumberGetValue's result, which is false when the conversion to the requested
        // type was lossy.
        return success;
    }

    /// <summary>
    /// Same checks and return rules as TryGetUInt32Property, using an eight-byte buffer and type
    /// code 4, which matches the numbers SetInt64Property creates.
    /// </summary>
    public static bool TryGetInt64Property(IntPtr device, IntPtr key, out long value) {
        bool success = false;
        value = 0;
        if (device != IntPtr.Zero) {
            if (CFTypeId.ToInt(IOHIDDeviceGetTypeID()) != CFTypeId.ToInt(CoreFoundation.CFGetTypeID(device))) {
                return false;
            }

            IntPtr property = IOHIDDeviceGetProperty(device, key);
            if (property != IntPtr.Zero && CFTypeId.ToInt(CoreFoundation.CFNumberGetTypeID()) == CFTypeId.ToInt(CoreFoundation.CFGetTypeID(property))) {
                IntPtr buffer = Marshal.AllocHGlobal(8);
                success = CoreFoundation.CFNumberGetValue(property, 4, buffer);
                value = Marshal.ReadInt64(buffer);
                Marshal.FreeHGlobal(buffer);
            }
        }

        return success;
    }

    /// <summary>
    /// Wraps value in a CFNumber created with type code 3 and sets it on device under key. Unlike
    /// the readers, this does not check that device is nonzero or is a device.
    /// </summary>
    public static void SetUInt32Property(IntPtr device, IntPtr key, uint value) {
        IntPtr buffer = Marshal.AllocHGlobal(4);
        // BitConverter produces bytes in host order, the layout CFNumberCreate reads from the
        // buffer.
        Marshal.Copy(BitConverter.GetBytes(value), 0, buffer, 4);
        IntPtr number = CoreFoundation.CFNumberCreate(CoreFoundation.Null, 3, buffer);
        // CFNumberCreate copies the value into the new number, so the scratch buffer can be freed
        // before the number is used.
        Marshal.FreeHGlobal(buffer);

        // If CFNumberCreate returns zero, nothing is set and the caller receives no indication.
        if (number != IntPtr.Zero) {
            IOHIDDeviceSetProperty(device, key, number);
            // Create rule: this method owns number and releases it once the set call has returned.
            CoreFoundation.CFRelease(number);
        }
    }

    /// <summary>
    /// Eight-byte counterpart of SetUInt32Property, using type code 4 so TryGetInt64Property can
    /// read it back.
    /// </summary>
    public static void SetInt64Property(IntPtr device, IntPtr key, long value) {
        IntPtr buffer = Marshal.AllocHGlobal(8);
        Marshal.Copy(BitConverter.GetBytes(value), 0, buffer, 8);
        IntPtr number = CoreFoundation.CFNumberCreate(CoreFoundation.Null, 4, buffer);
        Marshal.FreeHGlobal(buffer);

        if (number != IntPtr.Zero) {
            IOHIDDeviceSetProperty(device, key, number);
            CoreFoundation.CFRelease(number);
        }
    }

    /// <summary>
    /// Stores a pointer-sized value on the device under DeviceQueueRefName. When
    /// HidDeviceMonitor.Is64Bit is true, the full value goes through SetInt64Property. Otherwise it
    /// is narrowed: (int)value keeps the 32 bits and the uint cast reinterprets them, so 0x80000000
    /// becomes int -2147483648 and then uint 2147483648, which GetNativeIntProperty turns back into
    /// the same pointer.
    /// </summary>
    public static void SetNativeIntProperty(IntPtr device, IntPtr value) {
        // The resolver supplies the CF key handle for the name; it is disposed at the end of this
        // method, so its Handle must not be used after that.
        CFKeyResolver keyResolver = new CFKeyResolver(DeviceQueueRefName);
        if (HidDeviceMonitor.Is64Bit) {
            SetInt64Property(device, keyResolver.Handle, (long)value);
        } else {
            SetUInt32Property(device, keyResolver.Handle, (uint)(int)value);
        }

        // Keeps the resolver reachable until after the native set call, so a finalizer cannot free
        // the key while IOKit is still using it.
        GC.KeepAlive(keyResolver);
        keyResolver.Dispose();
        keyResolver = null;
    }

    /// <summary>
    /// Wraps the element's cookie in a NativeHandle. HidDeviceMonitor.Is64Bit chooses between the
    /// two IOHIDElementGetCookie bindings: when it is true the return is read as a uint, and
    /// otherwise as a pointer.
    /// </summary>
    public static NativeHandle GetElementCookieObject(IntPtr element) {
        if (HidDeviceMonitor.Is64Bit) {
            return new NativeHandle(GetElementCookieUInt32(element));
        } else {
            return new NativeHandle(GetElementCookiePointer(element));
        }
    }

    /// <summary>
    /// Reads back the value stored by SetNativeIntProperty. The Try results are ignored, but both
    /// Try methods set their out value to 0 first, so a zero device, a non-device handle, or a
    /// missing or non-numeric property all yield IntPtr.Zero.
    /// </summary>
    public static IntPtr GetNativeIntProperty(IntPtr device) {
        long value;
        CFKeyResolver keyResolver = new CFKeyResolver(DeviceQueueRefName);
        if (HidDeviceMonitor.Is64Bit) {
            TryGetInt64Property(device, keyResolver.Handle, out value);
        } else {
            uint value32;
            TryGetUInt32Property(device, keyResolver.Handle, out value32);
            // Reinterpreting as int sign-extends into long, so a 32-bit IntPtr accepts the bits.
            value = unchecked((int)value32);
        }

        // Keeps the resolver reachable until after the native read, as in SetNativeIntProperty.
        GC.KeepAlive(keyResolver);
        keyResolver.Dispose();
        keyResolver = null;
        // On the 64-bit path the long becomes the pointer value unchanged; on the 32-bit path it
        // holds the sign-extended value from the branch above.
        return new IntPtr(value);
    }
}
