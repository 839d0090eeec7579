// Stand-in for the host input system's core assembly: hardware maps and the map provider (namespaces Rewired.Data, Rewired.Data.Mapping).
using System;
using System.Collections.Generic;
using Rewired.Data.Mapping;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;

namespace Rewired.Data
{
    public class HardwareMapIdentifier
    {
        public Guid guid;
    }

    public class DeviceLocalizationInfo
    {
        public readonly List<string> parentKeys = new List<string>();
        public string additionalIdentifyingInformation;

        public void InsertParentKey(int index, string key)
        {
            parentKeys.Insert(index, key);
        }
    }

    /// <summary>The map data handed to the host with a connected controller.</summary>
    public class HardwareControllerMap_Game
    {
        public readonly string controllerName;
        public readonly Guid controllerGuid;
        public readonly int axisCount;
        public readonly int buttonCount;

        public HardwareControllerMap_Game(string controllerName, Guid controllerGuid, int axisCount, int buttonCount)
        {
            this.controllerName = controllerName;
            this.controllerGuid = controllerGuid;
            this.axisCount = axisCount;
            this.buttonCount = buttonCount;
        }
    }

    /// <summary>A hardware map as an input manager uses it: the mapped element counts and the platform map.</summary>
    public class HardwareJoystickMap_InputManager
    {
        public readonly HardwareMapIdentifier hardwareMapIdentifier = new HardwareMapIdentifier();
        public string controllerName;
        public int axisCount;
        public int buttonCount;
        public HardwareJoystickMap.Platform map;
        public bool isUnknownController;
        public bool useSystemName;
        public readonly DeviceLocalizationInfo deviceLocalizationInfo = new DeviceLocalizationInfo();

        public HardwareControllerMap_Game ToGameHardwareControllerMap()
        {
            return new HardwareControllerMap_Game(controllerName, hardwareMapIdentifier.guid, axisCount, buttonCount);
        }
    }
}

namespace Rewired.Data.Mapping
{
    public enum HardwareElementSourceType
    {
        Button = 0,
        Axis = 1
    }

    public enum HardwareElementSourceTypeWithHat
    {
        Button = 0,
        Axis = 1,
        Hat = 2
    }

    /// <summary>Axis1 is a stick's X axis, Axis2 its Y axis, Axis3 one of its other axes.</summary>
    public enum OSXAxis
    {
        None,
        Axis1,
        Axis2,
        Axis3
    }

    public class HardwareButtonInfo
    {
        public bool isPressureSensitive;
    }

    /// <summary>A calculation fed with source values (AddData) and run by Process.</summary>
    public abstract class CustomCalculation
    {
        protected readonly List<float> data = new List<float>();

        public abstract TypeWrapper.DataType ResultType { get; }

        public TypeWrapper Result { get; protected set; }

        public void AddData(float value)
        {
            data.Add(value);
        }

        /// <summary>Computes Result from the data added since the last call and clears the data.</summary>
        public bool Process()
        {
            bool result = Calculate(data);
            data.Clear();
            return result;
        }

        protected abstract bool Calculate(List<float> values);
    }

    public class HardwareJoystickMap
    {
        public abstract class Platform
        {
            public InputPlatform platform;
        }

        public class Platform_OSX_Base : Platform
        {
            public Axis[] Axes_orig;
            public Button[] Buttons_orig;

            public Platform_OSX_Base()
            {
                platform = InputPlatform.OSX;
            }

            public class Axis
            {
                public HardwareElementSourceTypeWithHat sourceType;
                public int sourceStick;
                public OSXAxis sourceAxis;
                public int sourceOtherAxis;
                public int sourceButton;
                public Pole buttonAxisContribution;
                public int sourceHat;
                public AxisDirection sourceHatDirection;
                public AxisRange sourceHatRange;
                public bool invert;
                public bool calibrateAxis;
                public float axisZero;
            }

