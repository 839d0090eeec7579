/*
 * Tests how the GameController back end's native player index maps pads to players through
 * GCControllerInput.ControllerAssignment. It also tests what GCControllerExtension exposes for a
 * connected pad. StartWithTwoPlayers adds players 0 and 1 to the global player list and turns on
 * assignJoysticksBySystemId before the host starts. Players and ReInput.configVars are global, so
 * those tests save the config first, then clear the players and restore it in finally. The map is
 * checked through its own queries and through which player holds the joystick.
 */
using System;
using System.Collections.Generic;
using MacStubs;
using Rewired;
using Rewired.Data;
using Rewired.Platforms.Apple.GameController;
using Rewired.Platforms.Apple.GameController.Native;
using Xunit;

// Jobs 12 and 13 through the start: the native player index assigns GameController pads to
// players (GCControllerInput.ControllerAssignment), and GCControllerExtension's public members.
public class PlayerIndexTests
{
    public PlayerIndexTests()
    {
        Native.Ensure();
    }

    /// <summary>Two players and both assignment settings on, as the host has them before it starts.</summary>
    private static HostLoop StartWithTwoPlayers()
    {
        // Ids 0 and 1 are the only valid targets; the refusal test passes 2 to show that.
        ReInput.players.AllPlayers.Add(new Player(0));
        ReInput.players.AllPlayers.Add(new Player(1));
        ConfigVars config = new ConfigVars { useAppleGameController = true };
        // With this on, a pad's native player index decides which player gets its joystick.
        config.values.SetValue("assignJoysticksBySystemId", true);
        return new HostLoop(config);
    }

    [Fact]
    public void PadWhoseNativeIndexIsTwoLandsOnPlayerOneAndRemappingMovesIt()
    {
        ConfigVars savedConfig = ReInput.configVars;
        uint pad = VirtualGameController.Add(Pads.ExtendedGamepad(RWControllerProfileSubType.Xbox), "GC Player Pad", "Xbox Wireless Controller");
        try
        {
            using (HostLoop host = StartWithTwoPlayers())
            {
                host.Frame();
                Joystick joystick = HostLoop.JoystickOf(Assert.Single(host.Connected));
                Player player0 = ReInput.players.GetPlayer(0);
                Player player1 = ReInput.players.GetPlayer(1);
                // The pad's native index starts Unset, as the element-name test checks, so player
                // 1 does not have it yet.
                Assert.False(player1.controllers.ContainsController(joystick));

                // With two players the map starts with One and Two only (see the refusal test);
                // after one frame index Two puts the joystick on player 1 and takes it from player
                // 0.
                VirtualGameController.SetPlayerIndex(pad, (int)GCControllerPlayerIndex.Two);
                host.Frame();
                Assert.Equal(GCControllerPlayerIndex.Two, ((GCControllerExtension)joystick.extension).nativePlayerIndex);
                Assert.True(player1.controllers.ContainsController(joystick));
                Assert.False(player0.controllers.ContainsController(joystick));

                // Remapping Two to player 0 moves the already connected joystick at once, without
                // another frame.
                GCControllerInput.ControllerAssignment.SetPlayerForNativePlayerIndex(GCControllerPlayerIndex.Two, 0);
                Assert.Equal(0, GCControllerInput.ControllerAssignment.GetPlayerIdForNativePlayerIndex(GCControllerPlayerIndex.Two));
                Assert.True(player0.controllers.ContainsController(joystick));
                Assert.False(player1.controllers.ContainsController(joystick));
                List<GCControllerPlayerIndex> indices = new List<GCControllerPlayerIndex>();
                // Player 0 now holds two native indices, One and Two, and player 1 none; the
                // overload taking a Player returns the same kind of count.
                Assert.Equal(2, GCControllerInput.ControllerAssignment.GetNativePlayerIndicesForPlayer(0, indices));
                Assert.Equal(0, GCControllerInput.ControllerAssignment.GetNativePlayerIndicesForPlayer(player1, indices));
            }
        }
        finally
        {
            VirtualGameController.Remove(pad);
            ReInput.players.AllPlayers.Clear();
            ReInput.configVars = savedConfig;
        }
    }

