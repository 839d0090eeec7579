/// <summary>
/// Owns a CoreFoundation value reference, freed by Release, and reads its element and integer
/// value, returning zero whenever a native call throws.
/// </summary>
internal struct HidValue {
	private nint valueRef;

	private uint length;

	public void Attach(nint d) {
		valueRef = d;
		length = 0u;
		if (valueRef == System.IntPtr.Zero) {
			return;
		}
		nint element = Element;
		if (element != System.IntPtr.Zero) {
			try {
				// Length holds the element's cookie; it stays 0 when there is no element or the
				// call fails.
				length = (uint)IOHidNative.IOHIDElementGetCookie(element);
			} catch {
			}
		}
	}

	public void Release() {
		if (valueRef != System.IntPtr.Zero) {
			try {
				CoreFoundation.CFRelease(valueRef);
			} catch {
			}
			// Zeroing the reference makes a second Release do nothing.
			valueRef = System.IntPtr.Zero;
		}
	}

	public uint Length => length;

	public int IntegerValue {
		get {
			try {
				return (int)IOHidNative.IOHIDValueGetIntegerValue(valueRef);
			} catch {
				return 0;
			}
		}
	}

	public nint Element {
		get {
			try {
				return IOHidNative.IOHIDValueGetElement(valueRef);
			} catch {
				return System.IntPtr.Zero;
			}
		}
	}
}
