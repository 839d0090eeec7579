using System;

/// <summary>
/// Shared numeric constants, error codes and fixed UUIDs. Each constant's name spells its value, so
/// changing a value without renaming it breaks that match.
/// </summary>
internal static class IoControlConstants
{
    /// <summary>
    /// Equal to uint.MaxValue.
    /// </summary>
    public const uint UintMaxValue = 4294967295u;
    public const uint UintHundred = 100u;
    public const uint UintTenThousand = 10000u;
    public const uint UintMillion = 1000000u;
    public const uint UintTwo = 2u;
    public const uint UintZero = 0u;
    public const uint UintFour = 4u;
    public const uint UintEight = 8u;
    public const uint UintTwelve = 12u;
    /// <summary>
    /// UintFortyEight through UintSeventyNine cover 48 to 79 in steps of one. ComputeOffsetFrom48
    /// with index 0 to 31 returns a value inside this run.
    /// </summary>
    public const uint UintSixteen = 16u;
    public const uint UintTwenty = 20u;
    public const uint UintFortyEight = 48u;
    public const uint UintFortyNine = 49u;
    public const uint UintFifty = 50u;
    public const uint UintFiftyOne = 51u;
    public const uint UintFiftyTwo = 52u;
    public const uint UintFiftyThree = 53u;
    public const uint UintFiftyFour = 54u;
    public const uint UintFiftyFive = 55u;
    public const uint UintFiftySix = 56u;
    public const uint UintFiftySeven = 57u;
    public const uint UintFiftyEight = 58u;
    public const uint UintFiftyNine = 59u;
    public const uint UintSixty = 60u;
    public const uint UintSixtyOne = 61u;
    public const uint UintSixtyTwo = 62u;
    public const uint UintSixtyThree = 63u;
    public const uint UintSixtyFour = 64u;
    public const uint UintSixtyFive = 65u;
    public const uint UintSixtySix = 66u;
    public const uint UintSixtySeven = 67u;
    public const uint UintSixtyEight = 68u;
    public const uint UintSixtyNine = 69u;
    public const uint UintSeventy = 70u;
    public const uint UintSeventyOne = 71u;
    public const uint UintSeventyTwo = 72u;
    public const uint UintSeventyThree = 73u;
    public const uint UintSeventyFour = 74u;
    public const uint UintSeventyFive = 75u;
    public const uint UintSeventySix = 76u;
    public const uint UintSeventySeven = 77u;
    public const uint UintSeventyEight = 78u;
    public const uint UintSeventyNine = 79u;
    public const int IntZero = 0;
    public const int IntOne = 1;
    public const int IntThree = 3;
    public const int IntFour = 4;
    public const int IntEight = 8;
    public const int IntTwelve = 12;
    public const int ErrorCode01 = -2147221164;
    public const int ErrorCode02 = -2147483645;
    public const int ErrorCode03 = -2147483644;
    public const int ErrorCode04 = -2147483640;
    public const int ErrorCode05 = -2147483646;
    public const int ErrorCode06 = -2147483647;
    public const int ErrorCode07 = -2147483638;
    public const int ErrorCode08 = -2147220991;
    public const int ErrorCode09 = -2147220990;
    public const int ErrorCode10 = -2147220989;
    public const int ErrorCode11 = -2147220988;
    public const int ErrorCode12 = -2147220986;
    public const int ErrorCode13 = -2147220984;
    public const int ErrorCode14 = -2147220983;

    /// <summary>
    /// ErrorCode15 through ErrorCode22 are consecutive, so each equals ErrorCode15 plus its
    /// position in the run, counting from zero.
    /// </summary>
    public const int ErrorCode15 = -2147220736;
    public const int ErrorCode16 = -2147220735;
    public const int ErrorCode17 = -2147220734;
    public const int ErrorCode18 = -2147220733;
    public const int ErrorCode19 = -2147220732;
    public const int ErrorCode20 = -2147220731;
    public const int ErrorCode21 = -2147220730;
    public const int ErrorCode22 = -2147220729;

