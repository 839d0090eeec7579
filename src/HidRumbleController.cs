/*
 * Drives a two-motor rumble device, plus an LED and power-off, by sending command requests that
 * are built in native memory to the device handle. SetVibration and SetMotorLevel only store
 * clamped levels in axisValues and raise needsUpdate. FlushUpdate converts those levels to bytes
 * from 0 to 255 and enqueues a MotorReport, which the threaded queue hands to SendMotorReport.
 * StopVibrationImmediate skips the queue and sends at once. Every native buffer write and every
 * send is serialized on syncRoot. Update re-sends non-zero levels every 1.5 unscaled seconds, and
 * motor control is re-enabled before a report once 5 real seconds have passed.
 */
using System;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;
using Rewired.Utils.Classes.Utility;

internal class HidRumbleController : ForceEffectBase, IForceEffect
{
	public unsafe HidRumbleController(nint deviceHandle, EffectDescriptor descriptor) : base(deviceHandle, descriptor)
	{
		try
		{
			this.syncRoot = new object();
			// Two data bytes, one per motor; each command tells the device how many of them to
			// read.
			this.dataBuffer = new NativeBuffer(2);
			this.requestBuffer = new NativeBuffer(Marshal.SizeOf(typeof(IoctlRequest)));
			// The request header is filled once with its own size and the data buffer; SendCommand
			// then changes only the size and the command code.
			IoctlRequest* ptr = (IoctlRequest*)(void*)this.requestBuffer.Pointer;
			ptr->Size = (uint)Marshal.SizeOf(typeof(IoctlRequest));
			ptr->InBuffer = this.dataBuffer;
			// Motor control is enabled first, so the constructor already sends a command to the
			// device.
			this.EnableMotorControl();
			this.nextControlRefreshTime = ReInput.realTime + 5.0;
			// The arguments equal the QueueCapacity, QueueUpdateRate, QueueTimeout and
			// QueueDropOldest constants, and each dequeued report runs SendMotorReport.
			this.motorQueue = new ThreadedMessageQueue<HidRumbleController.MotorReport>(1, 60, 0, false, new Action<HidRumbleController.MotorReport>(this.SendMotorReport));
		}
		catch (Exception)
		{
			throw;
		}
	}

	public void SetVibration(float leftMotorLevel, float rightMotorLevel)
	{
		if (!this.HasDevice || this.AxisCount == 0)
		{
			return;
		}
		// Nothing is sent here; a level of 1.7 is stored as 1 and goes out on the next flush.
		this.axisValues[0] = MathTools.Clamp01(leftMotorLevel);
		if (this.AxisCount > 1)
		{
			this.axisValues[1] = MathTools.Clamp01(rightMotorLevel);
		}
		this.needsUpdate = true;
	}

	public void SetLed(byte pattern)
	{
		if (!this.HasDevice)
		{
			return;
		}
		object obj = this.syncRoot;
		lock (obj)
		{
			// The pattern byte sits at offset 0, and SetLED sends one byte.
			this.dataBuffer.Write(pattern, 0);
			this.SendCommand(HidRumbleController.Command.SetLED);
		}
	}

	public void PowerOff()
	{
		if (!this.HasDevice)
		{
			return;
		}
		object obj = this.syncRoot;
		lock (obj)
		{
			this.SendCommand(HidRumbleController.Command.PowerOff);
		}
	}

	public override void Update()
	{
		base.Update();
		this.RefreshMotors();
	}

	protected override void FlushUpdate()
	{
		// The queued send happens before the base flush.
		this.ApplyMotorLevels(true);
		base.FlushUpdate();
	}

	public void SetMotorLevel(int motorIndex, float level, bool stopOtherMotors)
	{
		if (!this.HasDevice || motorIndex < 0 || motorIndex >= this.AxisCount)
		{
			return;
		}
		if (stopOtherMotors)
		{
			// When stopOtherMotors is true, all levels are zeroed before the chosen motor is set.
			Array.Clear(this.axisValues, 0, this.axisValues.Length);
		}
		this.axisValues[motorIndex] = MathTools.Clamp01(level);
		this.needsUpdate = true;
	}

