/*
 * Holds a native IOHID value reference and the cookie of its element. Each native call is wrapped
 * so that a thrown exception yields 0 or IntPtr.Zero instead.
 */
using System;

internal struct HidValue {
    private IntPtr typeRef;
    private uint cookie;

    public void Attach(IntPtr elementRef) {
        typeRef = elementRef;
        // Resetting first means a zero reference or a failed lookup leaves Length at 0.
        cookie = 0;

        if (typeRef == IntPtr.Zero) return;

        IntPtr ref_ = this.Element;

        if (ref_ != IntPtr.Zero) {
            try {
                cookie = (uint)IOHidNative.IOHIDElementGetCookie(ref_);
            } catch {
            }
        }
    }

    public void Release() {
        if (typeRef != IntPtr.Zero) {
            try {
                CoreFoundationNative2.CFRelease(typeRef);
            } catch {
            }
        }
        // Cleared even when CFRelease throws, so a second Release on the same value does nothing.
        typeRef = IntPtr.Zero;
    }

    public uint Length { get { return cookie; } }

    public int IntegerValue {
        get {
            try {
                return (int)IOHidNative.IOHIDValueGetIntegerValue(typeRef);
            } catch {
                return 0;
            }
        }
    }

    public IntPtr Element {
        get {
            try {
                return IOHidNative.IOHIDValueGetElement(typeRef);
            } catch {
                return IntPtr.Zero;
            }
        }
    }
}
