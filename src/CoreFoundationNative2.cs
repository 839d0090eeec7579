/*
 * Wraps CoreFoundation for P/Invoke callers: the DllImport entries reach CF objects through raw
 * IntPtr handles, and the helpers read values out of them. Four lazily cached properties look up
 * exported framework globals once and keep them in static fields, which callers pass back into CF
 * create and run-loop functions. A handle returned by a Create or Retain call is owned by the
 * caller and must be balanced by CFRelease. The Get helpers copy a CFNumber through a small
 * unmanaged scratch buffer into a managed integer.
 */
using System;
using System.Runtime.InteropServices;
using Rewired;

#region CoreFoundation

/// <summary>
/// Base native calls to CoreFoundation.
/// </summary>
internal static class CoreFoundationNative2 {

	/// <summary>
	/// Zero means "not looked up yet". A failed lookup leaves the field zero, so the next access
	/// tries again.
	/// </summary>
	static IntPtr _kCFTypeArrayCallbacks;
	static IntPtr _kCFTypeDictionaryKeyCallbacks;
	static IntPtr _kCFTypeDictionaryValueCallbacks;
	static IntPtr _kCFRunLoopDefaultMode;

	/// <summary>
	/// Lets callers compare CF handles against a named null instead of IntPtr.Zero.
	/// </summary>
	public static readonly IntPtr NullHandle = IntPtr.Zero;

	/// <summary>
	/// The numeric values match CoreFoundation's CFNumberType constants, because they are passed to
	/// CFNumberCreate and CFNumberGetValue as plain ints.
	/// </summary>
	public enum NumberType : int {
		SInt8 = 1,
		SInt16 = 2,
		SInt32 = 3,
		SInt64 = 4,
		Float32 = 5,
		Float64 = 6,
		CharValue = 7,
		ShortValue = 8,
		IntValue = 9,
		LongValue = 10,
		LongLongValue = 11,
		FloatValue = 12,
		DoubleValue = 13,
		IndexSized = 14,
		/// <summary>
		/// Has the same value, 14, as IndexSized, so the two names are interchangeable and a cast
		/// back from 14 cannot tell them apart.
		/// </summary>
		PointerSized = 14,
	}

	/// <summary>
	/// dlsym returns the address of the exported callbacks struct itself. That address is what
	/// CFArrayCreateMutable expects, so it is not dereferenced.
	/// </summary>
	public static IntPtr TypeArrayCallBacks {
		get {
			if(_kCFTypeArrayCallbacks == IntPtr.Zero) {
				IntPtr hndl = NativeLibrary.dlopen("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", 0);
				if(hndl == IntPtr.Zero) throw new Exception("Unable to open CoreFoundation");
				try {
					// The symbol address is cached after dlclose. The framework stays mapped by
					// the process, so the address stays usable.
					_kCFTypeArrayCallbacks = NativeLibrary.dlsym(hndl, "kCFTypeArrayCallBacks");
				} finally {
					NativeLibrary.dlclose(hndl);
				}
			}
			return _kCFTypeArrayCallbacks;
		}
	}

	/// <summary>
	/// The address of the key callbacks struct, meant as the keyCallBacks argument of
	/// CFDictionaryCreateMutable.
	/// </summary>
	public static IntPtr DictionaryKeyCallBacks {
		get {
			if(_kCFTypeDictionaryKeyCallbacks == IntPtr.Zero) {
				IntPtr hndl = NativeLibrary.dlopen("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", 0);
				try {
					_kCFTypeDictionaryKeyCallbacks = NativeLibrary.dlsym(hndl, "kCFTypeDictionaryKeyCallBacks");
				} finally {
					NativeLibrary.dlclose(hndl);
				}
			}
			return _kCFTypeDictionaryKeyCallbacks;
		}
	}