            public class Button
            {
                public HardwareElementSourceTypeWithHat sourceType;
                public int sourceButton;
                public bool ignoreIfButtonsActive;
                public int[] ignoreIfButtonsActiveButtons;
                public bool requireMultipleButtons;
                public int[] requiredButtons;
                public int sourceStick;
                public OSXAxis sourceAxis;
                public int sourceOtherAxis;
                public float axisDeadZone;
                public Pole sourceAxisPole;
                public int sourceHat;
                public HatDirection sourceHatDirection;
                public HatType sourceHatType;
            }
        }

        /// <summary>Element sources: sourceType 0 is a button, 1 an axis, 2 a hat.</summary>
        public class Platform_InternalDriver_Base : Platform
        {
            public Axis[] Axes_orig;
            public Button[] Buttons_orig;

            public Platform_InternalDriver_Base()
            {
                platform = InputPlatform.InternalDriver;
            }

            public class Axis
            {
                public int sourceType;
                public int sourceAxis;
                public int sourceButton;
                public Pole buttonAxisContribution;
                public int sourceHat;
                public AxisDirection sourceHatDirection;
                public AxisRange sourceHatRange;
                public bool invert;
            }

            public class Button
            {
                public int sourceType;
                public int sourceButton;
                public int sourceAxis;
                public float axisDeadZone;
                public Pole sourceAxisPole;
                public int sourceHat;
                public HatDirection sourceHatDirection;
                public HatType sourceHatType;
            }
        }

        public abstract class Platform_Custom : Platform
        {
            public class CustomCalculationSourceData
            {
                public int sourceType;
                public int sourceButton;
                public int sourceAxis;
                public int sourceOtherAxis;
                public AxisRange sourceAxisRange;
                public AxisCalibrationType axisCalibrationType;
                public float axisZero;
                public float axisMin;
                public float axisMax;
                public float axisDeadZone;
                public bool invert;
            }
        }

        /// <summary>Element sources are GameController element identifiers; sourceType 100 is a custom calculation.</summary>
        public class Platform_AppleGCController_Base : Platform_Custom
        {
            public Axis[] Axes_orig;
            public Button[] Buttons_orig;
            public CompoundElement[] CompoundElements_orig;

            public Platform_AppleGCController_Base()
            {
                platform = InputPlatform.AppleGCController;
            }

            /// <summary>Same members and order as the plug-in's native element identifiers.</summary>
            public enum AppleGCControllerElementIdentifier
            {
                None,
                A,
                B,
                X,
                Y,
                LeftShoulder,
                RightShoulder,
                Menu,
                Options,
                Home,
                LeftStickButton,
                RightStickButton,
                DPadUp,
                DPadRight,
                DPadDown,
                DPadLeft,
                LeftStickX,
                LeftStickY,
                RightStickX,
                RightStickY,
                LeftTrigger,
                RightTrigger,
                DPadVertical,
                DPadHorizontal,
                TouchpadButton,
                Paddle1,
                Paddle2,
                Paddle3,
                Paddle4,
                IndexedButton,
                IndexedAxis,
                IndexedStick,
                IndexedDPad,
                LeftStick,
                RightStick,
                DPad
            }

            public class Axis
            {
                public int sourceType;
                public AppleGCControllerElementIdentifier sourceElementId;
                public int sourceAxis;
                public int sourceButton;
                public Pole buttonAxisContribution;
                public CustomCalculation customCalculation;
                public CustomCalculationSourceData[] customCalculationSourceData;
            }

            public class Button
            {
                public int sourceType;
                public AppleGCControllerElementIdentifier sourceElementId;
                public HardwareButtonInfo buttonInfo = new HardwareButtonInfo();
                public int sourceButton;
                public int sourceAxis;
                public bool ignoreIfButtonsActive;
                public bool requireMultipleButtons;
                public float axisDeadZone;
                public Pole sourceAxisPole;
                public CustomCalculation customCalculation;
                public CustomCalculationSourceData[] customCalculationSourceData;
            }

