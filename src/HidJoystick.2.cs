/*
 * Wraps a HID device as a joystick. The constructor picks one top-level element group by
 * HidDescriptor.LogicalDeviceIndex, walks its element tree into axis collections and a sorted
 * button list, registers those elements for queued input and subscribes to input events. Each
 * queued value is routed by cookie to an X, Y, other-axis, POV or button slot and reported through
 * the element-changed delegate, while UpdateValueOfAllElements polls every element and reports the
 * same way. Force feedback is set up after parsing, advanced on each Update, and released with the
 * other state by Dispose.
 */
using System;
using System.Collections.Generic;

internal sealed class HidJoystick : JoystickDevice, IDisposable, IHidDevice, IDeviceControl
{
	/// <summary>
	/// One collection per parsed nesting level in which TryAddElement accepted at least one
	/// element; a collection's index here is the stick index passed to the delegate.
	/// </summary>
	private List<HidElementCollection> collections;
	/// <summary>
	/// Button elements in the order set by HidElement2.Compare; a button's position here is the
	/// index used by ElementValueChanged_Button and IsButtonPressureSensitive.
	/// </summary>
	private List<HidElement2> buttons;
	/// <summary>
	/// Candidate top-level groups from FindElementGroups; HidDescriptor.LogicalDeviceIndex selects
	/// which one is parsed.
	/// </summary>
	private List<List<HidElement2>> elementGroups;
	/// <summary>
	/// Dereferenced without a null check, so SetElementChangedDelegate must be called before input
	/// arrives or UpdateValueOfAllElements runs.
	/// </summary>
	private ElementChangedDelegate elementChangedDelegate;
	/// <summary>
	/// Null when the device has no usable force feedback; otherwise holds the native force-feedback
	/// device until Dispose.
	/// </summary>
	private IUpdatableResource forceFeedbackDevice;
	private bool disposed;

	private HidJoystick(HidDevice hidDevice) : base(hidDevice)
	{
		try
		{
			buttons = new List<HidElement2>();
			collections = new List<HidElementCollection>();
			elementGroups = new List<List<HidElement2>>();
			FindElementGroups();
			int groupCount = elementGroups.Count;
			// Zero groups means the descriptor has elements but none with usage page 1 and usage
			// 4, 5 or 8; an empty element list still yields one empty group.
			if (groupCount == 0)
			{
				throw new Exception();
			}
			// An index past the last group, such as 2 when only two groups exist, is rejected
			// before indexing.
			if (HidDescriptor.LogicalDeviceIndex >= groupCount)
			{
				throw new ArgumentOutOfRangeException("logicalDeviceNumber");
			}
			ParseElements(elementGroups[HidDescriptor.LogicalDeviceIndex]);
			// Sorting once, after all recursion, keeps button indices stable for the life of the
			// object.
			buttons.Sort(HidElement2.Compare);
			// Registers the collection elements followed by the buttons, the same set
			// OnInputReceived can match by cookie.
			HidDescriptor.SetQueuedElements( GetAllElements() );
			HidDescriptor.InputReceived += OnInputReceived;
		}
		catch
		{
			// Any failure above, including the two explicit throws, tears the partly built object
			// down and rethrows so TryCreate can return null.
			Rewired.Logger.LogWarning("Error creating HID joystick!");
			Dispose();
			throw;
		}
		elementChangedDelegate = null;
		// Force feedback is set up only after parsing succeeds; its failures are handled inside
		// and do not abort construction.
		InitializeForceFeedback();
	}

	public int ElementGroupCount
	{
		get
		{
			return elementGroups.Count;
		}
	}

	public List<HidElement2> ButtonElements
	{
		get
		{
			return buttons;
		}
	}

	public int CollectionCount
	{
		get
		{
			return collections.Count;
		}
	}

	/// <summary>
	/// Returns null rather than throwing for an index outside 0..CollectionCount-1.
	/// </summary>
	public HidElementCollection GetCollection(int index)
	{
		if (index >= 0)
		{
			if (index < collections.Count)
			{
				return collections[index];
			}
		}
		return null;
	}

	/// <summary>
	/// Does nothing; values reach this class through OnInputReceived, subscribed in the
	/// constructor.
	/// </summary>
	public void OnReportReceived(HidValueQueue queue)
	{
	}