    [Fact]
    public void IdOutsideThePlayersIsRefused()
    {
        ConfigVars savedConfig = ReInput.configVars;
        try
        {
            using (HostLoop host = StartWithTwoPlayers())
            {
                // Only One and Two are in the map; Three has no entry.
                Assert.True(GCControllerInput.ControllerAssignment.ContainsNativePlayerIndex(GCControllerPlayerIndex.Two));
                Assert.False(GCControllerInput.ControllerAssignment.ContainsNativePlayerIndex(GCControllerPlayerIndex.Three));
                // Id 2 is outside the two players, so the call throws and Three stays unmapped.
                Exception refused = Assert.Throws<Exception>(() => GCControllerInput.ControllerAssignment.SetPlayerForNativePlayerIndex(GCControllerPlayerIndex.Three, 2));
                Assert.Equal("Invalid Player Id: 2", refused.Message);
                Assert.False(GCControllerInput.ControllerAssignment.ContainsNativePlayerIndex(GCControllerPlayerIndex.Three));
                // A lookup of an unmapped index gives -1.
                Assert.Equal(-1, GCControllerInput.ControllerAssignment.GetPlayerIdForNativePlayerIndex(GCControllerPlayerIndex.Three));

                // Removing one index and then clearing the map leaves no entries, One included.
                GCControllerInput.ControllerAssignment.RemoveNativePlayerIndex(GCControllerPlayerIndex.Two);
                Assert.False(GCControllerInput.ControllerAssignment.ContainsNativePlayerIndex(GCControllerPlayerIndex.Two));
                GCControllerInput.ControllerAssignment.ClearNativePlayerIndices();
                Assert.False(GCControllerInput.ControllerAssignment.ContainsNativePlayerIndex(GCControllerPlayerIndex.One));
            }
        }
        finally
        {
            ReInput.players.AllPlayers.Clear();
            ReInput.configVars = savedConfig;
        }
    }

    [Fact]
    public void ElementNamesAndPointerComeFromTheBridge()
    {
        uint pad = VirtualGameController.Add(Pads.ExtendedGamepad(RWControllerProfileSubType.Xbox), "GC Names Pad", "Xbox Wireless Controller");
        // It sets four names for A: the localized name and symbol name, then the unmapped pair.
        VirtualGameController.SetElementNames(pad, (uint)RWControllerElementIdentifier.A, "Button A", "a.circle", "Button Cross", "xmark.circle");
        try
        {
            using (HostLoop host = new HostLoop(new ConfigVars { useAppleGameController = true }))
            {
                host.Frame();
                BridgedController c = Assert.Single(host.Connected);
                GCControllerExtension extension = (GCControllerExtension)HostLoop.JoystickOf(c).extension;
                // nativeDevicePointer equals the controller pointer the bridge reports for this
                // pad.
                Assert.Equal(VirtualGameController.GetGCControllerPointer(pad), extension.nativeDevicePointer);
                Assert.Equal(GCControllerPlayerIndex.Unset, extension.nativePlayerIndex);

                // The host's button identifiers follow the axes; button 0 is the pad's first button, A.
                int buttonA = c.axisCount;
                Assert.Equal("Button A", extension.GetElementLocalizedName(buttonA));
                Assert.Equal("a.circle", extension.GetElementSfSymbolsName(buttonA));
                Assert.Equal("Button Cross", extension.GetElementUnmappedLocalizedName(buttonA));
                Assert.Equal("xmark.circle", extension.GetElementUnmappedSfSymbolsName(buttonA));

                // axisCount + buttonCount is one past the last element id, so the lookups return
                // empty strings there.
                int missing = c.axisCount + c.buttonCount;
                Assert.Equal(string.Empty, extension.GetElementLocalizedName(missing));
                Assert.Equal(string.Empty, extension.GetElementSfSymbolsName(missing));
            }
        }
        finally
        {
            VirtualGameController.Remove(pad);
        }
    }
}
