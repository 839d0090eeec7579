/*
 * Wraps a native HID value queue for one device so that input values arrive through a run loop
 * instead of being polled element by element. Create builds the queue and binds it to the device,
 * and AddElements picks the elements that report into it. ScheduleOnRunLoop registers a static
 * callback, schedules the queue and starts it. The callback finds this object by its tracker id
 * and invokes the delegate from SetValueCallback, which drains values with TryReadValue.
 * Unschedule and Dispose undo these steps.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Utils.Attributes;

internal sealed class HidDeviceQueue : IDisposable
{
  private IntPtr queueRef;
  private IntPtr runLoopRef;
  private bool isStarted;
  private Action<HidDeviceQueue> valueCallback;
  private readonly uint instanceId;
  /// <summary>
  /// Kept in a field so the delegate behind the native function pointer stays reachable while the
  /// queue may call it.
  /// </summary>
  private HidDeviceQueue.ValueAvailableCallback valueAvailableCallback;
  private bool disposed;

  private HidDeviceQueue(IntPtr hidDeviceRef, uint size)
  {
    // Registered first so that the catch path's Dispose has an id to unregister.
    this.instanceId = Rewired.Utils.Classes.Utility.ObjectInstanceTracker.Default.Register((object) this);
    try
    {
      if (hidDeviceRef == IntPtr.Zero)
        throw new ArgumentNullException(nameof (hidDeviceRef));
      this.queueRef = IOHidManagerNative.IOHIDQueueCreate(CoreFoundationNative.DefaultAllocator, hidDeviceRef, (CfIndex) (int) size, 0U);
      if (this.queueRef == IntPtr.Zero)
        return;
      IOHidManagerNative.SetDeviceQueue(hidDeviceRef, this.queueRef);
    }
    catch
    {
      Logger.LogWarning((object) "Error creating HID queue!");
      this.Dispose();
      throw;
    }
  }

  public bool IsStarted => this.isStarted;

  public void AddElement(HidElement element)
  {
    if (element == null)
      return;
    if (element.ElementRef == IntPtr.Zero)
      return;
    try
    {
      IOHidManagerNative.IOHIDQueueAddElement(this.queueRef, element.ElementRef);
    }
    catch
    {
    }
  }

  public void AddElements(List<HidElement> elements) => this.AddElements(elements, false);

  public void AddElements(List<HidElement> elements, bool includeChildren)
  {
    if (elements == null)
      return;
    for (int index = 0; index < elements.Count; ++index)
    {
      HidElement element = elements[index];
      this.AddElement(element);
      if (includeChildren)
        this.AddElements(element.Children);
    }
  }

  public void SetValueCallback(Action<HidDeviceQueue> callback) => this.valueCallback = callback;

  public void ScheduleOnCurrentRunLoop()
  {
    try
    {
      this.ScheduleOnRunLoop(CoreFoundationNative.CFRunLoopGetCurrent());
    }
    catch
    {
    }
  }

  public void ScheduleOnRunLoop(IntPtr runLoop)
  {
    if (this.isStarted)
      return;
    try
    {
      // Retained here and released in Unschedule, which keeps the run loop reference valid while
      // the queue is scheduled.
      this.runLoopRef = CoreFoundationNative.CFRetain(runLoop);
    }
    catch
    {
      return;
    }
    if (this.valueAvailableCallback == null)
      this.valueAvailableCallback = new HidDeviceQueue.ValueAvailableCallback(HidDeviceQueue.OnValueAvailable);
    try
    {
      IOHidManagerNative.IOHIDQueueRegisterValueAvailableCallback(this.queueRef, Marshal.GetFunctionPointerForDelegate(this.valueAvailableCallback), new IntPtr((int) this.instanceId));
      IOHidManagerNative.IOHIDQueueScheduleWithRunLoop(this.queueRef, this.runLoopRef, CoreFoundationNative.DefaultRunLoopMode);
      IOHidManagerNative.IOHIDQueueStart(this.queueRef);
    }
    catch
    {
      if (this.runLoopRef != IntPtr.Zero)
        CoreFoundationNative.CFRelease(this.runLoopRef);
      return;
    }
    // Reached only if all three native calls succeed; otherwise the retained run loop is released
    // and the queue stays unstarted.
    this.isStarted = true;
  }

  public void Unschedule()
  {
    if (!this.isStarted)
      return;
    try
    {
      IOHidManagerNative.IOHIDQueueUnscheduleFromRunLoop(this.queueRef, this.runLoopRef, CoreFoundationNative.DefaultRunLoopMode);
      IOHidManagerNative.IOHIDQueueStop(this.queueRef);
      CoreFoundationNative.CFRelease(this.runLoopRef);
    }
    catch
    {
    }
    // Cleared even if the native calls threw, so a later ScheduleOnRunLoop can start the queue
    // again.
    this.runLoopRef = IntPtr.Zero;
    this.isStarted = false;
  }

  public bool TryReadValue(ref ElementRefHandle handle)
  {
    IntPtr num;
    try
    {
      // A zero timeout makes this call non-blocking, and a zero result means the queue is empty,
      // so callers loop until false to drain it.
      num = IOHidManagerNative.IOHIDQueueCopyNextValueWithTimeout(this.queueRef, 0.0);
    }
    catch
    {
      return false;
    }
    if (num == IntPtr.Zero)
      return false;
    handle.Attach(num);
    return true;
  }

  [MonoPInvokeCallback(typeof (HidDeviceQueue.ValueAvailableCallback))]
  private static void OnValueAvailable(IntPtr context, int result, IntPtr sender)
  {
    HidDeviceQueue instance;
    // The context holds the instance id; once Dispose has unregistered it, the lookup fails and
    // the event is dropped.
    if (!Rewired.Utils.Classes.Utility.ObjectInstanceTracker.Default.TryGetInstance<HidDeviceQueue>((uint) context.ToInt32(), out instance))
      return;
    instance.valueCallback(instance);
  }

  ~HidDeviceQueue() => this.Dispose(false);

  public void Dispose()
  {
    this.Dispose(true);
    GC.SuppressFinalize((object) this);
  }

  private void Dispose(bool disposing)
  {
    if (this.disposed)
      return;
    if (disposing)
    {
      // Stops the queue and detaches it from its run loop before its reference is released.
      this.Unschedule();
      if (this.queueRef != IntPtr.Zero)
      {
        CoreFoundationNative.CFRelease(this.queueRef);
        this.queueRef = IntPtr.Zero;
      }
      Rewired.Utils.Classes.Utility.ObjectInstanceTracker.Default.Unregister(this.instanceId);
    }
    this.disposed = true;
  }

  public static HidDeviceQueue Create(IntPtr hidDeviceRef, uint size)
  {
    // Failures give null instead of an exception.
    if (hidDeviceRef == IntPtr.Zero)
      return null;
    try
    {
      return new HidDeviceQueue(hidDeviceRef, size);
    }
    catch
    {
      return null;
    }
  }

  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  private delegate void ValueAvailableCallback(IntPtr context, int result, IntPtr sender);
}