            public class CompoundElement
            {
                public AppleGCControllerElementIdentifier sourceElementId;
                public int sourceElementIndex;
            }
        }
    }

    /// <summary>
    /// Builds a map from a device's element counts. Every hardware axis becomes a mapped axis and
    /// every hardware button a mapped button, in order; each hat adds four buttons (Up, Right,
    /// Down, Left). HID devices are read from their first stick (collection): hardware axis 0 is
    /// its X axis, 1 its Y axis, the rest its other axes. Devices read through a custom HID
    /// driver (source HID) get an internal-driver map; GameController pads (manager source 29)
    /// get indexed element sources. The map guid is a hash of the hardware identifier.
    /// </summary>
    internal static class HardwareMapBuilder
    {
        private static readonly HatDirection[] hatButtonDirections = { HatDirection.Up, HatDirection.Right, HatDirection.Down, HatDirection.Left };

        public static HardwareJoystickMap_InputManager Build(BridgedControllerHWInfo info)
        {
            HardwareJoystickMap_InputManager result = new HardwareJoystickMap_InputManager();
            result.hardwareMapIdentifier.guid = MiscTools.CreateGuidHashSHA256(info.hardwareIdentifier ?? string.Empty);
            result.controllerName = string.IsNullOrEmpty(info.hw_productName) ? "Unknown Controller" : info.hw_productName;
            int hatButtonCount = info.hardwareHatCount * hatButtonDirections.Length;
            if (info.inputManagerSource == InputSource.AppleGCController)
            {
                result.map = BuildAppleGCController(info.hardwareAxisCount, info.hardwareButtonCount);
                hatButtonCount = 0;
            }
            else if (info.inputSource == InputSource.HID)
            {
                result.map = BuildInternalDriver(info.hardwareAxisCount, info.hardwareButtonCount, info.hardwareHatCount);
            }
            else
            {
                result.map = BuildOSX(info.hardwareAxisCount, info.hardwareButtonCount, info.hardwareHatCount);
            }
            result.axisCount = info.hardwareAxisCount;
            result.buttonCount = info.hardwareButtonCount + hatButtonCount;
            return result;
        }

        private static HardwareJoystickMap.Platform_OSX_Base BuildOSX(int axisCount, int buttonCount, int hatCount)
        {
            HardwareJoystickMap.Platform_OSX_Base map = new HardwareJoystickMap.Platform_OSX_Base();
            map.Axes_orig = new HardwareJoystickMap.Platform_OSX_Base.Axis[axisCount];
            for (int i = 0; i < axisCount; i++)
            {
                HardwareJoystickMap.Platform_OSX_Base.Axis axis = new HardwareJoystickMap.Platform_OSX_Base.Axis();
                axis.sourceType = HardwareElementSourceTypeWithHat.Axis;
                axis.sourceStick = 0;
                axis.sourceAxis = i == 0 ? OSXAxis.Axis1 : (i == 1 ? OSXAxis.Axis2 : OSXAxis.Axis3);
                axis.sourceOtherAxis = i - 2;
                map.Axes_orig[i] = axis;
            }
            map.Buttons_orig = new HardwareJoystickMap.Platform_OSX_Base.Button[buttonCount + hatCount * hatButtonDirections.Length];
            for (int i = 0; i < buttonCount; i++)
            {
                HardwareJoystickMap.Platform_OSX_Base.Button button = new HardwareJoystickMap.Platform_OSX_Base.Button();
                button.sourceType = HardwareElementSourceTypeWithHat.Button;
                button.sourceButton = i;
                map.Buttons_orig[i] = button;
            }
            for (int h = 0; h < hatCount; h++)
            {
                for (int d = 0; d < hatButtonDirections.Length; d++)
                {
                    HardwareJoystickMap.Platform_OSX_Base.Button button = new HardwareJoystickMap.Platform_OSX_Base.Button();
                    button.sourceType = HardwareElementSourceTypeWithHat.Hat;
                    button.sourceStick = 0;
                    button.sourceHat = h;
                    button.sourceHatDirection = hatButtonDirections[d];
                    button.sourceHatType = HatType.Hat_8_Way;
                    map.Buttons_orig[buttonCount + h * hatButtonDirections.Length + d] = button;
                }
            }
            return map;
        }

