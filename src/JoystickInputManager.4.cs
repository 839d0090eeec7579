/*
 * Turns joystick devices into Rewired controllers. The device manager reports element changes
 * through OnElementValueChanged, which queues them under a lock. Each Update drains that queue
 * into ManagedJoystick objects, which map raw stick, hat, button and axis samples to axis and
 * button values through a hardware joystick map. Attach and detach callbacks only mark a refresh
 * as pending; the next Update compares connected devices with the current wrappers, rebuilds when
 * they differ, and raises disconnect events before connect events. JoystickRecordStore keeps the
 * ids of devices already seen, so a device that returns can get its earlier inputManagerId and
 * rewiredId back. Initialize must run before Update, since it creates the queue, the record store
 * and the device manager that Update uses.
 */
using System;
using System.Collections.Generic;
using System.Threading;

internal class JoystickInputManager : Rewired.PlatformInputManager
{
	/// <summary>
	/// Per-device wrapper. It holds raw state filled by queued events or analog polling, the
	/// hardware map chosen at construction, and the mapped AxisValues and SimpleButtonStates that
	/// FillData copies out. Once disposed, or once the device reports inactive, IsActive is false
	/// and most methods return without doing anything.
	/// </summary>
	private class ManagedJoystick : IDisposable, Rewired.Interfaces.IInputManagerJoystick, Rewired.Interfaces.IInputManagerJoystickPublic
	{
		/// <summary>
		/// Latest raw samples of one stick on a stick-based device. SetStickElement writes them and
		/// the OSX mapping path reads them. Array sizes come from the stick definition and never
		/// change afterwards.
		/// </summary>
		public class StickState
		{
			public readonly bool HasXAxis;

			public readonly bool HasYAxis;

			public readonly int AuxiliaryAxisCount;

			public readonly int HatCount;

			public AxisSample XAxisSample;

			public AxisSample YAxisSample;

			public readonly AxisSample[] AuxiliaryAxes;

			public readonly HatSample[] HatSamples;

			/// <summary>
			/// Arrays are allocated only when their count is positive, so AuxiliaryAxes or
			/// HatSamples stay null for a stick that lacks them. Readers guard with the counts, not
			/// with null checks on the arrays.
			/// </summary>
			public StickState(StickDefinition stick)
			{
				HasXAxis = stick.XAxis != null;
				HasYAxis = stick.YAxis != null;
				AuxiliaryAxisCount = stick.AuxiliaryAxisCount;
				HatCount = stick.HatCount;
				if (AuxiliaryAxisCount > 0)
				{
					AuxiliaryAxes = new AxisSample[AuxiliaryAxisCount];
				}
				if (HatCount > 0)
				{
					HatSamples = new HatSample[HatCount];
					for (int i = 0; i < HatCount; i++)
					{
						// Hats start at -1. Both hat readers treat any negative value as no
						// direction, so an untouched hat yields 0 instead of the direction whose
						// reading is 0.
						HatSamples[i].SampleValue = -1;
					}
				}
			}

			/// <summary>
			/// The index is checked against the count, not the array, so a stick with no auxiliary
			/// axes throws for any index instead of touching a null array.
			/// </summary>
			public void SetAuxiliaryAxis(int index, int axisValue, double timestamp)
			{
				if (index < 0 || index >= AuxiliaryAxisCount)
				{
					throw new ArgumentOutOfRangeException("index");
				}
				AuxiliaryAxes[index].SampleValue = axisValue;
				AuxiliaryAxes[index].Timestamp = timestamp;
			}

			public void SetHatSample(int index, int hatValue, double timestamp)
			{
				if (index < 0 || index >= HatCount)
				{
					throw new ArgumentOutOfRangeException("index");
				}
				HatSamples[index].SampleValue = hatValue;
				HatSamples[index].Timestamp = timestamp;
			}

			/// <summary>
			/// For arrays of different length only the shared prefix is copied, e.g. 3 local and 5
			/// source auxiliary axes copy indices 0 to 2. A null source leaves this state
			/// unchanged.
			/// </summary>
			public void CopyFrom(StickState data)
			{
				if (data == null)
				{
					return;
				}
				XAxisSample = data.XAxisSample;
				YAxisSample = data.YAxisSample;
				if (AuxiliaryAxes != null && data.AuxiliaryAxes != null)
				{
					for (int i = 0; i < Rewired.Utils.MathTools.Min(AuxiliaryAxes.Length, data.AuxiliaryAxes.Length); i++)
					{
						AuxiliaryAxes[i] = data.AuxiliaryAxes[i];
					}
				}
				if (HatSamples != null && data.HatSamples != null)
				{
					for (int i = 0; i < Rewired.Utils.MathTools.Min(HatSamples.Length, data.HatSamples.Length); i++)
					{
						HatSamples[i] = data.HatSamples[i];
					}
				}
			}
		}

		/// <summary>
		/// Raw state of one hardware button. The pressed flag lives in a ButtonLoopSet tied to an
		/// update loop, so IsPressed reflects the data of whichever loop SetUpdateLoop2 selected
		/// last.
		/// </summary>
		public class ButtonState
		{
			public readonly bool IsPressureSensitive;

			/// <summary>
			/// Holds the last raw value passed in; it is only carried across by CopyFrom and feeds
			/// no result here.
			/// </summary>
			private int rawValue;

			/// <summary>
			/// Normalized pressure in 0..1 for a pressure-sensitive button, or exactly 0 or 1
			/// otherwise.
			/// </summary>
			public float pressureValue;

			private Rewired.ButtonLoopSet buttonLoopSet;

			/// <summary>
			/// A pressure-sensitive button reports pressureValue. Any other button reports 1 or 0
			/// from the loop set's effective pressed flag.
			/// </summary>
			public float ButtonValue
			{
				get
				{
					if (!IsPressureSensitive)
					{
						if (((Rewired.UpdateLoopDataSet<Rewired.ButtonLoopSet.ButtonData>)buttonLoopSet).Current.effectiveValue[0])
						{
							return 1f;
						}
						return 0f;
					}
					return pressureValue;
				}
			}

			public bool IsPressed
			{
				get
				{
					return ((Rewired.UpdateLoopDataSet<Rewired.ButtonLoopSet.ButtonData>)buttonLoopSet).Current.effectiveValue[0];
				}
			}

			public ButtonState(bool isPressureSensitive)
			{
				IsPressureSensitive = isPressureSensitive;
				buttonLoopSet = new Rewired.ButtonLoopSet(Rewired.ReInput.configVars.updateLoop, 1);
			}

			/// <summary>
			/// Raw values are read as a fraction of 65536, e.g. 32768 gives 0.5 and anything at or
			/// above 65536 clamps to 1; zero or negative means released. Forced input, which comes
			/// from queued device events, goes through the loop set together with its timestamp.
			/// Polled analog input writes only the current loop's data and carries no timestamp.
			/// </summary>
			public void SetButtonPressure(int value, double timestamp, bool isForcedInput)
			{
				bool flag;
				rawValue = value;
				if (IsPressureSensitive)
				{
					if (value > 0)
					{
						pressureValue = Rewired.Utils.MathTools.Clamp(value / 65536f, 0f, 1f);
						flag = true;
					}
					else
					{
						pressureValue = 0f;
						flag = false;
					}
				}
				else
				{
					flag = value > 0;
					pressureValue = (flag ? 1f : 0f);
				}
				if (isForcedInput)
				{
					buttonLoopSet.SetValue(0, flag, timestamp);
				}
				else
				{
					((Rewired.UpdateLoopDataSet<Rewired.ButtonLoopSet.ButtonData>)buttonLoopSet).Current.SetValue(0, flag);
				}
			}

			/// <summary>
			/// The loop set is taken by reference, so afterwards both ButtonState objects share one
			/// ButtonLoopSet. A later press written through either one shows in both.
			/// </summary>
			public void CopyFrom(ButtonState data)
			{
				if (data == null)
				{
					return;
				}
				rawValue = data.rawValue;
				pressureValue = data.pressureValue;
				buttonLoopSet = data.buttonLoopSet;
			}

			public void SetUpdateLoop2(Rewired.UpdateLoopType updateLoop)
			{
				((Rewired.UpdateLoopDataSet<Rewired.ButtonLoopSet.ButtonData>)buttonLoopSet).SetUpdateLoop(updateLoop);
			}

			/// <summary>
			/// Clears the current loop's was-true-this-frame flag. FinishUpdate calls this after
			/// the mapped values for the frame have been computed.
			/// </summary>
			public void ClearWasTrueThisFrame()
			{
				((Rewired.UpdateLoopDataSet<Rewired.ButtonLoopSet.ButtonData>)buttonLoopSet).Current.ClearWasTrueThisFrame();
			}
		}

		/// <summary>
		/// Mapped button value as exported by FillData. There is one per mapped button, separate
		/// from the hardware ButtonStates that feed it.
		/// </summary>
		public class SimpleButtonState
		{
			public float ButtonValue;

			public readonly bool IsPressureSensitive;

			public SimpleButtonState(bool isPressureSensitive)
			{
				IsPressureSensitive = isPressureSensitive;
			}

			public void CopyFrom(SimpleButtonState data)
			{
				if (data != null)
				{
					ButtonValue = data.ButtonValue;
				}
			}
		}

		/// <summary>
		/// Raw axis reading plus the time it was recorded; ToAxisValue scales SampleValue by 65536.
		/// </summary>
		public struct AxisSample
		{
			public int SampleValue;

			public double Timestamp;

			public AxisSample(int value, double timestamp)
			{
				SampleValue = value;
				Timestamp = timestamp;
			}
		}

		public struct HatSample
		{
			public int SampleValue;

			public double Timestamp;
		}

		/// <summary>
		/// Both ids start at -1 in the constructor. A negative inputManagerId marks a wrapper that
		/// AssignJoystickIds still has to serve.
		/// </summary>
		private int _rewiredId;

		private int _inputManagerId;

		private int _systemId;

		/// <summary>
		/// Position of the device in the list passed to RebuildJoysticks; used only for the first
		/// sort in AssignJoystickIds.
		/// </summary>
		public readonly int HardwareIndex;

		public Guid HardwareGuid;

		public string ControllerName;

		public readonly Device Joystick;

		public readonly int StickCount;

		/// <summary>
		/// Starts as the device's axis count and is replaced by the hardware map's count in
		/// LoadHardwareMap, so it can differ from AxisCount. Mapped arrays are sized by this; raw
		/// arrays are sized by AxisCount.
		/// </summary>
		public int MappedAxisCount;

		public int MappedButtonCount;

		public readonly int AxisCount;

		public readonly int ButtonCount;

		public readonly int HatCount;

		/// <summary>
		/// Polled raw axes for analog devices. Stick-based devices get an empty array, because
		/// their axes live in StickStates.
		/// </summary>
		public readonly float[] RawAxisValues;

		public readonly int[] HatValues;

		public readonly ButtonState[] ButtonStates;

		public readonly StickState[] StickStates;

		public readonly SimpleButtonState[] SimpleButtonStates;

		public readonly float[] AxisValues;

		/// <summary>
		/// Per mapped axis, latches true once a non-zero value is stored. Nothing here resets it.
		/// </summary>
		private readonly bool[] axisHasBeenActive;

