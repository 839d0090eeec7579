using Rewired;
using Rewired.ControllerExtensions;

/// <summary>
/// What GCControllerDualShock4Extension forwards to (AppleControllerExtension): the device updater
/// plus the DualShock 4 extension members.
/// </summary>
internal interface DualShock4Backend : ExtensionUpdater, IDualShock4Extension {
    void SetUpdateLoop(UpdateLoopType updateLoop);
}

/// <summary>
/// What GCControllerDualSenseExtension forwards to (AppleDualSenseController).
/// </summary>
internal interface DualSenseBackend : DualShock4Backend, IDualSenseExtension {
}