	/// <summary>
	/// The value-side counterpart of DictionaryKeyCallBacks, cached the same way and passed as
	/// valueCallBacks.
	/// </summary>
	public static IntPtr DictionaryValueCallBacks {
		get {
			if(_kCFTypeDictionaryValueCallbacks == IntPtr.Zero) {
				IntPtr hndl = NativeLibrary.dlopen("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", 0);
				try {
					_kCFTypeDictionaryValueCallbacks = NativeLibrary.dlsym(hndl, "kCFTypeDictionaryValueCallBacks");
				} finally {
					NativeLibrary.dlclose(hndl);
				}
			}
			return _kCFTypeDictionaryValueCallbacks;
		}
	}

	/// <summary>
	/// Unlike the callback properties, the exported symbol here is a variable holding a
	/// CFStringRef, so the address is dereferenced once to get the mode string object.
	/// </summary>
	public static IntPtr DefaultRunLoopMode {
		get {
			if(_kCFRunLoopDefaultMode == IntPtr.Zero) {
				IntPtr modeAddr = (IntPtr)NativeLibraryLoader.LoadNativeFunction("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", "kCFRunLoopDefaultMode");
				// If the symbol is not found, the field stays zero and zero is returned to the
				// caller.
				if(modeAddr != IntPtr.Zero) _kCFRunLoopDefaultMode = Marshal.ReadIntPtr(modeAddr);
			}
			return _kCFRunLoopDefaultMode;
		}
	}