		private Rewired.HardwareJoystickMap_InputManager hardwareMap;

		private Func<Rewired.BridgedControllerHWInfo, Rewired.HardwareJoystickMap_InputManager> getHardwareJoystickMap;

		/// <summary>
		/// Called at most once per frame when a mapped value changes; RebuildJoysticks passes the
		/// sleep helper's HadInput here.
		/// </summary>
		private readonly Action wakeSystem;

		private bool isUnknownController;

		private bool hasReceivedInput;

		/// <summary>
		/// Frame of the last wakeSystem call. It is compared with ReInput.absFrame to limit calls
		/// to one per frame.
		/// </summary>
		private uint lastWakeFrame;

		private bool disposed;

		[Rewired.CustomObfuscation(rename = false)]
		public int rewiredId
		{
			get
			{
				return _rewiredId;
			}
			set
			{
				_rewiredId = value;
			}
		}

		[Rewired.CustomObfuscation(rename = false)]
		public int inputManagerId
		{
			get
			{
				return _inputManagerId;
			}
			set
			{
				_inputManagerId = value;
			}
		}

		/// <summary>
		/// Falls back to the device's product name when the map's controller name is the generic
		/// "Unknown Controller".
		/// </summary>
		[Rewired.CustomObfuscation(rename = false)]
		public string name
		{
			get
			{
				if (ControllerName == "Unknown Controller")
				{
					return Joystick.ProductName;
				}
				return ControllerName;
			}
		}

		[Rewired.CustomObfuscation(rename = false)]
		public long? systemId => _systemId;

		[Rewired.CustomObfuscation(rename = false)]
		public int unityId => 0;

		/// <summary>
		/// Guid.Empty once inactive; persistentGuid returns the same value.
		/// </summary>
		[Rewired.CustomObfuscation(rename = false)]
		public Guid instanceGuid
		{
			get
			{
				if (!IsActive)
				{
					return Guid.Empty;
				}
				return Joystick.InstanceGuid;
			}
		}

		[Rewired.CustomObfuscation(rename = false)]
		public Guid persistentGuid => instanceGuid;

		[Rewired.CustomObfuscation(rename = false)]
		public Rewired.Controller.Extension extension
		{
			get
			{
				if (!IsActive)
				{
					return null;
				}
				return Joystick.Extension;
			}
		}

		/// <summary>
		/// Ignored unless the wrapper is active and the device supports vibration. The device call
		/// takes the motor index first and the amount second.
		/// </summary>
		[Rewired.CustomObfuscation(rename = false)]
		public void SetVibration(float amount, int motorIndex)
		{
			if (IsActive && Joystick != null && Joystick.SupportsVibration)
			{
				Joystick.SetVibration(motorIndex, amount, false);
			}
		}

		[Rewired.CustomObfuscation(rename = false)]
		public void StopVibration()
		{
			if (IsActive && Joystick != null && Joystick.SupportsVibration)
			{
				Joystick.StopVibration();
			}
		}

		/// <summary>
		/// Order matters here. The counts must be set before LoadHardwareMap, because it builds
		/// hardware info from AxisCount, ButtonCount and HatCount to choose the map. The map then
		/// supplies the mapped counts, GUID and name used by the arrays below.
		/// </summary>
		public ManagedJoystick(Device joystick, int hardwareIndex, Func<Rewired.BridgedControllerHWInfo, Rewired.HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager, Action wakeSystemDelegate)
		{
			Joystick = joystick;
			getHardwareJoystickMap = getHardwareJoystickMap_InputManager;
			wakeSystem = wakeSystemDelegate;
			// Only stick-based devices have sticks; an analog device gets an empty StickStates
			// array.
			StickCount = ((joystick.Kind == DeviceKind.StickBased) ? ((object)joystick as ExtendedJoystick).StickCount : 0);
			MappedAxisCount = joystick.AxisCount;
			MappedButtonCount = joystick.ButtonCount;
			AxisCount = MappedAxisCount;
			ButtonCount = MappedButtonCount;
			HatCount = joystick.HatCount;
			_inputManagerId = -1;
			_rewiredId = -1;
			_systemId = joystick.SystemId;
			HardwareIndex = hardwareIndex;
			LoadHardwareMap();
			HardwareGuid = hardwareMap.hardwareMapIdentifier.guid;
			ControllerName = hardwareMap.controllerName;
			// An empty map GUID marks an unknown controller, which later adds the synthetic hats
			// from CreateUnknownControllerHats.
			isUnknownController = HardwareGuid == Guid.Empty;
			StickStates = new StickState[StickCount];
			// Any device kind other than stick-based or analog throws here, so no wrapper is
			// created for it.
			switch (joystick.Kind)
			{
			case DeviceKind.StickBased:
			{
				for (int i = 0; i < StickCount; i++)
				{
					StickStates[i] = new StickState(((object)joystick as ExtendedJoystick).GetStick(i));
				}
				RawAxisValues = new float[0];
				HatValues = new int[0];
				Rewired.Utils.ArrayTools.Fill(RawAxisValues, -1f);
				break;
			}
			case DeviceKind.Analog:
				RawAxisValues = new float[AxisCount];
				HatValues = new int[HatCount];
				break;
			default:
				throw new NotImplementedException();
			}
			// ButtonStates are sized by the device's button count; SimpleButtonStates and
			// AxisValues are sized by the mapped counts.
			ButtonStates = CreateButtonStates(ButtonCount);
			SimpleButtonStates = CreateSimpleButtonStates(MappedButtonCount);
			AxisValues = new float[MappedAxisCount];
			axisHasBeenActive = new bool[MappedAxisCount];
			// Runs last because it writes into the StickStates created above.
			ApplyAxisCalibration();
		}

		public bool IsActive
		{
			get
			{
				if (!disposed && Joystick != null)
				{
					return Joystick.IsActive;
				}
				return false;
			}
		}

		/// <summary>
		/// Returns only 0 or 2: it gives 2 when the rewired ids are equal or the devices match, and
		/// an inactive wrapper scores 0. MatchPreviousJoysticks requires at least 2 at Full and at
		/// least 1 at Partial, so both levels in effect need 2 and differ only in the isForcedInput
		/// they pass.
		/// </summary>
		public int ComputeMatchScore(ManagedJoystick other, bool isForcedInput)
		{
			if (!IsActive)
			{
				return 0;
			}
			if (other._rewiredId == _rewiredId || other.Joystick.Matches(Joystick, isForcedInput))
			{
				return 2;
			}
			return 0;
		}

		/// <summary>
		/// Routes one queued device event into the stick's state. A bad stick index, an axis the
		/// stick lacks, or a bad auxiliary or hat index throws. Button events skip the stick and go
		/// to ButtonStates as forced input.
		/// </summary>
		public void SetStickElement(StickElementKind kind, int stickIndex, int elementIndex, int value, double timestamp)
		{
			if (!IsActive)
			{
				return;
			}
			if (stickIndex < 0 || stickIndex >= StickCount)
			{
				throw new ArgumentOutOfRangeException("stickIndex");
			}
			StickState stickState = StickStates[stickIndex];
			switch (kind)
			{
			case StickElementKind.XAxis:
				if (!stickState.HasXAxis)
				{
					throw new Exception("Stick " + stickIndex + " has no X-Axis but a value was assigned to it!");
				}
				stickState.XAxisSample = new AxisSample(value, timestamp);
				return;
			case StickElementKind.YAxis:
				if (!stickState.HasYAxis)
				{
					throw new Exception("Stick " + stickIndex + " has no Y-Axis but a value was assigned to it!");
				}
				stickState.YAxisSample = new AxisSample(value, timestamp);
				return;
			case StickElementKind.AuxiliaryAxis:
				stickState.SetAuxiliaryAxis(elementIndex, value, timestamp);
				return;
			case StickElementKind.Hat:
				stickState.SetHatSample(elementIndex, value, timestamp);
				return;
			case StickElementKind.Button:
				SetButton(elementIndex, value, timestamp);
				return;
			default:
				throw new NotImplementedException();
			}
		}

		/// <summary>
		/// buttonIndex is a hardware button index, so it is checked against ButtonCount, not
		/// MappedButtonCount.
		/// </summary>
		private void SetButton(int buttonIndex, int buttonValue, double timestamp)
		{
			if (!IsActive)
			{
				return;
			}
			if (buttonIndex < 0 || buttonIndex >= ButtonCount)
			{
				throw new ArgumentOutOfRangeException("hardwareButtonIndex");
			}
			ButtonStates[buttonIndex].SetButtonPressure(buttonValue, timestamp, isForcedInput: true);
		}

		/// <summary>
		/// Takes over the ids and state of an earlier wrapper for the same device, so a rebuild
		/// does not reset held buttons or moved axes. Each array copies only the length both sides
		/// share. Copying a valid inputManagerId makes it non-negative, and the later id passes
		/// then treat this wrapper as assigned.
		/// </summary>
		public void CopyStateFrom(ManagedJoystick other)
		{
			if (!IsActive)
			{
				return;
			}
			if (other == null)
			{
				return;
			}
			_inputManagerId = other._inputManagerId;
			_rewiredId = other._rewiredId;
			for (int i = 0; i < Rewired.Utils.MathTools.Min(ButtonStates.Length, other.ButtonStates.Length); i++)
			{
				ButtonStates[i].CopyFrom(other.ButtonStates[i]);
			}
			for (int i = 0; i < Rewired.Utils.MathTools.Min(RawAxisValues.Length, other.RawAxisValues.Length); i++)
			{
				RawAxisValues[i] = other.RawAxisValues[i];
			}
			for (int i = 0; i < Rewired.Utils.MathTools.Min(StickStates.Length, other.StickStates.Length); i++)
			{
				StickStates[i].CopyFrom(other.StickStates[i]);
			}
			for (int i = 0; i < Rewired.Utils.MathTools.Min(SimpleButtonStates.Length, other.SimpleButtonStates.Length); i++)
			{
				SimpleButtonStates[i].CopyFrom(other.SimpleButtonStates[i]);
			}
			for (int i = 0; i < Rewired.Utils.MathTools.Min(HatValues.Length, other.HatValues.Length); i++)
			{
				HatValues[i] = other.HatValues[i];
			}
			for (int i = 0; i < Rewired.Utils.MathTools.Min(AxisValues.Length, other.AxisValues.Length); i++)
			{
				AxisValues[i] = other.AxisValues[i];
			}
			for (int i = 0; i < Rewired.Utils.MathTools.Min(axisHasBeenActive.Length, other.axisHasBeenActive.Length); i++)
			{
				axisHasBeenActive[i] = other.axisHasBeenActive[i];
			}
			hasReceivedInput = other.hasReceivedInput;
		}

		/// <summary>
		/// Points each non-null button's loop set at the loop now running, so queued events applied
		/// next land in that loop's data.
		/// </summary>
		public void SetButtonUpdateLoop(Rewired.UpdateLoopType updateLoop)
		{
			if (!IsActive)
			{
				return;
			}
			for (int i = 0; i < ButtonCount; i++)
			{
				if (ButtonStates[i] != null)
				{
					ButtonStates[i].SetUpdateLoop2(updateLoop);
				}
			}
		}

