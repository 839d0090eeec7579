/*
 * Drives a rumble device that has up to two motors by sending escape requests to a native
 * force-feedback handle. Setters clamp motor levels into 0..1 in the base AxisForces array and
 * mark the device dirty. Commit turns each level into a byte from 0 to 255 and enqueues a
 * RumbleMessage, and InternalCommit later writes that message into the two-byte report and sends
 * it. One lock guards the shared report and request buffers, so each send writes the report first,
 * then sets the request fields, then escapes.
 */
using System;
using System.Runtime.InteropServices;

using Rewired;
using Rewired.Utils;
using Rewired.Utils.Classes.Utility;

internal class RumbleDevice : ForceFeedbackDevice, IVibrationDevice
{
    #region Constants 

    /// <summary>
    /// Two bytes, enough for the left and right motor values that a SendRumble command carries.
    /// </summary>
    private const int ReportLength = 2;

    private const uint SetVibrationOpCode = 1;
    private const uint RecoverFromErrorOpCode = 2;

    private const uint SetVibrationEnable = 1;
    private const uint SetVibrationDisable = 0;

    /// <summary>
    /// Seconds of unscaled time after the last send before UpdateVibration may commit again.
    /// </summary>
    private const float RecoverPeriod = 1.5f;
    /// <summary>
    /// Seconds of real time between the Initialize commands that InternalCommit re-sends.
    /// </summary>
    private const float ReplugPeriod = 5.0f;

    private const int SecondMotorIndex = 1;
    private const int SetVibrationMinValue = 0;

    private const int MAX_REQUEST_CHECK_PERIOD = 60;

    private const bool NOTIFY_CALLBACK_ON_AXIS_VALUE_CHANGE = false;

    #endregion Constants

    #region Private Enums

    private enum ReportCommand : uint
    {
        Initialize = 0,
        SendRumble = 1,
        SendByte = 2,
        Release = 3,
    }

    private enum StepLevel : byte
    {
        Step0 = 0,
        Step1 = 1,
        Step2 = 2,
        Step3 = 3,
        Step4 = 4,
        Step5 = 5,
        Step6 = 6,
        Step7 = 7,
        Step8 = 8,
        Step9 = 9,
        Step10 = 10,
        Step11 = 11,
    }

    #endregion Private Enums

    #region Private Classes

    private struct RumbleMessage
    {
        public byte LeftMotor;
        public byte RightMotor;

        public RumbleMessage(byte byte1, byte byte2)
        {
            LeftMotor = byte1;
            RightMotor = byte2;
        }
    }

    #endregion Private Classes

    #region Fields

    private double nextRecoverTime;
    private double nextReplugTime;

    private object _lock;
    
    private Rewired.Utils.Classes.Data.NativeBuffer _buffer;
   
    private Rewired.Utils.Classes.Data.NativeBuffer _report;
 
    private ThreadedMessageQueue<RumbleMessage> _inputStateQueue;

    private bool _disposed;

    #endregion Fields

    #region Constructors

    /// <summary>
    /// The request's InBuffer is pointed at _report only once, so later commands fill _report and
    /// the request picks up those bytes, which means both buffers must stay alive together.
    /// </summary>
    public unsafe RumbleDevice(IntPtr deviceRef, ForceFeedbackCapabilities capabilities) : base(deviceRef, capabilities)
    {
        try
        {
            _lock = new object();
            _report = new Rewired.Utils.Classes.Data.NativeBuffer(ReportLength);

            _buffer = new Rewired.Utils.Classes.Data.NativeBuffer(Marshal.SizeOf(typeof(IoControlRequest)));

            var buffer = (IoControlRequest*)_buffer.Pointer;

            buffer->Size = (uint)Marshal.SizeOf(typeof(IoControlRequest));
            buffer->InBuffer = (IntPtr)_report;

            SendInitialize();

            nextReplugTime = ReInput.realTime + ReplugPeriod;

            _inputStateQueue = new ThreadedMessageQueue<RumbleMessage>(1, MAX_REQUEST_CHECK_PERIOD, 0, false, InternalCommit);
        }
        catch(Exception)
        {
            throw;
        }
    }

