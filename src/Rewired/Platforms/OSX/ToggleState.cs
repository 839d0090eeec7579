/*
 * Integer off/on switch, with Off as the zero default.
 */
using System;
using Object = UnityEngine.Object;

namespace Rewired.Platforms.OSX {
using Utils;

internal enum ToggleState : int
{
	Off = 0,
	On = 1
}
}
