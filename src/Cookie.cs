/*
 * Wraps a 32-bit unsigned value, built from a uint or a pointer, compared by that value and
 * implicitly convertible to and from uint.
 */
using System;

internal struct Cookie {
    #region Public

    // Public members

    public uint Value { 
        get { 
            return value;
        }
    }
    
    #endregion

    #region Private

    // Private members

    private uint value;
    
    #endregion

    #region Constructors

    public Cookie(uint cookieUInt) {
        value = cookieUInt;
    }

    /// <summary>
    /// A zero pointer yields 0. Any other pointer goes through ToInt32, which throws
    /// OverflowException in a 64-bit process when the address does not fit in 32 bits.
    /// </summary>
    public Cookie(IntPtr cookie_ptr) {
        if(cookie_ptr == IntPtr.Zero) {
            value = 0;
            return;
        }
        value = (uint) cookie_ptr.ToInt32();
    }
    
    #endregion

    #region Public Methods

	public override string ToString() {
		return value.ToString();
	}

	/// <summary>
	/// Null or any object that is not a Cookie compares unequal.
	/// </summary>
	public override bool Equals(object obj) {
		if(! (obj is Cookie)) return false;
		return value == ((Cookie)obj).value;
	}

	public override int GetHashCode() {
		return value.GetHashCode();
	}
    
    #endregion

    #region Operators

	public static bool operator ==(Cookie a, Cookie b) {
		if(object.ReferenceEquals(a, b)) return true;
		return a.value == b.value;
	}

	public static bool operator !=(Cookie a, Cookie b) {
		return !(a == b);
	}

	public static implicit operator uint(Cookie cookie) {
		return cookie.value;
	}

    public static implicit operator Cookie(uint cookie) {
        return new Cookie(cookie);
    }

    #endregion
}
