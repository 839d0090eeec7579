using System;
using MacStubs;
using Rewired;
using Rewired.Data;
using Rewired.Platforms.Apple.GameController;
using Rewired.Platforms.Apple.GameController.Native;

/// <summary>
/// The start with two players and assignment by native player index: the system gives a
/// GameController pad player index Two, the plug-in assigns it to player 1, then index Two is
/// remapped to player 0; the pad's extension reports its index and an element's names.
/// </summary>
internal static class PlayerIndexMode
{
    public static void Run()
    {
        Console.WriteLine("== GameController native player index ==");
        ReInput.players.AllPlayers.Add(new Player(0));
        ReInput.players.AllPlayers.Add(new Player(1));
        ConfigVars config = new ConfigVars { useAppleGameController = true };
        config.values.SetValue("assignJoysticksBySystemId", true);
        uint pad = VirtualGameController.Add(Pads.ExtendedGamepad(RWControllerProfileSubType.Xbox), "Example Player Pad", "Xbox Wireless Controller");
        VirtualGameController.SetElementNames(pad, (uint)RWControllerElementIdentifier.A, "Button A", "a.circle");
        using (HostLoop host = new HostLoop(config))
        {
            Program.Run(host, 1);
            BridgedController c = host.Connected[0];
            Joystick joystick = HostLoop.JoystickOf(c);
            GCControllerExtension extension = (GCControllerExtension)joystick.extension;
            VirtualGameController.SetPlayerIndex(pad, (int)GCControllerPlayerIndex.Two);
            host.Frame();
            Console.WriteLine("  native player index: " + extension.nativePlayerIndex + ", player: " + PlayerOf(joystick));
            GCControllerInput.ControllerAssignment.SetPlayerForNativePlayerIndex(GCControllerPlayerIndex.Two, 0);
            Console.WriteLine("  index Two remapped to player 0, player: " + PlayerOf(joystick));
            int buttonA = c.axisCount;
            Console.WriteLine("  element " + buttonA + ": localized \"" + extension.GetElementLocalizedName(buttonA) + "\", SF Symbol \"" + extension.GetElementSfSymbolsName(buttonA) + "\"");
            VirtualGameController.Remove(pad);
            Program.Run(host, 1);
        }
        ReInput.players.AllPlayers.Clear();
    }

    private static string PlayerOf(Joystick joystick)
    {
        foreach (Player player in ReInput.players.AllPlayers) if (player.controllers.ContainsController(joystick)) return player.id.ToString();
        return "none";
    }
}
