/*
 * Drives a two-motor vibration device through native escape calls that all share one report
 * buffer, whose input pointer is fixed in the constructor to a two-byte data buffer. Motor setters
 * only store clamped levels and mark the state dirty. Commit converts the levels to bytes and
 * hands them to a threaded queue, whose callback ProcessMotorPair writes them and sends Flush.
 * ClearAndCommit instead zeroes and sends synchronously. Every native write happens under
 * lockObject, which is re-entrant, so the nested locks in SendInitialize and SendCommand are
 * harmless.
 */
using System;
using Rewired;
using Rewired.Utils;
using Rewired.Utils.Classes.Utility;
using Rewired.Utils.Classes.Data;
using System.Runtime.InteropServices;
#pragma warning disable 612, 618

internal class HidVibrationDevice : ForceFeedbackDeviceBase, ForceFeedbackGamepad {
	
	/// <summary>
	/// One byte per motor: the left motor is at index 0 and the right motor at index 1.
	/// </summary>
	private const int ReportDataLength = 2;
	
	private const UInt32 InitializeDataSize = 1;
	private const UInt32 FlushDataSize = 2;
	private const UInt32 WriteDataSize = 1;
	private const UInt32 PollDataSize = 0;
	
	/// <summary>
	/// Seconds after the last send before CommitIfActive resends a nonzero state.
	/// </summary>
	private const float KeepAliveInterval = 1.5f;
	/// <summary>
	/// ProcessMotorPair resends Initialize when at least this many seconds have passed since the
	/// last resend.
	/// </summary>
	private const float ReinitializeInterval = 5.0f;
	
	private const int RightMotorIndex = 1;
	private const int LeftMotorIndex = 0;
	
	private const int MessageQueueMaxCount = 60;
	private const bool MessageQueueOption = false;
	
	
	private object lockObject;
	private double keepAliveTime;
	private NativeBuffer reportBuffer;
	private NativeBuffer dataBuffer;
	private double nextReinitializeTime;
	private ThreadedMessageQueue<MotorPair> messageQueue;
	
	private bool disposed;
	
	/// <summary>
	/// InBuffer is set only once, so later commands change only the dataBuffer bytes and the
	/// report's size and command fields. Initialize is sent before the queue exists, which makes
	/// that first send synchronous.
	/// </summary>
	unsafe public HidVibrationDevice(IntPtr deviceRef, ForceFeedbackCapabilities capabilities) : base(deviceRef, capabilities) {
		lockObject = new object();
		
		dataBuffer = new NativeBuffer(ReportDataLength);
		
		reportBuffer = new NativeBuffer(Marshal.SizeOf(typeof(DeviceReport)));
		var report = (DeviceReport*) (void*) (IntPtr) reportBuffer.Pointer;
		report->Size = (UInt32) Marshal.SizeOf(typeof(DeviceReport));
		report->InBuffer = (IntPtr) dataBuffer;
		
		
		SendInitialize();
			
		nextReinitializeTime = ReInput.realTime + ReinitializeInterval;
		
		messageQueue = new ThreadedMessageQueue<MotorPair>(1, MessageQueueMaxCount, 0, MessageQueueOption, ProcessMotorPair);
	}
	
	/// <summary>
	/// Stores clamped levels and sets isDirty, but sends nothing itself. The right level is kept
	/// only when the device has at least two motors.
	/// </summary>
	public void SetMotorSpeeds(float leftSpeed, float rightSpeed) {
		if (isValid) {
			if (motorCount == 0) { return; }
			
			motorValues[LeftMotorIndex] = MathTools.Clamp01(leftSpeed);
			if (motorCount > RightMotorIndex) {
				motorValues[RightMotorIndex] = MathTools.Clamp01(rightSpeed);
			}
			isDirty = true;
		}
	}
	
	/// <summary>
	/// Places the byte at index 0 and sends Write, whose data size is 1.
	/// </summary>
	public void WriteRaw(byte value) {
		if (!isValid) { return; }
		
		lock(lockObject) {
			
			dataBuffer.Write(value, 0);
			
			SendCommand(CommandKind.Write);
		}
	}
	
