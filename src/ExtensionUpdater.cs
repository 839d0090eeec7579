using System;
using Rewired.Platforms.Apple.GameController;
using Rewired.Platforms.Apple.GameController.Native;

/// <summary>
/// The device side of a GCControllerExtension: what the extension reads from, and feeds events to,
/// the native device.
/// </summary>
internal interface ExtensionUpdater {
    GCControllerPlayerIndex GetNativePlayerIndex();
    IntPtr GetNativeDevicePointer();
    void ProcessFrame(ref ControllerElementEvent elementEvent);
    void ResetDeviceState();
    string GetSfSymbolsName(RWControllerElementIdentifier elementIdentifier, uint elementIndex);
    string GetUnmappedSfSymbolsName(RWControllerElementIdentifier elementIdentifier, uint elementIndex);
    string GetLocalizedName(RWControllerElementIdentifier elementIdentifier, uint elementIndex);
    string GetUnmappedLocalizedName(RWControllerElementIdentifier elementIdentifier, uint elementIndex);
}
