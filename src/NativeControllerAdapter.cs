/*
 * Adapts a controller device to the ExtensionUpdater calls made by GCControllerExtension,
 * forwarding each call to the device. The enable, visibility and handle queries go through the
 * device's native controller and return false when it is null. Player index, pointer, reset and
 * element names pass straight to the device, while the per-frame hooks do nothing.
 */
using System;
using UnityEngine;
using Rewired;
using Rewired.Utils;
using Rewired.Data;
using Rewired.Platforms.Apple;
using Rewired.Platforms.Apple.GameController;
using Rewired.Platforms.Apple.GameController.Native;

internal sealed class NativeControllerAdapter : ExtensionUpdater {

    private ControllerDeviceBase _device;

    /// <summary>
    /// The device is required because every method dereferences it without further checks.
    /// </summary>
    public NativeControllerAdapter(ControllerDeviceBase device) {
        if (device == null) {
            throw new ArgumentNullException("source");
        }
        _device = device;
    }

    public bool GetIsEnabled() {
        if (_device.GetNativeController() == null)
        {
            return false;
        }
        return _device.GetNativeController().IsEnabled;
    }

    public void SetIsEnabled(bool enabled) {
        if (_device.GetNativeController() != null) {
            _device.GetNativeController().IsEnabled = enabled;
        }
    }

    public bool HasHandle() {
        return _device.GetNativeController() != null;
    }

    public bool GetIsVisible() {
        if (_device.GetNativeController() == null)
        {
            return false;
        }
        // Visibility is reported as the native controller's connection state.
        return _device.GetNativeController().IsConnected;
    }

    public GCControllerPlayerIndex GetNativePlayerIndex() {
        // Casts the device's player index directly to the native enum, so their numeric values
        // must line up.
        return (GCControllerPlayerIndex)_device.playerIndex;
    }

    public IntPtr GetNativeDevicePointer() {
        return _device.NativeDevicePointer;
    }

    public void OnUpdateLoop(UpdateLoopType updateLoopType) {
    }

    public void ProcessFrame(ref ControllerElementEvent elementEvent) {
    }

    public void ResetDeviceState() {
        // Passes true to the device's reset; ResetNative in GCControllerExtension calls this after
        // clearing the base extension.
        _device.ResetState(true);
    }

    public string GetSfSymbolsName(RWControllerElementIdentifier elementIdentifier, uint elementIndex) {
        return _device.GetElementName(elementIdentifier, elementIndex);
    }

    public string GetUnmappedSfSymbolsName(RWControllerElementIdentifier elementIdentifier, uint elementIndex) {
        return _device.GetElementNameFromSource(elementIdentifier, elementIndex);
    }

    public string GetLocalizedName(RWControllerElementIdentifier elementIdentifier, uint elementIndex) {
        return _device.GetElementDisplayName(elementIdentifier, elementIndex);
    }

    public string GetUnmappedLocalizedName(RWControllerElementIdentifier elementIdentifier, uint elementIndex) {
        return _device.GetElementDisplayNameFromSource(elementIdentifier, elementIndex);
    }
}