	public void RequestStatus() {
		if (!isValid) { return; }
		
		lock(lockObject) {
			
			SendCommand(CommandKind.Poll);
		}
	}
	
	public override void Update() {
		
		base.Update();
		
		CommitIfActive();
	}
	
	
	
	/// <summary>
	/// Queues the current levels, then lets the base class finish its own commit handling.
	/// </summary>
	protected override void Commit() {
		
		SendMotorValues(true);
		
		base.Commit();
	}
	
	
	
	/// <summary>
	/// An out-of-range motorIndex is ignored without error. When stopOtherMotors is true, all
	/// levels are zeroed before the new level is set.
	/// </summary>
	public void SetVibration(int motorIndex, float motorLevel, bool stopOtherMotors) {
		if (isValid) {
			
			if (motorIndex >= 0 && motorIndex < motorCount) {
				if (stopOtherMotors) {
					Array.Clear(motorValues, 0, motorValues.Length);
				}
				
				motorValues[motorIndex] = MathTools.Clamp01(motorLevel);
				isDirty = true;
			}
		}
	}
	
	public void StopVibration() {
		if (isValid) {
			
			if (motorCount != 0) {
				Array.Clear(motorValues, 0, motorValues.Length);
				Commit();
			}
		}
	}
	
	
	/// <summary>
	/// Sends directly rather than through the queue, so the zeros reach the device before this
	/// method returns.
	/// </summary>
	public void ClearAndCommit() {
		if (!isValid) { return; }
		
		if (motorCount == 0) { return; }
		
		Array.Clear(motorValues, 0, motorValues.Length);
		
		lock(lockObject) {
			
			base.Commit();
			SendMotorValues(false);
		}
	}
	
	
	
	/// <summary>
	/// Levels map to bytes as (int)(level*255). For example, 0.5 gives 127 and 1.0 gives 255. Both
	/// paths restart the keep-alive timer.
	/// </summary>
	private void SendMotorValues(bool queued = true) {
		if (!isValid) { return; }
		
		if (motorCount == 0) { return; }
		
		if (!queued) {
			lock(lockObject) {
				
				SendInitialize();
				
				// This loop overwrites the byte that SendInitialize placed at index 0. It stops at
				// the shorter of the two lengths.
				for (int i = LeftMotorIndex; i < dataBuffer.Length && i < motorValues.Length; i++) {
					dataBuffer.Write((byte) MathTools.Clamp((int) (motorValues[i] * 255), 0, 255), i);
				}
				
				SendCommand(CommandKind.Flush);
			}
			
			keepAliveTime = ReInput.unscaledTime + KeepAliveInterval;
			return;
		}
		
		
		// A device with one motor sends 0 for the right motor.
		var l = motorCount > LeftMotorIndex ? motorValues[LeftMotorIndex] : 0.0f;
		
		
		var h = motorCount > RightMotorIndex ? motorValues[RightMotorIndex] : 0.0f;
		
		
		var d = new MotorPair(
			(byte) MathTools.Clamp((int) (l * 255), 0, 255),
			(byte) MathTools.Clamp((int) (h * 255), 0, 255)
		);
		
		messageQueue.Enqueue(d);
		
		keepAliveTime = ReInput.unscaledTime + KeepAliveInterval;
	}
	
	private void SendInitialize() {
		lock(lockObject) {
			
			dataBuffer[LeftMotorIndex] = (byte) 1;
			
			SendCommand(CommandKind.Initialize);
		}
	}
	
	/// <summary>
	/// Skips negative levels, and resends only when some level is clearly above zero, so an idle
	/// device isn't refreshed.
	/// </summary>
	private void CommitIfActive() {
		if (isValid) {
			if (motorCount == 0) { return; }
			
			if (ReInput.unscaledTime < keepAliveTime) { return; }
			
			var m = false;
			for (int i = LeftMotorIndex; i < motorValues.Length; i++) {
				if (motorValues[i] < 0f) { continue; }
				if (!MathTools.Approximately(motorValues[i], 0.0f)) {
					m = true;
					break;
				}
			}
			
			if (!m) {
				return;
			}
			
			Commit();
		}
	}
	
