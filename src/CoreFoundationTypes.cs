/*
 * Wraps CoreFoundation interop: P/Invoke declarations, pointer-sized index and range structs, and
 * a disposable class that owns a CFString built from a managed string and can copy any CFString
 * back into a managed string. CfIndex and CfRange store their fields as IntPtr, so their size
 * follows the native pointer width and matches CoreFoundation's signed long index type. The static
 * constructor of CoreFoundationTypes resolves a data symbol through the dynamic loader and then
 * closes the library handle again.
 */
using System;
using System.Runtime.InteropServices;

#pragma warning disable 1591

internal class CoreFoundationTypes {
    private static readonly IntPtr CoreFoundation_kCFTypeArrayCallBacks;

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFArrayGetTypeID")]
    public static extern int CFArrayGetTypeID();

    /// <summary>
    /// If dlopen fails, the field stays IntPtr.Zero; the finally block closes the handle even if
    /// the symbol lookup throws.
    /// </summary>
    static CoreFoundationTypes() {
        IntPtr dlh = NativeDynamicLoader.DlOpen("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", 0);
        if(dlh == IntPtr.Zero)
            return;
        try {
            CoreFoundation_kCFTypeArrayCallBacks = NativeDynamicLoader.GetSymbolAddress(dlh, "kCFTypeArrayCallBacks");
        } finally {
            NativeDynamicLoader.DlClose(dlh);
        }
    }
}

[StructLayout(LayoutKind.Sequential)]
internal struct CfIndex {
    IntPtr value;
    CfIndex(IntPtr value) { this.value = value; }
    /// <summary>
    /// Conversions to int use ToInt32, which throws OverflowException when a 64-bit value does not
    /// fit in 32 bits.
    /// </summary>
    public static implicit operator int(CfIndex v) { return v.value.ToInt32(); }
    public static CfIndex FromInt(int v) { return new CfIndex(new IntPtr(v)); }
    public static int ToInt(CfIndex v) { return v.IntValue; }
    public static implicit operator long(CfIndex v) { return v.value.ToInt64(); }
    public int IntValue { get { return value.ToInt32(); } }
    public long LongValue { get { return value.ToInt64(); } }
}

[StructLayout(LayoutKind.Sequential)]
internal struct CfRange {
    /// <summary>
    /// The int overload widens both values and delegates to the long constructor.
    /// </summary>
    public CfRange(int l, int len) : this((long)l, (long)len) {
    }

    public CfRange(long l, long len) {
        location = new IntPtr(l);
        length = new IntPtr(len);
    }
    public override string ToString() {
        return string.Format("CFRange [Location: {0} Length: {1}]", location, length);
    }
    IntPtr location;
    IntPtr length;
}

/// <summary>
/// Creates its CFString at construction and releases it through Dispose or the finalizer;
/// ReleaseHandle zeroes the handle, so a second call releases nothing.
/// </summary>
internal class CFKeyResolver : IDisposable, ICfHandle {
    string unicodeString;
    IntPtr handle;
    bool disposed;

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFStringCreateWithCharacters", CharSet = CharSet.Unicode)]
    static extern IntPtr CoreFoundation_CFStringCreateWithCharacters(IntPtr alloc, string str, int length);

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFStringGetLength", CharSet = CharSet.Unicode)]
    static extern int CoreFoundation_CFStringGetLength(IntPtr th);

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFStringGetCharactersPtr", CharSet = CharSet.Unicode)]
    static extern IntPtr CoreFoundation_CFStringGetCharactersPtr(IntPtr theString);

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFStringGetCharacters", CharSet = CharSet.Unicode)]
    static extern IntPtr CoreFoundation_CFStringGetCharacters(IntPtr th, CfRange range, IntPtr buffer);

    [DllImport("/System/Library/Frameworks/ApplicationServices.framework/Frameworks/CoreText.framework/CoreText", EntryPoint = "CFStringGetTypeID")]
    public static extern int CFStringGetTypeID();

    public CFKeyResolver(string str) {
        if(str == null) throw new ArgumentNullException("str");
        // A zero allocator selects the default allocator, and the length is counted in UTF-16
        // units, which matches string.Length.
        handle = CoreFoundation_CFStringCreateWithCharacters(IntPtr.Zero, str, str.Length);
        unicodeString = str;
    }

    ~CFKeyResolver() {
        ReleaseHandle(false);
    }

    public IntPtr Handle {
        get { return handle; }
    }

    public bool IsDisposed { get { return disposed; } }

    public void Dispose() {
        ReleaseHandle(true);
        System.GC.SuppressFinalize(this);
    }

    public virtual void ReleaseHandle(bool disposing) {
        unicodeString = null;
        if(handle != IntPtr.Zero) {
            CoreFoundation.CFRelease(handle);
            handle = IntPtr.Zero;
        }
        disposed = true;
    }

    /// <summary>
    /// Uses the string's internal UTF-16 buffer when CFStringGetCharactersPtr exposes one;
    /// otherwise it copies the full range into a temporary unmanaged buffer of length*2 bytes. For
    /// example, a 5-character string with no direct pointer gets a 10-byte buffer, its contents are
    /// copied into a char array, and the buffer is freed before returning. An empty string yields
    /// string.Empty.
    /// </summary>
    internal static string CopyToString(IntPtr s) {
        if(s == IntPtr.Zero)
            return null;

        string ret;

        int length = CoreFoundation_CFStringGetLength(s);
        IntPtr chars = CoreFoundation_CFStringGetCharactersPtr(s);
        IntPtr ptr = IntPtr.Zero;
        if(chars == IntPtr.Zero) {
            CfRange range = new CfRange(0, length);
            ptr = Marshal.AllocCoTaskMem(length * 2);
            CoreFoundation_CFStringGetCharacters(s, range, ptr);
        }
        IntPtr source = chars != IntPtr.Zero ? chars : ptr;
        if(source != IntPtr.Zero && length > 0) {
            char[] buf = new char[length];
            Marshal.Copy(source, buf, 0, length);
            ret = new string(buf, 0, length);
        } else
            ret = string.Empty;
        if(ptr != IntPtr.Zero)
            Marshal.FreeCoTaskMem(ptr);
        return ret;
    }

    public static IntPtr ToHandle(CFKeyResolver value) {
        return value.handle;
    }

    /// <summary>
    /// Returns the cached managed string while it exists; after release the handle is zero, so
    /// CopyToString returns null.
    /// </summary>
    public override string ToString() {
        if(unicodeString != null)
            return unicodeString;
        return CopyToString(handle);
    }
}

#pragma warning restore 1591
