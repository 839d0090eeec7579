/*
 * Reads the properties and element trees of IOKit HID devices into managed dictionaries.
 * GetDeviceProperties calls AddStringProperty and AddNumberProperty for a fixed set of device
 * keys. Each of those reads a CF value with IOHIDDeviceGetProperty, checks its CF type, and stores
 * a managed string or long under a readable name. CollectElements walks an array of element
 * references and builds one dictionary per element with its usage, cookie, flags and logical
 * range. It recurses into the children of collection elements, so the result is a tree of lists
 * and dictionaries.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Security;

#pragma warning disable CS0162
#pragma warning disable CS0219
#pragma warning disable CS0618
#pragma warning disable 414
#pragma warning disable 0067

static class HidDeviceInfo {

    /// <summary>
    /// Gets device properties from the HIDManager into a .Net Dictionary containing string keys/object values.
    /// </summary>
    public static void GetDeviceProperties(IntPtr iokitDeviceRef, Dictionary<string, object> deviceDetails) {
        // Both arguments are checked before any native call, so a zero device reference fails fast
        // instead of reaching IOKit.
        if (iokitDeviceRef == IntPtr.Zero) throw new ArgumentNullException();
        if (deviceDetails == null) throw new ArgumentNullException();

        // Every key is passed with required: true, so a successful call always adds all twelve
        // names. Dictionary.Add throws if the caller's dictionary already holds any of them.
        AddStringProperty(iokitDeviceRef, deviceDetails, "Product", IOHidConstants.ProductKey, required: true);
        AddStringProperty(iokitDeviceRef, deviceDetails, "Manufacturer", IOHidConstants.ManufacturerKey, required: true);
        AddStringProperty(iokitDeviceRef, deviceDetails, "SerialNumber", IOHidConstants.SerialNumberKey, required: true);
        AddStringProperty(iokitDeviceRef, deviceDetails, "Transport", IOHidConstants.TransportKey, required: true);

        AddNumberProperty(iokitDeviceRef, deviceDetails, "VendorID", IOHidConstants.VendorIdKey, required: true);
        AddNumberProperty(iokitDeviceRef, deviceDetails, "ProductID", IOHidConstants.ProductIdKey, required: true);
        AddNumberProperty(iokitDeviceRef, deviceDetails, "VersionNumber", IOHidConstants.VersionNumberKey, required: true);
        AddNumberProperty(iokitDeviceRef, deviceDetails, "LocationID", IOHidConstants.LocationIdKey, required: true);

        AddNumberProperty(iokitDeviceRef, deviceDetails, "PrimaryUsagePage", IOHidConstants.PrimaryUsagePageKey, required: true);
        AddNumberProperty(iokitDeviceRef, deviceDetails, "PrimaryUsage", IOHidConstants.PrimaryUsageKey, required: true);
        AddNumberProperty(iokitDeviceRef, deviceDetails, "MaxInputReportSize", IOHidConstants.MaxInputReportSizeKey, required: true);
        AddNumberProperty(iokitDeviceRef, deviceDetails, "MaxOutputReportSize", IOHidConstants.MaxOutputReportSizeKey, required: true);
    }

    /// <summary>
    /// Returns null only when the input array is null; an empty array gives an empty list.
    /// </summary>
    public static List<object> CollectElements(IntPtr[] elementCFArrayPtrArray, bool addElementRefPtr) {
        if (elementCFArrayPtrArray == null) return null;

        List<object> elements = new List<object>();
        for(int j = 0; j < elementCFArrayPtrArray.Length; j++) {
            IntPtr elementRef = elementCFArrayPtrArray[j];
            if (elementRef == IntPtr.Zero) continue;

            // Validate the apparent reference is a TypeRef with CFTypeID == IOHIDElementGetTypeID
            if ((int)CoreFoundationNative2.CFGetTypeID(elementRef) != (int)IOHidNative.IOHIDElementGetTypeID()) continue;

            // When addElementRefPtr is true, elements that have a parent are skipped, so the
            // top-level list holds only root elements and nested ones appear only under their
            // collection's "Elements". Recursive calls pass false, so every valid child is kept,
            // and this parent filter is all the flag controls.
            bool hasParent = IOHidNative.IOHIDElementGetParent(elementRef) != IntPtr.Zero;
            if (addElementRefPtr && hasParent) continue;

            uint usagePage = IOHidNative.IOHIDElementGetUsagePage(elementRef);
            uint usage = IOHidNative.IOHIDElementGetUsage(elementRef);

            Dictionary<string, object> element = new Dictionary<string, object>();
            element.Add("UsagePage", usagePage);
            element.Add("Usage", usage);
            element.Add("ElementCookie", IOHidNative.IOHIDElementGetCookie(elementRef).value);
            element.Add("ElementRefPtr", elementRef);
            element.Add("Name", DictionaryInteropHelper.StringValue(IOHidNative.IOHIDElementGetName(elementRef)));
            element.Add("HasNullState", IOHidNative.IOHIDElementHasNullState(elementRef));
            element.Add("IsArray", IOHidNative.IOHIDElementIsArray(elementRef));
            element.Add("IsRelative", IOHidNative.IOHIDElementIsRelative(elementRef));
            element.Add("IsWrapping", IOHidNative.IOHIDElementIsWrapping(elementRef));
            element.Add("ReportSize", IOHidNative.IOHIDElementGetReportSize(elementRef));
            element.Add("Max", IOHidNative.IOHIDElementGetLogicalMax(elementRef).value);
            element.Add("Min", IOHidNative.IOHIDElementGetLogicalMin(elementRef).value);
            // Only collection elements recurse. If the children array or the recursive result is
            // null, the "Elements" key is left out, so consumers must treat it as optional.
            if (IOHidNative.IOHIDElementGetType(elementRef) == IOHidConstants.HIDElementType.kHIDElementTypeCollection) {
                IntPtr[] children = DictionaryInteropHelper.ArrayValues(IOHidNative.IOHIDElementGetChildren(elementRef));
                if (children != null) {
                    // Recursion depth follows the nesting depth of collections, with one list per
                    // collection level.
                    List<object> elementChildren = CollectElements(children, false);
                    if (elementChildren != null) {
                        element.Add("Elements", elementChildren);
                    }
                }
            }

            elements.Add(element);
        }

        return elements;
    }

    /// <summary>
    /// An empty key is rejected with the same exception type as a null one.
    /// </summary>
    public static void AddStringProperty(IntPtr deviceRef, Dictionary<string, object> deviceDetails, string key, HidPropertyKey cfKey, bool required = false) {
        if (deviceRef == IntPtr.Zero) throw new ArgumentNullException();
        if (deviceDetails == null) throw new ArgumentNullException();
        if (key == null) throw new ArgumentNullException();
        if (key == string.Empty) throw new ArgumentNullException();
        if (cfKey == null) throw new ArgumentNullException();
        if ((IntPtr)cfKey == IntPtr.Zero) throw new ArgumentNullException();
            
        // A zero result means the device has no value for this property.
        IntPtr valueRef = IOHidNative.IOHIDDeviceGetProperty(deviceRef, (IntPtr)cfKey);
        if (valueRef == IntPtr.Zero) {
            // Required properties get an empty-string placeholder so the key always exists;
            // optional ones are simply omitted.
            if (required) deviceDetails.Add(key, string.Empty);
            return;
        }

        // Validate the new apparent reference is really "CFString" type
        if ((int)CoreFoundationNative2.CFGetTypeID(valueRef) != HidPropertyKey.GetTypeID()) {
            // A value of the wrong CF type is handled exactly like a missing one.
            if (required) deviceDetails.Add(key, string.Empty);
            return;
        }

        deviceDetails.Add(key, HidPropertyKey.ToManagedString(valueRef));
    }

    public static void AddNumberProperty(IntPtr deviceRef, Dictionary<string, object> deviceDetails, string key, HidPropertyKey cfKey, bool required = false) {
        if (deviceRef == IntPtr.Zero) throw new ArgumentNullException();
        if (deviceDetails == null) throw new ArgumentNullException();
        if (key == null) throw new ArgumentNullException();
        if (key == string.Empty) throw new ArgumentNullException();
        if (cfKey == null) throw new ArgumentNullException();
        if ((IntPtr)cfKey == IntPtr.Zero) throw new ArgumentNullException();

        IntPtr valueRef = IOHidNative.IOHIDDeviceGetProperty(deviceRef, (IntPtr)cfKey);
        if (valueRef == IntPtr.Zero) {
            // The placeholder is 0L rather than 0, so every number entry unboxes as a long whether
            // it was read or defaulted.
            if (required) deviceDetails.Add(key, 0L);
            return;
        }

        // Validate the new apparent reference is really "CFNumber" type
        if ((int)CoreFoundationNative2.CFGetTypeID(valueRef) != (int)CoreFoundationNative2.CFNumberGetTypeID()) {
            if (required) deviceDetails.Add(key, 0L);
            return;
        }

        // The CFNumber byte size picks the reader. For example, a 4-byte value is read as an int
        // and widened to long, while an 8-byte value is read as a long directly. Any other size
        // throws, and because that key is never added, the entries from earlier calls stay in the
        // caller's partly filled dictionary.
        long cfSize = (long)CoreFoundationNative2.CFNumberGetByteSize(valueRef);
        Int64 longResult;
        if (cfSize == 4) {
            longResult = (long)(CoreFoundationNative2.GetIntValue(valueRef));
        } else if (cfSize == 8) {
            longResult = CoreFoundationNative2.GetLongValue(valueRef);
        } else {
            throw new Exception("Unexpected number of bytes in CFNumber: " + cfSize);
        }
        // The value is always stored boxed as Int64, regardless of the native width.
        deviceDetails.Add(key, longResult);
    }
}