		/// <summary>
		/// Analog devices are polled first so the mapped values use this frame's raw data.
		/// Stick-based devices already had their raw state filled by ProcessQueuedEvents.
		/// </summary>
		[Rewired.CustomObfuscation(rename = false)]
		public void Update()
		{
			if (!IsActive)
			{
				return;
			}
			Joystick.Update();
			if (Joystick.Kind != DeviceKind.Analog)
			{
				UpdateMappedAxes();
				UpdateMappedButtons();
			}
			else
			{
				UpdateFromAnalogJoystick();
				UpdateMappedAxes();
				UpdateMappedButtons();
			}
		}

		/// <summary>
		/// Runs after all wrappers have updated. It tells the device the frame is done and clears
		/// each button's per-frame flag.
		/// </summary>
		public void FinishUpdate()
		{
			if (!IsActive)
			{
				return;
			}
			Joystick.UpdateFinished();
			for (int i = 0; i < ButtonCount; i++)
			{
				if (ButtonStates[i] != null)
				{
					ButtonStates[i].ClearWasTrueThisFrame();
				}
			}
		}

		/// <summary>
		/// Copies mapped values into Rewired's data object, and throws if the counts differ from
		/// the mapped counts. Pressure-sensitive buttons fill buttonPressureValues; other buttons
		/// fill buttonValues, pressed when above 0. hasReceivedInput is only ever raised here,
		/// never lowered.
		/// </summary>
		[Rewired.CustomObfuscation(rename = false)]
		public void FillData(Rewired.ControllerDataUpdater dataUpdater)
		{
			if (IsActive)
			{
				if (MappedAxisCount != dataUpdater.axisCount || MappedButtonCount != dataUpdater.buttonCount)
				{
					throw new Exception("This controller signature does not match the data object!");
				}
				for (int i = 0; i < MappedAxisCount; i++)
				{
					dataUpdater.axisValues[i] = AxisValues[i];
					dataUpdater.axisHasBeenPressedOSXLinux[i] = axisHasBeenActive[i];
				}
				for (int i = 0; i < MappedButtonCount; i++)
				{
					if (SimpleButtonStates[i].IsPressureSensitive)
					{
						dataUpdater.buttonPressureValues[i] = SimpleButtonStates[i].ButtonValue;
					}
					else
					{
						dataUpdater.buttonValues[i] = SimpleButtonStates[i].ButtonValue > 0f;
					}
				}
				if (hasReceivedInput && !dataUpdater.hasReceivedInput)
				{
					dataUpdater.hasReceivedInput = true;
				}
			}
		}

		/// <summary>
		/// Hardware info used to look up the map and to describe the device; null when inactive.
		/// </summary>
		public Rewired.BridgedControllerHWInfo CreateHardwareInfo()
		{
			if (!IsActive)
			{
				return null;
			}
			Rewired.BridgedControllerHWInfo bridgedControllerHWInfo = new Rewired.BridgedControllerHWInfo();
			PopulateInfo(bridgedControllerHWInfo);
			return bridgedControllerHWInfo;
		}

		/// <summary>
		/// Null when inactive; otherwise a full description that includes the mapped counts and the
		/// game map.
		/// </summary>
		[Rewired.CustomObfuscation(rename = false)]
		public Rewired.BridgedController ToBridgedController()
		{
			Rewired.BridgedController bridgedController;
			if (!IsActive)
			{
				bridgedController = null;
			}
			else
			{
				bridgedController = new Rewired.BridgedController();
				PopulateInfo(bridgedController);
			}
			return bridgedController;
		}

		[Rewired.CustomObfuscation(rename = false)]
		public Rewired.ControllerDisconnectedEventArgs ToControllerDisconnectedEventArgs()
		{
			return new Rewired.ControllerDisconnectedEventArgs(_rewiredId);
		}

		/// <summary>
		/// Computes each mapped axis from its map element: OSX maps read stick states, while
		/// InternalDriver maps read raw axes, buttons and hats. A map with more axes than
		/// MappedAxisCount throws partway, after earlier axes were already stored. Any other
		/// platform throws an ArgumentNullException.
		/// </summary>
		private void UpdateMappedAxes()
		{
			if (MappedAxisCount <= 0)
			{
				return;
			}
			Rewired.InputPlatform platform = hardwareMap.map.platform;
			if (platform == Rewired.InputPlatform.OSXSystem)
			{
				Rewired.Data.Mapping.HardwareJoystickMap.Platform_OSX_Base.Axis[] osxAxes = ((Rewired.Data.Mapping.HardwareJoystickMap.Platform_OSX_Base)(object)hardwareMap.map).Axes_orig;
				if (osxAxes == null)
				{
					return;
				}
				for (int i = 0; i < osxAxes.Length; i++)
				{
					if (i >= MappedAxisCount)
					{
						throw new Exception("Number of axes in hardware map does not match number of axes found in controller!");
					}
					StoreAxisValue(i, GetOsxAxisValue(osxAxes[i]));
				}
				return;
			}
			if (platform != Rewired.InputPlatform.InternalDriver)
			{
				throw new ArgumentNullException();
			}
			Rewired.Data.Mapping.HardwareJoystickMap.Platform_InternalDriver_Base.Axis[] driverAxes = ((Rewired.Data.Mapping.HardwareJoystickMap.Platform_InternalDriver_Base)(object)hardwareMap.map).Axes_orig;
			if (driverAxes == null)
			{
				return;
			}
			for (int i = 0; i < driverAxes.Length; i++)
			{
				if (i >= MappedAxisCount)
				{
					throw new Exception("Number of axes in hardware map does not match number of axes found in controller!");
				}
				StoreAxisValue(i, GetInternalDriverAxisValue(driverAxes[i]));
			}
		}

		/// <summary>
		/// Wakes the system at most once per frame, and only for a change of at least 0.01. For
		/// example, 0.50 to 0.505 is stored silently, while 0.50 to 0.52 wakes. The active and
		/// received flags latch on any non-zero value.
		/// </summary>
		private void StoreAxisValue(int index, float value)
		{
			if (lastWakeFrame != Rewired.ReInput.absFrame && HasChanged(AxisValues[index], value))
			{
				if (wakeSystem != null)
				{
					wakeSystem();
				}
				lastWakeFrame = Rewired.ReInput.absFrame;
			}
			AxisValues[index] = value;
			if (!axisHasBeenActive[index] && value != 0f)
			{
				axisHasBeenActive[index] = true;
			}
			if (!hasReceivedInput && value != 0f)
			{
				hasReceivedInput = true;
			}
		}

		/// <summary>
		/// Same structure as UpdateMappedAxes. The OSX path can store pressure values, while the
		/// InternalDriver path stores only 1 or 0.
		/// </summary>
		private void UpdateMappedButtons()
		{
			if (MappedButtonCount <= 0)
			{
				return;
			}
			Rewired.InputPlatform platform = hardwareMap.map.platform;
			if (platform == Rewired.InputPlatform.OSXSystem)
			{
				Rewired.Data.Mapping.HardwareJoystickMap.Platform_OSX_Base.Button[] osxButtons = ((Rewired.Data.Mapping.HardwareJoystickMap.Platform_OSX_Base)(object)hardwareMap.map).Buttons_orig;
				if (osxButtons == null)
				{
					return;
				}
				for (int i = 0; i < osxButtons.Length; i++)
				{
					if (i >= MappedButtonCount)
					{
						throw new Exception("Number of buttons in hardware map does not match number of buttons found in controller!");
					}
					StoreButtonValue(i, GetOsxButtonValue(osxButtons[i]));
				}
				return;
			}
			if (platform != Rewired.InputPlatform.InternalDriver)
			{
				throw new ArgumentNullException();
			}
			Rewired.Data.Mapping.HardwareJoystickMap.Platform_InternalDriver_Base.Button[] driverButtons = ((Rewired.Data.Mapping.HardwareJoystickMap.Platform_InternalDriver_Base)(object)hardwareMap.map).Buttons_orig;
			if (driverButtons == null)
			{
				return;
			}
			for (int i = 0; i < driverButtons.Length; i++)
			{
				if (i >= MappedButtonCount)
				{
					throw new Exception("Number of buttons in hardware map does not match number of buttons found in controller!");
				}
				StoreButtonValue(i, GetInternalDriverButtonValue(driverButtons[i]) ? 1f : 0f);
			}
		}

		/// <summary>
		/// Wakes only when the pressed state flips, not when pressure changes while the button is
		/// held, e.g. 0.3 to 0.8 is stored without waking.
		/// </summary>
		private void StoreButtonValue(int index, float value)
		{
			if (lastWakeFrame != Rewired.ReInput.absFrame && SimpleButtonStates[index].ButtonValue > 0f != value > 0f)
			{
				if (wakeSystem != null)
				{
					wakeSystem();
				}
				lastWakeFrame = Rewired.ReInput.absFrame;
			}
			SimpleButtonStates[index].ButtonValue = value;
			if (!hasReceivedInput && SimpleButtonStates[index].ButtonValue > 0f)
			{
				hasReceivedInput = true;
			}
		}

		/// <summary>
		/// Builds a mapped axis from a stick axis, a button or a hat. A missing source, an
		/// out-of-range index or an unknown source type yields 0 instead of throwing.
		/// </summary>
		private float GetOsxAxisValue(Rewired.Data.Mapping.HardwareJoystickMap.Platform_OSX_Base.Axis source)
		{
			if (source == null)
			{
				return 0f;
			}
			switch (source.sourceType)
			{
			case Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Axis:
			{
				if (source.sourceAxis == Rewired.Platforms.OSXAxis.None)
				{
					return 0f;
				}
				StickState stickState = GetStickState(source.sourceStick);
				if (stickState == null)
				{
					return 0f;
				}
				return GetStickAxisValue(stickState, source.sourceAxis, source.sourceOtherAxis);
			}
			case Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Button:
			{
				int sourceButton = source.sourceButton;
				// Indices at or above ButtonCount, or at or above 128, give 0.
				if (sourceButton < 0 || sourceButton >= ButtonCount || sourceButton >= 128)
				{
					return 0f;
				}
				float buttonValue = ButtonStates[sourceButton].ButtonValue;
				if (Rewired.Utils.MathTools.Approximately(buttonValue, 0f))
				{
					return 0f;
				}
				// A button mapped to the negative pole gives minus its value, e.g. pressure 0.75
				// becomes -0.75.
				if (source.buttonAxisContribution == Rewired.Pole.Negative)
				{
					return buttonValue * -1f;
				}
				return buttonValue;
			}
			case Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Hat:
			{
				StickState stickState = GetStickState(source.sourceStick);
				if (stickState == null)
				{
					return 0f;
				}
				int sourceHat = source.sourceHat;
				if (sourceHat < 0 || sourceHat >= stickState.HatCount || sourceHat >= 4)
				{
					return 0f;
				}
				// A negative reading, such as the initial -1, means the hat is untouched.
				int hatValue = stickState.HatSamples[sourceHat].SampleValue;
				if (hatValue < 0)
				{
					return 0f;
				}
				float value = HatToAxisValue(hatValue, (source.sourceHatDirection == Rewired.Data.Mapping.AxisDirection.Horizontal) ? Rewired.Data.Mapping.AxisDirection.Horizontal : Rewired.Data.Mapping.AxisDirection.Vertical);
				// The range keeps one half of the hat. Positive drops negative values, and any
				// range other than Full drops positive ones; the optional inversion runs after
				// this filter.
				switch (source.sourceHatRange)
				{
				case Rewired.AxisRange.Full:
					break;
				case Rewired.AxisRange.Positive:
					if (value < 0f)
					{
						return 0f;
					}
					break;
				default:
					if (value > 0f)
					{
						return 0f;
					}
					break;
				}
				if (source.invert)
				{
					value *= -1f;
				}
				return value;
			}
			default:
				return 0f;
			}
		}

