/*
 * Drives a rumble device's motors by packing per-motor intensities into a two-byte native report
 * and sending it through a device escape call. SetVibration only records clamped intensities and
 * marks the device for commit; Commit turns the first two intensities into bytes and hands them to
 * a queue whose callback writes the report and sends it. Update resends the current state every
 * 1.5 seconds while any motor is on, and the queue callback re-runs initialization every 5
 * seconds. FlushVibration and Dispose zero the motors with a direct send that skips the queue. One
 * lock guards the native buffers, which both paths write.
 */
using Rewired;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;
using Rewired.Utils.Classes.Utility;
using System;
using System.Runtime.InteropServices;

internal class VibrationDevice : HidDeviceBase, IVibrationActuator
{
    /// <summary>
    /// Unscaled time after which RefreshVibration resends the current intensities, pushed 1.5
    /// seconds ahead by each send.
    /// </summary>
    private double _vibrationCommitTime;
    /// <summary>
    /// Real time at which SendMotorCommand next re-initializes before writing the report.
    /// </summary>
    private double _motorDelay;
    /// <summary>
    /// Guards both native buffers, which the queue callback and the caller's thread both write; C#
    /// locks are reentrant, so the nested locks below do not deadlock.
    /// </summary>
    private object reportLock;
    private NativeBuffer _setVibrationPtrRequest;
    private NativeBuffer _setVibrationReportRequest;
    private ThreadedMessageQueue<MotorCommand> _motorSetBulkQueue;
    private bool disposed;

    public unsafe VibrationDevice(IntPtr deviceRef, HidElementData capabilities) : base(deviceRef, capabilities)
    {
        reportLock = new object();
        _setVibrationReportRequest = new NativeBuffer(2);
        // The parameter block points its input at the report buffer, so SendCommand only has to
        // set the size and command code before each call.
        _setVibrationPtrRequest = new NativeBuffer(Marshal.SizeOf(typeof(IoControlParams)));
        IoControlParams* ptr = (IoControlParams*)(void*)(IntPtr)_setVibrationPtrRequest.Pointer;
        ptr->Size = (uint)Marshal.SizeOf(typeof(IoControlParams));
        ptr->InBufferPtr = (IntPtr)_setVibrationReportRequest;
        InitializeDevice();
        _motorDelay = ReInput.realTime + 5d;
        _motorSetBulkQueue = new ThreadedMessageQueue<MotorCommand>(1, 60, 0, false, new Action<MotorCommand>(SendMotorCommand));
    }

    public override void Update()
    {
        base.Update();
        RefreshVibration();
    }

    protected override void Commit()
    {
        SendVibration(true);
        base.Commit();
    }

    public void SetVibration(int index, float intensity, bool stopOtherMotors)
    {
        if (!HasHandle || index < 0 || index >= ElementCount)
            return;
        if (stopOtherMotors)
            System.Array.Clear(axisValues, 0, axisValues.Length);
        // Intensity is clamped to 0..1 here, so later byte conversion stays within range: 0.5
        // becomes (int)127.5, which is 127.
        axisValues[index] = MathTools.Clamp01(intensity);
        needsCommit = true;
    }

    public void StopVibration()
    {
        if (!HasHandle || ElementCount == 0) return;
        System.Array.Clear(axisValues, 0, axisValues.Length);
        Commit();
    }

    public void FlushVibration()
    {
        if (!HasHandle || ElementCount == 0) return;
        System.Array.Clear(axisValues, 0, axisValues.Length);
        lock (reportLock)
        {
            // Runs under the lock so the zeroing send cannot interleave with a queued motor write.
            base.Commit();
            SendVibration(false);
        }
    }

    // Private

    private void SendVibration(bool stream = true)
    {
        if (!HasHandle || ElementCount == 0)
            return;
        if (!stream)
        {
            lock (reportLock)
            {
                InitializeDevice();
                // Writes the bytes synchronously instead of queuing them, overwriting the byte
                // that InitializeDevice just set.
                for (int i = 0; i < _setVibrationReportRequest.Length && i < axisValues.Length; i++)
                    _setVibrationReportRequest.Write((byte)MathTools.Clamp((int)(axisValues[i] * 255f), 0, 255), i);
                SendCommand(DeviceCommand.Shutdown);
            }
        }
        else
        {
            float left = ElementCount > 0 ? axisValues[0] : 0f;
            float right = ElementCount > 1 ? axisValues[1] : 0f;
            MotorCommand r = new MotorCommand((byte)MathTools.Clamp((int)(left * 255f), 0, 255), (byte)MathTools.Clamp((int)(right * 255f), 0, 255));
            _motorSetBulkQueue.Enqueue(r);
        }
        // Each send delays the next periodic refresh by 1.5 seconds.
        _vibrationCommitTime = ReInput.unscaledTime + 1.5;
    }

