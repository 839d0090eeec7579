/*
 * Keeps a small, stable slot number for each joystick, keyed by its Rewired id, so a device that
 * disconnects and reconnects gets its old slot back when no connected device holds it. Entries sit
 * in one of two lists, connected and disconnected. HandleDeviceConnected moves or creates an
 * entry, picks its slot and wraps the controller's joystick in a SlottedJoystick, and
 * HandleDeviceDisconnected moves the entry to the disconnected list. Lookups find an entry's index
 * by Rewired id or by slot and input source, and GetInputManagerIdForSlot maps a slot back to the
 * owning manager's own id.
 */
using System;
using System.Collections.Generic;
using Rewired;
using Rewired.HID;
using Rewired.Interfaces;

internal partial class AppleInputManager : Rewired.PlatformInputManager
{
    private class JoystickRegistry
    {
        /// <summary>
        /// Picks which of the two entry lists a lookup searches.
        /// </summary>
        public enum ConnectionState
        {
            Connected,
            Disconnected
        }

        /// <summary>
        /// Value copy of an entry's slot, manager id and source, returned by GetIdentity so callers
        /// never hold the private mutable entry.
        /// </summary>
        public struct JoystickIdentity
        {
            public int SlotId;

            public int InputManagerId;

            public InputSource InputSource;

            public JoystickIdentity(int slotId, int inputManagerId, InputSource inputSource)
            {
                SlotId = slotId;
                InputManagerId = inputManagerId;
                InputSource = inputSource;
            }
        }

        /// <summary>
        /// Mutable record for one joystick. The same instance moves between the connected and
        /// disconnected lists. RewiredId and InputSource are set only by the constructor, while
        /// SlotId and InputManagerId can change on reconnect.
        /// </summary>
        private class JoystickEntry
        {
            /// <summary>
            /// Zero-based slot. No two connected entries share one, because new and reclaimed slots
            /// are both checked against the connected list.
            /// </summary>
            public int SlotId;

            /// <summary>
            /// Id the owning platform manager uses for this device. It is refreshed on reconnect
            /// and on controller-info updates, and UpdateControllerData forwards it to that
            /// manager.
            /// </summary>
            public int InputManagerId;

            /// <summary>
            /// Key for every FindSlotIndex lookup.
            /// </summary>
            public int RewiredId;

            public InputSource InputSource;

            public JoystickEntry(int slotId, int inputManagerId, int rewiredId, InputSource inputSource)
            {
                SlotId = slotId;
                InputManagerId = inputManagerId;
                RewiredId = rewiredId;
                InputSource = inputSource;
            }

            public void SetInputManagerId(int inputManagerId)
            {
                InputManagerId = inputManagerId;
            }

            public JoystickIdentity ToIdentity()
            {
                return new JoystickIdentity(SlotId, InputManagerId, InputSource);
            }

            /// <summary>
            /// Ascending order for List.Sort. Equal slots give 0, which cannot happen among
            /// connected entries.
            /// </summary>
            public static int CompareBySlotId(JoystickEntry a, JoystickEntry b)
            {
                if (a.SlotId < b.SlotId)
                {
                    return -1;
                }
                if (a.SlotId > b.SlotId)
                {
                    return 1;
                }
                return 0;
            }
        }

        /// <summary>
        /// Entries of devices that went away, unsorted. An entry is removed only when a device with
        /// the same Rewired id connects again.
        /// </summary>
        private List<JoystickEntry> disconnectedEntries;

        /// <summary>
        /// Kept sorted by SlotId after each insertion, so an index from FindSlotIndex is valid only
        /// until the next connect or disconnect.
        /// </summary>
        private List<JoystickEntry> connectedEntries;

        public int ConnectedCount => connectedEntries.Count;

        public JoystickRegistry()
        {
            connectedEntries = new List<JoystickEntry>();
            disconnectedEntries = new List<JoystickEntry>();
        }

