/*
 * Describes one controller element as marshaled from native memory: its index, element type and
 * identifier, plus two fixed-size buffers holding NUL-terminated UTF-8 names. The string
 * properties decode those buffers on every read, and ToString lists all fields one per line for
 * logging.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using Rewired.Platforms.Apple.GameController.Native;

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
internal struct ElementInfo
{
	/// <summary>
	/// Index of this element
	/// </summary>
	internal uint Index;
	
	internal RWControllerElementType ElementType;
	
	internal RWControllerElementIdentifier Identifier;
	
	/// <summary>
	/// SizeConst keeps each buffer inline at exactly 256 bytes, so the native layout must match
	/// byte for byte.
	/// </summary>
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
	internal byte[] UnmappedLocalizedNameBuffer;
	
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
	internal byte[] UnmappedSfSymbolsNameBuffer;
	
	internal string UnmappedLocalizedName
	{
		get
		{
			var index = Array.IndexOf(this.UnmappedLocalizedNameBuffer, (byte)0);
			// A buffer with no zero byte yields null, so a name filling all 256 bytes is not
			// decoded; a buffer starting with 0 yields an empty string instead.
			if (index < 0) return null;
			return Encoding.UTF8.GetString(this.UnmappedLocalizedNameBuffer, 0, index);
		}
	}

	internal string UnmappedSfSymbolsName
	{
		get
		{
			var index = Array.IndexOf(this.UnmappedSfSymbolsNameBuffer, (byte)0);
			if (index < 0) return null;
			return Encoding.UTF8.GetString(this.UnmappedSfSymbolsNameBuffer, 0, index);
		}
	}
	
	public override string ToString()
	{
		var sb = new StringBuilder();
		sb.Append("index: ").Append(this.Index).Append("\n");
		sb.Append("type: ").Append(this.ElementType).Append("\n");
		sb.Append("identifier: ").Append(this.Identifier).Append("\n");
		sb.Append("unmappedLocalizedName: ").Append(this.UnmappedLocalizedName).Append("\n");
		sb.Append("unmappedSfSymbolsName: ").Append(this.UnmappedSfSymbolsName).Append("\n");
		return sb.ToString();
	}
}
