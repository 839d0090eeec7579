/// <summary>
/// Reads typed values out of a native Core Foundation dictionary, keyed by HidPropertyKey, and
/// copies them into a managed string-keyed dictionary. The Add methods check that a key is present,
/// then call the matching Get method with throwIfMissing set, so only present values are converted.
/// Get methods look the value up, throw when it is absent, and convert it through the
/// CoreFoundationNative2 and HidPropertyKey helpers. The NumberToUInt, NumberToLong, BooleanValue
/// and StringValue methods instead check the Core Foundation type ID and fall back to a default
/// rather than throwing, and ArrayValues turns a native array into a managed array of element
/// pointers.
/// </summary>
internal static class DictionaryInteropHelper {
    /// <summary>
    /// Adds the value under name only when the native dictionary holds the key; otherwise it adds 0
    /// if addDefaultIfMissing is set and leaves the dictionary unchanged if not. Because
    /// Dictionary.Add is used, a name already present raises ArgumentException.
    /// </summary>
    public static void AddUInt(System.Collections.Generic.Dictionary<string, object> dictionary, System.IntPtr cfDictionary, string name, HidPropertyKey key, bool addDefaultIfMissing = false) {
        // An empty name or a zero native handle is reported as ArgumentNullException too, with no
        // parameter name given.
        if (dictionary == null || name == null || name == string.Empty || cfDictionary == System.IntPtr.Zero || key == null || (System.IntPtr)key == System.IntPtr.Zero) {
            throw new System.ArgumentNullException();
        }
        // Checking presence first means the Get call below never reaches its missing-key
        // exception.
        if (CoreFoundationNative2.CFDictionaryContainsKey(cfDictionary, (System.IntPtr)key)) {
            dictionary.Add(name, GetUInt(cfDictionary, key, true));
            return;
        }
        if (addDefaultIfMissing) {
            dictionary.Add(name, 0u);
        }
    }
    /// <summary>
    /// Same flow as AddUInt, but the value goes through GetLong, which accepts both 4-byte and
    /// 8-byte numbers, and the default is 0L.
    /// </summary>
    public static void AddLong(System.Collections.Generic.Dictionary<string, object> dictionary, System.IntPtr cfDictionary, string name, HidPropertyKey key, bool addDefaultIfMissing = false) {
        if (dictionary == null || name == null || name == string.Empty || cfDictionary == System.IntPtr.Zero || key == null || (System.IntPtr)key == System.IntPtr.Zero) {
            throw new System.ArgumentNullException();
        }
        if (CoreFoundationNative2.CFDictionaryContainsKey(cfDictionary, (System.IntPtr)key)) {
            dictionary.Add(name, GetLong(cfDictionary, key, true));
            return;
        }
        if (addDefaultIfMissing) {
            dictionary.Add(name, 0L);
        }
    }
    /// <summary>
    /// Same flow as AddUInt; a missing key becomes false only when addDefaultIfMissing is set.
    /// </summary>
    public static void AddBool(System.Collections.Generic.Dictionary<string, object> dictionary, System.IntPtr cfDictionary, string name, HidPropertyKey key, bool addDefaultIfMissing = false) {
        if (dictionary == null || name == null || name == string.Empty || cfDictionary == System.IntPtr.Zero || key == null || (System.IntPtr)key == System.IntPtr.Zero) {
            throw new System.ArgumentNullException();
        }
        if (CoreFoundationNative2.CFDictionaryContainsKey(cfDictionary, (System.IntPtr)key)) {
            dictionary.Add(name, GetBool(cfDictionary, key, true));
            return;
        }
        if (addDefaultIfMissing) {
            dictionary.Add(name, false);
        }
    }
    /// <summary>
    /// Stores the raw Core Foundation pointer without converting it, with IntPtr.Zero as the
    /// default.
    /// </summary>
    public static void AddPointer(System.Collections.Generic.Dictionary<string, object> dictionary, System.IntPtr cfDictionary, string name, HidPropertyKey key, bool addDefaultIfMissing = false) {
        if (dictionary == null || name == null || name == string.Empty || cfDictionary == System.IntPtr.Zero || key == null || (System.IntPtr)key == System.IntPtr.Zero) {
            throw new System.ArgumentNullException();
        }
        if (CoreFoundationNative2.CFDictionaryContainsKey(cfDictionary, (System.IntPtr)key)) {
            dictionary.Add(name, GetPointer(cfDictionary, key, true));
            return;
        }
        if (addDefaultIfMissing) {
            dictionary.Add(name, System.IntPtr.Zero);
        }
    }
    /// <summary>
    /// Stores the converted managed string, with string.Empty as the default when allowed.
    /// </summary>
    public static void AddString(System.Collections.Generic.Dictionary<string, object> dictionary, System.IntPtr cfDictionary, string name, HidPropertyKey key, bool addDefaultIfMissing = false) {
        if (dictionary == null || name == null || name == string.Empty || cfDictionary == System.IntPtr.Zero || key == null || (System.IntPtr)key == System.IntPtr.Zero) {
            throw new System.ArgumentNullException();
        }
        if (CoreFoundationNative2.CFDictionaryContainsKey(cfDictionary, (System.IntPtr)key)) {
            dictionary.Add(name, GetString(cfDictionary, key, true));
            return;
        }
        if (addDefaultIfMissing) {
            dictionary.Add(name, string.Empty);
        }
    }
    /// <summary>
    /// CFDictionaryGetValue yields a zero pointer for an absent key, which is what the missing-key
    /// check tests.
    /// </summary>
    public static uint GetUInt(System.IntPtr cfDictionary, HidPropertyKey key, bool throwIfMissing = true) {
        if (cfDictionary == System.IntPtr.Zero || key == null || (System.IntPtr)key == System.IntPtr.Zero) {
            throw new System.ArgumentNullException();
        }
        System.IntPtr value = CoreFoundationNative2.CFDictionaryGetValue(cfDictionary, (System.IntPtr)key);
        if (value == System.IntPtr.Zero && throwIfMissing) {
            throw new System.Exception("Dictionary key \"" + key.Name + "\" not found!");
        }
        // The number is read as an unsigned 32-bit value by the CoreFoundationNative2 helper.
        return CoreFoundationNative2.GetUIntValue(value);
    }
    /// <summary>
    /// Picks the read width from the stored size of the CFNumber, so both 32-bit and 64-bit numbers
    /// come back as long.
    /// </summary>
    public static long GetLong(System.IntPtr cfDictionary, HidPropertyKey key, bool throwIfMissing = true) {
        if (cfDictionary == System.IntPtr.Zero || key == null || (System.IntPtr)key == System.IntPtr.Zero) {
            throw new System.ArgumentNullException();
        }
        System.IntPtr value = CoreFoundationNative2.CFDictionaryGetValue(cfDictionary, (System.IntPtr)key);
        if (value == System.IntPtr.Zero && throwIfMissing) {
            throw new System.Exception("Dictionary key \"" + key.Name + "\" not found!");
        }
        long byteSize = (long)CoreFoundationNative2.CFNumberGetByteSize(value);
        // For example, a number stored in 8 bytes is read directly as long, one stored in 4 bytes
        // is read as int and widened, and a 2-byte number throws.
        if (byteSize == 8L) {
            return CoreFoundationNative2.GetLongValue(value);
        }
        if (byteSize != 4L) {
            throw new System.Exception("Unexpected number of bytes in CFNumber: " + byteSize);
        }
        return CoreFoundationNative2.GetIntValue(value);
    }
    public static bool GetBool(System.IntPtr cfDictionary, HidPropertyKey key, bool throwIfMissing = true) {
        if (cfDictionary == System.IntPtr.Zero || key == null || (System.IntPtr)key == System.IntPtr.Zero) {
            throw new System.ArgumentNullException();
        }
        System.IntPtr value = CoreFoundationNative2.CFDictionaryGetValue(cfDictionary, (System.IntPtr)key);
        if (value == System.IntPtr.Zero && throwIfMissing) {
            throw new System.Exception("Dictionary key \"" + key.Name + "\" not found!");
        }
        // Uses the local CFBooleanGetValue import below rather than a helper.
        return CFBooleanGetValue(value);
    }
    public static string GetString(System.IntPtr cfDictionary, HidPropertyKey key, bool throwIfMissing = true) {
        if (cfDictionary == System.IntPtr.Zero || key == null || (System.IntPtr)key == System.IntPtr.Zero) {
            throw new System.ArgumentNullException();
        }
        System.IntPtr value = CoreFoundationNative2.CFDictionaryGetValue(cfDictionary, (System.IntPtr)key);
        if (value == System.IntPtr.Zero && throwIfMissing) {
            throw new System.Exception("Dictionary key \"" + key.Name + "\" not found!");
        }
        // Conversion of the CFString to managed text is left to HidPropertyKey.
        string text = HidPropertyKey.CFStringToString(value);
        return text;
    }
    /// <summary>
    /// Returns the looked-up pointer as is, leaving interpretation to the caller.
    /// </summary>
    public static System.IntPtr GetPointer(System.IntPtr cfDictionary, HidPropertyKey key, bool throwIfMissing = true) {
        if (cfDictionary == System.IntPtr.Zero || key == null || (System.IntPtr)key == System.IntPtr.Zero) {
            throw new System.ArgumentNullException();
        }
        System.IntPtr value = CoreFoundationNative2.CFDictionaryGetValue(cfDictionary, (System.IntPtr)key);
        if (value == System.IntPtr.Zero && throwIfMissing) {
            throw new System.Exception("Dictionary key \"" + key.Name + "\" not found!");
        }
        return value;
    }
    /// <summary>
    /// Unlike GetUInt, a zero pointer or a value that is not a CFNumber gives 0 instead of an
    /// exception.
    /// </summary>
    public static uint NumberToUInt(System.IntPtr number) {
        if (number == System.IntPtr.Zero || CoreFoundationNative2.CFGetTypeID(number) != CoreFoundationNative2.CFNumberGetTypeID()) {
            return 0u;
        }
        uint result = CoreFoundationNative2.GetUIntValue(number);
        return result;
    }
    /// <summary>
    /// Always reads 64 bits here, without the byte-size check used in GetLong.
    /// </summary>
    public static long NumberToLong(System.IntPtr number) {
        if (number == System.IntPtr.Zero || CoreFoundationNative2.CFGetTypeID(number) != CoreFoundationNative2.CFNumberGetTypeID()) {
            return 0L;
        }
        long result = CoreFoundationNative2.GetLongValue(number);
        return result;
    }
    /// <summary>
    /// A zero pointer or a non-boolean Core Foundation object yields false.
    /// </summary>
    public static bool BooleanValue(System.IntPtr boolean) {
        if (boolean == System.IntPtr.Zero || CoreFoundationNative2.CFGetTypeID(boolean) != CoreFoundationNative2.CFBooleanGetTypeID()) {
            return false;
        }
        bool result = CFBooleanGetValue(boolean);
        return result;
    }
    public static string StringValue(System.IntPtr cfString) {
        // The type ID is cast to int so it can be compared with the value returned by
        // HidPropertyKey.CFStringGetTypeID.
        if (cfString == System.IntPtr.Zero || (int)CoreFoundationNative2.CFGetTypeID(cfString) != HidPropertyKey.CFStringGetTypeID()) {
            return string.Empty;
        }
        string result = HidPropertyKey.CFStringToString(cfString);
        return result;
    }
    /// <summary>
    /// A zero handle gives null, while a valid array with no elements gives an empty managed array.
    /// </summary>
    public static System.IntPtr[] ArrayValues(System.IntPtr cfArray) {
        if (cfArray == System.IntPtr.Zero) {
            return null;
        }
        // The native count sizes the array up front, and each slot is filled by index in order.
        System.IntPtr[] array = new System.IntPtr[(int)CoreFoundationNative2.CFArrayGetCount(cfArray)];
        for (int i = 0; i < array.Length; i++) {
            array[i] = CoreFoundationNative2.CFArrayGetValueAtIndex(cfArray, (ArrayIndex)i);
        }
        return array;
    }
    /// <summary>
    /// The native function returns a one-byte Boolean, so the return is marshalled as I1 rather
    /// than the default four-byte bool.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFBooleanGetValue")]
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
    private static extern bool CFBooleanGetValue(System.IntPtr boolean);
}