		/// <summary>
		/// Auxiliary axes are also capped at 14. An unknown axis kind, or an index that fails the
		/// checks, gives 0.
		/// </summary>
		private float GetStickAxisValue(StickState stick, Rewired.Platforms.OSXAxis axis, int otherAxis)
		{
			if (stick == null)
			{
				return 0f;
			}
			switch (axis)
			{
			case Rewired.Platforms.OSXAxis.X:
				return ToAxisValue(stick.XAxisSample.SampleValue);
			case Rewired.Platforms.OSXAxis.Y:
				return ToAxisValue(stick.YAxisSample.SampleValue);
			case Rewired.Platforms.OSXAxis.Other:
				if (otherAxis >= 0 && otherAxis < stick.AuxiliaryAxisCount && otherAxis < 14)
				{
					return ToAxisValue(stick.AuxiliaryAxes[otherAxis].SampleValue);
				}
				break;
			}
			return 0f;
		}

		/// <summary>
		/// Returns the pressure of a direct button, and 1 or 0 for combos, axes and hats.
		/// </summary>
		private float GetOsxButtonValue(Rewired.Data.Mapping.HardwareJoystickMap.Platform_OSX_Base.Button source)
		{
			if (source == null)
			{
				return 0f;
			}
			switch (source.sourceType)
			{
			case Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Button:
			{
				// If any listed button is held, this mapped button reads 0 regardless of its own
				// source.
				if (source.ignoreIfButtonsActive)
				{
					for (int i = 0; i < source.ignoreIfButtonsActiveButtons.Length; i++)
					{
						if (ButtonStates[source.ignoreIfButtonsActiveButtons[i]].IsPressed)
						{
							return 0f;
						}
					}
				}
				// A combo needs every listed button held. An empty list gives 0, because flag is
				// never set.
				if (source.requireMultipleButtons)
				{
					bool flag = false;
					for (int j = 0; j < source.requiredButtons.Length; j++)
					{
						if (!ButtonStates[source.requiredButtons[j]].IsPressed)
						{
							return 0f;
						}
						flag = true;
					}
					if (!flag)
					{
						return 0f;
					}
					return 1f;
				}
				int sourceButton = source.sourceButton;
				if (sourceButton < 0 || sourceButton >= ButtonCount || sourceButton >= 128)
				{
					return 0f;
				}
				return ButtonStates[sourceButton].ButtonValue;
			}
			case Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Axis:
			{
				if (source.sourceAxis == Rewired.Platforms.OSXAxis.None)
				{
					return 0f;
				}
				StickState stickState = GetStickState(source.sourceStick);
				if (stickState == null)
				{
					return 0f;
				}
				float num = GetStickAxisValue(stickState, source.sourceAxis, source.sourceOtherAxis);
				// An axis acts as a button once it is past the dead zone and on the chosen side.
				// With dead zone 0.2, a value of -0.5 is pressed for the negative pole and
				// released for the positive pole; a value exactly at the dead zone is released.
				if (Rewired.Utils.MathTools.Abs(num) <= source.axisDeadZone)
				{
					return 0f;
				}
				if (source.sourceAxisPole == Rewired.Pole.Positive)
				{
					if (num < 0f)
					{
						return 0f;
					}
				}
				else if (num > 0f)
				{
					return 0f;
				}
				return 1f;
			}
			case Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Hat:
			{
				StickState stickState = GetStickState(source.sourceStick);
				if (stickState == null)
				{
					return 0f;
				}
				int sourceHat = source.sourceHat;
				if (sourceHat < 0 || sourceHat >= stickState.HatCount)
				{
					return 0f;
				}
				if (sourceHat >= 4)
				{
					return 0f;
				}
				int hatValue = stickState.HatSamples[sourceHat].SampleValue;
				// Directions become indices 0 to 7 running clockwise from Up; GetHatDirectionValue
				// places each index 4500 apart.
				return source.sourceHatDirection switch
				{
					Rewired.Data.Mapping.HatDirection.Up => GetHatDirectionValue(hatValue, 0, source.sourceHatType), 
					Rewired.Data.Mapping.HatDirection.UpRight => GetHatDirectionValue(hatValue, 1, source.sourceHatType), 
					Rewired.Data.Mapping.HatDirection.Right => GetHatDirectionValue(hatValue, 2, source.sourceHatType), 
					Rewired.Data.Mapping.HatDirection.DownRight => GetHatDirectionValue(hatValue, 3, source.sourceHatType), 
					Rewired.Data.Mapping.HatDirection.Down => GetHatDirectionValue(hatValue, 4, source.sourceHatType), 
					Rewired.Data.Mapping.HatDirection.DownLeft => GetHatDirectionValue(hatValue, 5, source.sourceHatType), 
					Rewired.Data.Mapping.HatDirection.Left => GetHatDirectionValue(hatValue, 6, source.sourceHatType), 
					Rewired.Data.Mapping.HatDirection.UpLeft => GetHatDirectionValue(hatValue, 7, source.sourceHatType), 
					_ => 0f, 
				};
			}
			}
			return 0f;
		}

		/// <summary>
		/// Tests whether a hat reading falls inside the window around pointDirection times 4500,
		/// treating 36000 as a full turn. For unknown controllers the helper may first reject the
		/// direction or change the hat type. A 4-way hat needs an exact match, while an 8-way
		/// window reaches 9000 to each side, exclusive.
		/// </summary>
		private float GetHatDirectionValue(int direction, int pointDirection, Rewired.Data.Mapping.HatType sourceHatType)
		{
			if (direction < 0)
			{
				return 0f;
			}
			if (hardwareMap.isUnknownController && !Rewired.Utils.InputTools.HandleForced4WayHatsOnUnknownControllers(pointDirection, ref sourceHatType))
			{
				return 0f;
			}
			int step = 4500;
			int center = step * pointDirection;
			if (sourceHatType == Rewired.Data.Mapping.HatType.Hat4Way && direction != center)
			{
				return 0f;
			}
			int wrapThreshold;
			int tolerance;
			if (sourceHatType != Rewired.Data.Mapping.HatType.Hat4Way)
			{
				wrapThreshold = 27000;
				tolerance = 9000;
			}
			else
			{
				wrapThreshold = 31500;
				tolerance = 4500;
			}
			// Readings near the top of the range wrap below zero for Up only. For example, an
			// 8-way reading of 33750 becomes -2250, inside the window around 0, so Up is active.
			if (pointDirection == 0 && direction > wrapThreshold)
			{
				direction -= 36000;
			}
			// With tolerance 9000 a diagonal reading lights both neighbours, e.g. 4500 counts for
			// both Up and Right. A 4-way hat only gets this far on an exact match.
			if (direction >= center + tolerance)
			{
				return 0f;
			}
			if (direction <= center - tolerance)
			{
				return 0f;
			}
			return 1f;
		}

		/// <summary>
		/// Vertical: readings below 9000 or above 27000 give 1, readings strictly between give -1,
		/// and exactly 9000 or 27000 give 0. Horizontal: readings strictly between 0 and 18000 give
		/// 1, readings above 18000 give -1, and 0 or 18000 give 0. E.g. 4500 gives 1 on both axes,
		/// and 22500 gives -1 on both.
		/// </summary>
		private float HatToAxisValue(int value, Rewired.Data.Mapping.AxisDirection direction)
		{
			if (value < 0)
			{
				return 0f;
			}
			if (direction == Rewired.Data.Mapping.AxisDirection.Vertical)
			{
				if (value > 27000 || value < 9000)
				{
					return 1f;
				}
				if (value < 27000 && value > 9000)
				{
					return -1f;
				}
				return 0f;
			}
			if (value > 0 && value < 18000)
			{
				return 1f;
			}
			if (value > 18000)
			{
				return -1f;
			}
			return 0f;
		}

		/// <summary>
		/// Scales a raw sample by 65536, keeping its sign, and clamps the result to -1..1. E.g.
		/// -32768 gives -0.5 and 100000 gives 1.
		/// </summary>
		private float ToAxisValue(int value)
		{
			if (value == 0)
			{
				return 0f;
			}
			return Rewired.Utils.MathTools.Clamp(Rewired.Utils.MathTools.Abs(value) / 65536f * Rewired.Utils.MathTools.Sign(value), -1f, 1f);
		}

		/// <summary>
		/// Also capped at 4 sticks. Any other index returns null, which every caller turns into 0.
		/// </summary>
		private StickState GetStickState(int index)
		{
			if (index < 0 || index >= StickCount || index >= 4)
			{
				return null;
			}
			return StickStates[index];
		}

		private ButtonState[] CreateButtonStates(int len)
		{
			ButtonState[] array = new ButtonState[len];
			for (int i = 0; i < len; i++)
			{
				array[i] = new ButtonState(Joystick.IsButtonPressureSensitive(i));
			}
			return array;
		}

		/// <summary>
		/// A mapped button is pressure sensitive only when its OSX map element is a single direct
		/// hardware button within range. Combos, axes, hats and non-OSX maps give digital buttons.
		/// The OSX branch reads Buttons_orig[i] for each i below len.
		/// </summary>
		private SimpleButtonState[] CreateSimpleButtonStates(int len)
		{
			SimpleButtonState[] array = new SimpleButtonState[len];
			Rewired.Data.Mapping.HardwareJoystickMap.Platform_OSX_Base platform_OSX_Base = hardwareMap.map as Rewired.Data.Mapping.HardwareJoystickMap.Platform_OSX_Base;
			if ((object)platform_OSX_Base == null)
			{
				for (int i = 0; i < len; i++)
				{
					array[i] = new SimpleButtonState(isPressureSensitive: false);
				}
				return array;
			}
			for (int i = 0; i < len; i++)
			{
				Rewired.Data.Mapping.HardwareJoystickMap.Platform_OSX_Base.Button button = platform_OSX_Base.Buttons_orig[i];
				bool isPressureSensitive = false;
				if (button != null && button.sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Button && !button.requireMultipleButtons && button.sourceButton >= 0 && button.sourceButton < ButtonCount)
				{
					isPressureSensitive = Joystick.IsButtonPressureSensitive(button.sourceButton);
				}
				array[i] = new SimpleButtonState(isPressureSensitive);
			}
			return array;
		}

