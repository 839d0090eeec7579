// Stand-in for the host input system's core assembly: interfaces (namespace Rewired.Interfaces).
using System;

namespace Rewired.Interfaces
{
    /// <summary>An input manager's device source.</summary>
    public interface IInputSource
    {
    }

    public interface IUnifiedMouseSource
    {
    }

    public interface IUnifiedKeyboardSource
    {
    }

    /// <summary>Source object an extension was created with.</summary>
    public interface IControllerExtensionSource
    {
    }

    /// <summary>A joystick as an input manager presents it to the host.</summary>
    public interface IInputManagerJoystickPublic
    {
        int rewiredId { get; }

        int inputManagerId { get; }

        string name { get; }

        long? systemId { get; }

        int unityId { get; }

        Guid instanceGuid { get; }

        Guid persistentGuid { get; }

        Controller.Extension extension { get; }

        void SetVibration(float amount, int motorIndex);

        void StopVibration();
    }

    public interface IInputManagerJoystick : IInputManagerJoystickPublic
    {
    }

    /// <summary>The host's vibration calls on a controller extension.</summary>
    public interface IControllerVibrator
    {
        int vibrationMotorCount { get; }

        void SetVibration(int motorIndex, float motorLevel);

        void SetVibration(int motorIndex, float motorLevel, float duration);

        void SetVibration(int motorIndex, float motorLevel, bool stopOtherMotors);

        void SetVibration(int motorIndex, float motorLevel, float duration, bool stopOtherMotors);

        float GetVibration(int motorIndex);

        void StopVibration();
    }

    /// <summary>Assigns controllers to players.</summary>
    public interface IControllerAssigner
    {
        void AssignController(ControllerType controllerType, Controller controller);
    }

    /// <summary>The developer tool's element identifier screen: set up with a text, then run every frame.</summary>
    public interface IElementIdentifierTool
    {
        void Initialize(Rewired.Internal.GUIText guiText);

        void Start();

        void Update();

        void OnDestroy();
    }
}
