/*
 * Binds IOKit C functions for finding registry services and reading their properties. A caller
 * builds a matching dictionary with IOServiceMatching and hands it to
 * IOServiceGetMatchingServices, which takes ownership of the dictionary and returns an iterator.
 * The caller then calls IOIteratorNext until it returns zero. Each returned object, and the
 * iterator itself, carries a retain that IOObjectRelease must drop. The int results are
 * kern_return_t codes, where zero means success.
 */
using System;
using System.Runtime.InteropServices;
using Rewired;

#region Interface

/// <summary>
/// All members are static extern entry points, and objects pass as raw IntPtr handles that nothing
/// releases automatically.
/// </summary>
internal static class IOKitNative {

	/// <summary>
	/// Absolute path to the IOKit binary, and every import below loads from it.
	/// </summary>
	public const string IOKitFramework = "/System/Library/Frameworks/IOKit.framework/IOKit";

	/// <summary>
	/// Adds one retain, which a later IOObjectRelease must balance.
	/// </summary>
	[DllImport (IOKitFramework, CallingConvention = CallingConvention.Cdecl)] 
	[CustomObfuscation(rename=false)] 
	public static extern int IOObjectRetain (IntPtr obj);
	
	/// <summary>
	/// Drops one retain; releasing more times than retained can free the object while other code
	/// still holds its handle.
	/// </summary>
	[DllImport (IOKitFramework, CallingConvention = CallingConvention.Cdecl)] 
    [CustomObfuscation(rename=false)] 
	public static extern int IOObjectRelease (IntPtr obj);


    // CFDictionaryRef IOServiceMatching(const char *name);
	[DllImport (IOKitFramework, CallingConvention = CallingConvention.Cdecl)] 
    [CustomObfuscation(rename=false)] 
	public static extern IntPtr IOServiceMatching ([MarshalAs (UnmanagedType.LPStr)] string c_StringName);


    /*kern_return_t IOServiceGetMatchingServices(  mach_port_t masterPort, CFDictionaryRef  matching CF_RELEASES_ARGUMENT, io_iterator_t *existing );*/
	[DllImport (IOKitFramework, CallingConvention = CallingConvention.Cdecl)]  
    [CustomObfuscation(rename=false)] 
	public static extern int IOServiceGetMatchingServices ([In]IntPtr masterPort, [In]IntPtr matching, out IntPtr existing);
	
	// IOIteratorNext (io_iterator_t iterator)
	[DllImport (IOKitFramework, CallingConvention = CallingConvention.Cdecl)] 
    [CustomObfuscation(rename=false)] 
	public static extern IntPtr IOIteratorNext (IntPtr iterator);
	
			
	// IORegistryEntryCreateCFProperty ( io_registry_entry_t entry, CFStringRef key, CFAllocatorRef allocator, IOOptionBits options );
    [DllImport (IOKitFramework, CallingConvention = CallingConvention.Cdecl)]  
    [CustomObfuscation(rename=false)] 
	public static extern IntPtr IORegistryEntryCreateCFProperty (IntPtr  entry, IntPtr key, IntPtr allocator, uint  options);


    // IORegistryEntryCreateCFProperties( io_registry_entry_t entry, CFMutableDictionaryRef *properties, CFAllocatorRef allocator, IOOptionBits options );

	[DllImport (IOKitFramework, CallingConvention = CallingConvention.Cdecl)]
    [CustomObfuscation(rename=false)] 
	public static extern int IORegistryEntryCreateCFProperties (IntPtr entry, out IntPtr properties, IntPtr allocator, uint options);


	// IORegistryEntryGetRegistryEntryID(io_registry_entry_t entry, uint64_t *entryID)
	[DllImport (IOKitFramework, CallingConvention = CallingConvention.Cdecl)]
    [CustomObfuscation(rename=false)] 
	public static extern int IORegistryEntryGetRegistryEntryID (IntPtr entry, ref ulong  entryID);

    /* -- other -- */
    [DllImport (IOKitFramework, CallingConvention = CallingConvention.Cdecl)]
    [CustomObfuscation(rename=false)] 
    public static extern uint		IOObjectGetKernelRetainCount(IntPtr @object);

    /// <summary>
    /// Returns a retain count, which helps check that retains and releases balance.
    /// </summary>
    [DllImport (IOKitFramework, CallingConvention = CallingConvention.Cdecl)]
    [CustomObfuscation(rename=false)] 
    public static extern uint		IOObjectGetUserRetainCount(IntPtr @object);

    /// <summary>
    /// Returns the object's overall retain count, read the same way as the two counts above.
    /// </summary>
    [DllImport (IOKitFramework, CallingConvention = CallingConvention.Cdecl)]
    [CustomObfuscation(rename=false)] 
    public static extern uint		IOObjectGetRetainCount(IntPtr @object);

    /// <summary>
    /// className is marshalled as a null-terminated ANSI string, and the result says whether the
    /// object is of that IOKit class or a subclass of it.
    /// </summary>
    [DllImport (IOKitFramework, CallingConvention = CallingConvention.Cdecl)]
    [CustomObfuscation(rename=false)] 
    public static extern bool		IOObjectConformsTo(IntPtr @object, [MarshalAs (UnmanagedType.LPStr)] string className );


}



#endregion Interface
