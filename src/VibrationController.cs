/*
 * Drives a force-feedback device's motors by writing bytes into a native motor buffer and sending
 * them through a device escape call. Callers set per-motor magnitudes in axisValues and mark the
 * device dirty. ClearDirty then turns these into bytes and queues a MotorPacket, which a
 * background message queue passes to ProcessMotorPacket for sending. A single lock object
 * serializes every buffer write and escape call between the caller thread and that worker. Update
 * resends nonzero values once the refresh time passes, while ForceStop and Release send zeros
 * synchronously.
 */
using System;
using System.Threading;
using Rewired;
using Rewired.Utils.Classes.Data;
using Rewired.Utils.Classes.Utility;
using Rewired.Utils;

internal class VibrationController : HidDeviceBase, IDeviceFeedback
{
    /// <summary>
    /// Unscaled time after which RefreshMotors resends the current values; every send moves it 1.5
    /// seconds ahead.
    /// </summary>
    private double nextRefreshTime;
    /// <summary>
    /// Real time after which ProcessMotorPacket sends ControlMotors again before its SetMotors
    /// command.
    /// </summary>
    private double nextEnableTime;
    /// <summary>
    /// Guards motorBuffer, escapeBuffer and the escape call; Monitor is reentrant, so nested
    /// EnableMotors and SendCommand calls under a held lock do not deadlock.
    /// </summary>
    private object lockObject;
    private NativeBuffer escapeBuffer;
    private NativeBuffer motorBuffer;
    private ThreadedMessageQueue<MotorPacket> packetQueue;
    private bool released;

