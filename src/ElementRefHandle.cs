/// <summary>
/// Wraps a native IOHID value reference. Attach caches the cookie of the value's element, and the
/// integer value and the element are read from the same reference. Native failures are turned into
/// zero results, and Release hands the reference to CFRelease.
/// </summary>
internal struct ElementRefHandle
{
	private System.IntPtr valueRef;

	private uint cookie;

	public void Attach(System.IntPtr value)
	{
		valueRef = value;
		cookie = 0u;
		if (!(valueRef == System.IntPtr.Zero))
		{
			System.IntPtr currentElement = CurrentElement;
			if (currentElement != System.IntPtr.Zero)
			{
				try
				{
					cookie = (uint)IOHidManagerNative.IOHIDElementGetCookie(currentElement);
				}
				catch
				{
				}
			}
		}
	}

	public void Release()
	{
		if (valueRef != System.IntPtr.Zero)
		{
			try
			{
				CoreFoundationNative.CFRelease(valueRef);
			}
			catch
			{
			}
			// Clearing the field makes a repeated Release do nothing.
			valueRef = System.IntPtr.Zero;
		}
	}

	public uint Cookie => cookie;

	public int IntegerValue
	{
		get
		{
			try
			{
				return (int)IOHidManagerNative.IOHIDValueGetIntegerValue(valueRef);
			}
			catch
			{
				return 0;
			}
		}
	}

	public System.IntPtr CurrentElement
	{
		get
		{
			try
			{
				return IOHidManagerNative.IOHIDValueGetElement(valueRef);
			}
			catch
			{
				return System.IntPtr.Zero;
			}
		}
	}
}
