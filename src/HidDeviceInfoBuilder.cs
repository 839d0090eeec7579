/*
 * Turns an IOKit HID device and its elements into nested dictionaries keyed by strings.
 * AddDeviceProperties reads a fixed set of device properties through the string and number
 * helpers. Each helper looks up its CFString key, checks the CoreFoundation type of the returned
 * value, and adds either the converted value or a default. BuildElementList walks an array of
 * element references and skips entries that are null or are not HID elements. For each remaining
 * element it records usage, flags, report size and logical range, and it recurses into collection
 * elements to nest their children under "Elements".
 */
using System;
using System.Collections.Generic;

internal static class HidDeviceInfoBuilder {

    public static void AddDeviceProperties(IntPtr device, Dictionary<string, object> output) {

        // Every property is added with alwaysAdd set, so each key appears even when the device
        // lacks that property; Dictionary.Add throws if output already holds any of these keys.
        if(device == IntPtr.Zero || output == null) throw new ArgumentNullException();

        AddStringProperty(device, output, "Product", DeviceProperties.Product, true);
        AddStringProperty(device, output, "Manufacturer", DeviceProperties.Manufacturer, true);
        AddStringProperty(device, output, "SerialNumber", DeviceProperties.SerialNumber, true);
        AddStringProperty(device, output, "Transport", DeviceProperties.Transport, true);
        AddNumberProperty(device, output, "VendorID", DeviceProperties.VendorID, true);
        AddNumberProperty(device, output, "ProductID", DeviceProperties.ProductID, true);
        AddNumberProperty(device, output, "VersionNumber", DeviceProperties.VersionNumber, true);
        AddNumberProperty(device, output, "LocationID", DeviceProperties.LocationID, true);
        AddNumberProperty(device, output, "PrimaryUsagePage", DeviceProperties.PrimaryUsagePage, true);
        AddNumberProperty(device, output, "PrimaryUsage", DeviceProperties.PrimaryUsage, true);
        AddNumberProperty(device, output, "MaxInputReportSize", DeviceProperties.MaxInputReportSize, true);
        AddNumberProperty(device, output, "MaxOutputReportSize", DeviceProperties.MaxOutputReportSize, true);
    }

    /// <summary>
    /// Returns null only for a null input array; an array with no valid elements gives an empty
    /// list.
    /// </summary>
    public static List<object> BuildElementList(IntPtr[] elements, bool ignoreChildElements) {

        if(elements == null) return null;

        List<object> resultElements = new List<object>();

        for(int i = 0; i < elements.Length; i++) {
            IntPtr element = elements[i];
            if(element == IntPtr.Zero || CFTypeId.ToInt(CoreFoundation.CFGetTypeID(element)) != CFTypeId.ToInt(HidNativeApi.IOHIDElementGetTypeID()))
                continue;

            bool isChildElement = (HidNativeApi.IOHIDElementGetParent(element) != IntPtr.Zero);

            // Passing true keeps only elements that have no parent. Children are reached instead
            // through their collection's recursive call, which passes false so that none of them
            // are dropped.
            if(ignoreChildElements && isChildElement)
                continue;

            uint usagePage = HidNativeApi.IOHIDElementGetUsagePage(element);
            uint usage = HidNativeApi.IOHIDElementGetUsage(element);

            Dictionary<string, object> resultElementProperties = new Dictionary<string, object>();
            resultElementProperties.Add("UsagePage", usagePage);
            resultElementProperties.Add("Usage", usage);
            resultElementProperties.Add("ElementCookie", HidNativeApi.GetElementCookieObject(element).Value);
            resultElementProperties.Add("ElementRefPtr", element);
            // Name falls back to string.Empty when the element has no name or the name is not a
            // CFString.
            resultElementProperties.Add("Name", CoreFoundationHelper.ReadCfString(HidNativeApi.IOHIDElementGetName(element)));
            resultElementProperties.Add("HasNullState", HidNativeApi.IOHIDElementHasNullState(element));
            resultElementProperties.Add("IsArray", HidNativeApi.IOHIDElementIsArray(element));
            resultElementProperties.Add("IsRelative", HidNativeApi.IOHIDElementIsRelative(element));
            resultElementProperties.Add("IsWrapping", HidNativeApi.IOHIDElementIsWrapping(element));
            resultElementProperties.Add("ReportSize", HidNativeApi.IOHIDElementGetReportSize(element));
            // The logical bounds are stored as long via LongValue, so values beyond the 32-bit
            // range are kept on 64-bit.
            resultElementProperties.Add("Max", HidNativeApi.IOHIDElementGetLogicalMax(element).LongValue);
            resultElementProperties.Add("Min", HidNativeApi.IOHIDElementGetLogicalMin(element).LongValue);

            if(HidNativeApi.IOHIDElementGetType(element) == DeviceProperties.IOHIDElementType.kIOHIDElementTypeCollection) {
                var childElements = CoreFoundationHelper.ReadCfArray(HidNativeApi.IOHIDElementGetChildren(element));
                if(childElements != null) {
                    List<object> childElementList = BuildElementList(childElements, false);
                    if(childElementList != null)
                        resultElementProperties.Add("Elements", childElementList);
                }
            }

            resultElements.Add(resultElementProperties);
        }

        return resultElements;
    }

    public static void AddStringProperty(IntPtr device, Dictionary<string, object> output, string key, CFKeyResolver cfKey, bool alwaysAdd = false) {

        if(device == IntPtr.Zero || output == null || key == null || key == string.Empty || cfKey == null || CFKeyResolver.ToHandle(cfKey) == IntPtr.Zero) throw new ArgumentNullException();

        IntPtr cf = HidNativeApi.IOHIDDeviceGetProperty(device, CFKeyResolver.ToHandle(cfKey));
        // A missing value, or one that is not a CFString, adds string.Empty when alwaysAdd is true
        // and otherwise leaves output untouched.
        if(cf == IntPtr.Zero || CFTypeId.ToInt(CoreFoundation.CFGetTypeID(cf)) != CFKeyResolver.CFStringGetTypeID()) {
            if(alwaysAdd) output.Add(key, string.Empty);
            return;
        }
        output.Add(key, CFKeyResolver.CopyToString(cf));
    }

    public static void AddNumberProperty(IntPtr device, Dictionary<string, object> output, string key, CFKeyResolver cfKey, bool alwaysAdd = false) {

        if(device == IntPtr.Zero || output == null || key == null || key == string.Empty || cfKey == null || CFKeyResolver.ToHandle(cfKey) == IntPtr.Zero) throw new ArgumentNullException();

        IntPtr cf = HidNativeApi.IOHIDDeviceGetProperty(device, CFKeyResolver.ToHandle(cfKey));
        if(cf == IntPtr.Zero || CFTypeId.ToInt(CoreFoundation.CFGetTypeID(cf)) != CFTypeId.ToInt(CoreFoundation.CFNumberGetTypeID())) {
            // The default is boxed as long, so callers see the same type as for real values.
            if(alwaysAdd) output.Add(key, (long)0);
            return;
        }

        long value;
        // Only 8-byte and 4-byte CFNumbers are accepted. A 4-byte number is widened to long, and
        // any other size, such as a 2-byte value, throws.
        long bytes = CoreFoundation.CFNumberGetByteSize(cf);
        if(bytes == 8) value = CoreFoundation.NumberToInt64(cf);
        else if(bytes == 4) value = CoreFoundation.NumberToInt32(cf);
        else throw new Exception("Unexpected number of bytes in CFNumber: " + bytes);
        output.Add(key, value);
    }
}
