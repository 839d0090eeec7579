// Stand-in for the host input system's core assembly: namespace Rewired (runtime, controllers, players, bridged device records).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Rewired.Config;
using Rewired.Data;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.Platforms;
using UnityEngine;

[assembly: InternalsVisibleTo("MacInput")]
[assembly: InternalsVisibleTo("MacInput.Tests")]
[assembly: InternalsVisibleTo("MacInput.Example")]

namespace Rewired
{
    /// <summary>Marks members whose names must survive renaming; carries no behaviour.</summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = false)]
    public sealed class CustomObfuscationAttribute : Attribute
    {
        public bool rename = true;
    }

    /// <summary>Marks classes whose member names must survive renaming; carries no behaviour.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface | AttributeTargets.Enum, AllowMultiple = false, Inherited = false)]
    public sealed class CustomClassObfuscationAttribute : Attribute
    {
        public bool renamePrivateMembers = true;
        public bool renamePubIntMembers = true;
    }

    /// <summary>
    /// Input sources. The numbers are the ones the plug-in writes: 29 for the GameController
    /// source (all three names), 3 for the OSX HID source and the HID input manager, 49 for a
    /// HID device read through a custom driver.
    /// </summary>
    public enum InputSource
    {
        Unity = 0,
        Joystick = 3,
        OSX = 3,
        OSX_GC = 29,
        AppleGCController = 29,
        HID = 49
    }

    public enum ControllerType
    {
        Keyboard,
        Mouse,
        Joystick,
        Custom
    }

    public enum ControllerElementType
    {
        Axis,
        Button,
        CompoundElement
    }

    public enum CompoundControllerElementType
    {
        Axis2D,
        Hat,
        DirectionalPad
    }

    public enum ControlDeviceType
    {
        Unknown,
        Joystick
    }

    /// <summary>Values index per-loop arrays of length 3.</summary>
    public enum UpdateLoopType
    {
        Update = 0,
        FixedUpdate = 1,
        OnGUI = 2
    }

    public enum InputPlatform
    {
        Unknown,
        OSX,
        InternalDriver,
        AppleGCController
    }

    public enum Pole
    {
        Positive,
        Negative
    }

    public enum AxisRange
    {
        Full,
        Positive,
        Negative
    }

    public enum AxisDirection
    {
        Positive,
        Negative
    }

    public enum AxisCalibrationType
    {
        Default,
        Raw,
        Linear
    }

    /// <summary>Clockwise from up, in 45 degree steps.</summary>
    public enum HatDirection
    {
        Up,
        UpRight,
        Right,
        DownRight,
        Down,
        DownLeft,
        Left,
        UpLeft
    }

    public enum HatType
    {
        Hat_8_Way,
        Hat_4_Way
    }

    public struct PidVid
    {
        public ushort productId;
        public ushort vendorId;

        public PidVid(ushort productId, ushort vendorId)
        {
            this.productId = productId;
            this.vendorId = vendorId;
        }

        public static bool operator ==(PidVid a, PidVid b)
        {
            return a.productId == b.productId && a.vendorId == b.vendorId;
        }

        public static bool operator !=(PidVid a, PidVid b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is PidVid && this == (PidVid)obj;
        }

        public override int GetHashCode()
        {
            return (vendorId << 16) | productId;
        }
    }

    /// <summary>Writes to the console.</summary>
    public static class Logger
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        /// <summary>
        /// The requiredThisLogLevel argument is ignored here, so every message reaches the console,
        /// while Rewired's own logger filters messages by its configured log level.
        /// </summary>
        public static void Log(object message, bool requiredThisLogLevel)
        {
            Console.WriteLine(message);
        }

        public static void LogWarning(object message)
        {
            Console.WriteLine("Warning: " + message);
        }