    #endregion Constructors

    #region Publics

    /// <summary>
    /// With a Priority of 1, only the left motor is written and rightMotor is ignored.
    /// </summary>
    public void SetMotorSpeeds(float leftMotor, float rightMotor)
    {
        if (!HasDevice) return;

        if (Priority == 0) return;

        AxisForces[0] = Rewired.Utils.MathTools.Clamp01(leftMotor);
        if (Priority > SecondMotorIndex)
        {
            AxisForces[SecondMotorIndex] = Rewired.Utils.MathTools.Clamp01(rightMotor);
        }

        IsDirty = true;
    }

    /// <summary>
    /// The C# lock is re-entrant, so taking _lock here and again inside SendCommand on the same
    /// thread does not deadlock.
    /// </summary>
    public void WriteByte(byte value)
    {
        if (!HasDevice) return;

        lock (_lock)
        {
            _report.Write(value, 0);
            SendCommand(ReportCommand.SendByte);
        }
    }

    public void ReleaseDevice()
    {
        if (!HasDevice) return;

        lock (_lock)
        {
            SendCommand(ReportCommand.Release);
        }
    }

    /// <summary>
    /// The index must lie in [0, Priority). With a Priority of 2, indices 0 and 1 are accepted and
    /// 2 is ignored. When b is true, every other motor is zeroed before index i is set.
    /// </summary>
    public void SetVibration(int i, float a, bool b)
    {
        if (!HasDevice) return;

        if (i < 0 || i >= Priority)
            return;
        
        if (b)
        {
            Array.Clear(AxisForces, 0, AxisForces.Length);
        }

        AxisForces[i] = Rewired.Utils.MathTools.Clamp01(a);
        IsDirty = true;
    }

    public void StopVibration()
    {
        if (!HasDevice) return;

        if (Priority == 0) return;

        Array.Clear(AxisForces, 0, AxisForces.Length);
      
        Commit();
    }

    /// <summary>
    /// Zeroes every motor and sends it at once, bypassing the queue, so the stop does not wait
    /// behind queued messages.
    /// </summary>
    public void ResetAndCommit()
    {
        if (!HasDevice) return;

        if (Priority == 0) return;

        Array.Clear(AxisForces, 0, AxisForces.Length);
      
        lock (_lock)
        {
            base.Commit();

            SendMotorValues(false);
        }
    }

    #endregion Publics

    #region Privates

    /// <summary>
    /// Converts each level by truncation, for example 0.5 × 255 = 127.5 becomes 127. Out-of-range
    /// results are clamped to 0..255.
    /// </summary>
    private void SendMotorValues(bool queued = true)
    {
        if (!HasDevice) return;

        if (Priority == 0) return;

        if (queued)
        {
            float leftMotorData = Priority > 0 ? AxisForces[0] : 0.0f;
            float rightMotorData = Priority > SecondMotorIndex ? AxisForces[SecondMotorIndex] : 0.0f;

            var state = new RumbleMessage(
                    (byte)MathTools.Clamp((int)(leftMotorData * 255f), SetVibrationMinValue, 255),
                    (byte)MathTools.Clamp((int)(rightMotorData * 255f), SetVibrationMinValue, 255));

            _inputStateQueue.Enqueue(state);
        }
        else
        {
            lock (_lock)
            {
                // Initialize writes 1 into report[0], so it must run before the motor bytes are
                // written, or it would overwrite the left motor value.
                SendInitialize();

                // Copies at most two values, the smaller of the report length and the AxisForces
                // length.
                for (int i = 0; i < _report.Length && i < AxisForces.Length; ++i)
                {
                    _report.Write((byte)MathTools.Clamp((int)(AxisForces[i] * 255f), SetVibrationMinValue, 255), i);
                }

                SendCommand(ReportCommand.SendRumble);
            }
        }

        // Resets on both paths, so UpdateVibration waits 1.5 seconds after any send.
        nextRecoverTime = ReInput.unscaledTime + RecoverPeriod;
    }

