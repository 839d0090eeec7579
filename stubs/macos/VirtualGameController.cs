// Control calls of the stand-in for the native GameController bridge (the C file beside this one): plug in / unplug virtual pads, queue their element events, read what the code set.
using System;
using System.Runtime.InteropServices;

namespace MacStubs
{
    /// <summary>
    /// Enum-typed values are passed as their numbers (element identifiers, profile types, motor locations,
    /// trigger types/modes/status, battery state as the program's GameController NativeTypes.cs numbers them).
    /// </summary>
    public static class VirtualGameController
    {
        private const string Library = "Rewired_MacOS";

        [StructLayout(LayoutKind.Sequential)]
        public struct Descriptor
        {
            public uint PrimaryProfileType;
            public uint SupportedProfileTypes;
            public uint ProfileSubType;
            public uint SupportedMotors;
            public uint MotorCount;
            public bool HasLight;
            public bool HasMotion;
            public bool MotionRequiresManualActivation;
            public bool MotionHasGravityAndUserAcceleration;
            public bool MotionHasAttitude;
            public bool MotionHasRotationRate;
            public bool HasBattery;
            public uint TouchpadCount;
            public uint TouchpadMaxTouches;
            public bool HasDualSenseAdaptiveTriggers;
            public int PlayerIndex;
            /// <summary>The service id of the virtual HID device this pad also is (VirtualHid.Plug), 0 for none.</summary>
            public UIntPtr HidService;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 30)]
            public uint[] SupportedElements;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MotionSample
        {
            public float AccelerationX, AccelerationY, AccelerationZ;
            public float UserAccelerationX, UserAccelerationY, UserAccelerationZ;
            public float GravityX, GravityY, GravityZ;
            public float AttitudeX, AttitudeY, AttitudeZ, AttitudeW;
            public float RotationRateX, RotationRateY, RotationRateZ;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct TriggerState
        {
            public uint Mode;
            public bool MultiplePositions;
            public float StartPosition;
            public float EndPosition;
            public float StartStrength;
            public float EndStrength;
            public float Amplitude;
            public float Frequency;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
            public float[] Positions;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct Color
        {
            public float R, G, B;
        }

        /// <summary>Returns the new pad's controller id (0 when no pad could be added); the connect callback sees it at the next Update.</summary>
        public static uint Add(Descriptor descriptor, string productName, string productCategory)
        {
            if (descriptor.SupportedElements == null) descriptor.SupportedElements = new uint[30];
            return RWStub_AddController(ref descriptor, productName, productCategory);
        }

        [DllImport(Library, EntryPoint = "RWStub_RemoveController")]
        public static extern bool Remove(uint id);

        [DllImport(Library, EntryPoint = "RWStub_GetControllerHandle")]
        public static extern IntPtr GetHandle(uint id);

        [DllImport(Library, EntryPoint = "RWStub_GetGCControllerPointer")]
        public static extern IntPtr GetGCControllerPointer(uint id);

        /// <summary>Button identifiers queue a ButtonValue event, LeftStickX..RightStickY an Axis event; false when the pad lacks the element.</summary>
        [DllImport(Library, EntryPoint = "RWStub_QueueElementEvent")]
        public static extern bool QueueElement(uint id, uint identifier, float value, bool pressed, double timestamp);

        [DllImport(Library, EntryPoint = "RWStub_QueueMotionEvent")]
        public static extern bool QueueMotion(uint id, ref MotionSample sample, double timestamp);

        [DllImport(Library, EntryPoint = "RWStub_QueueTouchEvent")]
        public static extern bool QueueTouch(uint id, uint touchpadIndex, byte touchId, float x, float y, double timestamp);

        /// <summary>A null unmapped name takes the mapped one.</summary>
        [DllImport(Library, EntryPoint = "RWStub_SetElementNames")]
        public static extern bool SetElementNames(uint id, uint identifier, [MarshalAs(UnmanagedType.LPUTF8Str)] string localizedName, [MarshalAs(UnmanagedType.LPUTF8Str)] string sfSymbolsName, [MarshalAs(UnmanagedType.LPUTF8Str)] string unmappedLocalizedName = null, [MarshalAs(UnmanagedType.LPUTF8Str)] string unmappedSfSymbolsName = null);

        [DllImport(Library, EntryPoint = "RWStub_SetPlayerIndex")]
        public static extern void SetPlayerIndex(uint id, int playerIndex);

        [DllImport(Library, EntryPoint = "RWStub_GetPlayerIndex")]
        public static extern int GetPlayerIndex(uint id);

        [DllImport(Library, EntryPoint = "RWStub_SetBattery")]
        public static extern void SetBattery(uint id, uint state, float level);

        [DllImport(Library, EntryPoint = "RWStub_GetVibration")]
        public static extern float GetVibration(uint id, uint motorLocation);

        [DllImport(Library, EntryPoint = "RWStub_GetVibrationDuration")]
        public static extern float GetVibrationDuration(uint id, uint motorLocation);

        [DllImport(Library, EntryPoint = "RWStub_GetMotorsMuted")]
        public static extern bool GetMotorsMuted();

        [DllImport(Library, EntryPoint = "RWStub_GetLightColor")]
        public static extern Color GetLightColor(uint id);

        [DllImport(Library, EntryPoint = "RWStub_GetSensorsActive")]
        public static extern bool GetSensorsActive(uint id);

        public static TriggerState GetTriggerState(uint id, uint triggerType)
        {
            TriggerState state = new TriggerState();
            RWStub_GetTriggerState(id, triggerType, ref state);
            return state;
        }

        [DllImport(Library, EntryPoint = "RWStub_SetTriggerStatus")]
        public static extern void SetTriggerStatus(uint id, uint triggerType, int status, float armPosition);

        [DllImport(Library, EntryPoint = "RWStub_SetInitializeFails")]
        public static extern void SetInitializeFails(bool fails);

        [DllImport(Library, EntryPoint = "RWStub_IsInitialized")]
        public static extern bool IsInitialized();

        [DllImport(Library, EntryPoint = "RWStub_GetQueuedEventCount")]
        public static extern uint GetQueuedEventCount();

        [DllImport(Library)]
        private static extern uint RWStub_AddController(ref Descriptor descriptor, [MarshalAs(UnmanagedType.LPUTF8Str)] string productName, [MarshalAs(UnmanagedType.LPUTF8Str)] string productCategory);

        [DllImport(Library)]
        private static extern bool RWStub_GetTriggerState(uint id, uint triggerType, ref TriggerState state);
    }
}
