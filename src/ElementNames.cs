/*
 * Carries an element's localized name and symbol name as fixed 256-byte NUL-terminated UTF-8
 * buffers and decodes each on demand.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
internal struct ElementNames
{
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
	internal byte[] LocalizedNameBuffer;
	
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
	internal byte[] SfSymbolsNameBuffer;
	
	internal string LocalizedName
	{
		get
		{
			// A default-constructed struct has null buffers, so this returns null rather than
			// passing null to Array.IndexOf.
			if (this.LocalizedNameBuffer == null) return null;
			var index = Array.IndexOf(this.LocalizedNameBuffer, (byte)0);
			// Without a terminator in the 256 bytes the result is null; a leading zero byte gives
			// an empty string, not null.
			if (index < 0) return null;
			return Encoding.UTF8.GetString(this.LocalizedNameBuffer, 0, index);
		}
	}

	internal string SfSymbolsName
	{
		get
		{
			if (this.SfSymbolsNameBuffer == null) return null;
			var index = Array.IndexOf(this.SfSymbolsNameBuffer, (byte)0);
			if (index < 0) return null;
			return Encoding.UTF8.GetString(this.SfSymbolsNameBuffer, 0, index);
		}
	}
	
	public override string ToString()
	{
		var sb = new StringBuilder();
		sb.Append("localizedName: ").Append(this.LocalizedName).Append("\n");
		sb.Append("sfSymbolsName: ").Append(this.SfSymbolsName).Append("\n");
		return sb.ToString();
	}
}