        private static HardwareJoystickMap.Platform_InternalDriver_Base BuildInternalDriver(int axisCount, int buttonCount, int hatCount)
        {
            HardwareJoystickMap.Platform_InternalDriver_Base map = new HardwareJoystickMap.Platform_InternalDriver_Base();
            map.Axes_orig = new HardwareJoystickMap.Platform_InternalDriver_Base.Axis[axisCount];
            for (int i = 0; i < axisCount; i++)
            {
                HardwareJoystickMap.Platform_InternalDriver_Base.Axis axis = new HardwareJoystickMap.Platform_InternalDriver_Base.Axis();
                axis.sourceType = (int)HardwareElementSourceTypeWithHat.Axis;
                axis.sourceAxis = i;
                map.Axes_orig[i] = axis;
            }
            map.Buttons_orig = new HardwareJoystickMap.Platform_InternalDriver_Base.Button[buttonCount + hatCount * hatButtonDirections.Length];
            for (int i = 0; i < buttonCount; i++)
            {
                HardwareJoystickMap.Platform_InternalDriver_Base.Button button = new HardwareJoystickMap.Platform_InternalDriver_Base.Button();
                button.sourceType = (int)HardwareElementSourceTypeWithHat.Button;
                button.sourceButton = i;
                map.Buttons_orig[i] = button;
            }
            for (int h = 0; h < hatCount; h++)
            {
                for (int d = 0; d < hatButtonDirections.Length; d++)
                {
                    HardwareJoystickMap.Platform_InternalDriver_Base.Button button = new HardwareJoystickMap.Platform_InternalDriver_Base.Button();
                    button.sourceType = (int)HardwareElementSourceTypeWithHat.Hat;
                    button.sourceHat = h;
                    button.sourceHatDirection = hatButtonDirections[d];
                    button.sourceHatType = HatType.Hat_8_Way;
                    map.Buttons_orig[buttonCount + h * hatButtonDirections.Length + d] = button;
                }
            }
            return map;
        }

        private static HardwareJoystickMap.Platform_AppleGCController_Base BuildAppleGCController(int axisCount, int buttonCount)
        {
            HardwareJoystickMap.Platform_AppleGCController_Base map = new HardwareJoystickMap.Platform_AppleGCController_Base();
            map.Axes_orig = new HardwareJoystickMap.Platform_AppleGCController_Base.Axis[axisCount];
            for (int i = 0; i < axisCount; i++)
            {
                HardwareJoystickMap.Platform_AppleGCController_Base.Axis axis = new HardwareJoystickMap.Platform_AppleGCController_Base.Axis();
                axis.sourceType = (int)HardwareElementSourceType.Axis;
                axis.sourceElementId = HardwareJoystickMap.Platform_AppleGCController_Base.AppleGCControllerElementIdentifier.IndexedAxis;
                axis.sourceAxis = i;
                map.Axes_orig[i] = axis;
            }
            map.Buttons_orig = new HardwareJoystickMap.Platform_AppleGCController_Base.Button[buttonCount];
            for (int i = 0; i < buttonCount; i++)
            {
                HardwareJoystickMap.Platform_AppleGCController_Base.Button button = new HardwareJoystickMap.Platform_AppleGCController_Base.Button();
                button.sourceType = (int)HardwareElementSourceType.Button;
                button.sourceElementId = HardwareJoystickMap.Platform_AppleGCController_Base.AppleGCControllerElementIdentifier.IndexedButton;
                button.sourceButton = i;
                map.Buttons_orig[i] = button;
            }
            map.CompoundElements_orig = new HardwareJoystickMap.Platform_AppleGCController_Base.CompoundElement[0];
            return map;
        }
    }
}
