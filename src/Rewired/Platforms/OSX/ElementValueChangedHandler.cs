/*
 * Callback signature for a changed element value on a device report, tagged with element type,
 * stick index and element index.
 */
using System;
using Object = UnityEngine.Object;

namespace Rewired.Platforms.OSX {
using Utils;

internal delegate void ElementValueChangedHandler(HidDeviceReport joystick, int elementType, int stickIndex, int elementIndex, int value);
}
