/*
 * Reads a HID device's string and numeric properties and its element tree into plain dictionaries
 * and lists of boxed values. AddDeviceProperties calls the string and number helpers once per
 * fixed key, and each helper fetches one device property, checks its Core Foundation type and
 * converts it. CollectElements walks an array of element pointers. It recurses into collection
 * elements, so the result is a nested structure of dictionaries, each holding an optional
 * "Elements" list of child dictionaries.
 */
using System;
using System.Collections.Generic;

internal static class HidDeviceInspector
{
    /// <summary>
    /// Passes true for addIfMissing on every key, so after a successful call all twelve keys exist:
    /// strings absent from the device become empty strings and numbers become 0L.
    /// </summary>
    public static void AddDeviceProperties(global::System.IntPtr device, global::System.Collections.Generic.Dictionary<global::System.String, global::System.Object> properties)
    {
        if (!(device == global::System.IntPtr.Zero))
        {
            if (properties != null)
            {
                // Each helper uses Dictionary.Add, so a properties dictionary that already holds
                // any of these keys makes the call throw ArgumentException partway through,
                // leaving earlier keys added.
                AddStringProperty(device, properties, "Product", global::HidDictionaryKeys.Product, true);
                AddStringProperty(device, properties, "Manufacturer", global::HidDictionaryKeys.Manufacturer, true);
                AddStringProperty(device, properties, "SerialNumber", global::HidDictionaryKeys.SerialNumber, true);
                AddStringProperty(device, properties, "Transport", global::HidDictionaryKeys.Transport, true);
                AddNumberProperty(device, properties, "VendorID", global::HidDictionaryKeys.VendorID, true);
                AddNumberProperty(device, properties, "ProductID", global::HidDictionaryKeys.ProductID, true);
                AddNumberProperty(device, properties, "VersionNumber", global::HidDictionaryKeys.VersionNumber, true);
                AddNumberProperty(device, properties, "LocationID", global::HidDictionaryKeys.LocationID, true);
                AddNumberProperty(device, properties, "PrimaryUsagePage", global::HidDictionaryKeys.PrimaryUsagePage, true);
                AddNumberProperty(device, properties, "PrimaryUsage", global::HidDictionaryKeys.PrimaryUsage, true);
                AddNumberProperty(device, properties, "MaxInputReportSize", global::HidDictionaryKeys.MaxInputReportSize, true);
                AddNumberProperty(device, properties, "MaxOutputReportSize", global::HidDictionaryKeys.MaxOutputReportSize, true);
                return;
            }
        }
        // Reached when the device pointer is zero or the dictionary is null.
        throw new System.ArgumentNullException();
    }

    /// <summary>
    /// Returns null for a null array and an empty list for an empty one; zero pointers and values
    /// whose Core Foundation type is not a HID element are skipped silently.
    /// </summary>
    public static System.Collections.Generic.List<System.Object> CollectElements(global::System.IntPtr[] elements, global::System.Boolean topLevelOnly)
    {
        if (elements == null) return null;
        System.Collections.Generic.List<global::System.Object> retval = new System.Collections.Generic.List<System.Object>();
        for (global::System.Int32 index = 0; index < elements.Length; ++index)
        {
            global::System.IntPtr element = elements[index];
            if (element == global::System.IntPtr.Zero)
            {
                continue;
            }
            if ((global::System.Int32)global::CoreFoundationNative.CFGetTypeID(element) != (global::System.Int32)global::IOHidManagerNative.IOHIDElementGetTypeID())
            {
                continue;
            }
            global::System.Boolean hasParent = global::IOHidManagerNative.IOHIDElementGetParent(element) != global::System.IntPtr.Zero;
            // The parent test applies only at this call's level, because children are always
            // collected with topLevelOnly false.
            if (topLevelOnly && hasParent)
            {
                continue;
            }

            global::System.UInt32 usagePage = global::IOHidManagerNative.IOHIDElementGetUsagePage(element);
            global::System.UInt32 usage = global::IOHidManagerNative.IOHIDElementGetUsage(element);
            global::System.Collections.Generic.Dictionary<global::System.String, global::System.Object> elementInfo = new System.Collections.Generic.Dictionary<System.String, System.Object>();
            elementInfo.Add("UsagePage", usagePage);
            elementInfo.Add("Usage", usage);
            // Stores the cookie's underlying Value rather than the cookie wrapper, so consumers
            // see a plain value.
            elementInfo.Add("ElementCookie", global::IOHidManagerNative.IOHIDElementGetCookie(element).Value);

            // Keeps the native element pointer itself, which is only meaningful while the element
            // it points to is still alive.
            elementInfo.Add("ElementRefPtr", element);
            elementInfo.Add("Name", global::CoreFoundationDictionaryHelpers.StringValue(global::IOHidManagerNative.IOHIDElementGetName(element)));
            elementInfo.Add("HasNullState", global::IOHidManagerNative.IOHIDElementHasNullState(element));
            elementInfo.Add("IsArray", global::IOHidManagerNative.IOHIDElementIsArray(element));
            elementInfo.Add("IsRelative", global::IOHidManagerNative.IOHIDElementIsRelative(element));
            elementInfo.Add("IsWrapping", global::IOHidManagerNative.IOHIDElementIsWrapping(element));
            elementInfo.Add("ReportSize", global::IOHidManagerNative.IOHIDElementGetReportSize(element));
            // Logical bounds are read through AsLong, so both are stored as 64-bit integers
            // whatever the element's native width.
            elementInfo.Add("Max", global::IOHidManagerNative.IOHIDElementGetLogicalMax(element).AsLong);
            elementInfo.Add("Min", global::IOHidManagerNative.IOHIDElementGetLogicalMin(element).AsLong);
            // Only collection elements get an "Elements" entry, and only when the children array
            // converts to a non-null pointer array; leaf elements have no such key.
            if (global::IOHidManagerNative.IOHIDElementGetType(element) == global::HidDictionaryKeys.HidElementTypeKind.Collection)
            {
                global::System.IntPtr[] children = global::CoreFoundationDictionaryHelpers.ArrayToPointers(global::IOHidManagerNative.IOHIDElementGetChildren(element));
                if (children != null)
                {
                    // Recursion has no depth limit, so nesting depth follows the device's
                    // collection hierarchy.
                    System.Collections.Generic.List<global::System.Object> childElements = CollectElements(children, false);
                    if (childElements != null)
                    {
                        elementInfo.Add("Elements", childElements);
                    }
                }
            }
            retval.Add(elementInfo);
        }

        return retval;
    }