	public void StopVibration()
	{
		if (!this.HasDevice || this.AxisCount == 0)
		{
			return;
		}
		Array.Clear(this.axisValues, 0, this.axisValues.Length);
		// This stop goes through the queued path, so the zero levels arrive asynchronously.
		this.FlushUpdate();
	}

	public void StopVibrationImmediate()
	{
		if (!this.HasDevice || this.AxisCount == 0)
		{
			return;
		}
		Array.Clear(this.axisValues, 0, this.axisValues.Length);
		object obj = this.syncRoot;
		lock (obj)
		{
			// Holding the lock keeps the queue handler from writing the data buffer between the
			// base flush and the direct send.
			base.FlushUpdate();
			this.ApplyMotorLevels(false);
		}
	}

	private void ApplyMotorLevels(bool queued = true)
	{
		if (!this.HasDevice || this.AxisCount == 0)
		{
			return;
		}
		if (!queued)
		{
			object obj = this.syncRoot;
			lock (obj)
			{
				this.EnableMotorControl();
				for (int i = 0; i < this.dataBuffer.Length; i++)
				{
					if (i >= this.axisValues.Length)
					{
						break;
					}
					// A level of 0.5 gives 127.5, which truncates to 127.
					this.dataBuffer.Write((byte)MathTools.Clamp((int)(this.axisValues[i] * 255f), 0, 255), i);
				}
				this.SendCommand(HidRumbleController.Command.SetMotors);
			}
		}
		else
		{
			// A missing second motor is sent as 0.
			float motor1 = (this.AxisCount > 0) ? this.axisValues[0] : 0f;
			float motor2 = (this.AxisCount > 1) ? this.axisValues[1] : 0f;
			this.motorQueue.Enqueue(new HidRumbleController.MotorReport((byte)MathTools.Clamp((int)(motor1 * 255f), 0, 255), (byte)MathTools.Clamp((int)(motor2 * 255f), 0, 255)));
		}
		// Any send postpones the periodic resend by 1.5 seconds.
		this.nextRefreshTime = ReInput.unscaledTime + 1.5;
	}

	private void EnableMotorControl()
	{
		object obj = this.syncRoot;
		lock (obj)
		{
			this.dataBuffer[0] = 1;
			this.SendCommand(HidRumbleController.Command.ControlMotors);
		}
	}

	private void RefreshMotors()
	{
		if (!this.HasDevice || this.AxisCount == 0)
		{
			return;
		}
		if (ReInput.unscaledTime < this.nextRefreshTime)
		{
			return;
		}
		// The flag is set only if some level is positive and not approximately zero, so all-zero
		// levels are never re-sent.
		bool flag = false;
		for (int i = 0; i < this.axisValues.Length; i++)
		{
			if (!(this.axisValues[i] < 0f) && !MathTools.Approximately(this.axisValues[i], 0f))
			{
				flag = true;
				break;
			}
		}
		if (!flag)
		{
			return;
		}
		this.FlushUpdate();
	}

	/// <summary>
	/// Returns the number of data bytes the device should read for each command; an unknown command
	/// throws.
	/// </summary>
	private uint GetInBufferSize(HidRumbleController.Command command)
	{
		switch (command)
		{
		case HidRumbleController.Command.ControlMotors:
			return 1U;
		case HidRumbleController.Command.SetMotors:
			return 2U;
		case HidRumbleController.Command.SetLED:
			return 1U;
		case HidRumbleController.Command.PowerOff:
			return 0U;
		default:
			throw new ArgumentOutOfRangeException("command");
		}
	}

