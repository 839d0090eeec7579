using System;
using System.Collections.Generic;
using Rewired.Utils;

using Rewired;
using Rewired.Interfaces;
using Rewired.Platforms;

namespace Rewired.Platforms.Apple.GameController {

    /// <summary>
    /// Native GCController data interface accessor.
    /// </summary>
    public static class GCControllerInput {

        /// <summary>
        /// Maps each native player slot to one Rewired player id; several slots may point to the
        /// same player.
        /// </summary>
        private static Dictionary<GCControllerPlayerIndex, int> _nativePlayerIndexPlayerIds = new Dictionary<GCControllerPlayerIndex, int>();
        private static GameControllerAssigner _controllerAssigner;
        
        internal static void InitializeFromConfig(Rewired.Data.IConfigVars_Internal configVars) {
            if (configVars == null) {
                throw new ArgumentNullException("configVars");
            }

            // Get settings
            bool autoAssignJoysticks;
            // A missing key leaves the out value false, so either setting being absent turns auto
            // assignment off.
            configVars.values.TryGetValue<bool>("autoAssignJoysticks", out autoAssignJoysticks);
            bool assignJoysticksBySystemId;
            configVars.values.TryGetValue<bool>("assignJoysticksBySystemId", out assignJoysticksBySystemId);
            bool autoAssignAndAssign = autoAssignJoysticks && assignJoysticksBySystemId;

            _controllerAssigner = new GameControllerAssigner(autoAssignAndAssign);
            ReInput.controllerAssigner = _controllerAssigner;
            // Earlier mappings are dropped on every initialization so that reinitialization does
            // not keep stale player ids.
            GCControllerInput.ControllerAssignment.ClearAssignments();

            if (autoAssignJoysticks && assignJoysticksBySystemId) {
                // Slots One to Four map to players 0 to 3, limited by how many players exist; with
                // 2 players only One and Two are mapped.
                int playerCount = ReInput.players.playerCount;
                if (playerCount >= 1) {
                    ControllerAssignment.SetPlayerForNativePlayerIndex(GCControllerPlayerIndex.One, 0);
                }
                if (playerCount >= 2) {
                    ControllerAssignment.SetPlayerForNativePlayerIndex(GCControllerPlayerIndex.Two, 1);
                }
                if (playerCount >= 3) {
                    ControllerAssignment.SetPlayerForNativePlayerIndex(GCControllerPlayerIndex.Three, 2);
                }
                if (playerCount >= 4) {
                    ControllerAssignment.SetPlayerForNativePlayerIndex(GCControllerPlayerIndex.Four, 3);
                }
            }
        }

        /// <summary>
        /// Controller assignment utilities.
        /// These functions are used to manually control the system player ID ->
        /// Rewired player assignment.
        /// You must call these functions after Rewired has been initialized and any time the list of players is changed.
        /// </summary>
        public static class ControllerAssignment {

            /// <summary>
            /// Player id accepted in addition to the regular range 0..playerCount-1.
            /// </summary>
            private const int SystemPlayerId = 9999999;

            /// <summary>
            /// Gets/sets whether assignment of Controllers to Players using the assignJoysticksByNativePlayerIndex function should be allowed.
            /// This is a global system setting and will only take effect if the autoAssignJoysticks setting is true.
            /// </summary>
            public static bool assignJoysticksByNativePlayerIndex {
                get {
                    CheckInitialized();

                    bool result;
                    if (!ReInput.pluginConfigVars.values.TryGetValue<bool>("assignJoysticksBySystemId", out result)) return false;
                    return result;
                }
                set {
                    CheckInitialized();
                    
                    bool val;
                    // Only writes when the key already exists, so the setter cannot create the
                    // setting.
                    if (!ReInput.pluginConfigVars.values.TryGetValue<bool>("assignJoysticksBySystemId", out val)) return; // fail silently
                    ReInput.pluginConfigVars.values.TrySetValue<bool>("assignJoysticksBySystemId", value); // fail silently
                }
            }

            /// <summary>
            /// Gets the native player indices currently assigned to a Player.
            /// </summary>
            /// <param name="player">The Player</param>
            /// <param name="results">The list to add the results to. Will be cleared if it has any elements.</param>
            public static int GetNativePlayerIndicesForPlayer(Player player, List<GCControllerPlayerIndex> results) {
                CheckInitialized();
                if (player == null) {
                    throw new ArgumentNullException("player");
                }
                return GetNativePlayerIndicesForPlayer(player.id, results);
            }

            /// <summary>
            /// Gets the native player indices currently assigned to a Player.
            /// </summary>
            /// <param name="playerId">The Player's id</param>
            /// <param name="results">The list to add the results to. Will be cleared if it has any elements.</param>
            public static int GetNativePlayerIndicesForPlayer(int playerId, List<GCControllerPlayerIndex> results) {
                CheckInitialized();
                if (results == null) {
                    throw new ArgumentNullException("results");
                }
                // The list is cleared first, so the returned count equals the number of matching
                // slots.
                results.Clear();
                foreach (var entry in GCControllerInput._nativePlayerIndexPlayerIds) {
                    if (entry.Value != playerId) continue;
                    results.Add(entry.Key);
                }
                return results.Count;
            }

