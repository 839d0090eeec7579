/*
 * One-byte flags struct returned by value from RWTouchPad_GetStaticProperties.
 */
using System;

internal struct TouchPadStaticProperties {
	#region Fields

	public byte Flags;

	#endregion
}
