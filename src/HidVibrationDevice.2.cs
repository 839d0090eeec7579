/*
 * Drives a HID device's two rumble motors through a native escape call. Motor levels live in the
 * inherited values array. SetVibration only stores a level and sets commitPending. Commit turns
 * the first two levels into a byte packet and queues it, and the queue's ProcessPacket callback
 * copies the packet into dataBuffer and sends a SetMotors escape. requestBuffer holds one
 * IoctlRequest whose InBuffer points at dataBuffer, and every access to both buffers is guarded by
 * syncRoot. An Initialize escape is sent at construction and again before a packet once five
 * seconds of real time have passed.
 */
using System;
using Rewired;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;
using Rewired.Utils.Classes.Utility;

internal class HidVibrationDevice : HidHandlerBase, IVibrationDevice {
    private float nextRefreshTime;
    private float nextPingTime;
    private object syncRoot;
    private NativeBuffer requestBuffer;
    private NativeBuffer dataBuffer;
    private ThreadedMessageQueue<VibrationPacket> messageQueue;
    private bool disposed;

    private struct VibrationPacket {
        public byte LowMotor;
        public byte HighMotor;

        public VibrationPacket(byte byte1, byte byte2) {
            LowMotor = byte1;
            HighMotor = byte2;
        }
    }

    private enum EscapeCommand : uint {
        Initialize = 0,
        SetMotors = 1,
        Pause = 2,
        Disable = 3,
    }