    /// <summary>
    /// The twelve UUIDs differ only in their fourth byte, which runs from 96 to 107. IntPtr.Zero
    /// selects the default allocator. Core Foundation returns a constant UUID for given bytes, so
    /// the result must not be released, and repeated gets return the same object.
    /// </summary>
    public static IntPtr ConstantUuid01
    {
        get
        {
            return CoreFoundationUuid.CFUUIDGetConstantUUIDWithBytes(IntPtr.Zero, (byte) 229, (byte) 89, (byte) 196, (byte) 96, (byte) 197, (byte) 205, (byte) 17, (byte) 214, (byte) 138, (byte) 28, (byte) 0, (byte) 3, (byte) 147, (byte) 83, (byte) 189, (byte) 0);
        }
    }

    public static IntPtr ConstantUuid02
    {
        get
        {
            return CoreFoundationUuid.CFUUIDGetConstantUUIDWithBytes(IntPtr.Zero, (byte) 229, (byte) 89, (byte) 196, (byte) 97, (byte) 197, (byte) 205, (byte) 17, (byte) 214, (byte) 138, (byte) 28, (byte) 0, (byte) 3, (byte) 147, (byte) 83, (byte) 189, (byte) 0);
        }
    }

    public static IntPtr ConstantUuid03
    {
        get
        {
            return CoreFoundationUuid.CFUUIDGetConstantUUIDWithBytes(IntPtr.Zero, (byte) 229, (byte) 89, (byte) 196, (byte) 98, (byte) 197, (byte) 205, (byte) 17, (byte) 214, (byte) 138, (byte) 28, (byte) 0, (byte) 3, (byte) 147, (byte) 83, (byte) 189, (byte) 0);
        }
    }

    public static IntPtr ConstantUuid04
    {
        get
        {
            return CoreFoundationUuid.CFUUIDGetConstantUUIDWithBytes(IntPtr.Zero, (byte) 229, (byte) 89, (byte) 196, (byte) 99, (byte) 197, (byte) 205, (byte) 17, (byte) 214, (byte) 138, (byte) 28, (byte) 0, (byte) 3, (byte) 147, (byte) 83, (byte) 189, (byte) 0);
        }
    }

    public static IntPtr ConstantUuid05
    {
        get
        {
            return CoreFoundationUuid.CFUUIDGetConstantUUIDWithBytes(IntPtr.Zero, (byte) 229, (byte) 89, (byte) 196, (byte) 100, (byte) 197, (byte) 205, (byte) 17, (byte) 214, (byte) 138, (byte) 28, (byte) 0, (byte) 3, (byte) 147, (byte) 83, (byte) 189, (byte) 0);
        }
    }

    public static IntPtr ConstantUuid06
    {
        get
        {
            return CoreFoundationUuid.CFUUIDGetConstantUUIDWithBytes(IntPtr.Zero, (byte) 229, (byte) 89, (byte) 196, (byte) 101, (byte) 197, (byte) 205, (byte) 17, (byte) 214, (byte) 138, (byte) 28, (byte) 0, (byte) 3, (byte) 147, (byte) 83, (byte) 189, (byte) 0);
        }
    }

    public static IntPtr ConstantUuid07
    {
        get
        {
            return CoreFoundationUuid.CFUUIDGetConstantUUIDWithBytes(IntPtr.Zero, (byte) 229, (byte) 89, (byte) 196, (byte) 102, (byte) 197, (byte) 205, (byte) 17, (byte) 214, (byte) 138, (byte) 28, (byte) 0, (byte) 3, (byte) 147, (byte) 83, (byte) 189, (byte) 0);
        }
    }

    public static IntPtr ConstantUuid08
    {
        get
        {
            return CoreFoundationUuid.CFUUIDGetConstantUUIDWithBytes(IntPtr.Zero, (byte) 229, (byte) 89, (byte) 196, (byte) 103, (byte) 197, (byte) 205, (byte) 17, (byte) 214, (byte) 138, (byte) 28, (byte) 0, (byte) 3, (byte) 147, (byte) 83, (byte) 189, (byte) 0);
        }
    }

    public static IntPtr ConstantUuid09
    {
        get
        {
            return CoreFoundationUuid.CFUUIDGetConstantUUIDWithBytes(IntPtr.Zero, (byte) 229, (byte) 89, (byte) 196, (byte) 104, (byte) 197, (byte) 205, (byte) 17, (byte) 214, (byte) 138, (byte) 28, (byte) 0, (byte) 3, (byte) 147, (byte) 83, (byte) 189, (byte) 0);
        }
    }

