using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

/// <summary>
/// Static helpers that read CoreFoundation dictionaries, numbers, booleans, strings and arrays into
/// managed values. Each Add method either adds exactly one entry or none, and throws on a duplicate
/// property name because it uses Dictionary.Add.
/// </summary>
internal static class CoreFoundationValues {

    #region Dictionary

    ///<summary>
    /// Adds a UInt32 value from a dictionary to the provided properties, if it exists.
    ///</summary>
    public static void AddUIntValueOrDefault(Dictionary<string, object> properties, IntPtr dict, string propertyName, CFString key, Boolean addDefaultValueOnFailure = false) {
        // Any null or zero argument, or an empty property name, throws before the dictionary is
        // touched, so a bad call never leaves a partial entry.
        if (properties == null || propertyName == null || propertyName == String.Empty || dict == IntPtr.Zero || key == null || (IntPtr)key == IntPtr.Zero)
            throw new ArgumentNullException();

        // The key is checked first so a missing key yields the typed default (0u) or nothing, and
        // GetUIntValue is reached only when the key is present.
        if (!CoreFoundation.CFDictionaryContainsKey(dict, key)) {
            if (addDefaultValueOnFailure) properties.Add(propertyName, 0u);
            return;
        }
        // GetUIntValue is called with throwIfNotFound set. A key that is present but maps to a
        // null value therefore throws here instead of adding a default.
        properties.Add(propertyName, GetUIntValue(dict, key, true));
    }

    ///<summary>
    /// Adds a Int64 value from a dictionary to the provided properties, if it exists.
    ///</summary>
    public static void AddLongValueOrDefault(Dictionary<string, object> properties, IntPtr dict, string propertyName, CFString key, Boolean addDefaultValueOnFailure = false) {
        if (properties == null || propertyName == null || propertyName == String.Empty || dict == IntPtr.Zero || key == null || (IntPtr)key == IntPtr.Zero)
            throw new ArgumentNullException();

        // The default is boxed as Int64 (0L), so callers can cast the entry to long whether or not
        // the key was present.
        if (!CoreFoundation.CFDictionaryContainsKey(dict, key)) {
            if (addDefaultValueOnFailure) properties.Add(propertyName, 0L);
            return;
        }
        // The value is widened through GetLongValue, which accepts only 4 or 8 byte numbers and
        // throws for any other size.
        properties.Add(propertyName, GetLongValue(dict, key, true));
    }

    ///<summary>
    /// Adds a Boolean value from a dictionary to the provided properties, if it exists.
    ///</summary>
    public static void AddBoolValueOrDefault(Dictionary<string, object> properties, IntPtr dict, string propertyName, CFString key, Boolean addDefaultValueOnFailure = false) {
        if (properties == null || propertyName == null || propertyName == String.Empty || dict == IntPtr.Zero || key == null || (IntPtr)key == IntPtr.Zero)
            throw new ArgumentNullException();

        if (!CoreFoundation.CFDictionaryContainsKey(dict, key)) {
            if (addDefaultValueOnFailure) properties.Add(propertyName, false);
            return;
        }
        properties.Add(propertyName, GetBoolValue(dict, key, true));
    }

    ///<summary>
    /// Adds a pointer value from a dictionary to the provided properties, if it exists.
    ///</summary>
    public static void AddIntPtrValueOrDefault(Dictionary<string, object> properties, IntPtr dict, string propertyName, CFString key, Boolean addDefaultValueOnFailure = false) {
        if (properties == null || propertyName == null || propertyName == String.Empty || dict == IntPtr.Zero || key == null || (IntPtr)key == IntPtr.Zero)
            throw new ArgumentNullException();

        if (!CoreFoundation.CFDictionaryContainsKey(dict, key)) {
            if (addDefaultValueOnFailure) properties.Add(propertyName, IntPtr.Zero);
            return;
        }
        properties.Add(propertyName, GetIntPtrValue(dict, key, true));
    }