        /// <summary>
        /// Registers a reported controller and replaces its sourceJoystick with a SlottedJoystick,
        /// so downstream code sees the slot as the input manager id. Controllers without a joystick
        /// are ignored.
        /// </summary>
        public void HandleDeviceConnected(BridgedController controller)
        {
            if (controller == null || controller.sourceJoystick == null)
            {
                return;
            }
            IInputManagerJoystickPublic sourceJoystick = controller.sourceJoystick;

            JoystickEntry item;
            // A repeated connect for a device already in the connected list keeps its slot. Only
            // the manager id is refreshed and the joystick is wrapped again, with no list change.
            int num = FindSlotIndex(sourceJoystick.rewiredId, ConnectionState.Connected);
            if (num >= 0)
            {
                item = connectedEntries[num];
                item.SetInputManagerId(sourceJoystick.inputManagerId);
                controller.sourceJoystick = new SlottedJoystick(sourceJoystick, item.SlotId);
                return;
            }
            // A returning device keeps its old slot unless a connected entry took it meanwhile.
            // Example: pad A had slot 0 and left, pad B connected and got 0; when A returns,
            // ReclaimSlotId sees 0 taken and gives the lowest free slot, 1.
            num = FindSlotIndex(sourceJoystick.rewiredId, ConnectionState.Disconnected);
            if (num >= 0)
            {
                item = disconnectedEntries[num];
                disconnectedEntries.RemoveAt(num);
                int num2 = ReclaimSlotId(item.SlotId);
                item.SlotId = num2;
                item.SetInputManagerId(sourceJoystick.inputManagerId);
            }
            else
            {
                // A device never seen before gets the lowest slot unused by connected entries and
                // the source reported by the controller.
                item = new JoystickEntry(GetFreeSlotId(), sourceJoystick.inputManagerId, sourceJoystick.rewiredId, controller.inputManagerSource);
            }
            // The slot must be final here, because SlottedJoystick stores it as a plain int.
            controller.sourceJoystick = new SlottedJoystick(sourceJoystick, item.SlotId);
            connectedEntries.Add(item);
            connectedEntries.Sort(JoystickEntry.CompareBySlotId);
        }

        /// <summary>
        /// Moves the matching entry from connected to disconnected, keeping its slot for a later
        /// reconnect. An unknown Rewired id is only logged, and a null argument is ignored.
        /// </summary>
        public void HandleDeviceDisconnected(ControllerDisconnectedEventArgs args)
        {
            if (args != null)
            {
                int num = FindSlotIndex(args.rewiredId, ConnectionState.Connected);
                if (num < 0)
                {
                    Logger.LogError("Device was not in connected list! Cannot remove!");
                    return;
                }
                JoystickEntry item = connectedEntries[num];
                connectedEntries.RemoveAt(num);
                disconnectedEntries.Add(item);
            }
        }

        /// <summary>
        /// Looks in the connected list first, then the disconnected one. Unknown ids change
        /// nothing.
        /// </summary>
        public void UpdateInputManagerId(int rewiredId, int inputManagerId)
        {
            int num = FindSlotIndex(rewiredId, ConnectionState.Connected);
            if (num >= 0)
            {
                connectedEntries[num].SetInputManagerId(inputManagerId);
                return;
            }
            num = FindSlotIndex(rewiredId, ConnectionState.Disconnected);
            if (num >= 0)
            {
                disconnectedEntries[num].SetInputManagerId(inputManagerId);
            }
        }

