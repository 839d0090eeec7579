/*
 * Defines value types for controller data: an RGB colour that converts to and from
 * UnityEngine.Color, and a controller element event with a fixed byte layout. The event holds a
 * common header of controller id, event type, element index and timestamp. After the header comes
 * one payload area that can be read as a button, axis, motion or touchpad record. EventType
 * decides which of those views holds meaningful data, and ToString uses it to print only the
 * matching payload.
 */
using System;
using System.Runtime.InteropServices;

using AppleControllerEventType = Rewired.Platforms.Apple.GameController.Native.RWControllerElementEventType;

internal struct RgbColor {
    public float R;
    public float G;
    public float B;

    /// <summary>
    /// Alpha is always set to 1, so a round trip loses transparency: Color(0.2, 0.4, 0.6, 0.5)
    /// becomes RgbColor(0.2, 0.4, 0.6) and comes back with alpha 1.
    /// </summary>
    public UnityEngine.Color ToColor() {
        return new UnityEngine.Color(this.R, this.G, this.B, 1.0f);
    }

    /// <summary>
    /// Only r, g and b are copied; the input's alpha is dropped.
    /// </summary>
    public static RgbColor FromColor(UnityEngine.Color color) {
        return new RgbColor() {
            R = color.r,
            G = color.g,
            B = color.b
        };
    }
}

/// <summary>
/// Explicit offsets fix where each field sits in memory, independent of default C# field ordering
/// and packing, so the byte layout is exactly what the attributes state.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
internal struct ControllerElementEvent {
    [FieldOffset(0)]
    internal uint ControllerId;

    [FieldOffset(4)]
    internal AppleControllerEventType EventType;

    [FieldOffset(8)]
    internal uint ElementIndex;

    /// <summary>
    /// The double is placed at 16 rather than 12, leaving bytes 12–15 unused, so it sits on an
    /// 8-byte boundary.
    /// </summary>
    [FieldOffset(16)]
    internal double Timestamp;

    /// <summary>
    /// ButtonState, AxisState, MotionState and TouchpadState all start at offset 24 and share the
    /// same bytes, so writing one overwrites the others. Reading a view that does not match
    /// EventType reinterprets the other payload's bytes. MotionEvent's 16 floats (64 bytes) are the
    /// largest payload, so the struct spans at least 24 + 64 = 88 bytes.
    /// </summary>
    [FieldOffset(24)]
    internal ButtonEvent ButtonState;

    [FieldOffset(24)]
    internal AxisEvent AxisState;

    [FieldOffset(24)]
    internal MotionEvent MotionState;

    [FieldOffset(24)]
    internal TouchpadEvent TouchpadState;