    private void InitializeDevice()
    {
        lock (reportLock)
        {
            // The initialize payload is the single byte 1, matching the in-buffer size of 1 for
            // Initialize.
            _setVibrationReportRequest[0] = (byte)1;
            SendCommand(DeviceCommand.Initialize);
        }
    }

    private void RefreshVibration()
    {
        if (!HasHandle || ElementCount == 0)
            return;
        if (ReInput.unscaledTime < _vibrationCommitTime)
            return;
        bool commit = false;
        for (int i = 0; i < axisValues.Length; i++)
        {
            // Only a positive value that is not approximately zero counts as an active motor, so
            // an all-zero state is not resent.
            if (axisValues[i] >= 0f && !MathTools.Approximately(axisValues[i], 0f))
            {
                commit = true;
                break;
            }
        }
        if (!commit)
            return;
        Commit();
    }

    /// <summary>
    /// Maps each command to how many report bytes the device reads; an unrecognized value throws
    /// rather than sending a wrong size.
    /// </summary>
    private uint GetInBufferSize(DeviceCommand command)
    {
        switch (command)
        {
            case DeviceCommand.Initialize:
                return 1u;
            case DeviceCommand.Shutdown:
                return 2u;
            case DeviceCommand.Activate:
                return 1u;
            case DeviceCommand.Deactivate:
                return 0u;
            default:
                throw new ArgumentOutOfRangeException("command");
        }
    }

    /// <summary>
    /// Queue callback: with a call at real time 12 and _motorDelay at 10, it re-initializes first
    /// and moves _motorDelay to 17.
    /// </summary>
    private void SendMotorCommand(MotorCommand data)
    {
        lock (reportLock)
        {
            double t = ReInput.realTime;
            if (t >= _motorDelay)
            {
                InitializeDevice();
                _motorDelay = t + 5d;
            }
            _setVibrationReportRequest[0] = data.LeftMotor;
            _setVibrationReportRequest[1] = data.RightMotor;
            SendCommand(DeviceCommand.Shutdown);
        }
    }

    private unsafe void SendCommand(DeviceCommand command)
    {
        if (!HasHandle)
            return;
        lock (reportLock)
        {
            IoControlParams* ptr = (IoControlParams*)(void*)(IntPtr)_setVibrationPtrRequest.Pointer;
            ptr->InBufferSize = GetInBufferSize(command);
            ptr->Command = (uint)command;
            try
            {
                // Exceptions from the escape call are discarded, so a failed send leaves state
                // unchanged and does not reach the caller.
                DeviceEscapeApi.FFDeviceEscape(deviceHandle, (IntPtr)_setVibrationPtrRequest);
            }
            catch (Exception)
            {
            }
        }
    }

    ~VibrationDevice()
    {
        Dispose(false);
    }

    protected override void Dispose(bool disposing) {
        if (disposed) return;
        // Only the explicit path stops the queue, zeros the motors and frees the native buffers;
        // the finalizer path just marks the object disposed.
        if (disposing) {
            if (_motorSetBulkQueue != null) _motorSetBulkQueue.Dispose();
            FlushVibration();
            lock (reportLock) {
                if (_setVibrationReportRequest != null) _setVibrationReportRequest.Dispose();
                if (_setVibrationPtrRequest != null) _setVibrationPtrRequest.Dispose();
            }
        }
        disposed = true;
        base.Dispose(disposing);
    }

    private struct MotorCommand
    {
        public byte LeftMotor, RightMotor;
        public MotorCommand(byte byte1, byte byte2)
        {
            LeftMotor = byte1;
            RightMotor = byte2;
        }
    }

    private enum DeviceCommand : uint
    {
        Initialize = 0x00,
        Shutdown = 0x01,
        Activate = 0x02,
        Deactivate = 0x03
    }
}
