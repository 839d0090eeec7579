/*
 * Reads HID device properties and element trees through IOKit and CoreFoundation into plain
 * managed dictionaries and lists. AddDeviceProperties fills a caller-supplied dictionary by
 * calling AddStringProperty or AddNumericProperty once per key. Each of those reads the property
 * from the device, checks its CoreFoundation type ID, and then adds either the converted value or,
 * when asked, a default. BuildElementList turns an array of element pointers into one dictionary
 * per element and recurses into collection elements. NativeLibrary wraps dlopen, dlsym and dlclose
 * from libSystem for symbol lookups.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

using Rewired;

internal static class HidDeviceInspector {

    #region IOHIDDevice

    ///<summary>
    /// Populates a dictionary with properties for this IOHIDDevice.
    ///</summary>
    public static void AddDeviceProperties(IntPtr device, Dictionary<string, object> properties) {
        if (device == IntPtr.Zero || properties == null)
            throw new ArgumentNullException();

        // Every call passes true, so all twelve names always end up in the dictionary, with an
        // empty string or a zero Int64 when the device lacks the key or stores another type.
        // Dictionary.Add throws if one of these names is already present, so the caller must pass
        // a dictionary without them.
        AddStringProperty(device, properties, "Product", HidPropertyKeys.kIOHIDProductKey, true);
        AddStringProperty(device, properties, "Manufacturer", HidPropertyKeys.kIOHIDManufacturerKey, true);
        AddStringProperty(device, properties, "SerialNumber", HidPropertyKeys.kIOHIDSerialNumberKey, true);
        AddStringProperty(device, properties, "Transport", HidPropertyKeys.kIOHIDTransportKey, true);
        AddNumericProperty(device, properties, "VendorID", HidPropertyKeys.kIOHIDVendorIDKey, true);
        AddNumericProperty(device, properties, "ProductID", HidPropertyKeys.kIOHIDProductIDKey, true);
        AddNumericProperty(device, properties, "VersionNumber", HidPropertyKeys.kIOHIDVersionNumberKey, true);
        AddNumericProperty(device, properties, "LocationID", HidPropertyKeys.kIOHIDLocationIDKey, true);
        AddNumericProperty(device, properties, "PrimaryUsagePage", HidPropertyKeys.kIOHIDPrimaryUsagePageKey, true);
        AddNumericProperty(device, properties, "PrimaryUsage", HidPropertyKeys.kIOHIDPrimaryUsageKey, true);
        AddNumericProperty(device, properties, "MaxInputReportSize", HidPropertyKeys.kIOHIDMaxInputReportSizeKey, true);
        AddNumericProperty(device, properties, "MaxOutputReportSize", HidPropertyKeys.kIOHIDMaxOutputReportSizeKey, true);
    }

    #endregion

    #region Element

    ///<summary>
    /// Pulls the element info for each element in the elements array.
    ///</summary>
    public static List<object> BuildElementList(IntPtr[] elements, Boolean onlyProcessRoot) {
        // Only a null input gives null; an empty array gives an empty list.
        if (elements == null)
            return null;

        List<object> elementList = new List<object>();

        for (int i = 0; i < elements.Length; i++) {
            IntPtr element = elements[i];
            // Null entries and entries that are not IOHIDElement objects are skipped silently, so
            // the result can be shorter than the input array.
            if (element == IntPtr.Zero || CoreFoundation.CFGetTypeID(element) != IOKitHid.IOHIDElementGetTypeID())
                continue;

            // With onlyProcessRoot set, only parentless elements are listed at the top level.
            // Children are still reached through the collection recursion below, which passes
            // false so that every nested element is included.
            Boolean isChildElement = (IOKitHid.IOHIDElementGetParent(element) != IntPtr.Zero);
            if (onlyProcessRoot && isChildElement)
                continue;

            // Create a new element dictionary
            UInt32 elementUsagePage = IOKitHid.IOHIDElementGetUsagePage(element);
            UInt32 elementUsage = IOKitHid.IOHIDElementGetUsage(element);

            Dictionary<string, object> elementInfo = new Dictionary<string, object>();
            elementInfo.Add("UsagePage", elementUsagePage);
            elementInfo.Add("Usage", elementUsage);
            // The cookie and the logical Max and Min are stored as the .Value of the returned
            // wrappers, not as the wrappers themselves.
            elementInfo.Add("ElementCookie", IOKitHid.IOHIDElementGetCookie(element).Value);
            // No CFRetain is taken here, so this pointer stays usable only while something else
            // holds the element.
            elementInfo.Add("ElementRefPtr", element);

            // Read common element properties
            elementInfo.Add("Name", CoreFoundationValues.CFStringOrEmpty(IOKitHid.IOHIDElementGetName(element)));
            elementInfo.Add("HasNullState", IOKitHid.IOHIDElementHasNullState(element));
            elementInfo.Add("IsArray", IOKitHid.IOHIDElementIsArray(element));
            elementInfo.Add("IsRelative", IOKitHid.IOHIDElementIsRelative(element));
            elementInfo.Add("IsWrapping", IOKitHid.IOHIDElementIsWrapping(element));
            elementInfo.Add("ReportSize", IOKitHid.IOHIDElementGetReportSize(element));
            elementInfo.Add("Max", IOKitHid.IOHIDElementGetLogicalMax(element).Value);
            elementInfo.Add("Min", IOKitHid.IOHIDElementGetLogicalMin(element).Value);

            // Only collection elements have their children read. GetArrayValues copies the CFArray
            // into an IntPtr[] and returns null for a null array. For example, a collection
            // holding two buttons yields a dictionary whose "Elements" entry lists two child
            // dictionaries.
            if (IOKitHid.IOHIDElementGetType(element) == HidPropertyKeys.IOHIDElementType.kIOHIDElementTypeCollection) {
                IntPtr[] childElements = CoreFoundationValues.GetArrayValues(IOKitHid.IOHIDElementGetChildren(element));
                if (childElements != null) {

                    // Recursively parse child elements
                    List<object> childElementList = BuildElementList(childElements, false);
                    if (childElementList != null) {
                        elementInfo.Add("Elements", childElementList);
                    }
                }
            }
            elementList.Add(elementInfo);
        }
        return elementList;
    }


    #endregion

    #region Property Table

    ///<summary>
    /// Gets a string for the specified key and adds it to the provided dicitonary.
    ///</summary>
    public static void AddStringProperty(IntPtr device, Dictionary<string, object> properties, string propertyName, CFString propertyKey, Boolean addEmptyValueOnFailure = false) {
        if (device == IntPtr.Zero || properties == null || propertyName == null || propertyName == String.Empty || propertyKey == null || (IntPtr)propertyKey == IntPtr.Zero)
            throw new ArgumentNullException();

        IntPtr value = IOKitHid.IOHIDDeviceGetProperty(device, propertyKey);
        // The type check keeps a non-string value stored under a string key from reaching
        // CFString.GetString.
        if (value == IntPtr.Zero || CoreFoundation.CFGetTypeID(value) != CFString.CFStringGetTypeID()) {
            if (addEmptyValueOnFailure) properties.Add(propertyName, String.Empty);
            return;
        }
        properties.Add(propertyName, CFString.GetString(value));
    }

    ///<summary>
    /// Gets a number for the specified key and adds it to the provided dicitonary.
    ///</summary>
    public static void AddNumericProperty(IntPtr device, Dictionary<string, object> properties, string propertyName, CFString propertyKey, Boolean addEmptyValueOnFailure = false) {
        if (device == IntPtr.Zero || properties == null || propertyName == null || propertyName == String.Empty || propertyKey == null || (IntPtr)propertyKey == IntPtr.Zero)
            throw new ArgumentNullException();

        IntPtr value = IOKitHid.IOHIDDeviceGetProperty(device, propertyKey);
        if (value == IntPtr.Zero || CoreFoundation.CFGetTypeID(value) != CoreFoundation.CFNumberGetTypeID()) {
            // The default is a boxed Int64, the same type as a real reading, so callers can unbox
            // it as long in either case.
            if (addEmptyValueOnFailure) properties.Add(propertyName, (Int64)0);
            return;
        }
        // An 8-byte CFNumber is read as Int64 and a 4-byte one as Int32 widened to Int64. Any
        // other size throws, so a property stored in, say, 2 bytes raises an exception instead of
        // being added.
        Int64 byteSize = CoreFoundation.CFNumberGetByteSize(value);
        Int64 elementValue;
        if (byteSize == 8)
            elementValue = CoreFoundation.CFNumberGetValueInt64(value);
        else if (byteSize == 4)
            elementValue = CoreFoundation.CFNumberGetValueInt32(value);
        else
            throw new Exception("Unexpected number of bytes in CFNumber: " + byteSize);
        properties.Add(propertyName, elementValue);
    }

    #endregion
}

#region NativeLibrary

internal static class NativeLibrary {

    [DllImport("/usr/lib/libSystem.dylib")]
    [CustomObfuscation(rename = false)]
    public static extern Int32 dlclose(IntPtr handle);

    [DllImport("/usr/lib/libSystem.dylib")]
    [CustomObfuscation(rename = false)]
    public static extern IntPtr dlopen(String path, Int32 mode);

    [DllImport("/usr/lib/libSystem.dylib")]
    [CustomObfuscation(rename = false)]
    public static extern IntPtr dlsym(IntPtr handle, String symbol);

    ///<summary>
    /// Returns a pointer to the global variable defined by symbol.
    ///</summary>
    public static IntPtr GetSymbol(IntPtr libraryHandle, String symbol) {
        // Returns the address of the symbol itself, for example of a global variable, not its
        // contents. The result is zero when dlsym finds nothing.
        return dlsym(libraryHandle, symbol);
    }

    ///<summary>
    /// Dereferences the pointer to global variable defined by symbol.
    ///</summary>
    public static IntPtr GetSymbolPointer(IntPtr libraryHandle, String symbol) {
        IntPtr ptr = dlsym(libraryHandle, symbol);
        if (ptr == IntPtr.Zero)
            return IntPtr.Zero;
        // Reads the pointer stored at the symbol's address, for globals that themselves hold a
        // pointer. A missing symbol returns zero instead of reading at address zero.
        return Marshal.ReadIntPtr(ptr);
    }
}

#endregion