        public static void LogError(object message)
        {
            Console.WriteLine("Error: " + message);
        }
    }

    public static class Consts
    {
        public static readonly Guid joystickGuid_appleMFiController = new Guid("6a3e8d5c-1f0b-4c57-9a0e-2d4b7c9e1f30");
    }

    public static class EnumConverter
    {
        /// <summary>Adds the loops enabled in the setting, in Update, FixedUpdate, OnGUI order.</summary>
        public static void ToUpdateLoopTypes(UpdateLoopSetting setting, List<UpdateLoopType> results)
        {
            if ((setting & UpdateLoopSetting.Update) != 0)
            {
                results.Add(UpdateLoopType.Update);
            }
            if ((setting & UpdateLoopSetting.FixedUpdate) != 0)
            {
                results.Add(UpdateLoopType.FixedUpdate);
            }
            if ((setting & UpdateLoopSetting.OnGUI) != 0)
            {
                results.Add(UpdateLoopType.OnGUI);
            }
        }
    }

    /// <summary>One T per enabled update loop; Current is the one of the loop last set.</summary>
    public class UpdateLoopDataSet<T>
    {
        private readonly List<UpdateLoopType> loops = new List<UpdateLoopType>();
        private readonly List<T> items = new List<T>();
        private int currentIndex;

        public UpdateLoopDataSet(UpdateLoopSetting updateLoops, Func<T> create)
        {
            EnumConverter.ToUpdateLoopTypes(updateLoops, loops);
            for (int i = 0; i < loops.Count; i++)
            {
                items.Add(create());
            }
        }

        public int Count => items.Count;

        public T this[int index] => items[index];

        public T Current => items[currentIndex];

        public void SetUpdateLoop(UpdateLoopType updateLoop)
        {
            int index = loops.IndexOf(updateLoop);
            if (index >= 0)
            {
                currentIndex = index;
            }
        }
    }

    /// <summary>
    /// The host runtime: clocks, flags and helpers are plain settable statics; the host (example,
    /// tests) advances the clocks and frame counter itself.
    /// </summary>
    public static class ReInput
    {
        private static IConfigVars_Internal _pluginConfigVars;
        private static int nextJoystickId;

        public static int _id;
        /// <summary>
        /// This is a plain field that the host sets itself and that stays false until then, while
        /// in Rewired ReInput.isReady is a read-only property that turns true once the input system
        /// has initialized.
        /// </summary>
        public static bool isReady;
        public static uint absFrame;
        public static double realTime;
        public static double unscaledTime;
        public static UpdateLoopType currentUpdateLoop = UpdateLoopType.Update;
        public static Platform currentPlatform = Platform.OSX;
        public static bool applicationIsFocused = true;
        public static bool applicationRunInBackground;
        public static ConfigVars configVars = new ConfigVars();
        public static IControllerAssigner controllerAssigner;
        public static readonly PlayerHelper players = new PlayerHelper();
        public static readonly ControllerHelper controllers = new ControllerHelper();

        public static event Action<bool> ApplicationFocusChangedEvent;
        public static event Action EarlyUpdateEvent;

        /// <summary>Plug-in config values; the main config when none was set.</summary>
        public static IConfigVars_Internal pluginConfigVars
        {
            get { return _pluginConfigVars ?? configVars; }
            set { _pluginConfigVars = value; }
        }

        /// <summary>Joystick input is allowed while the application has focus or runs in the background.</summary>
        public static bool IsInputAllowed(ControllerType controllerType)
        {
            return applicationIsFocused || applicationRunInBackground;
        }

        public static bool CheckInitialized(int reInputId)
        {
            if (reInputId != _id)
            {
                Logger.LogError("This object belongs to a different ReInput session.");
                return false;
            }
            return true;
        }

        /// <summary>Sets the focus flag and raises ApplicationFocusChangedEvent.</summary>
        public static void SetApplicationFocus(bool hasFocus)
        {
            applicationIsFocused = hasFocus;
            if (ApplicationFocusChangedEvent != null)
            {
                ApplicationFocusChangedEvent(hasFocus);
            }
        }

        /// <summary>Ids start at 0 and increase by one per call.</summary>
        public static int GetNewJoystickId()
        {
            return nextJoystickId++;
        }

        /// <summary>Builds a map from the device's element counts (see HardwareMapBuilder).</summary>
        public static HardwareJoystickMap_InputManager GetHardwareJoystickMap_InputManager(BridgedControllerHWInfo info)
        {
            return HardwareMapBuilder.Build(info);
        }

        public class PlayerHelper
        {
            private readonly List<Player> allPlayers = new List<Player>();

            /// <summary>The player list; add players to it.</summary>
            public IList<Player> AllPlayers => allPlayers;

            public int playerCount => allPlayers.Count;

            public Player GetPlayer(int playerId)
            {
                for (int i = 0; i < allPlayers.Count; i++)
                {
                    if (allPlayers[i].id == playerId)
                    {
                        return allPlayers[i];
                    }
                }
                throw new ArgumentException("Invalid Player Id: " + playerId);
            }
        }

        public class ControllerHelper
        {
            private readonly List<Joystick> joysticks = new List<Joystick>();

            /// <summary>The joystick list; add joysticks to it.</summary>
            public IList<Joystick> Joysticks => joysticks;

            public Keyboard Keyboard { get; } = new Keyboard();
        }
    }

    public class Player
    {
        public readonly int id;
        public bool isPlaying = true;
        public readonly ControllerHelper controllers = new ControllerHelper();

        public Player(int id)
        {
            this.id = id;
        }

        public class ControllerHelper
        {
            private readonly List<Controller> assigned = new List<Controller>();

            public bool ContainsController(Controller controller)
            {
                return assigned.Contains(controller);
            }

            public void AddController(Controller controller, bool removeFromOtherPlayers)
            {
                if (removeFromOtherPlayers)
                {
                    foreach (Player player in ReInput.players.AllPlayers)
                    {
                        player.controllers.RemoveController(controller);
                    }
                }
                if (!assigned.Contains(controller))
                {
                    assigned.Add(controller);
                }
            }

            public bool RemoveController(Controller controller)
            {
                return assigned.Remove(controller);
            }
        }
    }

    public class ControllerElementIdentifier
    {
        public readonly int id;
        public readonly string name;
        public readonly ControllerElementType elementType;

        public ControllerElementIdentifier(int id, string name, ControllerElementType elementType)
        {
            this.id = id;
            this.name = name;
            this.elementType = elementType;
        }
    }

    public class Controller
    {
        public readonly int id;
        public readonly ControllerType type;
        public InputSource inputSource;
        protected readonly List<ControllerElementIdentifier> buttonIdentifiers;
        protected readonly List<CompoundElement> compoundElements = new List<CompoundElement>();

        public Controller(int id, ControllerType type, InputSource inputSource, IList<ControllerElementIdentifier> buttons)
        {
            this.id = id;
            this.type = type;
            this.inputSource = inputSource;
            buttonIdentifiers = new List<ControllerElementIdentifier>(buttons ?? new ControllerElementIdentifier[0]);
        }

        public virtual ControllerElementIdentifier GetElementIdentifierById(int elementIdentifierId)
        {
            for (int i = 0; i < buttonIdentifiers.Count; i++)
            {
                if (buttonIdentifiers[i].id == elementIdentifierId)
                {
                    return buttonIdentifiers[i];
                }
            }
            for (int i = 0; i < compoundElements.Count; i++)
            {
                if (compoundElements[i].id == elementIdentifierId)
                {
                    return compoundElements[i].elementIdentifier;
                }
            }
            return null;
        }

        /// <summary>Position of the button in the controller's button list, or -1.</summary>
        public int GetButtonIndexById(int elementIdentifierId)
        {
            for (int i = 0; i < buttonIdentifiers.Count; i++)
            {
                if (buttonIdentifiers[i].id == elementIdentifierId)
                {
                    return i;
                }
            }
            return -1;
        }

        public CompoundElement GetCompoundElementById(int elementIdentifierId)
        {
            for (int i = 0; i < compoundElements.Count; i++)
            {
                if (compoundElements[i].id == elementIdentifierId)
                {
                    return compoundElements[i];
                }
            }
            return null;
        }

        protected List<CompoundElement> AddCompoundElements(IList<ControllerElementIdentifier> identifiers, CompoundControllerElementType type)
        {
            List<CompoundElement> list = new List<CompoundElement>();
            if (identifiers != null)
            {
                for (int i = 0; i < identifiers.Count; i++)
                {
                    CompoundElement element = new CompoundElement(identifiers[i], type);
                    list.Add(element);
                    compoundElements.Add(element);
                }
            }
            return list;
        }

        public class CompoundElement
        {
            public readonly ControllerElementIdentifier elementIdentifier;
            public readonly CompoundControllerElementType type;

            public CompoundElement(ControllerElementIdentifier elementIdentifier, CompoundControllerElementType type)
            {
                this.elementIdentifier = elementIdentifier;
                this.type = type;
            }

            public int id => elementIdentifier.id;
        }

        /// <summary>
        /// Per-controller extension created by the input source. Derived classes reach the source
        /// they were built with through GetSource and the owning controller through GetController.
        /// </summary>
        public abstract class Extension
        {
            private readonly IControllerExtensionSource source;
            internal Controller controller;
            protected int _reInputId;

            protected Extension(IControllerExtensionSource source)
            {
                this.source = source;
                _reInputId = ReInput._id;
            }

            /// <summary>Copy constructor: shares the source and the session id.</summary>
            protected Extension(Extension other)
            {
                source = other.source;
                controller = other.controller;
                _reInputId = other._reInputId;
            }

            public T GetController<T>() where T : Controller
            {
                return controller as T;
            }

            protected IControllerExtensionSource GetSource()
            {
                return source;
            }

            /// <summary>Clears state the host keeps for this extension; the base keeps none.</summary>
            internal void Clear()
            {
            }

            internal abstract void ResetNative();

            internal abstract void UpdateData(UpdateLoopType updateLoop);

            internal abstract void SourceUpdated(IControllerExtensionSource source);

            internal abstract Extension Clone();
        }
    }

    public class ControllerWithAxes : Controller
    {
        protected readonly List<ControllerElementIdentifier> axisIdentifiers;
        private readonly List<CompoundElement> axes2D;

        public ControllerWithAxes(int id, ControllerType type, InputSource inputSource, IList<ControllerElementIdentifier> buttons, IList<ControllerElementIdentifier> axes, IList<ControllerElementIdentifier> axes2D)
            : base(id, type, inputSource, buttons)
        {
            axisIdentifiers = new List<ControllerElementIdentifier>(axes ?? new ControllerElementIdentifier[0]);
            this.axes2D = AddCompoundElements(axes2D, CompoundControllerElementType.Axis2D);
        }

        public int axis2DCount => axes2D.Count;

        public IList<CompoundElement> Axes2D => axes2D;

        public override ControllerElementIdentifier GetElementIdentifierById(int elementIdentifierId)
        {
            for (int i = 0; i < axisIdentifiers.Count; i++)
            {
                if (axisIdentifiers[i].id == elementIdentifierId)
                {
                    return axisIdentifiers[i];
                }
            }
            return base.GetElementIdentifierById(elementIdentifierId);
        }

        /// <summary>Position of the axis in the controller's axis list, or -1.</summary>
        public int GetAxisIndexById(int elementIdentifierId)
        {
            for (int i = 0; i < axisIdentifiers.Count; i++)
            {
                if (axisIdentifiers[i].id == elementIdentifierId)
                {
                    return i;
                }
            }
            return -1;
        }
    }

    public class Joystick : ControllerWithAxes
    {
        private readonly List<CompoundElement> hats;
        private readonly List<CompoundElement> directionalPads;
        private Extension _extension;

        public Joystick(int id, InputSource inputSource, Extension extension, IList<ControllerElementIdentifier> buttons, IList<ControllerElementIdentifier> axes, IList<ControllerElementIdentifier> axes2D, IList<ControllerElementIdentifier> hats, IList<ControllerElementIdentifier> directionalPads)
            : base(id, ControllerType.Joystick, inputSource, buttons, axes, axes2D)
        {
            this.hats = AddCompoundElements(hats, CompoundControllerElementType.Hat);
            this.directionalPads = AddCompoundElements(directionalPads, CompoundControllerElementType.DirectionalPad);
            this.extension = extension;
        }

        /// <summary>Setting the extension attaches it to this joystick.</summary>
        public Extension extension
        {
            get { return _extension; }
            set
            {
                _extension = value;
                if (value != null)
                {
                    value.controller = this;
                }
            }
        }

        public int hatCount => hats.Count;

        public IList<CompoundElement> Hats => hats;

        public int directionalPadCount => directionalPads.Count;

        public IList<CompoundElement> DirectionalPads => directionalPads;
    }

    /// <summary>Keys count as pressed this frame while they are in keysDownThisFrame.</summary>
    public class Keyboard
    {
        public readonly HashSet<KeyCode> keysDownThisFrame = new HashSet<KeyCode>();

        public bool GetKeyDown(KeyCode key)
        {
            // Rewired's Keyboard answers from the physical keyboard, but here the answer depends
            // only on the keys the host has put in the set.
            return keysDownThisFrame.Contains(key);
        }
    }

    /// <summary>Hardware description an input manager gives the host to pick a map.</summary>
    public class BridgedControllerHWInfo
    {
        public InputSource inputManagerSource;
        public InputSource inputSource;
        public ControlDeviceType deviceType;
        public string hardwareIdentifier;
        public int hardwareAxisCount;
        public int hardwareButtonCount;
        public int hardwareHatCount;
        public string hw_productName;
        public string hw_systemDeviceName;
        public string hw_manufacturer;
        public string hw_serialNumber;
        public int hw_productId;
        public int hw_vendorId;
        public int hw_version;
        public int hw_xInputSubType;
        public Guid hw_deviceGuid;
        public bool hw_supportsVibration;
        public int hw_localVibrationMotorCount;
        public string definitionMatchTag;
    }

    /// <summary>A connected controller as announced to the host.</summary>
    public class BridgedController : BridgedControllerHWInfo
    {
        public IInputManagerJoystickPublic sourceJoystick;
        public HardwareControllerMap_Game gameHardwareMap;
        public string instanceName;
        public string productName;
        public bool isXInputDevice;
        public int axisCount;
        public int buttonCount;
        public bool[] isButtonPressureSensitive;
        public UnknownControllerHat[] unknownControllerHats;
        public Guid controllerTypeGuid;
        public Controller.Extension controllerExtension;
    }

    public class UnknownControllerHat
    {
        public readonly HatButtons buttons;

        public UnknownControllerHat(HatButtons buttons)
        {
            this.buttons = buttons;
        }

        /// <summary>The eight button indices of one hat, Up first, clockwise.</summary>
        public class HatButtons
        {
            public readonly int[] buttonIndices;

            public HatButtons(int[] buttonIndices)
            {
                this.buttonIndices = buttonIndices;
            }
        }
    }

    public class ControllerDisconnectedEventArgs
    {
        public readonly int rewiredId;

        public ControllerDisconnectedEventArgs(int rewiredId)
        {
            this.rewiredId = rewiredId;
        }
    }

    public class UpdateControllerInfoEventArgs
    {
        public readonly IInputManagerJoystickPublic sourceJoystick;

        public UpdateControllerInfoEventArgs(IInputManagerJoystickPublic sourceJoystick)
        {
            this.sourceJoystick = sourceJoystick;
        }
    }

    /// <summary>
    /// The host's per-controller input record: sized by the host from the controller's mapped
    /// counts, filled by the input manager, read back by the host.
    /// </summary>
    public class ControllerDataUpdater
    {
        public InputSource source;
        public readonly int axisCount;
        public readonly int buttonCount;
        public readonly float[] axisValues;
        public readonly bool[] axisHasBeenPressedOSXLinux;
        public readonly bool[] buttonValues;
        public readonly float[] buttonPressureValues;
        public bool hasReceivedInput;

        public ControllerDataUpdater(InputSource source, int axisCount, int buttonCount)
        {
            this.source = source;
            this.axisCount = axisCount;
            this.buttonCount = buttonCount;
            axisValues = new float[axisCount];
            axisHasBeenPressedOSXLinux = new bool[axisCount];
            buttonValues = new bool[buttonCount];
            buttonPressureValues = new float[buttonCount];
        }
    }

    /// <summary>
    /// Base of the platform input managers the host creates and drives every frame.
    /// </summary>
    public abstract class PlatformInputManager
    {
        protected Action<BridgedController> _DeviceConnectedEvent;
        protected Action<ControllerDisconnectedEventArgs> _DeviceDisconnectedEvent;
        protected Action<UpdateControllerInfoEventArgs> _UpdateControllerInfoEvent;
        protected Action _SystemDeviceConnectedEvent;
        protected Action _SystemDeviceDisconnectedEvent;

        public event Action<BridgedController> DeviceConnectedEvent
        {
            add { _DeviceConnectedEvent += value; }
            remove { _DeviceConnectedEvent -= value; }
        }

        public event Action<ControllerDisconnectedEventArgs> DeviceDisconnectedEvent
        {
            add { _DeviceDisconnectedEvent += value; }
            remove { _DeviceDisconnectedEvent -= value; }
        }

        public event Action<UpdateControllerInfoEventArgs> UpdateControllerInfoEvent
        {
            add { _UpdateControllerInfoEvent += value; }
            remove { _UpdateControllerInfoEvent -= value; }
        }

        public event Action SystemDeviceConnectedEvent
        {
            add { _SystemDeviceConnectedEvent += value; }
            remove { _SystemDeviceConnectedEvent -= value; }
        }

        public event Action SystemDeviceDisconnectedEvent
        {
            add { _SystemDeviceDisconnectedEvent += value; }
            remove { _SystemDeviceDisconnectedEvent -= value; }
        }

        public abstract int deviceCount { get; }

        public abstract PlatformInputManager primaryInputManager { get; }

        public virtual IInputSource inputSource => null;

        public abstract InputSource inputSourceType { get; }

        public abstract void Initialize();

        public abstract void Update(UpdateLoopType currentUpdateLoop);

        public abstract void OnDestroy();

        public abstract Action<int, ControllerDataUpdater> GetInputDataUpdateDelegate();

        public abstract void UpdateControllerData(int controllerId, ControllerDataUpdater data);

        public abstract void SystemDeviceConnected();

        public abstract void SystemDeviceDisconnected();

        public virtual void SetUnityJoystickId(int joystickId, int unityJoystickId)
        {
        }

        public abstract IUnifiedMouseSource GetUnifiedMouseSource();

        public abstract IUnifiedKeyboardSource GetUnifiedKeyboardSource();
    }
}
