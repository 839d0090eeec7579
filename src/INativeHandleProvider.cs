/*
 * Exposes one native handle as a pointer-sized value.
 */
using System;
using UnityEngine;

internal interface INativeHandleProvider
{
	System.IntPtr NativeHandle { get; }
}
