/*
 * Callback signature taking one native device pointer as IntPtr.
 */
using System;


internal delegate void HidDeviceCallback(IntPtr ioHIDDeviceRef);