		/// <summary>
		/// For OSX map axes flagged for calibration, seeds the stick sample with the axis zero
		/// scaled by 65536. E.g. axisZero 0.5 stores 32768, and the axis reads that value until the
		/// first real event arrives.
		/// </summary>
		private void ApplyAxisCalibration()
		{
			if (MappedAxisCount <= 0 || hardwareMap.map.platform != Rewired.InputPlatform.OSXSystem)
			{
				return;
			}
			Rewired.Data.Mapping.HardwareJoystickMap.Platform_OSX_Base.Axis[] axes_orig = ((Rewired.Data.Mapping.HardwareJoystickMap.Platform_OSX_Base)(object)hardwareMap.map).Axes_orig;
			if (axes_orig == null)
			{
				return;
			}
			for (int i = 0; i < axes_orig.Length; i++)
			{
				Rewired.Data.Mapping.HardwareJoystickMap.Platform_OSX_Base.Axis axis = axes_orig[i];
				if (axis.sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Axis && axis.calibrateAxis)
				{
					StickState stickState = GetStickState(axis.sourceStick);
					if (stickState != null)
					{
						float axisZero = axis.axisZero;
						int value = (int)(axisZero * 65536f);
						double realTime = Rewired.ReInput.realTime;
						switch (axis.sourceAxis)
						{
						case Rewired.Platforms.OSXAxis.X:
							stickState.XAxisSample = new AxisSample(value, realTime);
							break;
						case Rewired.Platforms.OSXAxis.Y:
							stickState.YAxisSample = new AxisSample(value, realTime);
							break;
						case Rewired.Platforms.OSXAxis.Other:
							// Auxiliary calibration is skipped when the index is outside the
							// stick's auxiliary axes.
							if (axis.sourceOtherAxis >= 0 && axis.sourceOtherAxis < stickState.AuxiliaryAxisCount)
							{
								stickState.AuxiliaryAxes[axis.sourceOtherAxis] = new AxisSample(value, realTime);
							}
							break;
						}
					}
				}
			}
		}

		/// <summary>
		/// Asks the supplied delegate for a map built from this device's hardware info. When a map
		/// is returned, its axis and button counts replace the device counts in the mapped fields.
		/// On null it logs an error and leaves the device counts in place.
		/// </summary>
		private void LoadHardwareMap()
		{
			hardwareMap = getHardwareJoystickMap(CreateHardwareInfo());
			if (hardwareMap == null)
			{
				Rewired.Logger.LogError("Default hardware map not found!");
				return;
			}
			MappedAxisCount = hardwareMap.axisCount;
			MappedButtonCount = hardwareMap.buttonCount;
		}

		/// <summary>
		/// Copies device identity and the raw hardware counts, not the mapped ones.
		/// </summary>
		private void PopulateInfo(Rewired.BridgedControllerHWInfo b)
		{
			b.inputManagerSource = Joystick.InputSource;
			b.inputSource = b.inputManagerSource;
			b.deviceType = Rewired.ControlDeviceType.Joystick;
			b.hardwareIdentifier = Joystick.HardwareIdentifier;
			b.hardwareAxisCount = AxisCount;
			b.hardwareButtonCount = ButtonCount;
			b.hardwareHatCount = HatCount;
			b.hw_productName = Joystick.ProductName;
			b.hw_productId = Joystick.ProductId;
			b.hw_manufacturer = Joystick.Manufacturer;
			b.hw_serialNumber = Joystick.SerialNumber;
			b.hw_vendorId = Joystick.VendorId;
			b.hw_version = (int)Joystick.Version;
			b.hw_supportsVibration = Joystick.SupportsVibration;
			b.hw_localVibrationMotorCount = ((Joystick != null) ? Joystick.LocalVibrationMotorCount : 0);
		}

		/// <summary>
		/// Adds mapped data on top of the hardware info. sourceJoystick links the bridged
		/// controller back to this wrapper.
		/// </summary>
		private void PopulateInfo(Rewired.BridgedController b)
		{
			PopulateInfo((Rewired.BridgedControllerHWInfo)b);
			b.sourceJoystick = this;
			b.isButtonPressureSensitive = new bool[MappedButtonCount];
			for (int i = 0; i < MappedButtonCount; i++)
			{
				b.isButtonPressureSensitive[i] = SimpleButtonStates[i].IsPressureSensitive;
			}
			b.axisCount = MappedAxisCount;
			b.buttonCount = MappedButtonCount;
			b.gameHardwareMap = hardwareMap.ToGameHardwareControllerMap();
			b.instanceName = Joystick.ProductName;
			b.productName = Joystick.ProductName;
			b.isXInputDevice = false;
			b.unknownControllerHats = CreateUnknownControllerHats();
			b.controllerTypeGuid = HardwareGuid;
			b.controllerExtension = extension;
		}

		/// <summary>
		/// Only unknown controllers get these: 16 hats of 8 consecutive button ids starting at 128,
		/// e.g. hat 2 uses ids 144 to 151.
		/// </summary>
		private Rewired.UnknownControllerHat[] CreateUnknownControllerHats()
		{
			if (!isUnknownController)
			{
				return null;
			}
			Rewired.UnknownControllerHat[] array = new Rewired.UnknownControllerHat[16];
			for (int i = 0; i < 16; i++)
			{
				int firstButton = 128 + i * 8;
				int[] hatButtons = new int[8]
				{
					firstButton,
					firstButton + 1,
					firstButton + 2,
					firstButton + 3,
					firstButton + 4,
					firstButton + 5,
					firstButton + 6,
					firstButton + 7
				};
				Rewired.UnknownControllerHat.HatButtons hatButtons2 = new Rewired.UnknownControllerHat.HatButtons(hatButtons);
				array[i] = new Rewired.UnknownControllerHat(hatButtons2);
			}
			return array;
		}

		/// <summary>
		/// Polls an analog device into the raw arrays. Buttons become 1 or 0 and are written as
		/// non-forced input, so no timestamp is kept.
		/// </summary>
		private void UpdateFromAnalogJoystick()
		{
			AnalogJoystick analogJoystick = Joystick as AnalogJoystick;
			if (analogJoystick == null)
			{
				return;
			}
			for (int i = 0; i < AxisCount; i++)
			{
				RawAxisValues[i] = analogJoystick.GetAxisValue(i);
			}
			for (int i = 0; i < ButtonCount; i++)
			{
				ButtonStates[i].SetButtonPressure(analogJoystick.GetButtonValue(i) ? 1 : 0, 0.0, isForcedInput: false);
			}
			for (int i = 0; i < HatValues.Length; i++)
			{
				HatValues[i] = analogJoystick.GetHatValue(i);
			}
		}

		/// <summary>
		/// Branches on the element's sourceType to read a raw axis, a button or a hat. Each index
		/// is bounded by the device count and by a fixed cap, and any other sourceType gives 0.
		/// </summary>
		private float GetInternalDriverAxisValue(Rewired.Data.Mapping.HardwareJoystickMap.Platform_InternalDriver_Base.Axis source)
		{
			if (((Rewired.Data.Mapping.HardwareJoystickMap.Platform_Custom.Element)source).sourceType == 1)
			{
				int sourceAxis = ((Rewired.Data.Mapping.HardwareJoystickMap.Platform_Custom.Element)source).sourceAxis;
				if (sourceAxis < 0 || sourceAxis >= AxisCount || sourceAxis >= 56)
				{
					return 0f;
				}
				return GetRawAxisValue(sourceAxis);
			}
			if (((Rewired.Data.Mapping.HardwareJoystickMap.Platform_Custom.Element)source).sourceType == 0)
			{
				int sourceButton = ((Rewired.Data.Mapping.HardwareJoystickMap.Platform_Custom.Element)source).sourceButton;
				if (sourceButton < 0 || sourceButton >= ButtonCount || sourceButton >= 256)
				{
					return 0f;
				}
				if (!ButtonStates[sourceButton].IsPressed)
				{
					return 0f;
				}
				// A held button gives +1 for the positive contribution and -1 otherwise.
				if (((Rewired.Data.Mapping.HardwareJoystickMap.Platform_Custom.Axis)source).buttonAxisContribution == Rewired.Pole.Positive)
				{
					return 1f;
				}
				return -1f;
			}
			if (((Rewired.Data.Mapping.HardwareJoystickMap.Platform_Custom.Element)source).sourceType != 2)
			{
				return 0f;
			}
			int sourceHat = source.sourceHat;
			// Only the first 4 hats can be mapped; the reading comes from HatValues, filled by
			// analog polling.
			if (sourceHat < 0 || sourceHat >= HatCount || sourceHat >= 4)
			{
				return 0f;
			}
			int hatValue = HatValues[sourceHat];
			if (hatValue < 0)
			{
				return 0f;
			}
			float value = HatToAxisValue(hatValue, (source.sourceHatDirection == Rewired.Data.Mapping.AxisDirection.Horizontal) ? Rewired.Data.Mapping.AxisDirection.Horizontal : Rewired.Data.Mapping.AxisDirection.Vertical);
			switch (source.sourceHatRange)
			{
			case Rewired.AxisRange.Full:
				break;
			case Rewired.AxisRange.Positive:
				if (value < 0f)
				{
					return 0f;
				}
				break;
			default:
				if (value > 0f)
				{
					return 0f;
				}
				break;
			}
			if (((Rewired.Data.Mapping.HardwareJoystickMap.Platform_Custom.Axis)source).invert)
			{
				value *= -1f;
			}
			return value;
		}

		private float GetRawAxisValue(int index)
		{
			if (index < 0 || index >= AxisCount)
			{
				return 0f;
			}
			return RawAxisValues[index];
		}

		/// <summary>
		/// Button counterpart of GetInternalDriverAxisValue: it reads a button, an axis past its
		/// dead zone on the chosen pole, or a hat direction.
		/// </summary>
		private bool GetInternalDriverButtonValue(Rewired.Data.Mapping.HardwareJoystickMap.Platform_InternalDriver_Base.Button source)
		{
			if (((Rewired.Data.Mapping.HardwareJoystickMap.Platform_Custom.Element)source).sourceType == 0)
			{
				int sourceButton = ((Rewired.Data.Mapping.HardwareJoystickMap.Platform_Custom.Element)source).sourceButton;
				if (sourceButton < 0 || sourceButton >= ButtonCount)
				{
					return false;
				}
				if (sourceButton >= 256)
				{
					return false;
				}
				return ButtonStates[sourceButton].IsPressed;
			}
			if (((Rewired.Data.Mapping.HardwareJoystickMap.Platform_Custom.Element)source).sourceType == 1)
			{
				int sourceAxis = ((Rewired.Data.Mapping.HardwareJoystickMap.Platform_Custom.Element)source).sourceAxis;
				if (sourceAxis < 0 || sourceAxis >= AxisCount || sourceAxis >= 56)
				{
					return false;
				}
				float num = GetRawAxisValue(sourceAxis);
				if (Rewired.Utils.MathTools.Abs(num) <= ((Rewired.Data.Mapping.HardwareJoystickMap.Platform_Custom.Element)source).axisDeadZone)
				{
					return false;
				}
				if (((Rewired.Data.Mapping.HardwareJoystickMap.Platform_Custom.Button)source).sourceAxisPole == Rewired.Pole.Positive)
				{
					if (num < 0f)
					{
						return false;
					}
				}
				else if (num > 0f)
				{
					return false;
				}
				return true;
			}
			if (((Rewired.Data.Mapping.HardwareJoystickMap.Platform_Custom.Element)source).sourceType != 2)
			{
				return false;
			}
			int sourceHat = source.sourceHat;
			if (sourceHat < 0 || sourceHat >= HatCount)
			{
				return false;
			}
			if (sourceHat >= 4)
			{
				return false;
			}
			int hatValue = HatValues[sourceHat];
			return source.sourceHatDirection switch
			{
				Rewired.Data.Mapping.HatDirection.Up => IsHatDirectionActive(hatValue, 0, source.sourceHatType), 
				Rewired.Data.Mapping.HatDirection.UpRight => IsHatDirectionActive(hatValue, 1, source.sourceHatType), 
				Rewired.Data.Mapping.HatDirection.Right => IsHatDirectionActive(hatValue, 2, source.sourceHatType), 
				Rewired.Data.Mapping.HatDirection.DownRight => IsHatDirectionActive(hatValue, 3, source.sourceHatType), 
				Rewired.Data.Mapping.HatDirection.Down => IsHatDirectionActive(hatValue, 4, source.sourceHatType), 
				Rewired.Data.Mapping.HatDirection.DownLeft => IsHatDirectionActive(hatValue, 5, source.sourceHatType), 
				Rewired.Data.Mapping.HatDirection.Left => IsHatDirectionActive(hatValue, 6, source.sourceHatType), 
				Rewired.Data.Mapping.HatDirection.UpLeft => IsHatDirectionActive(hatValue, 7, source.sourceHatType), 
				_ => false, 
			};
		}