	/// <summary>
	/// Flush carries both motor bytes, Initialize and Write carry one byte, and Poll carries none.
	/// Any other value throws.
	/// </summary>
	private UInt32 GetCommandDataSize(
		CommandKind commandKind
	) {
		switch (commandKind) {
			case CommandKind.Initialize: {
				return InitializeDataSize;
			}
				
			case CommandKind.Flush: {
				return FlushDataSize;
			}
				
			case CommandKind.Write: {
				return WriteDataSize;
			}
				
			case CommandKind.Poll: {
				return PollDataSize;
			}
				
			default: {
				throw new ArgumentOutOfRangeException("commandKind");
			}
		}
	}
	
	/// <summary>
	/// Runs as the queue callback and uses realTime for the reinitialize schedule, whereas the
	/// keep-alive uses unscaledTime.
	/// </summary>
	private void ProcessMotorPair(MotorPair motorPair) {
		lock(lockObject) {
			
			double now = ReInput.realTime;
			if (now >= nextReinitializeTime) {
				SendInitialize();
				nextReinitializeTime = now + ReinitializeInterval;
			}
			
			dataBuffer[LeftMotorIndex] = motorPair.LeftMotor;
			dataBuffer[RightMotorIndex] = motorPair.RightMotor;
			
			SendCommand(CommandKind.Flush);
		}
	}
	
	/// <summary>
	/// Failures in the native call are swallowed, so a send that fails leaves no trace.
	/// </summary>
	private unsafe void SendCommand(
		CommandKind commandKind
	) {
		if (!isValid) { return; }
		
		lock(lockObject) {
			
			var report = (DeviceReport*) (void*) (IntPtr) reportBuffer.Pointer;
			report->InBufferSize = GetCommandDataSize(commandKind);
			report->Command = (UInt32) commandKind;
			
			try {
				ForceFeedbackNative.FFDeviceEscape(deviceHandle, (IntPtr) reportBuffer);
			} catch (Exception) {
			}
		}
	}
	
	
	
	//
	// Destructors
	//
	
	~HidVibrationDevice() {
		Dispose(false);
	}
	
	/// <summary>
	/// The zero report is sent after the queue is disposed, and both native buffers are freed only
	/// afterwards, since SendCommand reads both. When called from the finalizer, this only marks
	/// the object disposed.
	/// </summary>
	protected override void Dispose(bool disposing) {
		
		if (disposed) { return; }
		
		if (disposing) {
			
			if (messageQueue != null) { messageQueue.Dispose(); }
			
			ClearAndCommit();
			
			lock(lockObject) {
				if (dataBuffer != null) { dataBuffer.Dispose(); }
				if (reportBuffer != null) { reportBuffer.Dispose(); }
			}
		}
		
		disposed = true;
		base.Dispose(disposing);
	}
	
	
	
	//
	// Private enumerated types and data structures
	//
	
	private enum VibrationChannel : byte {
		
		Channel00 = 0,
		
		Channel01 = 1,
		
		Channel02 = 2,
		
		Channel03 = 3,
		
		Channel04 = 4,
		
		Channel05 = 5,
		
		Channel06 = 6,
		
		Channel07 = 7,
		
		Channel08 = 8,
		
		Channel09 = 9,
		
		Channel10 = 10,
		
		Channel11 = 11,
	}
	
	private enum CommandKind : UInt32 {
		
		Initialize = 0,
		
		Flush = 1,
		
		Write = 2,
		
		Poll = 3,
	}
	
	
	/// <summary>
	/// Holds motor levels already converted to bytes, ready to be copied into dataBuffer.
	/// </summary>
	private struct MotorPair {
		
		public byte LeftMotor;
		public byte RightMotor;
		
		
		public MotorPair(byte leftMotor, byte rightMotor) {
			LeftMotor = leftMotor;
			RightMotor = rightMotor;
		}
	}
}
