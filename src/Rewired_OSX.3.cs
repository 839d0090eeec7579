/*
 * Converts macOS HID device and element data from CoreFoundation and IOKit handles into managed
 * dictionaries and lists. CfConversions turns CFString handles into strings and CFArray handles
 * into IntPtr arrays. HidDeviceReader uses these helpers to copy a fixed set of device properties
 * into a dictionary the caller supplies, and to walk element arrays recursively into nested lists
 * of dictionaries. A missing or wrongly typed device property becomes an empty string or 0L only
 * when defaults are requested, and ReadDeviceProperties requests them for every key.
 */
using System;
using System.Collections.Generic;

internal static class CfConversions {
  /// <summary>
  /// Returns an empty string both for a zero handle and for any CF object whose type is not
  /// CFString, so callers can store the result without checking for null.
  /// </summary>
  public static string CfStringToString(IntPtr error) {
    if (error != IntPtr.Zero) {
      if ((int) CoreFoundation.CFGetTypeID(error) == CfStringRef.GetTypeId()) {
        return CfStringRef.ToManagedString(error);
      }
    }
    return string.Empty;
  }

  public static IntPtr[] CfArrayToNativeArray(IntPtr array)
  {
    // A zero handle yields null rather than an empty array, and ReadElements treats null as
    // nothing to read.
    if (array == IntPtr.Zero)
      return (IntPtr[]) null;
    IntPtr[] numArray = new IntPtr[(int) CoreFoundation.CFArrayGetCount(array)];
    int index = 0;
    while (index < numArray.Length)
    {
      numArray[index] = CoreFoundation.CFArrayGetValueAtIndex(array, (CfIndex) index);
      ++index;
    }
    return numArray;
  }
}

internal static class HidDeviceReader {
  /// <summary>
  /// Every call here passes true for the default flag, so all twelve keys are present afterward.
  /// Because the helpers use Dictionary.Add, reusing a dictionary that already holds any of these
  /// keys throws.
  /// </summary>
  public static void ReadDeviceProperties(IntPtr dictionary, Dictionary<string, object> outDict) {
    if (!(dictionary == IntPtr.Zero) && outDict != null) {
      HidDeviceReader.AddStringProperty(dictionary, outDict, "Product", HidDeviceDescriptor.Product, true);
      HidDeviceReader.AddStringProperty(dictionary, outDict, "Manufacturer", HidDeviceDescriptor.Manufacturer, true);
      HidDeviceReader.AddStringProperty(dictionary, outDict, "SerialNumber", HidDeviceDescriptor.SerialNumber, true);
      HidDeviceReader.AddStringProperty(dictionary, outDict, "Transport", HidDeviceDescriptor.Transport, true);
      HidDeviceReader.AddNumberProperty(dictionary, outDict, "VendorID", HidDeviceDescriptor.VendorId, true);
      HidDeviceReader.AddNumberProperty(dictionary, outDict, "ProductID", HidDeviceDescriptor.ProductId, true);
      HidDeviceReader.AddNumberProperty(dictionary, outDict, "VersionNumber", HidDeviceDescriptor.VersionNumber, true);
      HidDeviceReader.AddNumberProperty(dictionary, outDict, "LocationID", HidDeviceDescriptor.LocationId, true);
      HidDeviceReader.AddNumberProperty(dictionary, outDict, "PrimaryUsagePage", HidDeviceDescriptor.PrimaryUsagePage, true);
      HidDeviceReader.AddNumberProperty(dictionary, outDict, "PrimaryUsage", HidDeviceDescriptor.PrimaryUsage, true);
      HidDeviceReader.AddNumberProperty(dictionary, outDict, "MaxInputReportSize", HidDeviceDescriptor.MaxInputReportSize, true);
      HidDeviceReader.AddNumberProperty(dictionary, outDict, "MaxOutputReportSize", HidDeviceDescriptor.MaxOutputReportSize, true);
    }
    else
      throw new ArgumentNullException();
  }

