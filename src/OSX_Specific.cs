/*
 * Holds named numeric constants, CoreFoundation UUID getters and small offset helpers in
 * PlatformConstants, plus IoctlRequest, a sequentially laid-out struct for native request data.
 * The constants and helpers are pure values, but each UUID property calls into CoreFoundation on
 * every read. IoctlRequest keeps only the six fields it declares and formats them for logging.
 */
using System;
using System.Runtime.InteropServices;
using Rewired.Utils;
using System.Runtime.CompilerServices;

/// <summary>
/// Each constant name spells out its own value, so code reads the same as if the literal were
/// inlined; renaming a constant without changing its value keeps that match.
/// </summary>
internal static class PlatformConstants {
	/// <summary>
	/// This is uint.MaxValue, the largest 32-bit unsigned value.
	/// </summary>
	public const uint UIntConstant4294967295 = 4294967295U;
	public const uint UIntConstant100 = 100U;
	public const uint UIntConstant10000 = 10000U;
	public const uint UIntConstant1000000 = 1000000U;
	public const uint UIntConstant2 = 2U;
	public const uint UIntConstant0 = 0U;
	public const uint UIntConstant4 = 4U;
	public const uint UIntConstant8 = 8U;
	public const uint UIntConstant12 = 12U;
	public const uint UIntConstant16 = 16U;
	public const uint UIntConstant20 = 20U;
	public const uint UIntConstant48 = 48U;
	public const uint UIntConstant49 = 49U;
	public const uint UIntConstant50 = 50U;
	public const uint UIntConstant51 = 51U;
	public const uint UIntConstant52 = 52U;
	public const uint UIntConstant53 = 53U;
	public const uint UIntConstant54 = 54U;
	public const uint UIntConstant55 = 55U;
	public const uint UIntConstant56 = 56U;
	public const uint UIntConstant57 = 57U;
	public const uint UIntConstant58 = 58U;
	public const uint UIntConstant59 = 59U;
	public const uint UIntConstant60 = 60U;
	public const uint UIntConstant61 = 61U;
	public const uint UIntConstant62 = 62U;
	public const uint UIntConstant63 = 63U;
	public const uint UIntConstant64 = 64U;
	public const uint UIntConstant65 = 65U;
	public const uint UIntConstant66 = 66U;
	public const uint UIntConstant67 = 67U;
	public const uint UIntConstant68 = 68U;
	public const uint UIntConstant69 = 69U;
	public const uint UIntConstant70 = 70U;
	public const uint UIntConstant71 = 71U;
	public const uint UIntConstant72 = 72U;
	public const uint UIntConstant73 = 73U;
	public const uint UIntConstant74 = 74U;
	public const uint UIntConstant75 = 75U;
	public const uint UIntConstant76 = 76U;
	public const uint UIntConstant77 = 77U;
	public const uint UIntConstant78 = 78U;
	public const uint UIntConstant79 = 79U;
	/// <summary>
	/// These signed constants sit apart from the uint ones so that int comparisons need no cast.
	/// </summary>
	public const int SignedConstant0 = 0;
	public const int SignedConstant1 = 1;
	public const int SignedConstant3 = 3;
	public const int SignedConstant4 = 4;
	public const int SignedConstant8 = 8;
	public const int SignedConstant12 = 12;
	/// <summary>
	/// Each name is the 32-bit hexadecimal bit pattern of its negative int value, since a value
	/// above 0x7FFFFFFF wraps below zero when stored as a signed int.
	/// </summary>
	public const int ErrorCode80040154 = -2147221164;
	public const int ErrorCode80000003 = -2147483645;
	public const int ErrorCode80000004 = -2147483644;
	public const int ErrorCode80000008 = -2147483640;
	public const int ErrorCode80000002 = -2147483646;
	public const int ErrorCode80000001 = -2147483647;
	public const int ErrorCode8000000A = -2147483638;
	public const int ErrorCode80040201 = -2147220991;
	public const int ErrorCode80040202 = -2147220990;
	public const int ErrorCode80040203 = -2147220989;
	public const int ErrorCode80040204 = -2147220988;
	public const int ErrorCode80040206 = -2147220986;
	public const int ErrorCode80040208 = -2147220984;
	public const int ErrorCode80040209 = -2147220983;
	public const int ErrorCode80040300 = -2147220736;
	public const int ErrorCode80040301 = -2147220735;
	public const int ErrorCode80040302 = -2147220734;
	public const int ErrorCode80040303 = -2147220733;
	public const int ErrorCode80040304 = -2147220732;
	public const int ErrorCode80040305 = -2147220731;
	public const int ErrorCode80040306 = -2147220730;
	public const int ErrorCode80040307 = -2147220729;
	/// <summary>
	/// All twelve getters pass the same sixteen bytes except the fourth, which equals the number in
	/// the property name (96 to 107). IntPtr.Zero selects the default allocator, and the native
	/// call runs again on each read rather than being cached here.
	/// </summary>
	public static IntPtr ConstantUuid96 { get { return CFUUID.CFUUIDGetConstantUUIDWithBytes(IntPtr.Zero, 229, 89, 196, 96, 197, 205, 17, 214, 138, 28, 0, 3, 147, 83, 189, 0); } }
	public static IntPtr ConstantUuid97 { get { return CFUUID.CFUUIDGetConstantUUIDWithBytes(IntPtr.Zero, 229, 89, 196, 97, 197, 205, 17, 214, 138, 28, 0, 3, 147, 83, 189, 0); } }
	public static IntPtr ConstantUuid98 { get { return CFUUID.CFUUIDGetConstantUUIDWithBytes(IntPtr.Zero, 229, 89, 196, 98, 197, 205, 17, 214, 138, 28, 0, 3, 147, 83, 189, 0); } }
	public static IntPtr ConstantUuid99 { get { return CFUUID.CFUUIDGetConstantUUIDWithBytes(IntPtr.Zero, 229, 89, 196, 99, 197, 205, 17, 214, 138, 28, 0, 3, 147, 83, 189, 0); } }
	public static IntPtr ConstantUuid100 { get { return CFUUID.CFUUIDGetConstantUUIDWithBytes(IntPtr.Zero, 229, 89, 196, 100, 197, 205, 17, 214, 138, 28, 0, 3, 147, 83, 189, 0); } }
	public static IntPtr ConstantUuid101 { get { return CFUUID.CFUUIDGetConstantUUIDWithBytes(IntPtr.Zero, 229, 89, 196, 101, 197, 205, 17, 214, 138, 28, 0, 3, 147, 83, 189, 0); } }
	public static IntPtr ConstantUuid102 { get { return CFUUID.CFUUIDGetConstantUUIDWithBytes(IntPtr.Zero, 229, 89, 196, 102, 197, 205, 17, 214, 138, 28, 0, 3, 147, 83, 189, 0); } }
	public static IntPtr ConstantUuid103 { get { return CFUUID.CFUUIDGetConstantUUIDWithBytes(IntPtr.Zero, 229, 89, 196, 103, 197, 205, 17, 214, 138, 28, 0, 3, 147, 83, 189, 0); } }
	public static IntPtr ConstantUuid104 { get { return CFUUID.CFUUIDGetConstantUUIDWithBytes(IntPtr.Zero, 229, 89, 196, 104, 197, 205, 17, 214, 138, 28, 0, 3, 147, 83, 189, 0); } }
	public static IntPtr ConstantUuid105 { get { return CFUUID.CFUUIDGetConstantUUIDWithBytes(IntPtr.Zero, 229, 89, 196, 105, 197, 205, 17, 214, 138, 28, 0, 3, 147, 83, 189, 0); } }
	public static IntPtr ConstantUuid106 { get { return CFUUID.CFUUIDGetConstantUUIDWithBytes(IntPtr.Zero, 229, 89, 196, 106, 197, 205, 17, 214, 138, 28, 0, 3, 147, 83, 189, 0); } }
	public static IntPtr ConstantUuid107 { get { return CFUUID.CFUUIDGetConstantUUIDWithBytes(IntPtr.Zero, 229, 89, 196, 107, 197, 205, 17, 214, 138, 28, 0, 3, 147, 83, 189, 0); } }
	/// <summary>
	/// Returns 24 plus four times b, so b = 2 gives 32; the uint math wraps rather than throwing
	/// when b is very large.
	/// </summary>
	public static uint GetBaseOffset(uint b) {
		return 24U + (b * 4U);
	}
	/// <summary>
	/// Returns 32 plus four times b, so b = 2 gives 40, the same as GetBaseOffset(b + 2).
	/// </summary>
	public static uint GetAlternateOffset(uint b) {
		return 32U + (b * 4U);
	}
	/// <summary>
	/// Adds b to 48, so b = 3 gives 51, the value of UIntConstant51; b from 0 to 31 stays within
	/// the named 48 to 79 range.
	/// </summary>
	public static uint GetIndexedConstant(uint b) {
		return PlatformConstants.UIntConstant48 + b;
	}
}

