/*
 * Reads an IOHIDDevice's properties and its element tree into plain dictionaries keyed by name.
 * PopulateDeviceProperties fills a dictionary supplied by the caller through AddStringProperty and
 * AddNumberProperty. Each of those fetches one property by its CFString key and checks its Core
 * Foundation type before converting it. BuildElements takes element pointers, such as those
 * ConvertCfArray yields, and returns one dictionary per HID element. It recurses into collections,
 * so the result nests through "Elements" entries.
 */
using System;
using System.Collections.Generic;

internal static class HidDeviceInfoBuilder {

    public static void PopulateDeviceProperties(IntPtr deviceRef, Dictionary<string, object> properties)
    {
        // A null device or dictionary throws before any property is read, leaving the dictionary
        // unchanged.
        if (deviceRef == IntPtr.Zero) throw new ArgumentNullException();
        if (properties == null) throw new ArgumentNullException();

        // With warnIfNotFound set, every key below is added even when the property is missing or
        // wrongly typed, as an empty string or 0L. Unless a number has an unexpected size, the
        // dictionary ends up with all twelve keys. Calling this twice on the same dictionary
        // throws, because Dictionary.Add rejects duplicate keys.
        HidDeviceInfoBuilder.AddStringProperty(deviceRef, properties, "Product", HidKeys.Product, warnIfNotFound: true);
        HidDeviceInfoBuilder.AddStringProperty(deviceRef, properties, "Manufacturer", HidKeys.Manufacturer, warnIfNotFound: true);
        HidDeviceInfoBuilder.AddStringProperty(deviceRef, properties, "SerialNumber", HidKeys.SerialNumber, warnIfNotFound: true);
        HidDeviceInfoBuilder.AddStringProperty(deviceRef, properties, "Transport", HidKeys.Transport, warnIfNotFound: true);

        HidDeviceInfoBuilder.AddNumberProperty(deviceRef, properties, "VendorID", HidKeys.VendorID, warnIfNotFound: true);
        HidDeviceInfoBuilder.AddNumberProperty(deviceRef, properties, "ProductID", HidKeys.ProductID, warnIfNotFound: true);
        HidDeviceInfoBuilder.AddNumberProperty(deviceRef, properties, "VersionNumber", HidKeys.VersionNumber, warnIfNotFound: true);
        HidDeviceInfoBuilder.AddNumberProperty(deviceRef, properties, "LocationID", HidKeys.LocationID, warnIfNotFound: true);

        HidDeviceInfoBuilder.AddNumberProperty(deviceRef, properties, "PrimaryUsagePage", HidKeys.PrimaryUsagePage, warnIfNotFound: true);
        HidDeviceInfoBuilder.AddNumberProperty(deviceRef, properties, "PrimaryUsage", HidKeys.PrimaryUsage, warnIfNotFound: true);
        HidDeviceInfoBuilder.AddNumberProperty(deviceRef, properties, "MaxInputReportSize", HidKeys.MaxInputReportSize, warnIfNotFound: true);
        HidDeviceInfoBuilder.AddNumberProperty(deviceRef, properties, "MaxOutputReportSize", HidKeys.MaxOutputReportSize, warnIfNotFound: true);
    }

