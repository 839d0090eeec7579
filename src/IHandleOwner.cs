/*
 * Exposes the native handle that an implementing object holds.
 */
using System;

internal interface ICfHandle
{
	IntPtr Handle { get; }
}
