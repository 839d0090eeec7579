// Stand-in for the host input system's core assembly: configuration (namespaces Rewired.Config, Rewired.Data).
using System.Collections.Generic;
using Rewired.Config;

namespace Rewired.Config
{
    [System.Flags]
    public enum UpdateLoopSetting
    {
        None = 0,
        Update = 1,
        FixedUpdate = 2,
        OnGUI = 4
    }
}

namespace Rewired.Data
{
    public enum OSXStandalonePrimaryInputSource
    {
        HID,
        AppleGameController
    }

    public interface IConfigVars_Internal
    {
        ConfigValues values { get; }
    }

    /// <summary>Named setting values.</summary>
    public class ConfigValues
    {
        private readonly Dictionary<string, object> entries = new Dictionary<string, object>();

        /// <summary>Adds or replaces a setting.</summary>
        public void SetValue<T>(string name, T value)
        {
            entries[name] = value;
        }

        /// <summary>The setting's value, or the type's default when it is absent.</summary>
        public T GetValue<T>(string name)
        {
            T value;
            TryGetValue(name, out value);
            return value;
        }

        public bool TryGetValue<T>(string name, out T value)
        {
            object entry;
            if (entries.TryGetValue(name, out entry) && entry is T)
            {
                value = (T)entry;
                return true;
            }
            value = default(T);
            return false;
        }

        /// <summary>Changes an existing setting; returns false when there is none of that name.</summary>
        public bool TrySetValue<T>(string name, T value)
        {
            if (!entries.ContainsKey(name))
            {
                return false;
            }
            entries[name] = value;
            return true;
        }
    }

    /// <summary>
    /// Host configuration. Fields and values are settable; values starts with the settings the
    /// plug-in reads by name.
    /// </summary>
    public class ConfigVars : IConfigVars_Internal
    {
        public OSXStandalonePrimaryInputSource osx_primaryInputSource = OSXStandalonePrimaryInputSource.HID;
        public bool useAppleGameController = true;
        public bool useEnhancedDeviceSupport;

        public ConfigValues values { get; } = new ConfigValues();

        public ConfigVars()
        {
            values.SetValue("updateLoop", UpdateLoopSetting.Update);
            values.SetValue("useNativeKeyboard", false);
            values.SetValue("useNativeMouse", false);
            values.SetValue("autoAssignJoysticks", true);
            values.SetValue("assignJoysticksBySystemId", false);
            values.SetValue("assignJoysticksToPlayingPlayersOnly", false);
        }

        /// <summary>The "updateLoop" value.</summary>
        public UpdateLoopSetting updateLoop
        {
            get { return values.GetValue<UpdateLoopSetting>("updateLoop"); }
            set { values.SetValue("updateLoop", value); }
        }

        public bool GetPlatformVar_useAppleGameController()
        {
            return useAppleGameController;
        }

        public void SetPlatformVar_useAppleGameController(bool value)
        {
            useAppleGameController = value;
        }

        public bool GetPlatformVar_useEnhancedDeviceSupport()
        {
            return useEnhancedDeviceSupport;
        }
    }
}
