/*
 * Reads values out of Core Foundation dictionaries, numbers, booleans, strings and arrays that are
 * held as native pointers, and turns them into .NET values. The Add* methods check for the key
 * with CFDictionaryContainsKey, then either store the matching Get* result in a managed dictionary
 * under a caller-chosen name or, if asked, store a zero-like default. The Get* methods look the
 * key up with CFDictionaryGetValue and throw on a missing key unless throwIfMissing is false. The
 * standalone converters (NumberToUInt, NumberToLong, BooleanValue, StringValue) never throw; on a
 * zero pointer or a wrong CF type ID they return 0, false or an empty string.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

internal static class CoreFoundationDictionaryHelpers
{
	/// <summary>
	/// Native CFBooleanGetValue returns a one-byte C boolean, so the result is marshalled as I1.
	/// </summary>
	[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
	[return: MarshalAs(UnmanagedType.I1)]
	private static extern bool CFBooleanGetValue(nint boolean);

	/// <summary>
	/// Dictionary.Add throws ArgumentException if name is already in values, so each name can be
	/// added only once per dictionary. When the key is absent and addDefaultIfMissing is false,
	/// values is left unchanged.
	/// </summary>
	public static void AddUIntValue(Dictionary<string, object> values, nint dictionary, string name, CfString key, bool addDefaultIfMissing = false)
	{
		// An empty name, a zero dictionary pointer and a key wrapping a zero pointer are all
		// rejected with the same ArgumentNullException, which names no parameter.
		if (values == null || name == null || name == string.Empty || dictionary == System.IntPtr.Zero || key == null || (nint)key == System.IntPtr.Zero)
		{
			throw new System.ArgumentNullException();
		}
		if (CoreFoundationNative.CFDictionaryContainsKey(dictionary, (nint)key))
		{
			values.Add(name, GetUIntValue(dictionary, key, true));
		}
		else if (addDefaultIfMissing)
		{
			values.Add(name, 0u);
		}
	}

	public static void AddLongValue(Dictionary<string, object> values, nint dictionary, string name, CfString key, bool addDefaultIfMissing = false)
	{
		if (values == null || name == null || name == string.Empty || dictionary == System.IntPtr.Zero || key == null || (nint)key == System.IntPtr.Zero)
		{
			throw new System.ArgumentNullException();
		}
		if (CoreFoundationNative.CFDictionaryContainsKey(dictionary, (nint)key))
		{
			values.Add(name, GetLongValue(dictionary, key, true));
		}
		else if (addDefaultIfMissing)
		{
			values.Add(name, 0L);
		}
	}

	public static void AddBoolValue(Dictionary<string, object> values, nint dictionary, string name, CfString key, bool addDefaultIfMissing = false)
	{
		if (values == null || name == null || name == string.Empty || dictionary == System.IntPtr.Zero || key == null || (nint)key == System.IntPtr.Zero)
		{
			throw new System.ArgumentNullException();
		}
		if (CoreFoundationNative.CFDictionaryContainsKey(dictionary, (nint)key))
		{
			values.Add(name, GetBoolValue(dictionary, key, true));
		}
		else if (addDefaultIfMissing)
		{
			values.Add(name, false);
		}
	}

	public static void AddPointerValue(Dictionary<string, object> values, nint dictionary, string name, CfString key, bool addDefaultIfMissing = false)
	{
		if (values == null || name == null || name == string.Empty || dictionary == System.IntPtr.Zero || key == null || (nint)key == System.IntPtr.Zero)
		{
			throw new System.ArgumentNullException();
		}
		if (CoreFoundationNative.CFDictionaryContainsKey(dictionary, (nint)key))
		{
			values.Add(name, GetPointerValue(dictionary, key, true));
		}
		else if (addDefaultIfMissing)
		{
			values.Add(name, System.IntPtr.Zero);
		}
	}

	public static void AddStringValue(Dictionary<string, object> values, nint dictionary, string name, CfString key, bool addDefaultIfMissing = false)
	{
		if (values == null || name == null || name == string.Empty || dictionary == System.IntPtr.Zero || key == null || (nint)key == System.IntPtr.Zero)
		{
			throw new System.ArgumentNullException();
		}
		if (CoreFoundationNative.CFDictionaryContainsKey(dictionary, (nint)key))
		{
			values.Add(name, GetStringValue(dictionary, key, true));
		}
		else if (addDefaultIfMissing)
		{
			values.Add(name, string.Empty);
		}
	}

	public static uint GetUIntValue(nint dictionary, CfString key, bool throwIfMissing = true)
	{
		if (dictionary == System.IntPtr.Zero || key == null || (nint)key == System.IntPtr.Zero)
		{
			throw new System.ArgumentNullException();
		}
		nint value = CoreFoundationNative.CFDictionaryGetValue(dictionary, (nint)key);
		// Only a missing key combined with throwIfMissing throws here; with throwIfMissing false,
		// the zero pointer goes on to the conversion call.
		if (value == System.IntPtr.Zero && throwIfMissing)
		{
			throw new System.Exception("Dictionary key \"" + key.Value + "\" not found!");
		}
		uint result = CoreFoundationNative.CFNumberGetValueUInt32(value);
		return result;
	}

	public static long GetLongValue(nint dictionary, CfString key, bool throwIfMissing = true)
	{
		if (dictionary == System.IntPtr.Zero || key == null || (nint)key == System.IntPtr.Zero)
		{
			throw new System.ArgumentNullException();
		}
		nint value = CoreFoundationNative.CFDictionaryGetValue(dictionary, (nint)key);
		if (value == System.IntPtr.Zero && throwIfMissing)
		{
			throw new System.Exception("Dictionary key \"" + key.Value + "\" not found!");
		}
		// The number's stored byte size chooses the reader. For example, 8 bytes uses the 64-bit
		// read, 4 bytes uses the 32-bit read widened to long, and a 2-byte number reaches the
		// throw below.
		long num = (long)CoreFoundationNative.CFNumberGetByteSize(value);
		if (num == 8)
		{
			return CoreFoundationNative.CFNumberGetValue64(value);
		}
		if (num == 4)
		{
			return CoreFoundationNative.CFNumberGetValue(value);
		}
		throw new System.Exception("Unexpected number of bytes in CFNumber: " + num);
	}

	public static bool GetBoolValue(nint dictionary, CfString key, bool throwIfMissing = true)
	{
		if (dictionary == System.IntPtr.Zero || key == null || (nint)key == System.IntPtr.Zero)
		{
			throw new System.ArgumentNullException();
		}
		nint value = CoreFoundationNative.CFDictionaryGetValue(dictionary, (nint)key);
		// Unlike the other getters, a missing key with throwIfMissing false returns false here
		// without calling into Core Foundation.
		if (value == System.IntPtr.Zero)
		{
			if (throwIfMissing)
			{
				throw new System.Exception("Dictionary key \"" + key.Value + "\" not found!");
			}
			return false;
		}
		return CFBooleanGetValue(value);
	}

	public static string GetStringValue(nint dictionary, CfString key, bool throwIfMissing = true)
	{
		if (dictionary == System.IntPtr.Zero || key == null || (nint)key == System.IntPtr.Zero)
		{
			throw new System.ArgumentNullException();
		}
		nint value = CoreFoundationNative.CFDictionaryGetValue(dictionary, (nint)key);
		if (value == System.IntPtr.Zero && throwIfMissing)
		{
			throw new System.Exception("Dictionary key \"" + key.Value + "\" not found!");
		}
		// With throwIfMissing false and the key absent, value is zero when it reaches
		// CopyToString.
		string result = CfString.CopyToString(value);
		return result;
	}

	public static nint GetPointerValue(nint dictionary, CfString key, bool throwIfMissing = true)
	{
		if (dictionary == System.IntPtr.Zero || key == null || (nint)key == System.IntPtr.Zero)
		{
			throw new System.ArgumentNullException();
		}
		nint value = CoreFoundationNative.CFDictionaryGetValue(dictionary, (nint)key);
		if (value == System.IntPtr.Zero && throwIfMissing)
		{
			throw new System.Exception("Dictionary key \"" + key.Value + "\" not found!");
		}
		// The raw value pointer is returned unconverted; it is zero for a missing key when
		// throwIfMissing is false.
		return value;
	}

	public static uint NumberToUInt(nint number)
	{
		if (number == System.IntPtr.Zero)
		{
			return 0u;
		}
		// Comparing type IDs keeps a non-number object from being read as a number; both IDs are
		// cast to int before they are compared.
		if ((int)CoreFoundationNative.CFGetTypeID(number) != (int)CoreFoundationNative.CFNumberGetTypeID())
		{
			return 0u;
		}
		uint result = CoreFoundationNative.CFNumberGetValueUInt32(number);
		return result;
	}

	public static long NumberToLong(nint number)
	{
		if (number == System.IntPtr.Zero)
		{
			return 0L;
		}
		if ((int)CoreFoundationNative.CFGetTypeID(number) != (int)CoreFoundationNative.CFNumberGetTypeID())
		{
			return 0L;
		}
		// Unlike GetLongValue, this always does the 64-bit read and does not check the number's
		// byte size.
		long result = CoreFoundationNative.CFNumberGetValue64(number);
		return result;
	}

	public static bool BooleanValue(nint boolean)
	{
		if (boolean == System.IntPtr.Zero)
		{
			return false;
		}
		if ((int)CoreFoundationNative.CFGetTypeID(boolean) != (int)CoreFoundationNative.CFBooleanGetTypeID())
		{
			return false;
		}
		bool result = CFBooleanGetValue(boolean);
		return result;
	}

	public static string StringValue(nint text)
	{
		if (text == System.IntPtr.Zero)
		{
			return string.Empty;
		}
		// Strings are recognised by comparing against CfString's own type ID rather than one from
		// CoreFoundationNative.
		if ((int)CoreFoundationNative.CFGetTypeID(text) != CfString.CFStringGetTypeID())
		{
			return string.Empty;
		}
		return CfString.CopyToString(text);
	}

	/// <summary>
	/// Returns null for a zero array pointer and an empty array when the count is 0. Otherwise it
	/// returns each element pointer in index order, without converting them.
	/// </summary>
	public static nint[] ArrayToPointers(nint array)
	{
		if (array == System.IntPtr.Zero)
		{
			return null;
		}
		// The native count is cast to int to size the managed array, which is then filled one
		// index at a time.
		nint[] pointers = new nint[(int)CoreFoundationNative.CFArrayGetCount(array)];
		for (int i = 0; i < pointers.Length; i++)
		{
			pointers[i] = CoreFoundationNative.CFArrayGetValueAtIndex(array, (CfIndex)i);
		}
		return pointers;
	}
}