    /// <summary>
    /// Adds the device property as a .NET string when it exists and is a CFString; otherwise it
    /// adds an empty string if addIfMissing is set, or leaves the dictionary unchanged.
    /// </summary>
    public static void AddStringProperty
        (
        global::System.IntPtr device,
        global::System.Collections.Generic.Dictionary<global::System.String, global::System.Object> properties,
        global::System.String key,
        global::CfString propertyKey,
        global::System.Boolean addIfMissing = false
        )
    {
        // An empty key is rejected along with null arguments, all as ArgumentNullException.
        if (device == global::System.IntPtr.Zero || properties == null || key == null || key == global::System.String.Empty || propertyKey == null) throw new global::System.ArgumentNullException();
        // A CfString wrapper whose native pointer is zero is treated the same as a null key.
        if ((global::System.IntPtr)propertyKey == global::System.IntPtr.Zero) throw new global::System.ArgumentNullException();

        global::System.IntPtr value = global::IOHidManagerNative.IOHIDDeviceGetProperty(device, (global::System.IntPtr)propertyKey);
        // A non-null value of another Core Foundation type, such as a CFNumber stored under a
        // string key, is handled as missing.
        if (value != global::System.IntPtr.Zero && (global::System.Int32)global::CoreFoundationNative.CFGetTypeID(value) == global::CfString.CFStringGetTypeID())
        {
            properties.Add(key, global::CfString.CopyToString(value));
        }
        else
        {
            if (addIfMissing) // Force empty entries
            {
                properties.Add(key, global::System.String.Empty);
            }
        }
    }

    /// <summary>
    /// Adds the property as a boxed Int64 when it is a CFNumber; a missing or wrongly typed value
    /// becomes 0L only if addIfMissing is set, so callers cannot tell a missing number from a real
    /// zero.
    /// </summary>
    public static void AddNumberProperty
        (
        global::System.IntPtr device,
        global::System.Collections.Generic.Dictionary<global::System.String, global::System.Object> properties,
        global::System.String key,
        global::CfString propertyKey,
        global::System.Boolean addIfMissing = false
        )
    {
        if (device == global::System.IntPtr.Zero || properties == null) throw new global::System.ArgumentNullException();

        if (key == null || key == global::System.String.Empty || propertyKey == null) throw new global::System.ArgumentNullException();

        if ((global::System.IntPtr)propertyKey == global::System.IntPtr.Zero) throw new global::System.ArgumentNullException();

        global::System.IntPtr value = global::IOHidManagerNative.IOHIDDeviceGetProperty(device, (global::System.IntPtr)propertyKey);
        if (value == global::System.IntPtr.Zero || (global::System.Int32)global::CoreFoundationNative.CFGetTypeID(value) != (global::System.Int32)global::CoreFoundationNative.CFNumberGetTypeID())
        {
            if (addIfMissing)
            {
                properties.Add(key, 0L);
            }
            return;
        }

        // The stored byte size picks the reader: for example, a 4-byte vendor ID is read with the
        // 32-bit call and widened to long, while an 8-byte location ID uses the 64-bit call.
        global::System.Int64 byteSize = (global::System.Int64)global::CoreFoundationNative.CFNumberGetByteSize(value);
        global::System.Int64 retval;
        if (byteSize == 8)
        {
            retval = global::CoreFoundationNative.CFNumberGetValue64(value);
        }
        else if (byteSize == 4)
        {
            retval = global::CoreFoundationNative.CFNumberGetValue(value);
        }
        else
        {
            // Any other width, such as 1 or 2 bytes, throws rather than being read, so
            // AddDeviceProperties stops at that key.
            throw new global::System.Exception("Unexpected number of bytes in CFNumber: " + byteSize);
        }

        properties.Add(key, retval);
    }
}