	/// <summary>
	/// Adds one single-element list per descriptor element with usage page 1 and usage 4, 5 or 8;
	/// other elements are skipped. An empty descriptor list is itself added as the only group, so
	/// the constructor's count check passes.
	/// </summary>
	private void FindElementGroups()
	{
		List<HidElement2> elements = HidDescriptor.Elements;
		if (elements.Count == 0)
		{
			elementGroups.Add(elements);
			return;
		}
		for (int i = 0; i < elements.Count; i++)
		{
			HidElement2 element = elements[i];
			uint usagePage = element.Usage.UsagePage;
			uint usage = element.Usage.UsageId;
			if (usagePage == 1u && (usage == 4u || usage == 5u || usage == 8u))
			{
				elementGroups.Add(new List<HidElement2>
				{
					element
				});
			}
		}
	}

	/// <summary>
	/// Walks an element list depth-first. Each call fills its own HidElementCollection, so every
	/// nesting level becomes a separate stick, and a child level's collection is appended before
	/// its parent's. Leaves the collection accepts count as axes; the rest are kept as buttons only
	/// if HidUsageTable classifies them so, and anything else is dropped.
	/// </summary>
	private void ParseElements(List<HidElement2> elements)
	{
		HidElementCollection collection = new HidElementCollection();
		bool hasAxes = false;
		for (int i = 0; i < elements.Count; i++)
		{
			HidElement2 element = elements[i];
			uint usagePage = element.Usage.UsagePage;
			uint usage = element.Usage.UsageId;
			List<HidElement2> children = element.Children;
			// An element with children is not itself added; only its descendants are considered.
			if (children.Count > 0)
			{
				ParseElements(children);
				continue;
			}
			// Leaves with usage page 1 and usage 1 are handed to ParsePointerElements and skipped,
			// so they become neither axes nor buttons.
			if (usagePage == 1u && usage == 1u)
			{
				ParsePointerElements(children);
				continue;
			}
			if (collection.TryAddElement(element))
			{
				hasAxes = true;
			}
			else if (HidUsageTable.IsButton((ushort)usagePage, (ushort)usage))
			{
				buttons.Add(element);
			}
		}
		// A level with only buttons adds no collection, so the stick count reflects axis-bearing
		// levels only.
		if (hasAxes)
		{
			collections.Add(collection);
		}
	}

	/// <summary>
	/// Visits each element without keeping or reporting any of them.
	/// </summary>
	private void ParsePointerElements(List<HidElement2> elements)
	{
		for (int i = 0; i < elements.Count; i++)
		{
			HidElement2 element = elements[i];
		}
	}

	/// <summary>
	/// Wraps the native force-feedback device in a HidVibrationDevice only when creation and the
	/// capability query both return 0, the service conforms to one of the two named controller
	/// classes, and it reports at least one force-feedback axis. Every other path sets failed, and
	/// the handle is then released here.
	/// </summary>
	private void InitializeForceFeedback()
	{
		ForceFeedbackCapabilities capabilities = default(ForceFeedbackCapabilities);
		IntPtr deviceRef = IntPtr.Zero;
		bool failed = false;
		try
		{
			// Only a zero result continues; otherwise failed stays false and deviceRef zero, so
			// nothing is opened or released.
			if (ForceFeedbackNative.FFIsForceFeedback(HidDescriptor.ServiceId) == 0)
			{
				if (ForceFeedbackNative.FFCreateDevice(HidDescriptor.ServiceId, ref deviceRef) != 0)
				{
					failed = true;
				}
				else
				{
					// The throw is caught below and treated as a failure.
					if (deviceRef == IntPtr.Zero)
					{
						throw new Exception("ffDeviceRef was null!");
					}
					if (ForceFeedbackNative.FFDeviceGetForceFeedbackCapabilities(deviceRef, out capabilities) != 0)
					{
						failed = true;
					}
					else if (!IoKitNative.IOObjectConformsTo(HidDescriptor.ServiceId, "Xbox360ControllerClass") && !IoKitNative.IOObjectConformsTo(HidDescriptor.ServiceId, "Wireless360Controller"))
					{
						// Services of any other class get no vibration device; forceFeedbackDevice
						// is still null on this path, so the handle is released below.
						if (forceFeedbackDevice == null)
						{
							failed = true;
						}
					}
					else if (capabilities.NumFfAxes == 0u)
					{
						// A conforming controller reporting zero force-feedback axes is logged and
						// treated as a failure.
						Rewired.Logger.LogWarning("Detected a force-feedback capable XBox-compatible gamepad with an invalid motor count. Vibration will be disabled. Make you have installed the latest version of 360Controller driver.");
						if (forceFeedbackDevice == null)
						{
							failed = true;
						}
					}
					else
					{
						// On success the handle goes to the vibration device and is not released
						// in this method.
						forceFeedbackDevice = new HidVibrationDevice(deviceRef, capabilities);
					}
				}
			}
		}
		catch (Exception)
		{
			failed = true;
		}
		if (failed)
		{
			// If a vibration device already exists it is disposed instead, and the raw handle is
			// left alone.
			if (forceFeedbackDevice != null)
			{
				forceFeedbackDevice.Dispose();
				forceFeedbackDevice = null;
				return;
			}
			// Release errors are swallowed and the local handle cleared either way.
			if (deviceRef != IntPtr.Zero)
			{
				try
				{
					ForceFeedbackNative.FFReleaseDevice(deviceRef);
				}
				catch
				{
				}
				finally
				{
					deviceRef = IntPtr.Zero;
				}
			}
		}
	}