            /// <summary>
            /// Gets the Player assigned to a system player id.
            /// </summary>
            public static Player GetPlayerForNativePlayerIndex(GCControllerPlayerIndex nativePlayerIndex) {
                CheckInitialized();
                int playerId = 0;
                if (!GCControllerInput._nativePlayerIndexPlayerIds.TryGetValue(nativePlayerIndex, out playerId)) return null;

                // An id stored while more players existed may now be out of range; the error is
                // logged and null is returned instead of throwing.
                try {
                    return ReInput.players.GetPlayer(playerId);
                }
                catch {
                    Logger.LogError("Invalid Player Id: " + playerId);
                    return null;
                }
            }

            /// <summary>
            /// Gets the Player assigned to a system player id.
            /// </summary>
            /// <param name="nativePlayerIndex">Native Player Index</param>
            public static int GetPlayerIdForNativePlayerIndex(GCControllerPlayerIndex nativePlayerIndex) {
                CheckInitialized();
                Player player = GetPlayerForNativePlayerIndex(nativePlayerIndex);
                if (player == null) return -1;
                return player.id;
            }

            /// <summary>
            /// Permanently assigns a system player id to a Player.
            /// </summary>
            /// <param name="nativePlayerIndex">System Player Index</param>
            /// <param name="player">The Player</param>
            public static void SetPlayerForNativePlayerIndex(GCControllerPlayerIndex nativePlayerIndex, Player player) {
                CheckInitialized();
                if (player == null) {
                    throw new ArgumentNullException("player");
                }
                SetPlayerForNativePlayerIndex(nativePlayerIndex, player.id);
            }

            /// <summary>
            /// Permanently assigns a system player ID to a Player. 
            /// </summary>
            /// <param name="nativePlayerIndex">System Player Index.</param>
            /// <param name="playerId">The Player ID.</param>
            public static void SetPlayerForNativePlayerIndex(GCControllerPlayerIndex nativePlayerIndex, int playerId) {
                // A negative id removes the mapping. Unlike the other members, this overload does
                // not call CheckInitialized before using ReInput.players.
                if (playerId < 0) {
                    RemoveNativePlayerIndex(nativePlayerIndex);
                } else {
                    // Ids at or above playerCount throw unless they equal SystemPlayerId.
                    if (playerId >= ReInput.players.playerCount && playerId != SystemPlayerId) throw new Exception("Invalid Player Id: " + playerId);
                    GCControllerInput._nativePlayerIndexPlayerIds[nativePlayerIndex] = playerId;
                }
                
                // Each change reassigns all joysticks when both assignment settings are on.
                AssignControllers();
            }

            /// <summary>
            /// Removes a system player ID.
            /// </summary>
            /// <param name="nativePlayerIndex">System player index.</param>
            public static void RemoveNativePlayerIndex(GCControllerPlayerIndex nativePlayerIndex) {
                CheckInitialized();
                GCControllerInput._nativePlayerIndexPlayerIds.Remove(nativePlayerIndex);
                AssignControllers();
            }

            /// <summary>
            /// Checks if a system player ID is assigned a Player.
            /// </summary>
            /// <param name="nativePlayerIndex">System player index.</param>
            /// <returns></returns>
            public static bool ContainsNativePlayerIndex(GCControllerPlayerIndex nativePlayerIndex) {
                CheckInitialized();
                return GCControllerInput._nativePlayerIndexPlayerIds.ContainsKey(nativePlayerIndex);
            }

            /// <summary>
            /// Removes all system player ID assignments.
            /// </summary>
            public static void ClearNativePlayerIndices() {
                CheckInitialized();
                GCControllerInput._nativePlayerIndexPlayerIds.Clear();
                AssignControllers();
            }
            
            private static void CheckInitialized()
            {
                if (ReInput.isReady) {
                    return;
                }
                throw new Exception("Rewired must be initialized before calling this function.");
            }

            /// <summary>
            /// Skips CheckInitialized because it runs during initialization, before ReInput is
            /// ready.
            /// </summary>
            internal static void ClearAssignments()
            {
                GCControllerInput._nativePlayerIndexPlayerIds.Clear();
            }
            
            static void AssignControllers()
            {
                if (!ReInput.isReady) return;
                // Auto assignment needs both flags; otherwise only the mapping table changes.
                if (!assignJoysticksByNativePlayerIndex) return;

                bool autoAssignJoysticks;
                if (!ReInput.pluginConfigVars.values.TryGetValue<bool>("autoAssignJoysticks", out autoAssignJoysticks)) {
                    autoAssignJoysticks = false;
                }
                if (!autoAssignJoysticks) return;

                GCControllerInput._controllerAssigner.AssignAllJoysticks();
            }

        }

    }
}