    /// <summary>
    /// Builds one "name: value" line per field: the four header fields first, then only the payload
    /// view selected by EventType.
    /// </summary>
    public override string ToString() {
        var b = new System.Text.StringBuilder();
        b.Append("controllerId: ");
        b.Append(this.ControllerId);
        b.Append("\n");

        b.Append("eventType: ");
        b.Append(this.EventType);
        b.Append("\n");

        b.Append("elementIndex: ");
        b.Append(this.ElementIndex);
        b.Append("\n");

        b.Append("timestamp: ");
        b.Append(this.Timestamp);
        b.Append("\n");

        switch(this.EventType) {
            // All three button event types share the same payload, so both its float and bool
            // values are printed for each of them.
            case AppleControllerEventType.ButtonPressed:
            case AppleControllerEventType.ButtonValue:
            case AppleControllerEventType.ButtonTouch:
                b.Append("buttonEvent.boolValue: ");
                b.Append(this.ButtonState.BoolValue);
                b.Append("\n");

                b.Append("buttonEvent.floatValue: ");
                b.Append(this.ButtonState.FloatValue);
                b.Append("\n");
                break;
            case AppleControllerEventType.Axis:
                b.Append("axisEvent.value: ");
                b.Append(this.AxisState.Value);
                b.Append("\n");
                break;
            case AppleControllerEventType.Motion:
                b.Append("motionEvent.accelerationX: ");
                b.Append(this.MotionState.AccelerationX);
                b.Append("\n");

                b.Append("motionEvent. accelerationY: ");
                b.Append(this.MotionState.AccelerationY);
                b.Append("\n");

                b.Append("motionEvent.accelerationZ: ");
                b.Append(this.MotionState.AccelerationZ);
                b.Append("\n");

                b.Append("motionEvent.userAccelerationX: ");
                b.Append(this.MotionState.UserAccelerationX);
                b.Append("\n");

                b.Append("motionEvent.userAccelerationY: ");
                b.Append(this.MotionState.UserAccelerationY);
                b.Append("\n");

                b.Append("motionEvent.userAccelerationZ: ");
                b.Append(this.MotionState.UserAccelerationZ);
                b.Append("\n");

                b.Append("motionEvent.gravityX: ");
                b.Append(this.MotionState.GravityX);
                b.Append("\n");

                b.Append("motionEvent.gravityY: ");
                b.Append(this.MotionState.GravityY);
                b.Append("\n");

                b.Append("motionEvent.gravityZ: ");
                b.Append(this.MotionState.GravityZ);
                b.Append("\n");

                b.Append("motionEvent.attitudeX: ");
                b.Append(this.MotionState.AttitudeX);
                b.Append("\n");

                b.Append("motionEvent.attitudeY: ");
                b.Append(this.MotionState.AttitudeY);
                b.Append("\n");

                b.Append("motionEvent.attitudeZ: ");
                b.Append(this.MotionState.AttitudeZ);
                b.Append("\n");

                b.Append("motionEvent.attitudeW: ");
                b.Append(this.MotionState.AttitudeW);
                b.Append("\n");

                b.Append("motionEvent.rotationRateX: ");
                b.Append(this.MotionState.RotationRateX);
                b.Append("\n");

                b.Append("motionEvent.rotationRateY: ");
                b.Append(this.MotionState.RotationRateY);
                b.Append("\n");

                b.Append("motionEvent.rotationRateZ: ");
                b.Append(this.MotionState.RotationRateZ);
                b.Append("\n");

                break;
            case AppleControllerEventType.Touchpad:
                b.Append("touchpadEvent.touchId: ");
                b.Append(this.TouchpadState.TouchId);
                b.Append("\n");

                b.Append("touchpadEvent.x: ");
                b.Append(this.TouchpadState.X);
                b.Append("\n");

                b.Append("touchpadEvent.y: ");
                b.Append(this.TouchpadState.Y);
                b.Append("\n");
                break;
            // Event types not listed above cause ToString to throw NotImplementedException instead
            // of returning text.
            default:
                throw new NotImplementedException();
        }

        return b.ToString();
    }

    /// <summary>
    /// Sequential fields overlaid at offset 24: FloatValue occupies the first four bytes of the
    /// payload area.
    /// </summary>
    internal struct ButtonEvent {
        internal float FloatValue;
        internal bool BoolValue;
    }

    /// <summary>
    /// TouchId is a single byte, and normal alignment places X and Y on 4-byte boundaries after it
    /// within this record.
    /// </summary>
    internal struct TouchpadEvent {
        internal byte TouchId;
        internal float X;
        internal float Y;
    }

    /// <summary>
    /// Sixteen floats in sequence, printed by ToString in this same order.
    /// </summary>
    internal struct MotionEvent {
        internal float AccelerationX;
        internal float AccelerationY;
        internal float AccelerationZ;
        internal float UserAccelerationX;
        internal float UserAccelerationY;
        internal float UserAccelerationZ;
        internal float GravityX;
        internal float GravityY;
        internal float GravityZ;
        internal float AttitudeX;
        internal float AttitudeY;
        internal float AttitudeZ;
        internal float AttitudeW;
        internal float RotationRateX;
        internal float RotationRateY;
        internal float RotationRateZ;
    }

    /// <summary>
    /// A single float, so it overlays only the first four bytes of the shared payload area.
    /// </summary>
    internal struct AxisEvent {
        internal float Value;
    }
}
