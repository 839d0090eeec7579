/*
 * Defines FourBytes, an opaque four-byte value type used as a fixed block inside marshalled
 * structs.
 */
using System;
using Object = UnityEngine.Object;

namespace Rewired.Platforms.OSX {
using Utils;

internal static class BytePacking
{
	internal struct FourBytes
	{
		private byte byte0;

		private byte byte1;

		private byte byte2;

		private byte byte3;
	}
}
}