	/// <summary>
	/// Maps a reading from the element's logical range onto -65536..65536, or 0..65536 when
	/// positiveOnly, after ApplyUnsignedWrap; the product is taken in long before dividing.
	/// Example: logical 0..255, signed, value 128: 128 * 131072 / 255 = 65793, minus 65536 gives
	/// 257; 0 gives -65536 and 255 gives 65536. Equal logical bounds make the long division throw.
	/// </summary>
	private int NormalizeAxisValue(HidElement2 element, int value, bool positiveOnly)
	{
		value = element.ApplyUnsignedWrap(value);
		int min;
		int max;
		if (positiveOnly)
		{
			min = 0;
			max = 65536;
		}
		else
		{
			min = -65536;
			max = 65536;
		}
		int outputRange = max - min;
		long logicalRange = element.LogicalMaximum - element.LogicalMinimum;
		return (int)((long)(value - element.LogicalMinimum) * (long)outputRange / logicalRange) + min;
	}

	/// <summary>
	/// Returns -1 outside the logical range; otherwise splits 36000 into max-min+1 integer steps.
	/// Example: range 0..7 gives 36000/8 = 4500 per step, so value 2 maps to 9000. The step is
	/// truncated first, so range 0..6 gives steps of 5142.
	/// </summary>
	private int ConvertPovValue(HidElement2 element, int value)
	{
		int max = (int)element.LogicalMaximum;
		int min = (int)element.LogicalMinimum;
		if (value < min || value > max)
		{
			return -1;
		}
		return 36000 / (max - min + 1) * (value - min);
	}