    private void SendInitialize()
    {
        lock (_lock)
        {
            _report[0] = 1;
            SendCommand(ReportCommand.Initialize);
        }
    }

    /// <summary>
    /// Each call sets the request's size and command under the lock, since every command shares one
    /// request buffer. Any exception from the native escape is swallowed, so a failed send is
    /// silent.
    /// </summary>
    private unsafe void SendCommand(ReportCommand command)
    {
        // If not usable then no connected controller
        if (!HasDevice) return;

        lock (_lock)
        {
            var buffer = (IoControlRequest*)_buffer.Pointer;

            buffer->InBufferSize = GetInBufferSize(command);
            buffer->Command = (uint)command;

            // Squash exceptions from here - we will try again later
            try
            {
                ForceFeedbackNative.FFDeviceEscape(DeviceHandle, (IntPtr)_buffer);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Initialize and SendByte send one byte, SendRumble sends two, and Release or any unknown
    /// command sends none.
    /// </summary>
    private uint GetInBufferSize(ReportCommand command)
    {
        switch (command)
        {
            case ReportCommand.Initialize:
                return 1u;
            case ReportCommand.SendRumble:
                return 2u;
            case ReportCommand.SendByte:
                return 1u;
            case ReportCommand.Release:
            default:
                return 0u;
        }
    }

    /// <summary>
    /// Passed to the queue as the handler for RumbleMessage values. It re-sends Initialize at most
    /// once per 5 seconds of real time, and it does so before writing the motor bytes so those
    /// bytes are not overwritten.
    /// </summary>
    private void InternalCommit(RumbleMessage state)
    {
        lock(_lock)
        {
            double time = ReInput.realTime;

            if (time >= nextReplugTime)
            {
                SendInitialize();
                nextReplugTime = time + ReplugPeriod;
            }
            
            _report[0] = state.LeftMotor;
            _report[1] = state.RightMotor;
            
            SendCommand(ReportCommand.SendRumble);
        }
    }

    /// <summary>
    /// Once the recovery period has passed, it re-commits only if some motor is positive and not
    /// approximately zero. When all motors are zero or negative, nothing is re-sent.
    /// </summary>
    private void UpdateVibration()
    {
        if (!HasDevice) return;

        if (Priority == 0) return;

        if (ReInput.unscaledTime < nextRecoverTime) return;

        bool hasValue = false;
        for (int i = 0; i < AxisForces.Length; ++i)
        {
            if (AxisForces[i] < 0.0f) continue;
            if (MathTools.Approximately(AxisForces[i], 0.0f)) continue;

            hasValue = true;
            break;
        }

        if (hasValue)
        {
            Commit();
        }
    }

    ~RumbleDevice()
    {
        Dispose(false);
    }

    /// <summary>
    /// Only a disposing call stops the queue, zeroes the motors through a direct send, and frees
    /// both native buffers under the lock. The finalizer path only marks the device disposed and
    /// calls the base.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (_disposed) return;

        if (disposing)
        {
            if (_inputStateQueue != null)
            {
                _inputStateQueue.Dispose();
            }

            ResetAndCommit();

            lock (_lock)
            {
                if (_report != null)
                {
                    _report.Dispose();
                }

                if (_buffer != null)
                {
                    _buffer.Dispose();
                }
            }
        }
        
        _disposed = true;
        base.Dispose(disposing);
    }

    #endregion

    #region Update

    public override void Update()
    {
        base.Update();
        UpdateVibration();
    }

    #endregion Update

    #region Commit

    /// <summary>
    /// Queues the current motor bytes and then calls base.Commit.
    /// </summary>
    protected override void Commit()
    {
        SendMotorValues(true);
        base.Commit();
    }

    #endregion
}