    public unsafe HidVibrationDevice(IntPtr deviceRef, HidDeviceInfo capabilities) : base(deviceRef, capabilities) {
        try {
            syncRoot = new object();
            dataBuffer = new NativeBuffer(2);
            // Size and InBuffer are written only here; each later escape changes just InBufferSize
            // and Command in the same request.
            requestBuffer = new NativeBuffer(System.Runtime.InteropServices.Marshal.SizeOf(typeof(IoctlRequest)));
            IoctlRequest* out_data = (IoctlRequest*)(void*)requestBuffer.Pointer;
            out_data->Size = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(IoctlRequest));
            out_data->InBuffer = (IntPtr)dataBuffer;
            SendInitialize();
            nextPingTime = ReInput.realTime + 5.0f;
            messageQueue = new ThreadedMessageQueue<VibrationPacket>(1, 60, 0, false, ProcessPacket);
        } catch(Exception) {
            throw;
        }
    }

    public override void Update() {
        base.Update();
        UpdateVibration();
    }

    protected override void Commit() {
        SendVibration(true);
        base.Commit();
    }

    public void SetVibration(int motorIndex, float motorLevel, bool stopOtherMotors) {
        if(!IsOpen) return;
        if(motorIndex < 0) return;
        // Indices at or above DeviceId are ignored, and the level is clamped to 0..1 before it is
        // stored.
        if(motorIndex >= DeviceId) return;
        if(stopOtherMotors) Array.Clear(values, 0, values.Length);
        values[motorIndex] = MathTools.Clamp01(motorLevel);
        commitPending = true;
    }

    public void StopVibration() {
        if(!IsOpen) return;
        if(DeviceId == 0) return;
        Array.Clear(values, 0, values.Length);
        Commit();
    }

    public void ForceCommit() {
        if(!IsOpen) return;
        if(DeviceId == 0) return;
        // Levels are zeroed first, so the synchronous send below writes zeros to every motor that
        // fits in dataBuffer.
        Array.Clear(values, 0, values.Length);
        lock(syncRoot) {
            base.Commit();
            SendVibration(false);
        }
    }

    /// <summary>
    /// With rumbleOnly false the bytes are written and sent on the calling thread; otherwise only a
    /// packet is queued and ProcessPacket sends it later.
    /// </summary>
    private void SendVibration(bool rumbleOnly = true) {
        if(!IsOpen) return;
        if(DeviceId == 0) return;
        if(!rumbleOnly) {
            lock(syncRoot) {
                SendInitialize();
                for(int i = 0; i < values.Length; i++) {
                    if(i >= dataBuffer.Length) break;
                    // Levels scale to a byte and are clamped: 0.5 gives (int)127.5 = 127, and 1.2
                    // gives 306, clamped to 255. Indices past dataBuffer's two bytes are skipped.
                    dataBuffer.Write((byte)MathTools.Clamp((int)(values[i] * 255), 0, 255), i);
                }
                SendEscape(EscapeCommand.SetMotors);
            }
        } else {
            float rum;
            float imp;
            if(DeviceId > 0) {
                rum = values[0];
                imp = DeviceId > 1 ? values[1] : 0;
            } else {
                rum = 0.0f;
                imp = 0.0f;
            }
            var msg = new VibrationPacket((byte)MathTools.Clamp((int)(rum * 255), 0, 255), (byte)MathTools.Clamp((int)(imp * 255), 0, 255));
            messageQueue.Enqueue(msg);
        }
        // UpdateVibration re-commits once this 1.5 second unscaled-time deadline has passed.
        nextRefreshTime = ReInput.unscaledTime + 1.5f;
    }

    private void SendInitialize() {
        lock(syncRoot) {
            dataBuffer[0] = 1;
            SendEscape(EscapeCommand.Initialize);
        }
    }

    private void UpdateVibration() {
        if(!IsOpen) return;
        if(DeviceId == 0) return;
        // While any level is above zero, Commit is repeated once per refresh interval; when all
        // levels are zero, nothing is resent.
        if(ReInput.unscaledTime < nextRefreshTime) return;
        bool vibNow = false;
        for(int i = 0; i < values.Length; i++) {
            if(values[i] >= 0.0f && !MathTools.Approximately(values[i], 0.0f)) {
                vibNow = true;
                break;
            }
        }
        if(!vibNow) return;
        Commit();
    }

    /// <summary>
    /// Returns how many leading bytes of dataBuffer go with each command: the single flag byte for
    /// Initialize and Pause, both motor bytes for SetMotors, and none for Disable.
    /// </summary>
    private uint GetInBufferSize(EscapeCommand procesing_mode) {
        switch(procesing_mode) {
            case EscapeCommand.Initialize:
                return 1;
            case EscapeCommand.SetMotors:
                return 2;
            case EscapeCommand.Pause:
                return 1;
            case EscapeCommand.Disable:
                return 0;
            default:
                throw new ArgumentOutOfRangeException("procesing_mode");
        }
    }

    private void ProcessPacket(VibrationPacket msg) {
        float realtime;
        lock(syncRoot) {
            realtime = ReInput.realTime;
            // The Initialize escape overwrites dataBuffer[0], so it must run before the motor
            // bytes are written below.
            if(realtime >= nextPingTime) {
                SendInitialize();
                nextPingTime = realtime + 5.0f;
            }
            dataBuffer[0] = msg.LowMotor;
            dataBuffer[1] = msg.HighMotor;
            SendEscape(EscapeCommand.SetMotors);
        }
    }

    private unsafe void SendEscape(EscapeCommand procesing_mode) {
        if(!IsOpen) return;
        lock(syncRoot) {
            IoctlRequest* p = (IoctlRequest*)(void*)requestBuffer.Pointer;
            p->InBufferSize = GetInBufferSize(procesing_mode);
            p->Command = (uint)procesing_mode;
            try {
                // Exceptions thrown by the native call are caught here and do not propagate.
                FfDeviceNative.FFDeviceEscape(deviceHandle, (IntPtr)requestBuffer);
            } catch(Exception) {
            }
        }
    }

    ~HidVibrationDevice() {
        Dispose(false);
    }

    protected override void Dispose(bool disposing) {
        if(disposed) return;
        if(disposing) {
            // The queue is disposed before ForceCommit, so the final zero levels are sent directly
            // instead of being queued.
            if(messageQueue != null) messageQueue.Dispose();
            ForceCommit();
            // The buffers are freed under the lock, so an escape that is still holding syncRoot
            // finishes before they are released.
            lock(syncRoot) {
                if(dataBuffer != null) dataBuffer.Dispose();
                if(requestBuffer != null) requestBuffer.Dispose();
            }
        }
        disposed = true;
        base.Dispose(disposing);
    }
}
