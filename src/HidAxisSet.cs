/*
 * Sorts HID elements into slots for a controller's axes and point-of-view controls, then reports
 * what it holds. TryAddElement is the only way elements enter. It refuses elements on pages
 * DeviceSupport rejects, fills the X and Y slots once each from usage IDs 48 and 49 on page 1,
 * sends any further axis to the other-axes list, and keeps non-axis elements only when
 * DeviceSupport calls them POVs. The accessors, GetAllElements and BuildDescription read the four
 * stores in the same order: X, Y, other axes, POVs.
 */
using System.Collections.Generic;

internal sealed class HidAxisSet
{
	private HidElement _xAxis;
	private HidElement _yAxis;
	private List<HidElement> _otherAxes;
	private List<HidElement> _povs;

	public HidAxisSet()
	{
		_xAxis = null;
		_yAxis = null;
		_otherAxes = new List<HidElement>();
		_povs = new List<HidElement>();
	}

	~HidAxisSet()
	{
		ReleaseAxes();
	}

	/// <summary>
	/// Drops the references to every element and to both lists; the finalizer calls it as well.
	/// </summary>
	public void ReleaseAxes()
	{
		_xAxis = null;
		_yAxis = null;
		_otherAxes = null;
		_povs = null;
	}

	public bool TryAddElement(HidElement element)
	{
		HidUsage usage = element.Usage;
		ushort usagePage = usage.UsagePage;
		if (!DeviceSupport.IsSupportedUsagePage(usagePage))
		{
			return false;
		}
		ushort usageId = usage.UsageId;
		bool result = false;
		if (element.IsAxis)
		{
			if (usagePage == 1)
			{
				switch (usageId)
				{
				case 48:
					if (_xAxis == null)
					{
						_xAxis = element;
						result = true;
					}
					break;
				case 49:
					if (_yAxis == null)
					{
						_yAxis = element;
						result = true;
					}
					break;
				}
				// A page-1 axis lands here when its ID is neither 48 nor 49, or when its slot is
				// already taken, so a second element with ID 48 becomes an other axis instead of
				// replacing the first.
				if (!result)
				{
					_otherAxes.Add(element);
					result = true;
				}
			}
			else
			{
				_otherAxes.Add(element);
				result = true;
			}
		}
		else
		{
			// A non-axis element that is not a POV is refused, and the method returns false.
			if (DeviceSupport.IsPovUsage(usagePage, usageId))
			{
				_povs.Add(element);
				result = true;
			}
		}
		return result;
	}

	public List<HidElement> GetAllElements()
	{
		// A new list is built on every call, so callers can change it without touching the set's
		// own stores.
		List<HidElement> list = new List<HidElement>();
		if (_xAxis != null)
		{
			list.Add(_xAxis);
		}
		if (_yAxis != null)
		{
			list.Add(_yAxis);
		}
		for (int i = 0; i < _otherAxes.Count; i++)
		{
			list.Add(_otherAxes[i]);
		}
		for (int j = 0; j < _povs.Count; j++)
		{
			list.Add(_povs[j]);
		}
		return list;
	}

	public HidElement XAxis
	{
		get
		{
			return _xAxis;
		}
	}

	public HidElement YAxis
	{
		get
		{
			return _yAxis;
		}
	}

	public int OtherAxisCount
	{
		get
		{
			return _otherAxes.Count;
		}
	}

	public HidElement GetOtherAxis(int index)
	{
		return _otherAxes[index];
	}

	/// <summary>
	/// Counts X, Y and the other axes but not POVs; for example, X present, Y missing and two other
	/// axes gives 2 + 1 + 0 = 3.
	/// </summary>
	public int TotalCount
	{
		get
		{
			int num = _otherAxes.Count;
			int num2 = (_xAxis != null) ? 1 : 0;
			int num3 = num + num2;
			int num4;
			if (_yAxis == null)
			{
				num4 = 0;
			}
			else
			{
				num4 = 1;
			}
			return num3 + num4;
		}
	}

	public int PovCount
	{
		get
		{
			return _povs.Count;
		}
	}

	public HidElement GetPov(int index)
	{
		return _povs[index];
	}

	/// <summary>
	/// Returns true as soon as any of the four stores holds an element.
	/// </summary>
	public bool HasElements
	{
		get
		{
			if (_xAxis != null)
			{
				return true;
			}
			if (_yAxis != null)
			{
				return true;
			}
			if (_otherAxes.Count > 0)
			{
				return true;
			}
			if (_povs.Count > 0)
			{
				return true;
			}
			return false;
		}
	}

	public string BuildDescription()
	{
		string text = "";
		if (_xAxis != null)
		{
			// Each usage is printed in decimal and then in hex, so page 1 with ID 48 prints "1
			// (0x1)" and "48 (0x30)".
			text = text + "    X Axis:\n        usagePage = " + _xAxis.Usage.UsagePage + " (0x" + _xAxis.Usage.UsagePage.ToString("x") + ")\n";
			text = text + "        usage = " + _xAxis.Usage.UsageId + " (0x" + _xAxis.Usage.UsageId.ToString("x") + ")\n";
		}
		if (_yAxis != null)
		{
			text = text + "    Y Axis:\n        usagePage = " + _yAxis.Usage.UsagePage + " (0x" + _yAxis.Usage.UsagePage.ToString("x") + ")\n";
			text = text + "        usage = " + _yAxis.Usage.UsageId + " (0x" + _yAxis.Usage.UsageId.ToString("x") + ")\n";
		}
		// Other axes and POVs are numbered by list index; a null entry is skipped but still uses
		// up its index.
		for (int i = 0; i < _otherAxes.Count; i++)
		{
			HidElement dDHidElement = _otherAxes[i];
			if (dDHidElement != null)
			{
				text = text + "    Other Axis " + i + ":\n        usagePage = " + dDHidElement.Usage.UsagePage + " (0x" + dDHidElement.Usage.UsagePage.ToString("x") + ")\n";
				text = text + "        usage = " + dDHidElement.Usage.UsageId + " (0x" + dDHidElement.Usage.UsageId.ToString("x") + ")\n";
			}
		}
		for (int j = 0; j < _povs.Count; j++)
		{
			HidElement dDHidElement2 = _povs[j];
			if (dDHidElement2 != null)
			{
				text = text + "    POV " + j + ":\n        usagePage = " + dDHidElement2.Usage.UsagePage + " (0x" + dDHidElement2.Usage.UsagePage.ToString("x") + ")\n";
				text = text + "        usage = " + dDHidElement2.Usage.UsageId + " (0x" + dDHidElement2.Usage.UsageId.ToString("x") + ")\n";
			}
		}
		return text;
	}
}
