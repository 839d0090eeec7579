/*
 * Axis keyed by a HIDInfo usage whose Value is the unscaled RawValue.
 */
using Rewired.HID;

internal class HidRawAxisElement : HidAxisState
{
	public override int Value => (int)RawValue;

	public HidRawAxisElement(HIDControllerElement.HIDInfo hidInfo)
		: base((byte)0, hidInfo.usagePage, hidInfo.usage, 0, 0, 0, 0, 0, 0, 0u, 0u, 0, false)
	{
	}
}
