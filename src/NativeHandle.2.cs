/// <summary>
/// Holds a native handle as a 32-bit unsigned value, built from a uint or an IntPtr, and compares,
/// hashes and prints by that value alone; AreEqual, ToUInt and FromUInt are static forms of
/// equality and conversion.
/// </summary>
internal struct NativeHandle
{
    private uint value;

    public uint Value
    {
        get { return value; }
    }

    public NativeHandle(uint value)
    {
        this.value = value;
    }

    public NativeHandle(System.IntPtr ptr)
    {
        if (ptr == System.IntPtr.Zero)
        {
            value = 0;
            return;
        }
        // ToInt32 throws OverflowException in a 64-bit process when the pointer lies outside the
        // int range.
        value = (uint)ptr.ToInt32();
    }

    public override string ToString()
    {
        return value.ToString();
    }

    public override bool Equals(object obj)
    {
        // Null and objects of any other type count as unequal.
        if (!(obj is NativeHandle))
        {
            return false;
        }
        return value == ((NativeHandle)obj).value;
    }

    public override int GetHashCode()
    {
        return value.GetHashCode();
    }

    public static bool AreEqual(NativeHandle lhs, NativeHandle rhs)
    {
        if ((object)lhs == (object)rhs)
        {
            return true;
        }
        return lhs.value == rhs.value;
    }

    public static bool AreNotEqual(NativeHandle lhs, NativeHandle rhs)
    {
        return !AreEqual(lhs, rhs);
    }

    public static uint ToUInt(NativeHandle ptr)
    {
        return ptr.value;
    }

    public static NativeHandle FromUInt(uint ptr)
    {
        return new NativeHandle(ptr);
    }
}
