using System;
using System.Collections.Generic;

using Rewired;
using Rewired.Interfaces;
using Rewired.Platforms;
using Rewired.Platforms.Apple.GameController;

/// <summary>
/// OSX Controller Assigner
/// </summary>
internal class GameControllerAssigner : IControllerAssigner {
    public bool enabled {
        get {return isEnabled;}
        set {isEnabled = value;}
    }

    bool isEnabled = true;

    private readonly List<GCControllerPlayerIndex> nativePlayerIndices = new List<GCControllerPlayerIndex>();

    public GameControllerAssigner(bool b) {
        isEnabled = b;
    }

    /// <summary>This is used to filter controllers that the assigner can handle, so the dispatcher only gives it controllers it can handle.</summary>
    public bool CanHandleAssignment(ControllerType controllerType, Controller controller) {
        // Only Joystick instances with the Joystick controller type get past this check, so the
        // later cast in AssignController always succeeds here.
        if(controllerType != ControllerType.Joystick || !(controller is Joystick)) return false;
        
        // This only applies to joysticks
        var useNativeIdBasedAssignment = false;
        // A missing config key counts as disabled, the same as an explicit false.
        if(!ReInput.pluginConfigVars.values.TryGetValue("assignJoysticksBySystemId", out useNativeIdBasedAssignment)) return false;
        if(!useNativeIdBasedAssignment) return false;
        
        // Joystick must be from the GameController back end
        if(controller.inputSource != InputSource.AppleGCController) return false;

        return true;
    }

    public void AssignAllJoysticks() {
        var list = ReInput.controllers.Joysticks;
        for(var i = 0; i < list.Count; i++) {
            // Null entries in the joystick list are skipped rather than stopping the pass.
            if(list[i] == null) continue;
            AssignJoystick(list[i]);
        }
    }

    public void AssignJoystick(Controller c) {
        if(c == null) return;
        AssignController(c.type, c);
    }

    /// <summary>
    /// The controller is silently left alone unless it is a GameController joystick whose
    /// extension is a GCControllerExtension.
    /// </summary>
    public void AssignController(ControllerType controllerType, Controller controller) {
        if(!CanHandleAssignment(controllerType, controller)) return;

        var j = controller as Joystick;
        if(j == null) return;

        var ext = j.extension as GCControllerExtension;
        if(ext == null) return;

        GCControllerPlayerIndex nativePlayerIndex = ext.nativePlayerIndex;

        // The player lookup may return null. AssignToPlayer still runs its removal pass in that
        // case.
        AssignToPlayer(controller, GCControllerInput.ControllerAssignment.GetPlayerForNativePlayerIndex(nativePlayerIndex), nativePlayerIndex);
    }

    private void AssignToPlayer(Controller controller, Player player, GCControllerPlayerIndex nativeIndex) {
        if(controller == null) return;

        // Remove the controller from any players that don't control it so
        // it can't control multiple players.
        // Example: Occurs when disconnecting/reconnecting a controller and 
        // a player already has it assigned that shouldn't anymore.
        var allPlayers = ReInput.players.AllPlayers;
        // This removal pass runs before the null-player check, so a controller with no matching
        // player is taken away from every player whose native indices don't include its own.
        for(var i = 0; i < allPlayers.Count; i++) {
            var p = allPlayers[i];
            // The shared list is refilled for each player before Contains reads it. Moving this
            // call after the checks would compare against the previous player's indices.
            GCControllerInput.ControllerAssignment.GetNativePlayerIndicesForPlayer(p, nativePlayerIndices);
            if(!p.controllers.ContainsController(controller)) continue;
            // Players that own this native index keep the controller, which avoids removing it and
            // then adding it straight back.
            if(nativePlayerIndices.Contains(nativeIndex)) continue;
            p.controllers.RemoveController(controller);
        }

        if(player == null) return;

        // When this option is on, a non-playing target gets nothing, but the removals above have
        // already happened.
        if(ReInput.pluginConfigVars.values.GetValue<bool>("assignJoysticksToPlayingPlayersOnly")) {
            if(!player.isPlaying) return;
        }

        // This check keeps the controller from being added twice to the same player.
        if(!player.controllers.ContainsController(controller)) {
            player.controllers.AddController(controller, false);
        }
    }
}