    ///<summary>
    /// Adds a String from a dictionary to the provided properties, if it exists.
    ///</summary>
    public static void AddStringValueOrDefault(Dictionary<string, object> properties, IntPtr dict, string propertyName, CFString key, Boolean addDefaultValueOnFailure = false) {
        if (properties == null || propertyName == null || propertyName == String.Empty || dict == IntPtr.Zero || key == null || (IntPtr)key == IntPtr.Zero)
            throw new ArgumentNullException();

        // A missing string key gives String.Empty, never null, when a default is asked for.
        if (!CoreFoundation.CFDictionaryContainsKey(dict, key)) {
            if (addDefaultValueOnFailure) properties.Add(propertyName, String.Empty);
            return;
        }
        properties.Add(propertyName, GetStringValue(dict, key, true));
    }

    ///<summary>
    /// Gets a UInt32 value from a dictionary.
    ///</summary>
    public static UInt32 GetUIntValue(IntPtr dict, CFString key, Boolean throwIfNotFound = true) {
        if (dict == IntPtr.Zero || key == null || (IntPtr)key == IntPtr.Zero)
            throw new ArgumentNullException();

        IntPtr value = CoreFoundation.CFDictionaryGetValue(dict, key);
        // With throwIfNotFound false, a missing key falls through and a null pointer is handed to
        // CFNumberGetValueUInt32.
        if (value == IntPtr.Zero && throwIfNotFound)
            throw new Exception("Dictionary key \"" + key.Value + "\" not found!");
        return CoreFoundation.CFNumberGetValueUInt32(value);
    }

    ///<summary>
    /// Gets a Int64 value from a dictionary.
    ///</summary>
    public static Int64 GetLongValue(IntPtr dict, CFString key, Boolean throwIfNotFound = true) {
        if (dict == IntPtr.Zero || key == null || (IntPtr)key == IntPtr.Zero)
            throw new ArgumentNullException();

        IntPtr value = CoreFoundation.CFDictionaryGetValue(dict, key);
        if (value == IntPtr.Zero && throwIfNotFound)
            throw new Exception("Dictionary key \"" + key.Value + "\" not found!");

        // The stored width decides which getter is used. A 4 byte number is read as Int32 and
        // sign-extended, so -1 stays -1 as an Int64.
        Int64 byteSize = CoreFoundation.CFNumberGetByteSize(value);
        if (byteSize == 8)
            return CoreFoundation.CFNumberGetValueInt64(value);
        if (byteSize == 4)
            return CoreFoundation.CFNumberGetValueInt32(value);
        // Other widths, such as 1, 2 or 16 byte numbers, are rejected rather than read with the
        // wrong width.
        throw new Exception("Unexpected number of bytes in CFNumber: " + byteSize);
    }

    ///<summary>
    /// Gets a Boolean value from a dictionary.
    ///</summary>
    public static Boolean GetBoolValue(IntPtr dict, CFString key, Boolean throwIfNotFound = true) {
        if (dict == IntPtr.Zero || key == null || (IntPtr)key == IntPtr.Zero)
            throw new ArgumentNullException();

        IntPtr value = CoreFoundation.CFDictionaryGetValue(dict, key);
        if (value == IntPtr.Zero && throwIfNotFound)
            throw new Exception("Dictionary key \"" + key.Value + "\" not found!");
        // The boolean is read with CFBooleanGetValue. A null value counts as
        // false only when throwIfNotFound is false.
        if (value == IntPtr.Zero || !CFBooleanGetValue(value))
            return false;
        return true;
    }

