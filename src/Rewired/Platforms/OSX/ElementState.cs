/*
 * An unsigned enabled/disabled flag that starts at 1, so a zeroed value matches neither member.
 */
using System;
using Object = UnityEngine.Object;

namespace Rewired.Platforms.OSX {
using Utils;

internal enum ElementState : uint
{
	Enabled = 1u,
	Disabled = 2u
}
}