	/// <summary>
	/// First collection whose LeadingElement has the cookie wins; on a miss the outs are 0 and
	/// null. The leading element is reported as the X axis.
	/// </summary>
	private bool TryFindLeadingElement(out int collectionIndex, out HidElement2 element, uint cookie)
	{
		collectionIndex = 0;
		element = null;
		for (int i = 0; i < collections.Count; i++)
		{
			HidElement2 leadingElement = collections[i].LeadingElement;
			if (leadingElement != null && leadingElement.Cookie == cookie)
			{
				collectionIndex = i;
				element = leadingElement;
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Same scan over TrailingElement, which is reported as the Y axis.
	/// </summary>
	private bool TryFindTrailingElement(out int collectionIndex, out HidElement2 element, uint cookie)
	{
		collectionIndex = 0;
		element = null;
		for (int i = 0; i < collections.Count; i++)
		{
			HidElement2 trailingElement = collections[i].TrailingElement;
			if (trailingElement != null && trailingElement.Cookie == cookie)
			{
				collectionIndex = i;
				element = trailingElement;
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Returns the first cookie match among primary elements with both its collection and element
	/// index; on a miss all outs are zero or null.
	/// </summary>
	private bool TryFindElement(out int collectionIndex, out int elementIndex, out HidElement2 element, uint cookie)
	{
		collectionIndex = 0;
		elementIndex = 0;
		element = null;
		for (int i = 0; i < collections.Count; i++)
		{
			HidElementCollection collection = collections[i];
			for (int j = 0; j < collection.ElementCount; j++)
			{
				HidElement2 candidate = collection.GetElement(j);
				if (candidate != null && candidate.Cookie == cookie)
				{
					collectionIndex = i;
					elementIndex = j;
					element = candidate;
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Same search over secondary elements, reported as POVs; the outs are zeroed only after the
	/// scan fails.
	/// </summary>
	private bool TryFindSecondaryElement(out int collectionIndex, out int elementIndex, out HidElement2 element, uint cookie)
	{
		collectionIndex = 0;
		for (int i = 0; i < collections.Count; i++)
		{
			HidElementCollection collection = collections[i];
			for (int j = 0; j < collection.SecondaryElementCount; j++)
			{
				HidElement2 candidate = collection.GetSecondaryElement(j);
				if (candidate != null && candidate.Cookie == cookie)
				{
					collectionIndex = i;
					elementIndex = j;
					element = candidate;
					return true;
				}
			}
		}
		elementIndex = 0;
		element = null;
		return false;
	}

	/// <summary>
	/// Every collection's elements in collection order, then the sorted buttons.
	/// </summary>
	private List<HidElement2> GetAllElements()
	{
		List<HidElement2> list = new List<HidElement2>();
		for (int i = 0; i < collections.Count; i++)
		{
			list.AddRange( collections[i].GetAllElements() );
		}
		list.AddRange(buttons);
		return list;
	}

	/// <summary>
	/// Builds a multi-line text: the descriptor's description (empty when it is null), the stick
	/// count and each collection's description, then the button count and each button's usage page,
	/// usage and cookie, with usages in decimal then lower-case hex, e.g. 9 (0x9).
	/// </summary>
	private string Describe()
	{
		string text = (this.HidDescriptor != null) ? this.HidDescriptor.DescribeDevice() : string.Empty;
		text = string.Concat(new object[]
		{
			text,
			"Stick Count = ",
			this.CollectionCount,
			"\n"
		});
		for (int i = 0; i < collections.Count; i++)
		{
			text = string.Concat(new object[]
			{
				text,
				"Stick ",
				i,
				":\n"
			});
			text += collections[i].Describe();
		}
		text = string.Concat(new object[]
		{
			text,
			"Button Count = ",
			ButtonCount,
			"\n"
		});
		for (int j = 0; j < buttons.Count; j++)
		{
			text = string.Concat(new object[]
			{
				text,
				"Button ",
				j,
				"\n    usagePage = ",
				buttons[j].Usage.UsagePage,
				" (0x",
				buttons[j].Usage.UsagePage.ToString("x"),
				")\n    usage = ",
				buttons[j].Usage.UsageId,
				" (0x",
				buttons[j].Usage.UsageId.ToString("x"),
				")\n    cookie = ",
				buttons[j].Cookie,
				"\n"
			});
		}
		return text;
	}

	public override bool IsConnected
	{
		get
		{
			// Needs a connected, undisposed base device plus at least one collection with elements
			// or one non-null button; the null checks cover the lists Dispose clears.
			if (base.IsConnected && !this.disposed)
			{
				if (collections != null)
				{
					for (int i = 0; i < collections.Count; i++)
					{
						if (collections[i] != null && collections[i].HasElements)
						{
							return true;
						}
					}
				}
				if (buttons != null)
				{
					for (int j = 0; j < buttons.Count; j++)
					{
						if (buttons[j] != null)
						{
							return true;
						}
					}
				}
			}
			return false;
		}
	}

	/// <summary>
	/// Beyond the base comparison, the other device must be a HidJoystick with the same number of
	/// collections; button and axis counts are not compared.
	/// </summary>
	public override bool Matches(JoystickDevice other, bool exactMatch)
	{
		if (!base.Matches(other, exactMatch))
		{
			return false;
		}
		HidJoystick otherJoystick = other as HidJoystick;
		if (otherJoystick == null)
		{
			return false;
		}
		if (this.CollectionCount != otherJoystick.CollectionCount)
		{
			return false;
		}
		return true;
	}

	public override void SetElementChangedDelegate(ElementChangedDelegate changedDelegate)
	{
		elementChangedDelegate = changedDelegate;
	}

	/// <summary>
	/// Polls every element and reports it in the order buttons, then per collection X, Y, other
	/// axes and POVs, using the same conversions as OnInputReceived so a poll and an event for one
	/// reading report the same number.
	/// </summary>
	public override void UpdateValueOfAllElements()
	{
		for (int i = 0; i < buttons.Count; i++)
		{
			int value = this.HidDescriptor.GetElementValue(buttons[i]);
			// IsSpecial buttons report a 0..65536 level; others become 1 for any positive reading
			// and 0 otherwise.
			value = buttons[i].IsSpecial ? this.NormalizeAxisValue(buttons[i], value, true) : (value > 0 ? 1 : 0);
			this.elementChangedDelegate.ElementValueChanged_Button(this, i, value);
		}
		for (int i = 0; i < collections.Count; i++)
		{
			HidElementCollection collection = collections[i];
			if (collection.LeadingElement != null)
			{
				HidElement2 element = collection.LeadingElement;
				this.elementChangedDelegate.ElementValueChanged_XAxis(this, i, this.NormalizeAxisValue(element, this.HidDescriptor.GetElementValue(element), false));
			}
			if (collection.TrailingElement != null)
			{
				HidElement2 element = collection.TrailingElement;
				this.elementChangedDelegate.ElementValueChanged_YAxis(this, i, this.NormalizeAxisValue(element, this.HidDescriptor.GetElementValue(element), false));
			}
			for (int j = 0; j < collection.ElementCount; j++)
			{
				HidElement2 element = collection.GetElement(j);
				this.elementChangedDelegate.ElementValueChanged_OtherAxis(this, i, j, this.NormalizeAxisValue(element, this.HidDescriptor.GetElementValue(element), false));
			}
			for (int j = 0; j < collection.SecondaryElementCount; j++)
			{
				HidElement2 element = collection.GetSecondaryElement(j);
				this.elementChangedDelegate.ElementValueChanged_Pov(this, i, j, this.ConvertPovValue(element, this.HidDescriptor.GetElementValue(element)));
			}
		}
	}

	public override bool IsButtonPressureSensitive(int buttonIndex)
	{
		// False for an index outside 0..ButtonCount-1 instead of throwing.
		return buttonIndex >= 0 && buttonIndex < this.ButtonCount && this.ButtonElements[buttonIndex].IsSpecial;
	}

	public override void Update(Rewired.UpdateLoopType updateLoop)
	{
		base.Update(updateLoop);
		// Force feedback is advanced after the base update; with no device only the base runs.
		if (this.forceFeedbackDevice != null)
		{
			this.forceFeedbackDevice.Update();
		}
	}

	public override ControllerType ControllerType
	{
		get
		{
			return ControllerType.Joystick;
		}
	}

	public override Rewired.InputSource InputSource
	{
		get
		{
			return Rewired.InputSource.OSX;
		}
	}

	public override int ButtonCount
	{
		get
		{
			return this.buttons.Count;
		}
	}

	public override int AxisCount
	{
		get
		{
			int count = 0;
			for (int i = 0; i < this.CollectionCount; i++)
			{
				HidElementCollection collection = this.collections[i];
				if (collection != null)
				{
					// Skips null entries; each collection contributes its TotalElementCount.
					count += collection.TotalElementCount;
				}
			}
			return count;
		}
	}

	public override int PovCount
	{
		get
		{
			int count = 0;
			for (int i = 0; i < this.CollectionCount; i++)
			{
				HidElementCollection collection = this.collections[i];
				if (collection != null)
				{
					count += collection.SecondaryElementCount;
				}
			}
			return count;
		}
	}

	public override int MotorCount
	{
		get
		{
			if (this.forceFeedbackDevice == null)
			{
				return 0;
			}
			// The motor count is the force-feedback device's UpdateOrder value, or 0 with no
			// device.
			return this.forceFeedbackDevice.UpdateOrder;
		}
	}

	public override bool HasForceFeedback
	{
		get
		{
			// True only when the force-feedback object is a ForceFeedbackGamepad; SetVibration and
			// StopVibration do nothing otherwise.
			return this.forceFeedbackDevice is ForceFeedbackGamepad;
		}
	}

	public override void SetVibration(int motorIndex, float motorLevel, bool stopOtherMotors)
	{
		if (!this.HasForceFeedback)
		{
			return;
		}
		(this.forceFeedbackDevice as ForceFeedbackGamepad).SetVibration(motorIndex, motorLevel, stopOtherMotors);
	}

	public override void StopVibration()
	{
		if (!this.HasForceFeedback)
		{
			return;
		}
		(this.forceFeedbackDevice as ForceFeedbackGamepad).StopVibration();
	}

	/// <summary>
	/// Drains the queue, matching each value's cookie in a fixed order: leading element, trailing
	/// element, other axes, secondary elements, then buttons; only the first match is reported and
	/// a cookie matching nothing is dropped.
	/// </summary>
	private void OnInputReceived(HidValueQueue queue)
	{
		if (queue == null)
		{
			return;
		}
		HidValue value = default(HidValue);
		while (queue.TryReadValue(ref value))
		{
			// The value's Length supplies the cookie for every lookup below.
			uint cookie = value.Length;
			int rawValue = value.IntegerValue;
			int collectionIndex;
			HidElement2 element;
			if (this.TryFindLeadingElement(out collectionIndex, out element, cookie))
			{
				int xValue = this.NormalizeAxisValue(element, rawValue, false);
				this.elementChangedDelegate.ElementValueChanged_XAxis(this, collectionIndex, xValue);
			}
			else if (this.TryFindTrailingElement(out collectionIndex, out element, cookie))
			{
				int yValue = this.NormalizeAxisValue(element, rawValue, false);
				this.elementChangedDelegate.ElementValueChanged_YAxis(this, collectionIndex, yValue);
			}
			else
			{
				int elementIndex;
				if (this.TryFindElement(out collectionIndex, out elementIndex, out element, cookie))
				{
					int axisValue = this.NormalizeAxisValue(element, rawValue, false);
					this.elementChangedDelegate.ElementValueChanged_OtherAxis(this, collectionIndex, elementIndex, axisValue);
				}
				else
				{
					int povIndex;
					HidElement2 povElement;
					if (this.TryFindSecondaryElement(out collectionIndex, out povIndex, out povElement, cookie))
					{
						int povValue = this.ConvertPovValue(povElement, rawValue);
						this.elementChangedDelegate.ElementValueChanged_Pov(this, collectionIndex, povIndex, povValue);
					}
					else
					{
						for (int i = 0; i < this.buttons.Count; i++)
						{
							HidElement2 button = this.buttons[i];
							if (cookie == button.Cookie)
							{
								if (button.IsSpecial)
								{
									this.elementChangedDelegate.ElementValueChanged_Button(this, i, this.NormalizeAxisValue(button, rawValue, true));
								}
								else
								{
									this.elementChangedDelegate.ElementValueChanged_Button(this, i, rawValue > 0 ? 1 : 0);
								}
								// Stops at the first button with this cookie, so a duplicate
								// cookie reports only the lower index.
								break;
							}
						}
					}
				}
			}
			// Released after dispatch whether or not the value matched.
			value.Release();
		}
	}

	~HidJoystick()
	{
		// Passing false skips the managed cleanup; only the disposed flag and the base class are
		// touched.
		this.Dispose(false);
	}

	protected override void Dispose(bool disposing)
	{
		// Runs once; with disposing true it drops the element lists, disposes force feedback and
		// unsubscribes so no events reach a torn-down object.
		if (this.disposed)
		{
			return;
		}
		if (disposing)
		{
			this.collections = null;
			this.buttons = null;
			if (this.forceFeedbackDevice != null)
			{
				this.forceFeedbackDevice.Dispose();
			}
			if (this.HidDescriptor != null)
			{
				this.HidDescriptor.InputReceived -= this.OnInputReceived;
			}
			this.elementGroups = null;
		}
		this.disposed = true;
		base.Dispose(disposing);
	}

	/// <summary>
	/// Returns null for a null device, for any exception during construction, and for a device that
	/// builds but has no usable inputs, which is disposed first.
	/// </summary>
	public static HidJoystick TryCreate(HidDevice hidDevice)
	{
		if (hidDevice == null)
		{
			return null;
		}
		HidJoystick result;
		try
		{
			HidJoystick joystick = new HidJoystick(hidDevice);
			if (!joystick.IsConnected)
			{
				joystick.Dispose();
				result = null;
			}
			else
			{
				result = joystick;
			}
		}
		catch
		{
			result = null;
		}
		return result;
	}
}
