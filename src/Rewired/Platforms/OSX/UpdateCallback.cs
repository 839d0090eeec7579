/*
 * Parameterless callback invoked to signal an update.
 */
using System;
using Object = UnityEngine.Object;

namespace Rewired.Platforms.OSX {
using Utils;

internal delegate void UpdateCallback();
}