    public unsafe VibrationController(IntPtr handle, FFDeviceCapabilities capabilities)
        : base(handle, capabilities)
    {
        try
        {
            lockObject = new object();
            motorBuffer = new NativeBuffer(2);
            escapeBuffer = new NativeBuffer(System.Runtime.InteropServices.Marshal.SizeOf(typeof(FFEffectEscape)));
            // The escape header's input pointer is fixed to motorBuffer, so SendCommand only
            // changes the size and command, and the device reads whatever bytes were last written
            // there.
            FFEffectEscape* escape = (FFEffectEscape*)(void*)((IntPtr)escapeBuffer.Pointer);
            escape->Size = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(FFEffectEscape));
            escape->InBuffer = (IntPtr)motorBuffer;
            EnableMotors();
            // Motors were just enabled, so the worker's first re-enable waits 5 seconds.
            nextEnableTime = ReInput.realTime + 5.0;
            // Packets enqueued by SendMotorValues are delivered to ProcessMotorPacket.
            packetQueue = new ThreadedMessageQueue<MotorPacket>(1, 60, 0, false, ProcessMotorPacket);
        }
        catch (Exception)
        {
            throw;
        }
    }

    public override void Update()
    {
        base.Update();
        RefreshMotors();
    }

    protected override void ClearDirty()
    {
        SendMotorValues();
        base.ClearDirty();
    }

    public void SetMagnitude(int motorIndex, float magnitude, bool stopOtherMotors)
    {
        if (!IsOpen || motorIndex < 0 || motorIndex >= motorCount)
        {
            return;
        }
        if (stopOtherMotors)
        {
            System.Array.Clear(axisValues, 0, axisValues.Length);
        }
        // Magnitudes are clamped to 0..1 and only reach the device on the next ClearDirty.
        axisValues[motorIndex] = MathTools.Clamp01(magnitude);
        isDirty = true;
    }

    public void Stop()
    {
        if (!IsOpen || motorCount == 0)
        {
            return;
        }
        System.Array.Clear(axisValues, 0, axisValues.Length);
        // Goes through ClearDirty, so the zeros are queued behind any packets already waiting.
        ClearDirty();
    }

    public void ForceStop()
    {
        if (!IsOpen || motorCount == 0)
        {
            return;
        }
        System.Array.Clear(axisValues, 0, axisValues.Length);
        object b = lockObject;
        Monitor.Enter(b);
        try
        {
            // Calls the base ClearDirty directly, which clears the dirty flag without queuing a
            // packet, then writes the zeros immediately.
            base.ClearDirty();
            SendMotorValues(false);
        }
        finally
        {
            Monitor.Exit(b);
        }
    }

    private void SendMotorValues(bool queued = true)
    {
        if (!IsOpen || motorCount == 0)
        {
            return;
        }
        if (!queued)
        {
            object c = lockObject;
            Monitor.Enter(c);
            try
            {
                // EnableMotors sets byte 0 to 1, and the loop below overwrites it with the real
                // value.
                EnableMotors();
                for (int d = 0; d < motorBuffer.Length; d++)
                {
                    if (d >= axisValues.Length)
                    {
                        break;
                    }
                    // Copies at most min(motorBuffer.Length, axisValues.Length) bytes; for
                    // example, 0.5 × 255 = 127.5 truncates to 127.
                    motorBuffer.Write((byte)MathTools.Clamp((int)(axisValues[d] * 255f), 0, 255), d);
                }
                SendCommand(MotorCommand.SetMotors);
            }
            finally
            {
                Monitor.Exit(c);
            }
        }
        else
        {
            // The queued path carries only the first two motors, and any motor that is missing is
            // sent as 0.
            float e = ((motorCount <= 0) ? 0f : axisValues[0]);
            float f = ((motorCount <= 1) ? 0f : axisValues[1]);
            MotorPacket packet = new MotorPacket((byte)MathTools.Clamp((int)(e * 255f), 0, 255), (byte)MathTools.Clamp((int)(f * 255f), 0, 255));
            packetQueue.Enqueue(packet);
        }
        nextRefreshTime = ReInput.unscaledTime + 1.5;
    }

    private void EnableMotors()
    {
        object b = lockObject;
        Monitor.Enter(b);
        try
        {
            // ControlMotors reads 1 input byte, so the device receives only this value.
            motorBuffer[0] = 1;
            SendCommand(MotorCommand.ControlMotors);
        }
        finally
        {
            Monitor.Exit(b);
        }
    }

    private void RefreshMotors()
    {
        if (!IsOpen || motorCount == 0)
        {
            return;
        }
        if (ReInput.unscaledTime < nextRefreshTime)
        {
            return;
        }
        bool b = false;
        for (int i = 0; i < axisValues.Length; i++)
        {
            // Negative values and values near 0 count as off, so a device whose motors are all off
            // gets no refresh.
            if (!(axisValues[i] < 0f) && !MathTools.Approximately(axisValues[i], 0f))
            {
                b = true;
                break;
            }
        }
        if (!b)
        {
            return;
        }
        ClearDirty();
    }

    /// <summary>
    /// Gives how many motorBuffer bytes the device reads for each command; an unknown command
    /// throws.
    /// </summary>
    private uint GetInBufferSize(MotorCommand command)
    {
        switch (command)
        {
            case MotorCommand.ControlMotors:
                return 1u;
            case MotorCommand.SetMotors:
                return 2u;
            case MotorCommand.SetLED:
                return 1u;
            case MotorCommand.PowerOff:
                return 0u;
            default:
                throw new ArgumentOutOfRangeException("command");
        }
    }

    private void ProcessMotorPacket(MotorPacket packet)
    {
        object c = lockObject;
        Monitor.Enter(c);
        try
        {
            // Uses realTime, while the refresh timer uses unscaledTime.
            double num = ReInput.realTime;
            if (num >= nextEnableTime)
            {
                EnableMotors();
                nextEnableTime = num + 5.0;
            }
            motorBuffer[0] = packet.LeftMotor;
            motorBuffer[1] = packet.RightMotor;
            SendCommand(MotorCommand.SetMotors);
        }
        finally
        {
            Monitor.Exit(c);
        }
    }

    private unsafe void SendCommand(MotorCommand command)
    {
        if (!IsOpen)
        {
            return;
        }
        object c = lockObject;
        Monitor.Enter(c);
        try
        {
            FFEffectEscape* escape = (FFEffectEscape*)(void*)((IntPtr)escapeBuffer.Pointer);
            escape->InBufferSize = GetInBufferSize(command);
            escape->Command = (uint)command;
            try
            {
                // Exceptions from the native call are swallowed, so a failed send is silent and
                // the lock is still released.
                ForceFeedbackNative.FFDeviceEscape(deviceHandle, (IntPtr)escapeBuffer);
            }
            catch (Exception)
            {
            }
        }
        finally
        {
            Monitor.Exit(c);
        }
    }

    ~VibrationController()
    {
        Release(false);
    }

    protected override void Release(bool disposing)
    {
        // Release runs only once. The finalizer passes false, so the queue and native buffers are
        // disposed only on an explicit dispose.
        if (released)
        {
            return;
        }
        if (disposing)
        {
            if (packetQueue != null)
            {
                // The queue is disposed before ForceStop sends zeros synchronously. The buffers
                // are then freed under the lock so they are not freed during a send.
                packetQueue.Dispose();
            }
            ForceStop();
            object c = lockObject;
            Monitor.Enter(c);
            try
            {
                if (motorBuffer != null)
                {
                    motorBuffer.Dispose();
                }
                if (escapeBuffer != null)
                {
                    escapeBuffer.Dispose();
                }
            }
            finally
            {
                Monitor.Exit(c);
            }
        }
        released = true;
        base.Release(disposing);
    }

    /// <summary>
    /// Holds a byte pair taken when the packet is queued, so the worker never reads axisValues.
    /// </summary>
    private struct MotorPacket
    {
        public byte LeftMotor;

        public byte RightMotor;

        public MotorPacket(byte leftMotor, byte rightMotor)
        {
            LeftMotor = leftMotor;
            RightMotor = rightMotor;
        }
    }

    /// <summary>
    /// The numeric value 0–3 is written into the escape header's Command field.
    /// </summary>
    private enum MotorCommand : uint
    {
        ControlMotors,
        SetMotors,
        SetLED,
        PowerOff
    }
}