    public static List<object> BuildElements(IntPtr[] elements, bool topLevelOnly) {
        // A null array yields null rather than an empty list.
        if (elements == null) return null;
        var result = new List<object>();

        for (int i = 0; i < elements.Length; i++) {
            var element = elements[i];
            // Null pointers and objects that are not IOHIDElements are skipped silently, so the
            // result can hold fewer entries than the input array.
            if (element == IntPtr.Zero) continue;

            var type = CoreFoundationNative.CFGetTypeID(element);
            if ((int)type != (int)HidNative.IOHIDElementGetTypeID()) continue;

            bool hasParent = HidNative.IOHIDElementGetParent(element) != IntPtr.Zero;
            // With topLevelOnly, elements that have a parent are dropped. Children are reached
            // through the collection recursion below, which always passes false.
            if (topLevelOnly && hasParent) continue;

            var usagePage = HidNative.IOHIDElementGetUsagePage(element);
            var usage = HidNative.IOHIDElementGetUsage(element);
            var dictionary = new Dictionary<string, object>();

            dictionary.Add("UsagePage", usagePage);
            dictionary.Add("Usage", usage);
            dictionary.Add("ElementCookie", HidNative.IOHIDElementGetCookie(element).Value);
            dictionary.Add("ElementRefPtr", element);
            // An element without a name, or whose name is not a CFString, gets an empty string
            // here.
            dictionary.Add("Name", CoreFoundationConverter.ConvertCfString(HidNative.IOHIDElementGetName(element)));
            dictionary.Add("HasNullState", HidNative.IOHIDElementHasNullState(element));

            dictionary.Add("IsArray", HidNative.IOHIDElementIsArray(element));
            dictionary.Add("IsRelative", HidNative.IOHIDElementIsRelative(element));
            dictionary.Add("IsWrapping", HidNative.IOHIDElementIsWrapping(element));

            dictionary.Add("ReportSize", HidNative.IOHIDElementGetReportSize(element));

            dictionary.Add("Max", HidNative.IOHIDElementGetLogicalMax(element).Value);
            dictionary.Add("Min", HidNative.IOHIDElementGetLogicalMin(element).Value);

            // Only collection elements get an "Elements" entry, and only when their children array
            // is non-null. A collection whose children array is empty still gets an empty list.
            if (HidNative.IOHIDElementGetType(element) == HidKeys.ElementType.Collection)
            {
                var valueLocation = CoreFoundationConverter.ConvertCfArray(HidNative.IOHIDElementGetChildren(element));
                var childElements = (valueLocation != null) ? BuildElements(valueLocation, false) : null;
                if (childElements != null)
                {
                    dictionary.Add("Elements", childElements);
                }
            }
            result.Add(dictionary);
        }

        return result;
    }

    public static void AddStringProperty(IntPtr deviceRef, Dictionary<string, object> dict, string key, CfStringNative property, bool warnIfNotFound = false)
    {
        if (deviceRef == IntPtr.Zero) throw new ArgumentNullException();
        // The key must be non-empty, and the property wrapper must be non-null and convert to a
        // non-zero native pointer. That pointer is what IOHIDDeviceGetProperty receives.
        if (dict == null || key == null || key == String.Empty || property == null || (IntPtr)property == IntPtr.Zero)
            throw new ArgumentNullException();

        var propertyRef = HidNative.IOHIDDeviceGetProperty(deviceRef, (IntPtr)property);
        // A missing property and one of another Core Foundation type are treated alike. With
        // warnIfNotFound an empty string is stored; otherwise the key is left out.
        if (propertyRef == IntPtr.Zero || (int)CoreFoundationNative.CFGetTypeID(propertyRef) != CfStringNative.CFStringGetTypeID())
        {
            if (warnIfNotFound) dict.Add(key, string.Empty); 
            return;
        }

        dict.Add(key, CfStringNative.ToManagedString(propertyRef));
    }

    public static void AddNumberProperty(IntPtr deviceRef, Dictionary<string, object> dict, string key, CfStringNative property, bool warnIfNotFound = false)
    {
        if (deviceRef == IntPtr.Zero) throw new ArgumentNullException();
        if (dict == null || key == null || key == String.Empty || property == null || (IntPtr)property == IntPtr.Zero)
            throw new ArgumentNullException();

        var propertyRef = HidNative.IOHIDDeviceGetProperty(deviceRef, (IntPtr)property);
        // Number properties follow the same rule, with 0L as the placeholder, so every value
        // stored under these keys is a long.
        if (propertyRef == IntPtr.Zero || (int)CoreFoundationNative.CFGetTypeID(propertyRef) != (int)CoreFoundationNative.CFNumberGetTypeID())
        {
            if (warnIfNotFound) dict.Add(key, 0L);
            return;
        }

        long value;
        // Only 8-byte and 4-byte CFNumbers are read. A 4-byte value such as a product ID of 616
        // goes through CFNumberGetValue and is widened to long. Any other size throws, and the key
        // is not added.
        var byteSize = (long)CoreFoundationNative.CFNumberGetByteSize(propertyRef);
        if (byteSize == 8)
        {
            value = CoreFoundationNative.CFNumberGetValue64(propertyRef);
        }
        else if (byteSize == 4)
        {
            value = CoreFoundationNative.CFNumberGetValue(propertyRef);
        }
        else
        {
            throw new Exception("Unexpected number of bytes in CFNumber: " + byteSize);
        }
        dict.Add(key, value);
    }
}