  /// <summary>
  /// Returns null for a null array. Zero handles and CF objects that are not HID elements are
  /// skipped silently.
  /// </summary>
  public static List<object> ReadElements(IntPtr[] elements, bool topLevelOnly)
  {
    if (elements == null)
      return (List<object>) null;
    List<object> objectList = new List<object>();
    int index;
    for (index = 0; index < elements.Length; ++index)
    {
      IntPtr element = elements[index];
      if (!(element == IntPtr.Zero))
      {
        CfTypeId typeId = CoreFoundation.CFGetTypeID(element);
        if ((int) typeId == (int) IOHidNative.IOHIDElementGetTypeID())
        {
          // With topLevelOnly set, only elements that have no parent are kept. Children are always
          // read with false, so each kept element brings its whole subtree.
          if (IOHidNative.IOHIDElementGetParent(element) == IntPtr.Zero || !topLevelOnly)
          {
            Dictionary<string, object> dictionary = new Dictionary<string, object>();
            dictionary.Add("UsagePage", (object) IOHidNative.IOHIDElementGetUsagePage(element));
            dictionary.Add("Usage", (object) IOHidNative.IOHIDElementGetUsage(element));
            Dictionary<string, object> outDict = dictionary;
            outDict.Add("ElementCookie", (object) IOHidNative.IOHIDElementGetCookie(element).Value);
            outDict.Add("ElementRefPtr", (object) element);
            outDict.Add("Name", (object) CfConversions.CfStringToString(IOHidNative.IOHIDElementGetName(element)));
            outDict.Add("HasNullState", (object) IOHidNative.IOHIDElementHasNullState(element));
            outDict.Add("IsArray", (object) IOHidNative.IOHIDElementIsArray(element));
            outDict.Add("IsRelative", (object) IOHidNative.IOHIDElementIsRelative(element));
            outDict.Add("IsWrapping", (object) IOHidNative.IOHIDElementIsWrapping(element));
            outDict.Add("ReportSize", (object) IOHidNative.IOHIDElementGetReportSize(element));
            outDict.Add("Max", (object) IOHidNative.IOHIDElementGetLogicalMax(element).Value);
            outDict.Add("Min", (object) IOHidNative.IOHIDElementGetLogicalMin(element).Value);
            // Only elements of type Flag201 get an "Elements" entry. For every other element the
            // key is absent rather than holding an empty list.
            if (IOHidNative.IOHIDElementGetType(element) == HidDeviceDescriptor.HidItemTag.Flag201)
            {
              IntPtr[] childArray = CfConversions.CfArrayToNativeArray(IOHidNative.IOHIDElementGetChildren(element));
              if (childArray != null)
              {
                List<object> list = HidDeviceReader.ReadElements(childArray, false);
                if (list != null)
                  outDict.Add("Elements", (object) list);
              }
            }
            objectList.Add((object) outDict);
          }
        }
      }
    }
    return objectList;
  }

  public static void AddStringProperty(IntPtr device, Dictionary<string, object> outDict, string CFStringKey, CfStringRef key, bool defaultToEmptyString = false)
  {
    // All arguments are checked first. The CfStringRef must be non-null and must wrap a non-zero
    // pointer.
    if (device == IntPtr.Zero || outDict == null || (CFStringKey == null || CFStringKey == string.Empty) || key == null || (IntPtr) key == IntPtr.Zero)
      throw new ArgumentNullException();
    IntPtr prop = IOHidNative.IOHIDDeviceGetProperty(device, (IntPtr) key);
    // When the property is missing, or is not a CFString, the key is written as "" if
    // defaultToEmptyString is set. Otherwise the key is left out entirely.
    if (prop == IntPtr.Zero)
    {
      if (!defaultToEmptyString)
        return;
      outDict.Add(CFStringKey, (object) string.Empty);
    }
    else if ((int) CoreFoundation.CFGetTypeID(prop) == CfStringRef.GetTypeId())
      outDict.Add(CFStringKey, (object) CfStringRef.ToManagedString(prop));
    else if (defaultToEmptyString)
      outDict.Add(CFStringKey, (object) string.Empty);
  }

  public static void AddNumberProperty(IntPtr device, Dictionary<string, object> outDict, string CFStringKey, CfStringRef key, bool defaultToZero = false)
  {
    if (device == IntPtr.Zero || outDict == null || (CFStringKey == null || CFStringKey == string.Empty) || key == null || (IntPtr) key == IntPtr.Zero)
      throw new ArgumentNullException();
    IntPtr prop = IOHidNative.IOHIDDeviceGetProperty(device, (IntPtr) key);
    // A missing value and a non-number value are handled alike. Either one becomes 0L under
    // defaultToZero, or is omitted otherwise.
    if (prop == IntPtr.Zero || (int) CoreFoundation.CFGetTypeID(prop) != (int) CoreFoundation.CFNumberGetTypeID())
    {
      if (!defaultToZero)
        return;
      outDict.Add(CFStringKey, (object) 0L);
    }
    else
    {
      // Only 4-byte and 8-byte CFNumbers are accepted, and both are stored as long, so a 4-byte -1
      // is stored as -1L. Any other size, such as a 2-byte number, throws an Exception that
      // reports the byte count.
      long num1 = (long) CoreFoundation.CFNumberGetByteSize(prop);
      if (num1 == 4L)
      {
        long num2 = CoreFoundation.GetInt32Value(prop);
        outDict.Add(CFStringKey, (object) num2);
      }
      else
      {
        if (num1 != 8L)
          throw new Exception("Unexpected number of bytes in CFNumber: " + (object) num1);
        long num2 = CoreFoundation.GetInt64Value(prop);
        outDict.Add(CFStringKey, (object) num2);
      }
    }
  }
}
