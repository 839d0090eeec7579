/*
 * Wraps CoreFoundation calls and HID element descriptions for the macOS input path. CoreFoundation
 * declares native entry points, looks up exported symbol addresses on first use and caches them,
 * and copies CFNumber contents out through short-lived unmanaged buffers. HidElement wraps a
 * string-keyed dictionary for one element and builds its child tree recursively. At construction
 * it decides whether the reported Min/Max are used as they are or replaced by limits derived from
 * the report bit size. HidValue holds a native value reference, caches an id read from its element
 * in Initialize, and gives the reference back in Release.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Utils;

/// <summary>
/// Holds a pointer-sized type id. The int conversion goes through IntPtr.ToInt32, which throws
/// OverflowException on a 64-bit process if the value does not fit in 32 bits.
/// </summary>
internal struct CFTypeId {

    private IntPtr value;

    public static implicit operator int(CFTypeId typeId) {
        return typeId.value.ToInt32();
    }

    public static int ToInt(CFTypeId typeId) {
        return typeId;
    }

    /// <summary>
    /// Compares the raw pointer values. Null and objects of any other type give false.
    /// </summary>
    public override bool Equals(object obj) {
        if(obj == null) return false;
        if(!(obj is CFTypeId)) return false;
        CFTypeId other = (CFTypeId)obj;
        return value == other.value;
    }

    public override int GetHashCode() {
        return value.GetHashCode();
    }
}

/// <summary>
/// Pairs a symbol address with its name. Only the address is readable, through the implicit IntPtr
/// conversion.
/// </summary>
internal struct CoreFoundationSymbol {

    private IntPtr handle;
    private string name;

    public CoreFoundationSymbol(IntPtr handle, string name) {
        this.handle = handle;
        this.name = name;
    }

    public static implicit operator IntPtr(CoreFoundationSymbol symbol) {
        return symbol.handle;
    }
}

internal static class CoreFoundation {

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", CallingConvention = CallingConvention.Cdecl)]
    [CustomObfuscation(rename = false)]
    public static extern CFTypeId CFGetTypeID (IntPtr cf);
    
    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", CallingConvention = CallingConvention.Cdecl)]
    [CustomObfuscation(rename = false)]
    public static extern void CFRelease (IntPtr cf);
    
    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", CallingConvention = CallingConvention.Cdecl)]
    [CustomObfuscation(rename = false)]
    public static extern IntPtr CFRetain (IntPtr cf);
    
    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", CallingConvention = CallingConvention.Cdecl)]
    [CustomObfuscation(rename = false)]
    public static extern CFTypeId CFNumberGetTypeID ();
    
    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", CallingConvention = CallingConvention.Cdecl)]
    [CustomObfuscation(rename = false)]
    public static extern IntPtr CFNumberCreate (IntPtr allocator, int theType, IntPtr valuePtr);
    
    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", CallingConvention = CallingConvention.Cdecl)]
    [CustomObfuscation(rename = false)]
    public static extern bool CFNumberGetValue (IntPtr number, int theType, IntPtr valuePtr);
    
    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", CallingConvention = CallingConvention.Cdecl)]
    [CustomObfuscation(rename = false)]
    public static extern CfIndex CFNumberGetByteSize (IntPtr number);
    
    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", CallingConvention = CallingConvention.Cdecl)]
    [CustomObfuscation(rename = false)]
    public static extern IntPtr CFRunLoopGetCurrent ();
    
    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", CallingConvention = CallingConvention.Cdecl)]
    [CustomObfuscation(rename = false)]
    public static extern IntPtr CFDictionaryCreateMutable (IntPtr allocator, CfIndex capacity, IntPtr keyCallBacks, IntPtr valueCallBacks);
    
    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", CallingConvention = CallingConvention.Cdecl)]
    [CustomObfuscation(rename = false)]
    public static extern void CFDictionarySetValue (IntPtr theDict, IntPtr key, IntPtr value);
    
    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", CallingConvention = CallingConvention.Cdecl)]
    [CustomObfuscation(rename = false)]
    public static extern IntPtr CFArrayCreateMutable (IntPtr allocator, CfIndex capacity, IntPtr callbacks);
    
    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", CallingConvention = CallingConvention.Cdecl)]
    [CustomObfuscation(rename = false)]
    public static extern void CFArrayAppendValue (IntPtr theArray, IntPtr value);
    
    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", CallingConvention = CallingConvention.Cdecl)]
    [CustomObfuscation(rename = false)]
    public static extern CfIndex CFArrayGetCount (IntPtr theArray);
    
    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", CallingConvention = CallingConvention.Cdecl)]
    [CustomObfuscation(rename = false)]
    public static extern IntPtr CFArrayGetValueAtIndex (IntPtr theArray, CfIndex idx);

    /// <summary>
    /// Zero means "not looked up yet". Each getter below fills its field on first access and
    /// returns the cached value afterwards. A lookup that yields zero is retried on the next
    /// access.
    /// </summary>
    private static IntPtr _kCFTypeArrayCallBacks = IntPtr.Zero;
    private static IntPtr _kCFTypeDictionaryKeyCallBacks = IntPtr.Zero;
    private static IntPtr _kCFTypeDictionaryValueCallBacks = IntPtr.Zero;
    private static IntPtr _kCFRunLoopDefaultMode = IntPtr.Zero;

    public static IntPtr ArrayCallBacks {
        get {
            if(_kCFTypeArrayCallBacks == IntPtr.Zero) {
                // The library is opened only long enough to resolve the exported symbol. The
                // finally block closes the handle even when the lookup throws.
                var coreFoundation = NativeDynamicLoader.DlOpen("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", 0);
                // Throws when the library cannot be opened.
                if (coreFoundation == IntPtr.Zero) throw new Exception("Unable to open CoreFoundation");
                try {
                    _kCFTypeArrayCallBacks = NativeDynamicLoader.GetSymbolAddress(coreFoundation, "kCFTypeArrayCallBacks");
                } finally {
                    NativeDynamicLoader.DlClose(coreFoundation);
                }
            }
            return _kCFTypeArrayCallBacks;
        }
    }

    public static IntPtr DictionaryKeyCallBacks {
        get {
            if(_kCFTypeDictionaryKeyCallBacks == IntPtr.Zero) {
                var coreFoundation = NativeDynamicLoader.DlOpen("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", 0);
                try {
                    _kCFTypeDictionaryKeyCallBacks = NativeDynamicLoader.GetSymbolAddress (coreFoundation, "kCFTypeDictionaryKeyCallBacks");
                } finally {
                    NativeDynamicLoader.DlClose(coreFoundation);
                }
            }
            return _kCFTypeDictionaryKeyCallBacks;
        }
    }

    public static IntPtr DictionaryValueCallBacks {
        get {
            if(_kCFTypeDictionaryValueCallBacks == IntPtr.Zero) {
                var coreFoundation = NativeDynamicLoader.DlOpen("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", 0);
                try {
                    _kCFTypeDictionaryValueCallBacks = NativeDynamicLoader.GetSymbolAddress (coreFoundation, "kCFTypeDictionaryValueCallBacks");
                } finally {
                    NativeDynamicLoader.DlClose(coreFoundation);
                }
            }
            return _kCFTypeDictionaryValueCallBacks;
        }
    }
    
    public static IntPtr RunLoopDefaultMode {
        get {
            if(_kCFRunLoopDefaultMode == IntPtr.Zero) {
                // Cached in the same way as the callback tables, but resolved through
                // CoreFoundationSymbols instead of an open, look up and close sequence.
                _kCFRunLoopDefaultMode = (IntPtr)CoreFoundationSymbols.GetSymbol("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", "kCFRunLoopDefaultMode");
            }
            return _kCFRunLoopDefaultMode;
        }
    }

    public static readonly IntPtr Null = IntPtr.Zero;

    /// <summary>
    /// Allocates an int-sized unmanaged buffer and has CFNumberGetValue convert the number into it.
    /// It then reads the result back and frees the buffer.
    /// </summary>
    public static int NumberToInt32(IntPtr number) {
        IntPtr value = System.Runtime.InteropServices.Marshal.AllocHGlobal(Marshal.SizeOf(typeof(int)));
        CoreFoundation.CFNumberGetValue(number, 9, value); // kCFNumberIntType
        int o = Marshal.ReadInt32(value);
        Marshal.FreeHGlobal(value);
        return o;
    }

    /// <summary>
    /// Same steps as NumberToInt32, with an 8-byte buffer and a 64-bit read.
    /// </summary>
    public static long NumberToInt64(IntPtr number) {
        IntPtr value = System.Runtime.InteropServices.Marshal.AllocHGlobal(Marshal.SizeOf(typeof(long)));
        CoreFoundation.CFNumberGetValue(number, 11, value); // kCFNumberLongLongType
        long o = Marshal.ReadInt64(value);
        Marshal.FreeHGlobal(value);
        return o;
    }
}

/// <summary>
/// Most properties cast dictionary entries directly. A missing key throws KeyNotFoundException and
/// a boxed value of another type throws InvalidCastException. Only Cookie guards its key, returning
/// 0 when it is absent.
/// </summary>
internal sealed class HidElement {

    public uint Cookie { 
        get {
            if(!dict.ContainsKey("ElementCookie")) return 0;
            return (uint)dict["ElementCookie"]; 
        }
    }

    public HidUsage Usage {
        get { return _usage; }
    }

    public List<HidElement> Children {
        get { return _children; }
    }

    public string Name { 
        get {
            return(string)dict["Name"];
        }
    }

    public bool HasNullState {
        get {
            return(bool)dict["HasNullState"];
        }
    }

    public bool HasPreferredState {
        get {
            return(bool)dict["HasNullState"];
        }
    }

    public bool IsArray {
        get {
            return(bool)dict["IsArray"];
        }
    }

    public bool IsRelative {
        get {
            return(bool)dict["IsRelative"];
        }
    }

    public bool IsWrapping {
        get {
            return(bool)dict["IsWrapping"];
        }
    }

    public long MaxValue {
        get {

            // The raw "Max" is returned only when the usage is neither in the signed table nor
            // assumed signed. Otherwise the limits computed by CompStatMinMax are returned.
            if(!_isSigned && !_assumedSigned) return(long)dict["Max"];
            return maxLimit;
        }
    }

    public long MinValue {
        get {
            if(!_isSigned && !_assumedSigned) return(long)dict["Min"];
            return minLimit;
        }
    }

    public uint BitSize {
        get {
            return(uint)dict["ReportSize"];
        }
    }

    public IntPtr ElementRef {
        get {
            return _elementRef;
        }
    }

    public bool IsFixedRange {
        get {
            return _isSigned;
        }
    }

    public bool IsUnrangedUsage {
        get {
            return _assumedSigned;
        }
    }

    public HidElement(Dictionary<string, object> dict) {

        this.dict = dict;

        // Both values are truncated to 16 bits when cast to ushort.
        ushort usagePage = (ushort)CollectionTools.GetDictionaryValueSafe<uint>(this.dict, "UsagePage");
        ushort usage = (ushort)CollectionTools.GetDictionaryValueSafe<uint>(this.dict, "Usage");

        _usage = new HidUsage(usagePage, usage);
        // Without an "ElementRefPtr" entry, ElementRef stays IntPtr.Zero.
        if(dict.ContainsKey("ElementRefPtr")) {
            _elementRef = (IntPtr)dict["ElementRefPtr"];
        }

        // Get children elements
        if(this.dict.ContainsKey("Elements")) {
            List<object> children = (List<object>)this.dict["Elements"];
            // Recurses: each child's constructor builds its own "Elements" in turn.
            _children = BuildElements(children);
        } else {
            _children = new List<HidElement>();
        }

        // Setup min/max correctly
        _bitSize = BitSize;
        // ReportSize 8 gives _unsignedMax 256. Sizes of 0 or 32 and above leave it 0, so ApplyWrap
        // then adds nothing.
        if(_bitSize > 0 && _bitSize < 32) {
            _unsignedMax = 1 << (int)_bitSize; // Used to maxLimit unsigned values
        }
        bool assumedSigned;
        // _bitSize must be set first because GetAssumeIsSigned reads it. CompStatMinMax runs while
        // _isSigned and _assumedSigned are still false, so it sees the raw Min and Max from the
        // dictionary.
        if(GetIsSigned(usagePage, usage, out assumedSigned)) {
            CompStatMinMax();
            this._assumedSigned = assumedSigned;
            // A table hit sets _isSigned, while the heuristic sets only _assumedSigned. Either one
            // makes MinValue and MaxValue return the computed limits.
            if(!_assumedSigned) { // it's in our table of known elements
                this._isSigned = true;
            }
        }
    }

    /// <summary>
    /// Every entry must be a Dictionary&lt;string, object&gt;, or the cast throws.
    /// </summary>
    public static List<HidElement> BuildElements(List<object> objs) {
        var result = new List<HidElement>();
        for(int i = 0; i < objs.Count; i++) {
            var e = new HidElement((Dictionary<string, object>)objs[i]);
            result.Add(e);
        }
        return result;
    }

    /// <summary>
    /// Only adjusts values when CompStatMinMax replaced the range. For example, with bitSize 8, -1
    /// becomes -1 + 256 = 255.
    /// </summary>
    public int ApplyWrap(int value) {
        if(_checkedIfSigned && value < 0) {
            value += _unsignedMax;
        }
        return value;
    }

    /// <summary>
    /// Reads every property, so it throws for an element missing any of those keys.
    /// </summary>
    public override string ToString() {
        string o = "";
        o += "DDHidElement:\n" +
        "usagePage = " + Usage.UsagePage.ToString() +
        "\nusage = " + Usage.UsageName +
        "\ncookie = " + Cookie.ToString () +
        "\nname = " + Name +
        "\nhasNullState = " + HasNullState.ToString () +
        "\nhasPreferredState = " + HasPreferredState.ToString () +
        "\nisArray = " + IsArray.ToString () +
        "\nisRelative = " + IsRelative.ToString () +
        "\nisWrapping = " + IsWrapping.ToString () +
        "\nmaxValue = " + MaxValue.ToString () +
        "\nminValue = " + MinValue.ToString () +
        "\nelementRef = " + ElementRef.ToString () +
        "\nbitSize = " + BitSize.ToString () +
        "\nunsignedMax = " + _unsignedMax.ToString () +
        "\n";

        foreach(var child in _children) {
            o += "\n";
            o += child.ToString();
        }

        return o;
    }

    /// <summary>
    /// Returns true with assumedSigned false when the usage is in the signed table. Otherwise it
    /// defers to the heuristic, which returns true only while also setting assumedSigned to true.
    /// </summary>
    private bool GetIsSigned(ushort usagePage, ushort usage, out bool assumedSigned) {
        assumedSigned = false;
        if(HidUsageFilter.IsMinMaxSigned(usagePage, usage)) {
            return true;
        }
        return GetAssumeIsSigned(usagePage, usage, out assumedSigned);
    }

    private bool GetAssumeIsSigned(ushort usagePage, ushort usage, out bool assumedSigned) {
        assumedSigned = false;
        // Elements of one bit, or of size 0, are never treated as signed.
        if(_bitSize <= 1) return false;

        assumedSigned = HidUsageFilter.IsMinMaxLessThanOrEqualToZero(_usage.UsagePage, _usage.Usage);  // More likely a signed number than unsigned if it falls in this area
        return assumedSigned;
    }

    /// <summary>
    /// The range is replaced when Min exceeds Max or spans fewer than 2 steps, such as Min 0 and
    /// Max 1. Sizes 2–31 give 0 to 2^size - 1; for example, bitSize 10 gives 0–1023. Any other size
    /// falls back to 0–65535.
    /// </summary>
    private void CompStatMinMax() {
        if(MinValue > MaxValue || MaxValue - MinValue < 2) {
            if(_bitSize > 1 && _bitSize < 32) {
                int bitMax = 1 << (int)_bitSize;
                this.minLimit = 0;
                this.maxLimit = bitMax - 1;
            } else {
                this.minLimit = 0;
                this.maxLimit = 65535;
            }
            // Flags that the range was synthesized, which turns on wrapping of negative values in
            // ApplyWrap.
            this._checkedIfSigned = true;
        } else {
            // A usable reported range is copied as it is.
            this.minLimit = MinValue;
            this.maxLimit = MaxValue;
        }
    }

    /// <summary>
    /// Orders by usage page, then by usage, returning -1, 0 or 1. This fits
    /// Comparison&lt;HidElement&gt; for List.Sort.
    /// </summary>
    public static int CompareUsage(HidElement a, HidElement b) {
        var aUsage = a.Usage.Usage;
        var aPage = a.Usage.UsagePage;
        var bUsage = b.Usage.Usage;
        var bPage = b.Usage.UsagePage;
        if(aPage < bPage)
            return -1;
        else if(aPage > bPage)
            return 1;
        else {
            if(aUsage < bUsage)
                return -1;
            else if(aUsage > bUsage)
                return 1;
            else return 0;
        }
    }

    #region Private Fields

    Dictionary<string, object> dict;

    HidUsage _usage;

    List<HidElement> _children;

    IntPtr _elementRef;

    /// <summary>
    /// Assigned only in the constructor.
    /// </summary>
    readonly bool _isSigned;
    readonly bool _assumedSigned;
    long minLimit;
    long maxLimit;
    bool _checkedIfSigned;
    /// <summary>
    /// 2^bitSize for sizes 1–31, otherwise 0.
    /// </summary>
    int _unsignedMax;
    uint _bitSize;

    #endregion
}

/// <summary>
/// HidValue is a mutable struct. Release clears valueRef only on the instance it is called on, so a
/// copy made earlier still holds the old reference.
/// </summary>
internal struct HidValue {

    public void Initialize(IntPtr valueRef) {

        this.valueRef = valueRef;
        resultValue = 0;

        // A zero reference leaves both the stored reference and resultValue at zero.
        if(valueRef == IntPtr.Zero)
            return;

        // Element swallows native failures and returns zero, which skips the lookup below.
        IntPtr element = Element;

        if(element != IntPtr.Zero) {
            try {
                // Exceptions are swallowed, leaving resultValue at 0, the same as "no element".
                resultValue = HidNativeApi.GetElementCookieObject(element).Value;
            } catch {}
        }
    }
    
    public void Release() {
        if(valueRef != IntPtr.Zero) {
            try {
                CoreFoundation.CFRelease(valueRef);
            } catch {}
            // Cleared so that a repeated Release does not call CFRelease twice on the same
            // reference.
            valueRef = IntPtr.Zero;
        }
    }

    public uint ElementRefId {
        get { return resultValue; }
    }
    
    public int IntegerValue {
        get {
            try {
                // The native integer is narrowed to int. Any exception yields 0, which cannot be
                // told apart from a genuine zero reading.
                return (int)HidNativeApi.IOHIDValueGetIntegerValue (valueRef);
            } catch {
                return 0;
            }
        }
    }
    
    public IntPtr Element {
        get {
            try {
                return HidNativeApi.IOHIDValueGetElement(valueRef);
            } catch {
                return IntPtr.Zero;
            }
        }
    }

    #region Private Fields

    IntPtr valueRef;    
    uint resultValue;
    
    #endregion
}