	/// <summary>
	/// Returns a value that identifies an opaque type. Opaque types support Core Foundation abstraction and polymorphism.
	/// </summary>
	/// <param name="cf">The Core Foundation object to examine.</param>
	/// <returns>A value of type CFTypeID that identifies the opaque type to which cf belongs.</returns>
	[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", CallingConvention = CallingConvention.Cdecl, EntryPoint = "CFGetTypeID")]
	[CustomObfuscation(rename = false)]
	public static extern CFTypeId CFGetTypeID(IntPtr cf);

	/// <summary>
	/// Drops one reference. Pair each CFRetain, and each handle from a Create call, with exactly
	/// one release.
	/// </summary>
	[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", CallingConvention = CallingConvention.Cdecl, EntryPoint = "CFRelease")]
	[CustomObfuscation(rename = false)]
	public static extern void CFRelease(IntPtr cf);

	/// <summary>
	/// Adds a reference and returns the same handle, so the result can be stored directly as the
	/// owned pointer.
	/// </summary>
	[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", CallingConvention = CallingConvention.Cdecl, EntryPoint = "CFRetain")]
	[CustomObfuscation(rename = false)]
	public static extern IntPtr CFRetain(IntPtr cf);

	#region CFNumber

	/// <summary>
	/// Asks CoreFoundation to convert the number to a C int in a 4-byte unmanaged buffer, reads the
	/// buffer, then frees it. For example, a CFNumber holding 300 as SInt64 yields 300. The bool
	/// result of CFNumberGetValue, which reports a lossy conversion, is not checked.
	/// </summary>
	public static int GetIntValue(IntPtr a) {
		IntPtr v = System.Runtime.InteropServices.Marshal.AllocHGlobal(4);
		CFNumberGetValue(a, (int)NumberType.IntValue, v);
		int val = Marshal.ReadInt32(v);
		Marshal.FreeHGlobal(v);
		return val;
	}

	/// <summary>
	/// Reads the same 32-bit C int as GetIntValue and reinterprets its bits as unsigned, so a
	/// stored -1 comes back as 4294967295.
	/// </summary>
	public static uint GetUIntValue(IntPtr a) {
		IntPtr v = System.Runtime.InteropServices.Marshal.AllocHGlobal(4);
		CFNumberGetValue(a, (int)NumberType.IntValue, v);
		uint val = (uint)Marshal.ReadInt32(v);
		Marshal.FreeHGlobal(v);
		return val;
	}

	/// <summary>
	/// Uses an 8-byte buffer with the long long conversion, so values beyond the 32-bit range are
	/// kept whole.
	/// </summary>
	public static long GetLongValue(IntPtr a) {
		IntPtr v = System.Runtime.InteropServices.Marshal.AllocHGlobal(8);
		CFNumberGetValue(a, (int)NumberType.LongLongValue, v);
		long val = Marshal.ReadInt64(v);
		Marshal.FreeHGlobal(v);
		return val;
	}

	/// <summary>
	/// Compare against CFGetTypeID of a handle to confirm the handle is a CFNumber before calling
	/// the Get helpers.
	/// </summary>
	[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", CallingConvention = CallingConvention.Cdecl, EntryPoint = "CFNumberGetTypeID")]
	[CustomObfuscation(rename = false)]
	public static extern CFTypeId CFNumberGetTypeID();

	/// <summary>
	/// valuePtr must point to memory of the size implied by theType. The returned number is owned
	/// by the caller.
	/// </summary>
	[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", CallingConvention = CallingConvention.Cdecl, EntryPoint = "CFNumberCreate")]
	[CustomObfuscation(rename = false)]
	public static extern IntPtr CFNumberCreate(IntPtr allocator, int theType/*NumberType*/, IntPtr valuePtr);

	/// <summary>
	/// Writes the converted value to valuePtr. It returns false when the conversion lost precision
	/// or range.
	/// </summary>
	[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", CallingConvention = CallingConvention.Cdecl, EntryPoint = "CFNumberGetValue")]
	[CustomObfuscation(rename = false)]
	public static extern bool CFNumberGetValue(IntPtr number, int theType/*NumberType*/, IntPtr valuePtr);

	/// <summary>
	/// Returns the storage size in bytes of the number's current representation, which can differ
	/// from the size requested in a later CFNumberGetValue.
	/// </summary>
	[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", CallingConvention = CallingConvention.Cdecl, EntryPoint = "CFNumberGetByteSize")]
	[CustomObfuscation(rename = false)]
	public static extern ArrayIndex CFNumberGetByteSize(IntPtr number);
	#endregion

	#region CFBoolean

	/// <summary>
	/// Used with CFGetTypeID to tell CFBoolean handles apart from CFNumber ones.
	/// </summary>
	[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", CallingConvention = CallingConvention.Cdecl, EntryPoint = "CFBooleanGetTypeID")]
	[CustomObfuscation(rename = false)]
	public static extern CFTypeId CFBooleanGetTypeID();

	#endregion

	#region CFRunLoop

	[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", CallingConvention = CallingConvention.Cdecl, EntryPoint = "CFRunLoopGetTypeID")]
	[CustomObfuscation(rename = false)]
	public static extern CFTypeId CFRunLoopGetTypeID();

	/// <summary>
	/// Returns the run loop of the calling thread, without transferring ownership.
	/// </summary>
	[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", CallingConvention = CallingConvention.Cdecl, EntryPoint = "CFRunLoopGetCurrent")]
	[CustomObfuscation(rename = false)]
	public static extern IntPtr CFRunLoopGetCurrent();

	/// <summary>
	/// mode must be the same mode the source was added with, for example DefaultRunLoopMode.
	/// </summary>
	[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", CallingConvention = CallingConvention.Cdecl, EntryPoint = "CFRunLoopRemoveSource")]
	[CustomObfuscation(rename = false)]
	public static extern void CFRunLoopRemoveSource(IntPtr rl, IntPtr source, IntPtr mode);

	#endregion

	#region CFDictionary

	/// <summary>
	/// A capacity of 0 leaves the size unbounded. Pass DictionaryKeyCallBacks and
	/// DictionaryValueCallBacks so that keys and values are retained and released as CF objects.
	/// </summary>
	[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", CallingConvention = CallingConvention.Cdecl, EntryPoint = "CFDictionaryCreateMutable")]
	[CustomObfuscation(rename = false)]
	public static extern IntPtr CFDictionaryCreateMutable(IntPtr allocator, ArrayIndex capacity, IntPtr keyCallBacks, IntPtr valueCallBacks);

	/// <summary>
	/// Use this count to size the arrays handed to CFDictionaryGetKeysAndValues.
	/// </summary>
	[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", CallingConvention = CallingConvention.Cdecl, EntryPoint = "CFDictionaryGetCount")]
	[CustomObfuscation(rename = false)]
	public static extern ArrayIndex CFDictionaryGetCount(IntPtr theDict);

	[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", CallingConvention = CallingConvention.Cdecl, EntryPoint = "CFDictionaryContainsKey")]
	[CustomObfuscation(rename = false)]
	public static extern bool CFDictionaryContainsKey(IntPtr theDict, IntPtr key);

	[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", CallingConvention = CallingConvention.Cdecl, EntryPoint = "CFDictionaryContainsValue")]
	[CustomObfuscation(rename = false)]
	public static extern bool CFDictionaryContainsValue(IntPtr theDict, IntPtr key);

	/// <summary>
	/// Returns a borrowed pointer that the dictionary still owns, or zero when the key is absent.
	/// </summary>
	[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", CallingConvention = CallingConvention.Cdecl, EntryPoint = "CFDictionaryGetValue")]
	[CustomObfuscation(rename = false)]
	public static extern IntPtr CFDictionaryGetValue(IntPtr theDict, IntPtr key);

	/// <summary>
	/// With the CF type callbacks the dictionary retains key and value, and a matching existing key
	/// has its value replaced.
	/// </summary>
	[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", CallingConvention = CallingConvention.Cdecl, EntryPoint = "CFDictionarySetValue")]
	[CustomObfuscation(rename = false)]
	public static extern void CFDictionarySetValue(IntPtr theDict, IntPtr key, IntPtr value);

	/// <summary>
	/// Both arrays must hold at least CFDictionaryGetCount entries. CoreFoundation fills them in
	/// matching order, and the pointers are borrowed from the dictionary.
	/// </summary>
	[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", CallingConvention = CallingConvention.Cdecl, EntryPoint = "CFDictionaryGetKeysAndValues")]
	[CustomObfuscation(rename = false)]
	public static extern void CFDictionaryGetKeysAndValues(IntPtr theDict, [Out] IntPtr[] keys, [Out] IntPtr[] values);

	#endregion

	#region CFArray

	/// <summary>
	/// Pass TypeArrayCallBacks so that appended CF objects are retained by the array.
	/// </summary>
	[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", CallingConvention = CallingConvention.Cdecl, EntryPoint = "CFArrayCreateMutable")]
	[CustomObfuscation(rename = false)]
	public static extern IntPtr CFArrayCreateMutable(IntPtr allocator, ArrayIndex capacity, IntPtr callbacks);

	[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", CallingConvention = CallingConvention.Cdecl, EntryPoint = "CFArrayAppendValue")]
	[CustomObfuscation(rename = false)]
	public static extern void CFArrayAppendValue(IntPtr theArray, IntPtr value);

	[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", CallingConvention = CallingConvention.Cdecl, EntryPoint = "CFArrayGetCount")]
	[CustomObfuscation(rename = false)]
	public static extern ArrayIndex CFArrayGetCount(IntPtr theArray);

	/// <summary>
	/// idx must be within 0 to CFArrayGetCount minus 1. The returned pointer is borrowed.
	/// </summary>
	[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", CallingConvention = CallingConvention.Cdecl, EntryPoint = "CFArrayGetValueAtIndex")]
	[CustomObfuscation(rename = false)]
	public static extern IntPtr CFArrayGetValueAtIndex(IntPtr theArray, ArrayIndex idx);

	#endregion

	#region CFSet

	/// <summary>
	/// Returns the number of members in a CFSet handle.
	/// </summary>
	[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", CallingConvention = CallingConvention.Cdecl, EntryPoint = "CFSetGetCount")]
	[CustomObfuscation(rename = false)]
	public static extern ArrayIndex CFSetGetCount(IntPtr theSet);

	#endregion
}
#endregion
