/*
 * Names three device roles, with None as the zero default value.
 */
using System;
using Object = UnityEngine.Object;

namespace Rewired.Platforms.OSX {
using Utils;

internal enum DeviceKind
{
	None = 0,
	Primary = 1,
	Secondary = 2
}
}