        public bool HasSlot(int rewiredId, ConnectionState state)
        {
            if (FindSlotIndex(rewiredId, state) < 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Linear search giving the position of the first entry with this Rewired id in the chosen
        /// list, or -1. The index belongs to that list only.
        /// </summary>
        public int FindSlotIndex(int rewiredId, ConnectionState state)
        {
            switch (state)
            {
                case ConnectionState.Connected:
                    {
                        int count3 = connectedEntries.Count;
                        for (int k = 0; k < count3; k++)
                        {
                            if (connectedEntries[k].RewiredId == rewiredId)
                            {
                                return k;
                            }
                        }
                        break;
                    }
                case ConnectionState.Disconnected:
                    {
                        int count = disconnectedEntries.Count;
                        for (int i = 0; i < count; i++)
                        {
                            if (disconnectedEntries[i].RewiredId == rewiredId)
                            {
                                return i;
                            }
                        }
                        break;
                    }
            }
            return -1;
        }

        /// <summary>
        /// An entry matches only if both its slot and its input source equal the arguments; -1 when
        /// none does.
        /// </summary>
        public int FindSlotIndexBySource(int slotId, InputSource inputSource, ConnectionState state)
        {
            switch (state)
            {
                case ConnectionState.Connected:
                    {
                        int count = connectedEntries.Count;
                        for (int num = 0; num < count; num++)
                        {
                            if (connectedEntries[num].SlotId == slotId && connectedEntries[num].InputSource == inputSource)
                            {
                                return num;
                            }
                        }
                        break;
                    }
                case ConnectionState.Disconnected:
                    {
                        int count2 = disconnectedEntries.Count;
                        for (int j = 0; j < count2; j++)
                        {
                            if (disconnectedEntries[j].SlotId == slotId && disconnectedEntries[j].InputSource == inputSource)
                            {
                                return j;
                            }
                        }
                        break;
                    }
            }
            return -1;
        }

        /// <summary>
        /// Expects an index from FindSlotIndex with the same state. Any state other than Connected
        /// reads the disconnected list. An out-of-range index throws.
        /// </summary>
        public JoystickIdentity GetIdentity(int index, ConnectionState state)
        {
            switch (state)
            {
                case ConnectionState.Connected:
                    if (index < 0 || index >= connectedEntries.Count)
                    {
                        throw new ArgumentOutOfRangeException();
                    }
                    return connectedEntries[index].ToIdentity();
                default:
                    if (index < 0 || index >= disconnectedEntries.Count)
                    {
                        throw new ArgumentOutOfRangeException();
                    }
                    return disconnectedEntries[index].ToIdentity();
            }
        }

        /// <summary>
        /// Turns a slot back into the owning manager's id, or -1 when no entry in the chosen list
        /// has that slot and source. Example: a pad on slot 1 that its manager calls 7 yields 7.
        /// </summary>
        public int GetInputManagerIdForSlot(int slotId, InputSource inputSource, ConnectionState state)
        {
            int num = FindSlotIndexBySource(slotId, inputSource, state);
            if (num < 0)
            {
                return -1;
            }
            switch (state)
            {
                case ConnectionState.Connected:
                    return connectedEntries[num].InputManagerId;
                case ConnectionState.Disconnected:
                    return disconnectedEntries[num].InputManagerId;
                default:
                    return -1;
            }
        }

        /// <summary>
        /// Returns the requested slot when no connected entry holds it, otherwise the lowest free
        /// slot.
        /// </summary>
        private int ReclaimSlotId(int slotId)
        {
            int count = connectedEntries.Count;
            for (int i = 0; i < count; i++)
            {
                if (connectedEntries[i].SlotId == slotId)
                {
                    return GetFreeSlotId();
                }
            }
            return slotId;
        }

        /// <summary>
        /// Counts up from 0 and returns the first number no connected entry uses, so gaps left by
        /// disconnects fill first. Example: connected slots {0, 2} give 1, and {0, 1} give 2. The
        /// loop ends because at most Count numbers can be taken.
        /// </summary>
        private int GetFreeSlotId()
        {
            int count = connectedEntries.Count;
            int num = 0;
            while (true)
            {
                bool taken = false;
                for (int i = 0; i < count; i++)
                {
                    if (connectedEntries[i].SlotId == num)
                    {
                        taken = true;
                        break;
                    }
                }
                if (!taken)
                {
                    break;
                }
                num++;
            }
            return num;
        }
    }

    /// <summary>
    /// Presents a platform joystick with its registry slot in place of the manager's own id. Every
    /// other member and the vibration calls pass straight to the wrapped joystick.
    /// </summary>
    private class SlottedJoystick : IInputManagerJoystickPublic
    {
        private IInputManagerJoystickPublic source;

        private int slotId;

        public int rewiredId => source.rewiredId;

        /// <summary>
        /// The slot, not source.inputManagerId. UpdateControllerData maps it back through the
        /// registry.
        /// </summary>
        public int inputManagerId => slotId;

        public string name => source.name;

        public long? systemId => source.systemId;

        public int unityId => source.unityId;

        public Guid instanceGuid => source.instanceGuid;

        /// <summary>
        /// Returns the source's persistent GUID.
        /// </summary>
        public Guid persistentGuid => source.persistentGuid;

        public Controller.Extension extension => source.extension;

        public SlottedJoystick(IInputManagerJoystickPublic source, int slotId)
        {
            this.source = source;
            this.slotId = slotId;
        }

        public void SetVibration(float amount, int motorIndex)
        {
            source.SetVibration(amount, motorIndex);
        }

        public void StopVibration()
        {
            source.StopVibration();
        }
    }
}