/// <summary>
/// Sequential layout keeps the fields in declared order for marshaling, and because the two IntPtr
/// fields change size between 32-bit and 64-bit processes, the struct's total size changes with
/// them.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct IoctlRequest {
	/// <summary>
	/// Size is a plain field here, and nothing in this struct fills it in.
	/// </summary>
	public uint Size;
	public uint Command;
	public IntPtr InBuffer;
	public uint InBufferSize;
	public IntPtr OutBuffer;
	public uint OutBufferSize;

	/// <summary>
	/// Builds one "label = value" line per field in declaration order, joined by "\n" with no
	/// trailing newline. The labels use dw, lpv and cb prefixes rather than the C# field names.
	/// </summary>
	public override string ToString() {
		return
			string.Concat(
				string.Concat(
					string.Concat(
						string.Concat(
							string.Concat(
								string.Concat(
									"",	"dwSize = ", Size.ToString(), "\n"
								), "dwCommand = ", Command.ToString(), "\n"
							), "lpvInBuffer = ", InBuffer.ToString(), "\n"
						), "cbInBuffer = ", InBufferSize.ToString(), "\n"
					), "lpvOutBuffer = ", OutBuffer.ToString(), "\n"
				), "cbOutBuffer = ", OutBufferSize.ToString()
			);
	}
}