    public static IntPtr ConstantUuid10
    {
        get
        {
            return CoreFoundationUuid.CFUUIDGetConstantUUIDWithBytes(IntPtr.Zero, (byte) 229, (byte) 89, (byte) 196, (byte) 105, (byte) 197, (byte) 205, (byte) 17, (byte) 214, (byte) 138, (byte) 28, (byte) 0, (byte) 3, (byte) 147, (byte) 83, (byte) 189, (byte) 0);
        }
    }

    public static IntPtr ConstantUuid11
    {
        get
        {
            return CoreFoundationUuid.CFUUIDGetConstantUUIDWithBytes(IntPtr.Zero, (byte) 229, (byte) 89, (byte) 196, (byte) 106, (byte) 197, (byte) 205, (byte) 17, (byte) 214, (byte) 138, (byte) 28, (byte) 0, (byte) 3, (byte) 147, (byte) 83, (byte) 189, (byte) 0);
        }
    }

    public static IntPtr ConstantUuid12
    {
        get
        {
            return CoreFoundationUuid.CFUUIDGetConstantUUIDWithBytes(IntPtr.Zero, (byte) 229, (byte) 89, (byte) 196, (byte) 107, (byte) 197, (byte) 205, (byte) 17, (byte) 214, (byte) 138, (byte) 28, (byte) 0, (byte) 3, (byte) 147, (byte) 83, (byte) 189, (byte) 0);
        }
    }


    /// <summary>
    /// Offsets have a 4-byte stride: index 0 gives 24 and index 2 gives 32. Any index above
    /// 1073741817 makes the result exceed uint's range.
    /// </summary>
    public static uint ComputeOffsetBase24(uint index)
    {
        return 24U + index * 4U;
    }

    /// <summary>
    /// Index 0 gives 32 and index 3 gives 44, so this equals ComputeOffsetBase24(index + 2). Any
    /// index above 1073741815 exceeds uint's range.
    /// </summary>
    public static uint ComputeOffsetBase32(uint index)
    {
        return 32U + index * 4U;
    }

    /// <summary>
    /// Offsets have a 1-byte stride: index 5 gives 53.
    /// </summary>
    public static uint ComputeOffsetFrom48(uint index)
    {
        return 48U + index * 1U;
    }
}

#if OTHER_VERSIONS // copies of classes of other versions, left out of the build (see README)
/// <summary>
/// Default sequential layout keeps this field order, so reordering or retyping fields changes the
/// memory layout seen by any native reader.
/// </summary>
internal struct IoControlRequest
{
    public uint Size;
    public uint Command;
    public IntPtr InBuffer;
    public uint InBufferSize;
    public IntPtr OutBuffer;
    public uint OutBufferSize;

    /// <summary>
    /// The labels use the dw/lpv/cb names rather than the property names. Buffer pointers print as
    /// decimal addresses. The last line has no trailing newline.
    /// </summary>
    public override string ToString()
    {
        string output = "";
        output += "dwSize = " + Size + "\n";
        output += "dwCommand = " + Command + "\n";
        output += "lpvInBuffer = " + InBuffer + "\n";
        output += "cbInBuffer = " + InBufferSize + "\n";
        output += "lpvOutBuffer = " + OutBuffer + "\n";
        output += "cbOutBuffer = " + OutBufferSize;
        return output;
    }
}
#endif

/// <summary>
/// A flag that starts disabled. It changes only through SetEnabled and raises no notification when
/// it does. The name is stored as given, null included.
/// </summary>
internal class NamedFlag
{
    string name;
    bool isEnabled;
    
    public NamedFlag(string name)
    {
        this.name = name;
        isEnabled = false;
    }
    
    ~NamedFlag()
    {
        Release();
    }

    void Release()
    {
    }

    public string Name
    {
        get
        {
            return name;
        }
    }
    
    public bool IsEnabled
    {
        get
        {
            return isEnabled;
        }
    }
    
    public void SetEnabled(bool enabled)
    {
        isEnabled = enabled;
    }
}