		/// <summary>
		/// Same window test as GetHatDirectionValue, but without the unknown-controller adjustment,
		/// returning a bool for the InternalDriver path.
		/// </summary>
		private bool IsHatDirectionActive(int direction, int pointDirection, Rewired.Data.Mapping.HatType sourceHatType)
		{
			if (direction < 0)
			{
				return false;
			}
			int step = 4500;
			int center = step * pointDirection;
			if (sourceHatType == Rewired.Data.Mapping.HatType.Hat4Way && direction != center)
			{
				return false;
			}
			int wrapThreshold;
			int tolerance;
			if (sourceHatType == Rewired.Data.Mapping.HatType.Hat4Way)
			{
				wrapThreshold = 31500;
				tolerance = 4500;
			}
			else
			{
				wrapThreshold = 27000;
				tolerance = 9000;
			}
			if (pointDirection == 0 && direction > wrapThreshold)
			{
				direction -= 36000;
			}
			if (direction >= center + tolerance)
			{
				return false;
			}
			if (direction <= center - tolerance)
			{
				return false;
			}
			return true;
		}

		~ManagedJoystick()
		{
			ReleaseResources(disposing: false);
		}

		public void Dispose()
		{
			ReleaseResources(disposing: true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Only sets disposed, which makes IsActive false; later calls return at once.
		/// </summary>
		protected virtual void ReleaseResources(bool disposing)
		{
			if (disposed)
			{
				return;
			}
			disposed = true;
		}

		/// <summary>
		/// Three-way comparison for List.Sort; equal ids compare as 0.
		/// </summary>
		public static int CompareByInputManagerId(ManagedJoystick lhs, ManagedJoystick rhs)
		{
			if (lhs._inputManagerId < rhs._inputManagerId)
			{
				return -1;
			}
			if (lhs._inputManagerId <= rhs._inputManagerId)
			{
				return 0;
			}
			return 1;
		}

		public static int CompareByHardwareIndex(ManagedJoystick lhs, ManagedJoystick rhs)
		{
			if (lhs.HardwareIndex < rhs.HardwareIndex)
			{
				return -1;
			}
			if (lhs.HardwareIndex <= rhs.HardwareIndex)
			{
				return 0;
			}
			return 1;
		}

		/// <summary>
		/// Threshold of 0.01 on the absolute difference, used to decide whether to wake the system.
		/// </summary>
		private static bool HasChanged(float A, float B)
		{
			return Rewired.Utils.MathTools.Abs(B - A) >= 0.01f;
		}
	}

	/// <summary>
	/// Remembers the ids and identity of each joystick seen, so a device that reconnects can get
	/// its earlier ids back. After each insert or update, at most one record carries that
	/// rewiredId.
	/// </summary>
	private class JoystickRecordStore
	{
		public class JoystickRecord
		{
			public int RewiredId;

			public int InputManagerId;

			public int StickCount;

			public int AxisCount;

			public int ButtonCount;

			public int HatCount;

			public string DeviceName;

			public string Manufacturer;

			public string SerialNumber;

			public int VendorId;

			public int ProductId;

			public long Version;

			public long InstanceId;

			public int HardwareSourceId;

			/// <summary>
			/// An equal rewiredId always matches, and with isForcedInput nothing else can.
			/// Otherwise the counts, hardware source, product name and manufacturer must agree,
			/// along with vendor, product and version at both levels.
			/// </summary>
			public bool MatchesJoystick(ManagedJoystick joystick, MatchLevel matchType, bool isForcedInput)
			{
				if (joystick.rewiredId == RewiredId)
				{
					return true;
				}
				if (isForcedInput)
				{
					return false;
				}
				if (StickCount != joystick.StickCount)
				{
					return false;
				}
				if (ButtonCount != joystick.ButtonCount)
				{
					return false;
				}
				if (AxisCount != joystick.AxisCount)
				{
					return false;
				}
				if (HatCount != joystick.HatCount)
				{
					return false;
				}
				if (HardwareSourceId != joystick.Joystick.HardwareSourceId)
				{
					return false;
				}
				// Full adds the serial number to the Partial checks, so two otherwise identical
				// devices with different serials only match at Partial.
				switch (matchType)
				{
				case MatchLevel.Full:
					if (VendorId != joystick.Joystick.VendorId)
					{
						return false;
					}
					if (ProductId != joystick.Joystick.ProductId)
					{
						return false;
					}
					if (Version != joystick.Joystick.Version)
					{
						return false;
					}
					if (SerialNumber != joystick.Joystick.SerialNumber)
					{
						return false;
					}
					break;
				case MatchLevel.Partial:
					if (VendorId != joystick.Joystick.VendorId)
					{
						return false;
					}
					if (ProductId != joystick.Joystick.ProductId)
					{
						return false;
					}
					if (Version != joystick.Joystick.Version)
					{
						return false;
					}
					break;
				default:
					throw new NotImplementedException();
				}
				if (DeviceName != joystick.Joystick.ProductName)
				{
					return false;
				}
				if (Manufacturer != joystick.Joystick.Manufacturer)
				{
					return false;
				}
				return true;
			}
		}

		public enum MatchLevel
		{
			Full,
			Partial
		}

		/// <summary>
		/// Searched in order by FindRecord, so the earliest matching record wins.
		/// </summary>
		public List<JoystickRecord> records;

		public JoystickRecordStore()
		{
			records = new List<JoystickRecord>();
		}

		/// <summary>
		/// Matches by rewiredId alone, because forced input skips the field checks. It overwrites
		/// that record with the joystick's current ids and identity and drops other records sharing
		/// the id. With no match it adds a new record.
		/// </summary>
		public void UpsertRecord(ManagedJoystick joystick)
		{
			if (joystick == null)
			{
				return;
			}
			int count = records.Count;
			for (int i = 0; i < count; i++)
			{
				if (records[i].MatchesJoystick(joystick, MatchLevel.Full, isForcedInput: true))
				{
					records[i].RewiredId = joystick.rewiredId;
					records[i].InputManagerId = joystick.inputManagerId;
					records[i].StickCount = joystick.StickCount;
					records[i].AxisCount = joystick.AxisCount;
					records[i].ButtonCount = joystick.ButtonCount;
					records[i].HatCount = joystick.HatCount;
					records[i].DeviceName = joystick.Joystick.ProductName;
					records[i].Manufacturer = joystick.Joystick.Manufacturer;
					records[i].SerialNumber = joystick.Joystick.SerialNumber;
					records[i].VendorId = joystick.Joystick.VendorId;
					records[i].ProductId = joystick.Joystick.ProductId;
					records[i].Version = joystick.Joystick.Version;
					records[i].InstanceId = joystick.Joystick.InstanceId;
					records[i].HardwareSourceId = joystick.Joystick.HardwareSourceId;
					RemoveDuplicates(joystick.rewiredId, i);
					return;
				}
			}
			AddRecord(joystick);
		}

		public void AddRecord(ManagedJoystick joystick)
		{
			List<JoystickRecord> list = records;
			JoystickRecord record = new JoystickRecord();
			record.RewiredId = joystick.rewiredId;
			record.InputManagerId = joystick.inputManagerId;
			record.StickCount = joystick.StickCount;
			record.AxisCount = joystick.AxisCount;
			record.ButtonCount = joystick.ButtonCount;
			record.HatCount = joystick.HatCount;
			record.DeviceName = joystick.Joystick.ProductName;
			record.Manufacturer = joystick.Joystick.Manufacturer;
			record.SerialNumber = joystick.Joystick.SerialNumber;
			record.VendorId = joystick.Joystick.VendorId;
			record.ProductId = joystick.Joystick.ProductId;
			record.Version = joystick.Joystick.Version;
			record.InstanceId = joystick.Joystick.InstanceId;
			record.HardwareSourceId = joystick.Joystick.HardwareSourceId;
			list.Add(record);
			RemoveDuplicates(joystick.rewiredId, records.Count - 1);
		}

		/// <summary>
		/// Walks backwards so RemoveAt does not skip entries. Removals above the kept index leave
		/// that index valid, and entries below it are reached only after it has been passed.
		/// </summary>
		private void RemoveDuplicates(int rewiredId, int indexToExclude)
		{
			for (int i = records.Count - 1; i >= 0; i--)
			{
				if (i == indexToExclude)
				{
					continue;
				}
				if (records[i].RewiredId == rewiredId)
				{
					records.RemoveAt(i);
				}
			}
		}
	}

	/// <summary>
	/// One element change from the device manager, pooled so queuing a change does not allocate a
	/// new object each time.
	/// </summary>
	private class QueuedInputEvent
	{
		public HidElement2 Source;

		public int ElementKind;

		public int StickIndex;

		public int ElementIndex;

		public int ElementValue;

		public double Timestamp;

		/// <summary>
		/// Starts with 24 objects; the private constructor forces creation through the pool.
		/// </summary>
		private static Rewired.Utils.Classes.Utility.ObjectPool<QueuedInputEvent> pool = new Rewired.Utils.Classes.Utility.ObjectPool<QueuedInputEvent>(24, () => new QueuedInputEvent(), null);

		private QueuedInputEvent()
		{
		}

		/// <summary>
		/// A pooled object keeps its old field values until they are overwritten here.
		/// </summary>
		public static QueuedInputEvent CreateEvent(HidElement2 source, int elementKind, int stickIndex, int elementIndex, int elementValue, double timestamp)
		{
			QueuedInputEvent queuedEvent = pool.Get();
			queuedEvent.Source = source;
			queuedEvent.ElementKind = elementKind;
			queuedEvent.StickIndex = stickIndex;
			queuedEvent.ElementIndex = elementIndex;
			queuedEvent.ElementValue = elementValue;
			queuedEvent.Timestamp = timestamp;
			return queuedEvent;
		}

		public static void ReturnToPool(QueuedInputEvent dataRecord)
		{
			if (dataRecord == null)
			{
				return;
			}
			pool.Return(dataRecord);
		}
	}

	/// <summary>
	/// The int elementKind from the device callback is cast directly to this enum, so member order
	/// decides meaning.
	/// </summary>
	private enum StickElementKind
	{
		XAxis,
		YAxis,
		AuxiliaryAxis,
		Hat,
		Button
	}

	private Rewired.Data.ConfigVars configVars;

	private HidDeviceManager deviceManager;

	/// <summary>
	/// Count used by the loops over joysticks; RebuildJoysticks sets it together with the list.
	/// </summary>
	private int joystickCount;

	private List<ManagedJoystick> joysticks;

	private JoystickRecordStore recordStore;

	/// <summary>
	/// Set by connect and disconnect notifications; the next Update refreshes before polling.
	/// </summary>
	private bool refreshPending;

	private Action<int, Rewired.ControllerDataUpdater> inputDataUpdateDelegate;

	/// <summary>
	/// Guards eventQueue: device callbacks enqueue under it, while Update drains and the clear
	/// methods empty the queue under it.
	/// </summary>
	private readonly object queueLock = new object();

	private Queue<QueuedInputEvent> eventQueue;

	/// <summary>
	/// False from a device change until the refresh finishes, and before the first refresh; element
	/// changes arriving while false are dropped.
	/// </summary>
	private bool isReady;

	private Rewired.PlatformInputManager primaryManager;

	private Rewired.OSX.SystemSleepHelper sleepHelper;

	private Func<Rewired.BridgedControllerHWInfo, Rewired.HardwareJoystickMap_InputManager> getHardwareJoystickMap;

	private Func<int> getNewJoystickId;

	[Rewired.CustomObfuscation(rename = false)]
	public override int deviceCount => joystickCount;

	[Rewired.CustomObfuscation(rename = false)]
	public override Rewired.PlatformInputManager primaryInputManager => primaryManager;

	[Rewired.CustomObfuscation(rename = false)]
	public override Rewired.Interfaces.IInputSource inputSource => null;

	[Rewired.CustomObfuscation(rename = false)]
	public override Rewired.InputSource inputSourceType => Rewired.InputSource.InputManager;

	/// <summary>
	/// Only stores the delegates and creates the list and the sleep helper; the device manager and
	/// the queue are created in Initialize.
	/// </summary>
	public JoystickInputManager(Rewired.Data.ConfigVars configVars, Func<Rewired.BridgedControllerHWInfo, Rewired.HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager, Func<int> getNewJoystickId)
	{
		this.configVars = configVars;
		getHardwareJoystickMap = getHardwareJoystickMap_InputManager;
		this.getNewJoystickId = getNewJoystickId;
		primaryManager = this;
		inputDataUpdateDelegate = UpdateControllerData;
		joysticks = new List<ManagedJoystick>();
		sleepHelper = new Rewired.OSX.SystemSleepHelper();
	}

	/// <summary>
	/// Creates the state Update depends on and registers the three device callbacks. It also
	/// subscribes to focus changes, which OnDestroy unsubscribes.
	/// </summary>
	[Rewired.CustomObfuscation(rename = false)]
	public override void Initialize()
	{
		recordStore = new JoystickRecordStore();
		eventQueue = new Queue<QueuedInputEvent>(24);
		deviceManager = new HidDeviceManager(true, configVars.GetPlatformVar_useEnhancedDeviceSupport(), OnElementValueChanged, OnDeviceAttached, OnDeviceDetached);
		Rewired.ReInput.ApplicationFocusChangedEvent += OnApplicationFocusChanged;
	}

	/// <summary>
	/// One frame: refresh the device list if needed, poll devices (which may queue changes), select
	/// the button loop, apply queued events, compute mapped values, then clear per-frame flags. The
	/// queue must be drained before UpdateJoysticks so the mapped values include this frame's
	/// events.
	/// </summary>
	[Rewired.CustomObfuscation(rename = false)]
	public override void Update(Rewired.UpdateLoopType currentUpdateLoop)
	{
		if (refreshPending)
		{
			RefreshJoysticks();
		}
		deviceManager.PollDevices();
		for (int i = 0; i < joystickCount; i++)
		{
			ManagedJoystick joystick = joysticks[i];
			if (joystick != null)
			{
				joystick.SetButtonUpdateLoop(currentUpdateLoop);
			}
		}
		ProcessQueuedEvents();
		UpdateJoysticks();
		for (int i = 0; i < joystickCount; i++)
		{
			ManagedJoystick joystick = joysticks[i];
			if (joystick != null)
			{
				joystick.FinishUpdate();
			}
		}
		sleepHelper.Update();
	}

	/// <summary>
	/// Disposes the device manager and the sleep helper once, nulling them so a second call skips
	/// them.
	/// </summary>
	[Rewired.CustomObfuscation(rename = false)]
	public override void OnDestroy()
	{
		if (deviceManager != null)
		{
			deviceManager.Dispose();
			deviceManager = null;
		}
		if (sleepHelper != null)
		{
			sleepHelper.Dispose();
			sleepHelper = null;
		}
		Rewired.ReInput.ApplicationFocusChangedEvent -= OnApplicationFocusChanged;
	}

	[Rewired.CustomObfuscation(rename = false)]
	public override Action<int, Rewired.ControllerDataUpdater> GetInputDataUpdateDelegate()
	{
		return inputDataUpdateDelegate;
	}

	/// <summary>
	/// Linear search by inputManagerId. An unknown id logs an error and leaves data untouched.
	/// </summary>
	[Rewired.CustomObfuscation(rename = false)]
	public override void UpdateControllerData(int inputManagerId, Rewired.ControllerDataUpdater data)
	{
		for (int i = 0; i < joystickCount; i++)
		{
			if (joysticks[i].inputManagerId == inputManagerId)
			{
				joysticks[i].FillData(data);
				return;
			}
		}
		Rewired.Logger.LogError($"Invalid joystick Id {inputManagerId}!");
	}

	/// <summary>
	/// Defers the rebuild to the next Update and stops element changes from being queued until
	/// then.
	/// </summary>
	[Rewired.CustomObfuscation(rename = false)]
	public override void SystemDeviceConnected()
	{
		refreshPending = true;
		isReady = false;
		if (this._SystemDeviceConnectedEvent != null)
		{
			_SystemDeviceConnectedEvent();
		}
	}

	[Rewired.CustomObfuscation(rename = false)]
	public override void SystemDeviceDisconnected()
	{
		refreshPending = true;
		isReady = false;
		if (this._SystemDeviceDisconnectedEvent != null)
		{
			_SystemDeviceDisconnectedEvent();
		}
	}

	[Rewired.CustomObfuscation(rename = false)]
	public override void SetUnityJoystickId(int joystickId, int unityJoystickId)
	{
	}

	[Rewired.CustomObfuscation(rename = false)]
	public override Rewired.Interfaces.IUnifiedMouseSource GetUnifiedMouseSource()
	{
		return null;
	}

	[Rewired.CustomObfuscation(rename = false)]
	public override Rewired.Interfaces.IUnifiedKeyboardSource GetUnifiedKeyboardSource()
	{
		return null;
	}

	/// <summary>
	/// Replaces the wrapper list with one wrapper per connected device. Inactive old wrappers are
	/// taken out of the old list and reported as disconnected. The remaining old wrappers lend ids
	/// and state through AssignJoystickIds, and then Matches on both sides decides which other
	/// connect and disconnect events fire, with disconnects first.
	/// </summary>
	private void RebuildJoysticks(List<Device> connectedJoysticks)
	{
		List<ManagedJoystick> previousJoysticks = joysticks;
		int previousCount = joystickCount;
		joysticks = new List<ManagedJoystick>();
		joystickCount = connectedJoysticks.Count;
		List<ManagedJoystick> inactiveJoysticks = new List<ManagedJoystick>();
		// Walks backwards because entries are removed from previousJoysticks during the loop.
		for (int i = previousCount - 1; i >= 0; i--)
		{
			if (previousJoysticks[i] == null || previousJoysticks[i].IsActive)
			{
				continue;
			}
			inactiveJoysticks.Add(previousJoysticks[i]);
			previousJoysticks.RemoveAt(i);
		}
		// Recounted after the removals, so the later loops cover only active old wrappers.
		previousCount = ((previousJoysticks != null) ? previousJoysticks.Count : 0);
		for (int i = 0; i < joystickCount; i++)
		{
			// HardwareIndex is the position in the device list, and the sleep helper's HadInput
			// becomes the wake delegate.
			ManagedJoystick item = new ManagedJoystick(connectedJoysticks[i], i, getHardwareJoystickMap, sleepHelper.HadInput);
			joysticks.Add(item);
		}
		// This also sorts joysticks by inputManagerId, so later loops and events see id order, not
		// device order.
		AssignJoystickIds(previousCount, joystickCount, previousJoysticks, joysticks);
		for (int i = 0; i < joystickCount; i++)
		{
			if (this._UpdateControllerInfoEvent != null)
			{
				this._UpdateControllerInfoEvent(new Rewired.UpdateControllerInfoEventArgs(joysticks[i]));
			}
		}
		List<ManagedJoystick> connected = new List<ManagedJoystick>();
		List<ManagedJoystick> disconnected = new List<ManagedJoystick>();
		disconnected.AddRange(inactiveJoysticks);
		// A new wrapper whose device matches no old one counts as connected. Below, an old wrapper
		// matching no new device counts as disconnected.
		for (int i = 0; i < joystickCount; i++)
		{
			bool found = false;
			for (int j = 0; j < previousCount; j++)
			{
				if (joysticks[i].Joystick.Matches(previousJoysticks[j].Joystick, true))
				{
					found = true;
					break;
				}
			}
			if (!found)
			{
				connected.Add(joysticks[i]);
			}
		}
		for (int i = 0; i < previousCount; i++)
		{
			bool found = false;
			for (int j = 0; j < joystickCount; j++)
			{
				if (previousJoysticks[i].Joystick.Matches(joysticks[j].Joystick, true))
				{
					found = true;
					break;
				}
			}
			if (!found)
			{
				disconnected.Add(previousJoysticks[i]);
			}
		}
		for (int i = 0; i < disconnected.Count; i++)
		{
			RaiseConnectionEvent(disconnected[i], connected: false);
		}
		for (int i = 0; i < connected.Count; i++)
		{
			RaiseConnectionEvent(connected[i], connected: true);
		}
		isReady = true;
	}

	/// <summary>
	/// Drains the whole queue under the lock. Each event goes to the wrapper whose device is its
	/// source by reference; events for no current wrapper are dropped. Every dequeued event returns
	/// to the pool.
	/// </summary>
	private void ProcessQueuedEvents()
	{
		object obj = queueLock;
		Monitor.Enter(obj);
		try
		{
			while (eventQueue.Count > 0)
			{
				QueuedInputEvent queuedEvent = eventQueue.Dequeue();
				for (int i = 0; i < joystickCount; i++)
				{
					if ((object)joysticks[i].Joystick == queuedEvent.Source)
					{
						joysticks[i].SetStickElement((StickElementKind)queuedEvent.ElementKind, queuedEvent.StickIndex, queuedEvent.ElementIndex, queuedEvent.ElementValue, queuedEvent.Timestamp);
						break;
					}
				}
				QueuedInputEvent.ReturnToPool(queuedEvent);
			}
		}
		finally
		{
			Monitor.Exit(obj);
		}
	}

	private void UpdateJoysticks()
	{
		for (int i = 0; i < joystickCount; i++)
		{
			if (joysticks[i] != null)
			{
				joysticks[i].Update();
			}
		}
	}

	/// <summary>
	/// Refreshes the device manager's list, then copies it into a new List so this snapshot is a
	/// separate collection.
	/// </summary>
	private List<Device> GetConnectedDevices()
	{
		deviceManager.RefreshAndGetCount();
		return new List<Device>(deviceManager.GetDevices());
	}

	/// <summary>
	/// Assigns ids to each new wrapper in passes, each touching only wrappers whose inputManagerId
	/// is still negative. The passes are: match old wrappers at Full and then Partial (only when
	/// both lists are non-empty), match stored records at Full and then Partial, and finally take
	/// the smallest free inputManagerId with a fresh rewiredId and store a record. The list ends
	/// sorted by inputManagerId.
	/// </summary>
	private void AssignJoystickIds(int numOldJoysticks, int numNewJoysticks, List<ManagedJoystick> oldJoysticks, List<ManagedJoystick> newJoysticks)
	{
		if (numNewJoysticks > 0)
		{
			newJoysticks.Sort(ManagedJoystick.CompareByHardwareIndex);
		}
		if (numOldJoysticks > 0 && numNewJoysticks > 0)
		{
			MatchPreviousJoysticks(numNewJoysticks, newJoysticks, numOldJoysticks, oldJoysticks, JoystickRecordStore.MatchLevel.Full);
			MatchPreviousJoysticks(numNewJoysticks, newJoysticks, numOldJoysticks, oldJoysticks, JoystickRecordStore.MatchLevel.Partial);
		}
		AssignIdsFromRecords(numNewJoysticks, newJoysticks, JoystickRecordStore.MatchLevel.Full);
		AssignIdsFromRecords(numNewJoysticks, newJoysticks, JoystickRecordStore.MatchLevel.Partial);
		for (int i = 0; i < numNewJoysticks; i++)
		{
			ManagedJoystick joystick = newJoysticks[i];
			if (joystick != null && joystick.inputManagerId < 0)
			{
				joystick.inputManagerId = GetFreeInputManagerId(newJoysticks);
				joystick.rewiredId = getNewJoystickId();
				recordStore.AddRecord(joystick);
			}
		}
		newJoysticks.Sort(ManagedJoystick.CompareByInputManagerId);
	}

	private bool IsInputManagerIdFree(List<ManagedJoystick> joysticks, int inputManagerId)
	{
		int count = joysticks.Count;
		for (int i = 0; i < count; i++)
		{
			if (joysticks[i] != null && joysticks[i].inputManagerId == inputManagerId)
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Smallest non-negative id that no wrapper in the list uses, e.g. ids 0, 1 and 3 give 2.
	/// </summary>
	private int GetFreeInputManagerId(List<ManagedJoystick> joysticks)
	{
		int candidate = 0;
		int count = joysticks.Count;
		while (true)
		{
			bool flag = true;
			for (int i = 0; i < count; i++)
			{
				if (joysticks[i] != null && joysticks[i].inputManagerId == candidate)
				{
					flag = false;
					break;
				}
			}
			if (flag)
			{
				return candidate;
			}
			candidate++;
		}
	}

	/// <summary>
	/// Once a rewiredId sits in the new list, neither an old wrapper nor a record carrying it can
	/// be claimed again.
	/// </summary>
	private bool ContainsRewiredId(List<ManagedJoystick> joysticks, int rewiredId)
	{
		if (joysticks == null)
		{
			return false;
		}
		for (int i = 0; i < joysticks.Count; i++)
		{
			if (joysticks[i].rewiredId == rewiredId)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// For each unassigned new wrapper, copies ids and state from an old wrapper that matches and
	/// whose rewiredId is not yet taken, then updates the record store. Full passes isForcedInput
	/// true to the device match; Partial passes false.
	/// </summary>
	private void MatchPreviousJoysticks(int numJoystickIds, List<ManagedJoystick> joystickIds, int numValuesToSearch, List<ManagedJoystick> valuesToSearch, JoystickRecordStore.MatchLevel matchType)
	{
		int minScore = ((matchType == JoystickRecordStore.MatchLevel.Full) ? 2 : 1);
		bool isForcedInput = matchType == JoystickRecordStore.MatchLevel.Full;
		for (int i = 0; i < numJoystickIds; i++)
		{
			ManagedJoystick joystick = joystickIds[i];
			if (joystick == null || joystick.inputManagerId >= 0)
			{
				continue;
			}
			for (int j = 0; j < numValuesToSearch; j++)
			{
				ManagedJoystick previous = valuesToSearch[j];
				if (previous != null && !ContainsRewiredId(joystickIds, previous.rewiredId) && joystick.ComputeMatchScore(previous, isForcedInput) >= minScore)
				{
					joystick.CopyStateFrom(previous);
					recordStore.UpsertRecord(joystick);
				}
			}
		}
	}

	/// <summary>
	/// Restores ids from a stored record. If the record's inputManagerId is already used by another
	/// wrapper, a free one is chosen and written back into the record.
	/// </summary>
	private void AssignIdsFromRecords(int numJoystickIds, List<ManagedJoystick> joystickIds, JoystickRecordStore.MatchLevel matchType)
	{
		for (int i = 0; i < numJoystickIds; i++)
		{
			ManagedJoystick joystick = joystickIds[i];
			if (joystick == null || joystick.inputManagerId >= 0)
			{
				continue;
			}
			JoystickRecordStore.JoystickRecord record = FindRecord(joystick, joystickIds, matchType);
			if (record == null)
			{
				// The first wrapper with no matching record ends this pass, leaving the wrappers
				// after it to later passes or to a fresh id.
				return;
			}
			int inputManagerId = record.InputManagerId;
			// A record without a valid inputManagerId is skipped, leaving this wrapper for later
			// passes.
			if (inputManagerId < 0)
			{
				continue;
			}
			if (!IsInputManagerIdFree(joystickIds, inputManagerId))
			{
				inputManagerId = GetFreeInputManagerId(joystickIds);
				record.InputManagerId = inputManagerId;
			}
			joystick.inputManagerId = inputManagerId;
			joystick.rewiredId = record.RewiredId;
			recordStore.UpsertRecord(joystick);
		}
	}

	/// <summary>
	/// Returns the first record with a valid id that matches at the given level and whose rewiredId
	/// no wrapper holds yet. isForcedInput false lets the field comparison run.
	/// </summary>
	private JoystickRecordStore.JoystickRecord FindRecord(ManagedJoystick joystick, List<ManagedJoystick> joystickIds, JoystickRecordStore.MatchLevel matchType)
	{
		List<JoystickRecordStore.JoystickRecord> records = recordStore.records;
		for (int i = 0; i < records.Count; i++)
		{
			if (records[i].InputManagerId >= 0 && records[i].MatchesJoystick(joystick, matchType, isForcedInput: false) && !ContainsRewiredId(joystickIds, records[i].RewiredId))
			{
				return records[i];
			}
		}
		return null;
	}

	/// <summary>
	/// Rebuilds only when the device set changed; in either case it clears the pending flag and
	/// lets element changes queue again.
	/// </summary>
	private void RefreshJoysticks()
	{
		List<Device> list = GetConnectedDevices();
		if (NeedsRebuild(list))
		{
			RebuildJoysticks(list);
		}
		refreshPending = false;
		isReady = true;
	}

	/// <summary>
	/// True if any wrapper went inactive, any connected device has no wrapper, or any wrapper has
	/// no connected device. Matching uses Matches with true in both directions.
	/// </summary>
	private bool NeedsRebuild(List<Device> rawJoysticks)
	{
		for (int i = 0; i < joystickCount; i++)
		{
			if (joysticks[i] != null && !joysticks[i].IsActive)
			{
				return true;
			}
		}
		int count = rawJoysticks.Count;
		for (int i = 0; i < count; i++)
		{
			bool found = false;
			for (int j = 0; j < joystickCount; j++)
			{
				if (rawJoysticks[i].Matches(joysticks[j].Joystick, true))
				{
					found = true;
					break;
				}
			}
			if (!found)
			{
				return true;
			}
		}
		for (int i = 0; i < joystickCount; i++)
		{
			if (joysticks[i] == null)
			{
				continue;
			}
			bool found = false;
			for (int j = 0; j < count; j++)
			{
				if (joysticks[i].Joystick.Matches(rawJoysticks[j], true))
				{
					found = true;
					break;
				}
			}
			if (!found)
			{
				return true;
			}
		}
		return false;
	}

	private void RaiseConnectionEvent(ManagedJoystick joystick, bool connected)
	{
		if (connected)
		{
			if (this._DeviceConnectedEvent != null)
			{
				_DeviceConnectedEvent(joystick.ToBridgedController());
			}
		}
		else if (this._DeviceDisconnectedEvent != null)
		{
			_DeviceDisconnectedEvent(joystick.ToControllerDisconnectedEventArgs());
		}
	}

	/// <summary>
	/// Device manager callback. It timestamps the change with ReInput.realTime and queues it.
	/// Changes are dropped while not ready, or when the app does not run in background and joystick
	/// input is not allowed.
	/// </summary>
	private void OnElementValueChanged(HidElement2 joystick, int elementKind, int stickIndex, int elementIndex, int value)
	{
		if (!isReady || joystick == null)
		{
			return;
		}
		if (!Rewired.ReInput.applicationRunInBackground && !Rewired.ReInput.IsInputAllowed(Rewired.ControllerType.Joystick))
		{
			return;
		}
		object obj = queueLock;
		Monitor.Enter(obj);
		try
		{
			eventQueue.Enqueue(QueuedInputEvent.CreateEvent(joystick, elementKind, stickIndex, elementIndex, value, Rewired.ReInput.realTime));
		}
		finally
		{
			Monitor.Exit(obj);
		}
	}

	/// <summary>
	/// Clears queued changes first, so events from the old device set are not applied after the
	/// rebuild.
	/// </summary>
	private void OnDeviceAttached()
	{
		ClearEventQueue();
		SystemDeviceConnected();
	}

	private void OnDeviceDetached()
	{
		ClearEventQueue();
		SystemDeviceDisconnected();
	}

	private void ClearEventQueue()
	{
		object obj = queueLock;
		Monitor.Enter(obj);
		try
		{
			while (eventQueue.Count > 0)
			{
				QueuedInputEvent.ReturnToPool(eventQueue.Dequeue());
			}
		}
		finally
		{
			Monitor.Exit(obj);
		}
	}

	/// <summary>
	/// On focus loss, with no background input and joystick input not allowed, discards queued
	/// events. The nested lock taken in ClearEventQueue succeeds because Monitor locks are
	/// reentrant on the same thread.
	/// </summary>
	private void OnApplicationFocusChanged(bool focus)
	{
		if (!focus && !Rewired.ReInput.applicationRunInBackground && !Rewired.ReInput.IsInputAllowed(Rewired.ControllerType.Joystick))
		{
			object obj = queueLock;
			Monitor.Enter(obj);
			try
			{
				ClearEventQueue();
			}
			finally
			{
				Monitor.Exit(obj);
			}
		}
	}
}
