using System;

/// <summary>
/// Exposes the native handle behind an object. It may be IntPtr.Zero.
/// </summary>
internal interface IHandleOwner
{
	IntPtr Handle { get; }
}
