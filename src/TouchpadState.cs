/*
 * Tracks touchpad contacts in a fixed array of slots, one per index reported by the device.
 * HandleEvent uses the event's TouchId as the slot index and hands its coordinates to SetTouch,
 * which clears a slot on a (0,0) position and otherwise marks it active and stores the position
 * remapped from -1..1 to 0..1. Each slot newly becoming active receives a fresh id from a counter
 * that wraps back to 0 after int.MaxValue. The query methods return -1, false or zero for
 * out-of-range indices.
 */
using UnityEngine;

class TouchpadState : ElementBase
{
	private TouchSlot[] touches;
	private int nextTouchId;
	public readonly System.IntPtr nativeHandle;
	public readonly TouchPadStaticProperties deviceInfo;

	void SetTouch(int i, Vector2 v)
	{
		if( (i < 0) || (i >= touches.Length) )
		{
			return;
		}
		// A position of exactly (0,0) ends the contact, so a real touch at the pad's center cannot
		// be stored.
		if( (v.x == 0) && (v.y == 0) )
		{
			touches[i].Clear();
			return;
		}
		// A slot that is already active keeps its id, so a drag remains one touch until it is
		// cleared.
		if( !touches[i].IsActive )
		{
			touches[i].IsActive = true;
			touches[i].TouchId = GetNextTouchId();
		}
		// Linear remap: -1 becomes 0, 0 becomes 0.5, and 0.5 becomes 0.75.
		touches[i].Position = new Vector2( Rewired.Utils.MathTools.ValueInNewRange(v.x, -1, 1, 0, 1), Rewired.Utils.MathTools.ValueInNewRange(v.y, -1, 1, 0, 1) );
	}

	private int GetNextTouchId()
	{
		int q = nextTouchId;
		// The counter's current value is returned before advancing, so int.MaxValue is still
		// handed out and the next id is 0.
		if( nextTouchId == int.MaxValue )
		{
			nextTouchId = 0;
			return q;
		}
		else
		{
			nextTouchId++;
			return q;
		}
	}

	public Vector2 GetTouchPosition(int i)
	{
		if( (i < 0) || (i >= touches.Length) )
		{
			return Vector2.zero;
		}
		return touches[i].Position;
	}

	public TouchpadState(System.IntPtr p)
	{
		nativeHandle = p;
		deviceInfo = GameControllerNative.RWTouchPad_GetStaticProperties(p);
		// The slot count is taken from deviceInfo.Flags; events whose TouchId falls outside it are
		// dropped by SetTouch.
		touches = new TouchSlot[(int)deviceInfo.Flags];
		for(int i = 0; i < touches.Length; i++)
		{
			// Empty builds a new instance on each read, so the slots never share one object.
			touches[i] = TouchSlot.Empty;
		}
	}

	public bool IsTouching(int i)
	{
		if( (i < 0) || (i >= touches.Length) )
		{
			return false;
		}
		return touches[i].IsActive;
	}

	public int GetTouchId(int i)
	{
		if( (i < 0) || (i >= touches.Length) )
		{
			return -1;
		}
		return touches[i].TouchId;
	}

	/// <summary>
	/// Searches the slots in order and returns the first match, so asking for -1 finds the first
	/// cleared slot.
	/// </summary>
	public int GetIndexByTouchId(int i)
	{
		for(int j = 0; j < touches.Length; j++)
		{
			if(touches[j].TouchId == i)
			{
				return j;
			}
		}
		return -1;
	}

	public override void Update()
	{
	}

	public override void Reset()
	{
		for(int i = 0; i < touches.Length; i++)
		{
			touches[i].Clear();
		}
	}

	public override void HandleEvent(ref ControllerElementEvent rawEventData)
	{
		timestamp = rawEventData.Timestamp;
		SetTouch(rawEventData.TouchpadState.TouchId, new Vector2(rawEventData.TouchpadState.X, rawEventData.TouchpadState.Y));
	}

	/// <summary>
	/// A reference type, so Clear and the field writes in SetTouch change the slot stored in the
	/// array directly.
	/// </summary>
	private class TouchSlot
	{
		private const int NoTouchId = -1;
		public int TouchId;
		public bool IsActive;
		public Vector2 Position;

		public static TouchSlot Empty
		{
			get
			{
				TouchSlot data = new TouchSlot() { TouchId = NoTouchId, IsActive = false };
				data.Position = new Vector2();
				return data;
			}
		}

		public void Clear()
		{
			TouchId = NoTouchId;
			IsActive = false;
			Position = new Vector2();
		}
	}
}