	private void SendMotorReport(HidRumbleController.MotorReport report)
	{
		object obj = this.syncRoot;
		lock (obj)
		{
			double realTime = ReInput.realTime;
			// Control is re-enabled at most every 5 seconds, timed by realTime, while the resend
			// is timed by unscaledTime.
			if (realTime >= this.nextControlRefreshTime)
			{
				this.EnableMotorControl();
				this.nextControlRefreshTime = realTime + 5.0;
			}
			this.dataBuffer[0] = report.Motor1Level;
			this.dataBuffer[1] = report.Motor2Level;
			this.SendCommand(HidRumbleController.Command.SetMotors);
		}
	}

	private unsafe void SendCommand(HidRumbleController.Command command)
	{
		if (!this.HasDevice)
		{
			return;
		}
		object obj = this.syncRoot;
		lock (obj)
		{
			IoctlRequest* ptr = (IoctlRequest*)(void*)this.requestBuffer.Pointer;
			ptr->InBufferSize = this.GetInBufferSize(command);
			ptr->Command = (uint)command;
			try
			{
				// Exceptions are swallowed, so a failed send is silent.
				ForceFeedbackApi.FFDeviceEscape(this.deviceHandle, this.requestBuffer);
			}
			catch (Exception)
			{
			}
		}
	}

	~HidRumbleController()
	{
		// With false, the finalizer frees no buffers; it only marks the object disposed and calls
		// the base.
		this.DisposeCore(false);
	}

	protected override void DisposeCore(bool disposing)
	{
		if (this.disposed)
		{
			return;
		}
		if (disposing)
		{
			// The queue is disposed first so that no report runs against freed buffers. The zero
			// levels are then sent directly while the buffers are still alive.
			ThreadedMessageQueue<HidRumbleController.MotorReport> queue = this.motorQueue;
			if (queue != null)
			{
				queue.Dispose();
			}
			this.StopVibrationImmediate();
			object obj = this.syncRoot;
			lock (obj)
			{
				NativeBuffer data = this.dataBuffer;
				if (data != null)
				{
					data.Dispose();
				}
				NativeBuffer request = this.requestBuffer;
				if (request != null)
				{
					request.Dispose();
				}
			}
		}
		this.disposed = true;
		base.DisposeCore(disposing);
	}

	private const int MotorCount = 2;

	private const uint ControlMotorsInBufferSize = 1U;

	private const uint SetMotorsInBufferSize = 2U;

	private const uint SetLedInBufferSize = 1U;

	private const uint PowerOffInBufferSize = 0U;

	/// <summary>
	/// Both intervals are in seconds.
	/// </summary>
	private const float RefreshInterval = 1.5f;

	private const float ControlRefreshInterval = 5f;

	private const int QueueCapacity = 1;

	private const int QueueTimeout = 0;

	private const int QueueUpdateRate = 60;

	private const bool QueueDropOldest = false;

	private double nextRefreshTime;

	private double nextControlRefreshTime;

	private object syncRoot;

	private NativeBuffer requestBuffer;

	private NativeBuffer dataBuffer;

	private ThreadedMessageQueue<HidRumbleController.MotorReport> motorQueue;

	private bool disposed;

	private enum LedPattern : byte
	{
		Off,
		FlashAlls,
		Flash1,
		Flash2,
		Flash3,
		Flash4,
		Solid1,
		Solid2,
		Solid3,
		Solid4,
		Spinner,
		FlashForever
	}

	private enum Command : uint
	{
		ControlMotors,
		SetMotors,
		SetLED,
		PowerOff
	}

	/// <summary>
	/// Carries two byte levels from the flush to the queue handler.
	/// </summary>
	private struct MotorReport
	{
		public MotorReport(byte motor1Level, byte motor2Level)
		{
			this.Motor1Level = motor1Level;
			this.Motor2Level = motor2Level;
		}

		public byte Motor1Level;

		public byte Motor2Level;
	}
}
