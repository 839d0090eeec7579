/*
 * Wraps a native force-feedback device handle so that stored motor values drive one native effect.
 * SetAxisValue only clamps and stores a value and marks the object dirty. A later Update rebuilds
 * the native effect from the first stored value, then downloads and starts it. The base class owns
 * the device handle and releases it once, on Dispose or finalization. The derived class destroys
 * any live effect before that release, and Reset stops and destroys the effect while keeping the
 * device.
 */
using System;
using System.Runtime.InteropServices;

using Rewired.Utils;

internal abstract class ForceEffectBase : IInputDevice, IDisposable {
    #region Variables

    protected IntPtr deviceHandle;
    protected EffectDescriptor descriptor;
    protected IntPtr effectHandle;
    /// <summary>
    /// One entry per descriptor event; SetAxisValue keeps each entry in the 0..1 range.
    /// </summary>
    protected float[] axisValues;
    /// <summary>
    /// Set by SetAxisValue and cleared in FlushUpdate, so native effect calls happen only during
    /// Update, not on every value change.
    /// </summary>
    protected bool needsUpdate;

    private bool _disposed;

    #endregion


    #region Properties

    protected bool HasDevice { get { return deviceHandle != IntPtr.Zero; } }
    protected bool HasEffect { get { return effectHandle != IntPtr.Zero; } }
    public int AxisCount { get { return (int)descriptor.eventCount; } }

    #endregion


    #region Constructors

    public ForceEffectBase(IntPtr deviceHandle, EffectDescriptor descriptor) {
        this.deviceHandle = deviceHandle;
        this.descriptor = descriptor;
        // Sized from eventCount so the array length matches AxisCount; a count of zero gives an
        // empty array, and SetAxisValue then rejects every index.
        axisValues = new float[(int)descriptor.eventCount];
    }

    #endregion


    #region Public Methods

    /// <summary>
    /// Update the output of the output report.
    /// </summary>
    public virtual void Update() {
        if(needsUpdate) {
            FlushUpdate();
        }
    }

    #endregion


    #region Protected Methods

    protected virtual void FlushUpdate() {
        needsUpdate = false;
    }

    protected virtual bool ReleaseDevice() {
        try {
            return ForceFeedbackApi.FFReleaseDevice(deviceHandle) == HResult.S_OK;
        } catch { } finally {
            // Runs even if the native call throws, so HasDevice turns false and every later effect
            // call returns early.
            deviceHandle = IntPtr.Zero;
        }
        return false;
    }

    #endregion

    #region IDisposable

    public void Dispose() {
        DisposeCore(true);
        GC.SuppressFinalize(this);
    }

    ~ForceEffectBase() {
        DisposeCore(false);
    }

    protected virtual void DisposeCore(bool disposing) {
        // Guards against a second release when Dispose runs after an explicit call or alongside
        // the finalizer path.
        if(_disposed) return;
        ReleaseDevice();
        _disposed = true;
    }

    #endregion
}

internal class ForceFeedbackEffect : ForceEffectBase, IForceEffect {

    public ForceFeedbackEffect(IntPtr deviceHandle, EffectDescriptor descriptor) : base(deviceHandle, descriptor) { }

    protected override void FlushUpdate() {
        // The dirty flag is cleared after this even when creation fails, so nothing retries until
        // another value is set.
        CreateEffect();
        base.FlushUpdate();
    }

    protected override bool ReleaseDevice() {
        // The effect must go first, because DestroyEffect returns early once the base call below
        // has cleared the device handle.
        DestroyEffect();
        return base.ReleaseDevice();
    }

    public void SetAxisValue(int motorIndex, float value, bool thisOnly) {
        if(motorIndex < 0 || motorIndex >= AxisCount) return;
        if(!HasDevice) return;
        if(thisOnly) {
            // With thisOnly, every other motor is zeroed first, so only motorIndex can keep a
            // nonzero value.
            Array.Clear(axisValues, 0, axisValues.Length);
        }
        axisValues[motorIndex] = MathTools.Clamp01(value);
        needsUpdate = true;
    }

    public void Reset() {
        if(!HasDevice) return;
        if(this.AxisCount == 0) return;
        Array.Clear(axisValues, 0, axisValues.Length);
        // Stops playback before releasing the effect handle; needsUpdate is left as it is.
        StopEffect();
        DestroyEffect();
    }

    #region Private Methods

    private void CreateEffect() {
        if(!HasDevice || AxisCount == 0) return;
        // Any existing effect is released first, so at most one effect handle is held at a time.
        DestroyEffect();
        EffectParameters ffEffect = new EffectParameters();
        IntValueHolder ffPeriodic = new IntValueHolder();
        ffEffect.size = (uint)Marshal.SizeOf<EffectParameters>();
        ffEffect.startDelay = 0u;
        // Only the first axis sets the magnitude; for example, 0.37 gives 3700, and the clamp
        // keeps the result within 0..10000.
        ffPeriodic.Value = MathTools.Clamp((int)(axisValues[0] * 10000f), 0, 10000);
        // Pinned so the address handed to native code stays fixed during the create call; the
        // finally block frees it once the call returns.
        var ffPeriodicHandle = GCHandle.Alloc(ffPeriodic, GCHandleType.Pinned);
        ffEffect._effect = ffPeriodicHandle.AddrOfPinnedObject();
        try {
            if(ForceFeedbackApi.FFDeviceCreateEffect(deviceHandle, PlatformConstants.ConstantUuid96, ref ffEffect, ref effectHandle) != HResult.S_OK ||
                    effectHandle == IntPtr.Zero) {
                // Throwing sends a failed result or a null handle into the same catch, which
                // destroys any partial effect and returns before load and start.
                throw new Exception();
            }
        } catch { DestroyEffect(); return; } finally {
            GC.KeepAlive(ffPeriodicHandle);
            ffPeriodicHandle.Free();
        }
        LoadEffect();
        StartEffect(1u, default(EffectStartMode));
    }

    private bool StartEffect(uint iterations, EffectStartMode startMode) {
        if(!HasDevice || !HasEffect) return false;
        try {
            return ForceFeedbackApi.FFEffectStart(effectHandle, iterations, startMode) == HResult.S_OK;
        } catch { }
        return false;
    }

    private bool StopEffect() {
        if(!HasDevice || !HasEffect) return false;
        try {
            return ForceFeedbackApi.FFEffectStop(effectHandle) == HResult.S_OK;
        } catch { }
        return false;
    }

    private bool UnloadEffect() {
        if(!HasDevice || !HasEffect) return false;
        try {
            return ForceFeedbackApi.FFEffectUnload(effectHandle) == HResult.S_OK;
        } catch { }
        return false;
    }

    private bool LoadEffect() {
        if(!HasDevice || !HasEffect) return false;
        try {
            return ForceFeedbackApi.FFEffectDownload(effectHandle) == HResult.S_OK;
        } catch { }
        return false;
    }

    private bool DestroyEffect() {
        if(!HasDevice || !HasEffect) return false;
        // Unloads before releasing; the finally block below zeroes effectHandle whatever the
        // native call returns.
        UnloadEffect();
        try {
            return ForceFeedbackApi.FFDeviceReleaseEffect(deviceHandle, effectHandle) == HResult.S_OK;
        } catch { } finally {
            effectHandle = IntPtr.Zero;
        }
        return false;
    }

    #endregion
}