    ///<summary>
    /// Gets a String from a dictionary.
    ///</summary>
    public static String GetStringValue(IntPtr dict, CFString key, Boolean throwIfNotFound = true) {
        if (dict == IntPtr.Zero || key == null || (IntPtr)key == IntPtr.Zero)
            throw new ArgumentNullException();

        IntPtr value = CoreFoundation.CFDictionaryGetValue(dict, key);
        if (value == IntPtr.Zero && throwIfNotFound)
            throw new Exception("Dictionary key \"" + key.Value + "\" not found!");
        // With throwIfNotFound false, a null value is passed on to CFString.GetString.
        return CFString.GetString(value);
    }

    ///<summary>
    /// Gets a pointer value from a dictionary.
    ///</summary>
    public static IntPtr GetIntPtrValue(IntPtr dict, CFString key, Boolean throwIfNotFound = true) {
        if (dict == IntPtr.Zero || key == null || (IntPtr)key == IntPtr.Zero)
            throw new ArgumentNullException();

        IntPtr value = CoreFoundation.CFDictionaryGetValue(dict, key);
        if (value == IntPtr.Zero && throwIfNotFound)
            throw new Exception("Dictionary key \"" + key.Value + "\" not found!");
        // The pointer is returned as stored in the dictionary. No retain is taken, so it stays
        // valid only while the dictionary owns it.
        return value;
    }

    #endregion

    #region Types
    
    ///<summary>
    /// Gets a value from a CFNumber.  Returns 0 if the number is not of a valid type.
    ///</summary>
    public static UInt32 NumberToUInt(IntPtr number) {
        // The type ID check means a CFString or other non-number returns 0 and is never read as a
        // number.
        if (number == IntPtr.Zero || CoreFoundation.CFGetTypeID(number) != CoreFoundation.CFNumberGetTypeID())
            return 0;
        return CoreFoundation.CFNumberGetValueUInt32(number);
    }

    ///<summary>
    /// Gets a value from a Int64.  Returns 0 if the number is not of a valid type.
    ///</summary>
    public static Int64 NumberToLong(IntPtr number) {
        if (number == IntPtr.Zero || CoreFoundation.CFGetTypeID(number) != CoreFoundation.CFNumberGetTypeID())
            return 0;
        // Always read as Int64, whatever the stored width. A type mismatch gives 0, which cannot
        // be told apart from a stored zero.
        return CoreFoundation.CFNumberGetValueInt64(number);
    }

    ///<summary>
    /// Gets a value from a Boolean.  Returns false if the value is not of type Boolean.
    ///</summary>
    public static Boolean IsTrueBoolean(IntPtr value) {
        if (value == IntPtr.Zero || CoreFoundation.CFGetTypeID(value) != CoreFoundation.CFBooleanGetTypeID())
            return false;
        // The boolean object is read with CFBooleanGetValue, as in GetBoolValue. It is
        // reached only after the type ID confirms a CFBoolean.
        if (!CFBooleanGetValue(value))
            return false;
        return true;
    }

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool CFBooleanGetValue(IntPtr boolean);

    ///<summary>
    /// Gets a string from a CFString.  Returns as String.Empty if the value is not of type CFString.
    ///</summary>
    public static String CFStringOrEmpty(IntPtr value) {
        if (value == IntPtr.Zero || CoreFoundation.CFGetTypeID(value) != CFString.CFStringGetTypeID())
            return String.Empty;
        return CFString.GetString(value);
    }

    #endregion

    #region Arrays

    ///<summary>
    /// Returns an array of values from a CFArray.
    ///</summary>
    public static IntPtr[] GetArrayValues(IntPtr array) {
        IntPtr[] values;

        // A null array gives null rather than an empty array, and callers check for that.
        if (array == IntPtr.Zero)
            return null;

        // Create and fill in our managed array.  This clones the existing CFArray.
        values = new IntPtr[CoreFoundation.CFArrayGetCount(array)];
        for (int i = 0; i < values.Length; i++) {
            // Only the element pointers are copied. They are not retained, so they stay valid only
            // while the source CFArray lives.
            values[i] = CoreFoundation.CFArrayGetValueAtIndex(array, i);
        }

        return values;
    }
    #endregion
}
