using System;
using System.Runtime.InteropServices;

///<summary>
/// Provides support for CFArray related functions.
///</summary>
internal class CFArrayHandle : IDisposable, INativeHandle {

    #region Variables

    // The internal, already retained, native pointer
    internal IntPtr handle;

    // CFType pointers and setup pointers
    private static readonly IntPtr kCFTypeArrayCallBacks;

    #endregion

    #region Imports

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
    public static extern Int32 CFArrayGetTypeID();

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
    private static extern IntPtr CFArrayCreate(IntPtr allocator, IntPtr values, CFIndex numValues, IntPtr callBacks);

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
    private static extern IntPtr CFArrayGetValueAtIndex(IntPtr theArray, IntPtr idx);

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
    private static extern CFIndex CFArrayGetCount(IntPtr theArray);

    #endregion

    #region Constructors

    ///<summary>
    /// Create the CFArray but add retain to pointer.
    ///</summary>
    internal CFArrayHandle(IntPtr handle) : this(handle, false) { }

    ///<summary>
    /// Create the CFArray.
    ///</summary>
    [Preserve(AllMembers = true)]
    internal CFArrayHandle(IntPtr handle, Boolean already_retained) {
        // A zero handle is rejected so that Count and GetValueAtIndex never run on null.
        if (handle == IntPtr.Zero)
            throw new ArgumentNullException("handle");

        this.handle = handle;
        // When already_retained is false, a retain is taken here to balance the single CFRelease
        // in ReleaseHandle.
        if (!already_retained)
            CoreFoundationMemory.CFRetain(handle);
    }

    #endregion

    ///<summary>
    /// Returns a IntPtr for this object.
    ///</summary>
    [System.Runtime.CompilerServices.SpecialName()]
    public IntPtr GetHandle() { return handle; }

    #region Destructor/Finalizer/Dispose

    ///<summary>
    /// Object destruction; call Dispose to release resources and suppress finalizing.
    ///</summary>
    ~CFArrayHandle() {
        ReleaseHandle(false);
    }

    ///<summary>
    /// Explicit object clean-up via Dispose/IDisposable pattern.
    ///</summary>
    public void Dispose() {
        ReleaseHandle(true);
        GC.SuppressFinalize(this);
    }

    ///<summary>
    /// Releases the retained pointer.
    ///</summary>
    protected virtual void ReleaseHandle(Boolean disposing) {
        // The handle is set to zero after release, so Dispose followed by the finalizer, or a
        // second Dispose, releases only once.
        if (handle != IntPtr.Zero) {
            CoreFoundationMemory.CFRelease(handle);
            handle = IntPtr.Zero;
        }
    }
    #endregion

    #region Initialization

    static CFArrayHandle() {

        // get handle for frameworks
        IntPtr handle_CoreFramework = NativeLibrary.dlopen("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", 0);
        // If the framework cannot be opened, kCFTypeArrayCallBacks stays IntPtr.Zero.
        if (handle_CoreFramework == IntPtr.Zero)
            return;

        // get pointers for constants
        try {
            // GetSymbol keeps the symbol's address and does not dereference it, which is the form
            // CFArrayCreate expects for callbacks.
            kCFTypeArrayCallBacks = NativeLibrary.GetSymbol(handle_CoreFramework, "kCFTypeArrayCallBacks");
        } finally {
            // The library is closed even if the lookup throws. The address stays usable because
            // the framework remains loaded in the process.
            NativeLibrary.dlclose(handle_CoreFramework);
        }
    }

    #endregion

    #region Getters/Setters

    public Int32 Count {
        get { return CFArrayGetCount(handle); }
    }

    #endregion

    #region Functions

    public IntPtr GetValueAtIndex(Int32 index) {
        return CFArrayGetValueAtIndex(handle, new IntPtr(index));
    }

    ///<summary>
    /// Returns the number of elements in the specified array.
    ///</summary>
    public static Int32 GetCount(IntPtr array) {
        return CFArrayGetCount(array);
    }

    #endregion
}
