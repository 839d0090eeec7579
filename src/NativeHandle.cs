using System;

internal struct NativeHandle
{
	private uint value;

	public uint Value => value;

	public NativeHandle(uint value)
	{
		this.value = value;
	}

	public NativeHandle(IntPtr pointer)
	{
		if (pointer == IntPtr.Zero)
		{
			value = 0u;
		}
		else
		{
			// On a 64-bit process, ToInt32 throws OverflowException for a pointer that does not
			// fit in 32 bits.
			value = (uint)pointer.ToInt32();
		}
	}

	public override string ToString()
	{
		return value.ToString();
	}

	public override bool Equals(object obj)
	{
		// Only a boxed NativeHandle can match, so null or a bare uint of the same number gives
		// false.
		if (!(obj is NativeHandle))
		{
			return false;
		}
		return value == ((NativeHandle)obj).value;
	}

	public override int GetHashCode()
	{
		// Hashing the same field that Equals compares keeps equal handles in the same hash bucket.
		return value.GetHashCode();
	}

	public static bool AreEqual(NativeHandle left, NativeHandle right)
	{
		// This gives the same result as Equals, but without boxing.
		return left.value == right.value;
	}

	public static bool AreNotEqual(NativeHandle left, NativeHandle right)
	{
		return !AreEqual(left, right);
	}

	public static uint ToUInt(NativeHandle handle)
	{
		return handle.value;
	}

	public static NativeHandle FromUInt(uint value)
	{
		return new NativeHandle(value);
	}
}
