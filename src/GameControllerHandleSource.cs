/*
 * Adapts an already-created GameControllerHandle to the IGameControllerSource interface by
 * forwarding calls to it. The enabled and inverted flags are read from the object returned by
 * handle.GetSource(), and each accessor treats a null source as false or, for SetEnabled, as a
 * no-op. Element names, labels, symbols and keys are passed straight through to the handle.
 * SetUpdateLoop and ReadState have empty bodies, so the only call that reaches the handle's state
 * is Reset.
 */
using System;
using Rewired.Platforms.Apple.GameController;
using Rewired.Platforms.Apple.GameController.Native;

sealed class GameControllerHandleSource : IGameControllerSource
{
	private GameControllerHandle handle;

	public GameControllerHandleSource(GameControllerHandle source)
	{
		// Rejecting null here means every later member can dereference handle without checking it.
		if (source == null) throw new ArgumentNullException("source");
		handle = source;
	}

	public bool GetEnabled() {
		// GetSource() is re-queried on each call, so a source that appears or goes away later is
		// reflected without rebuilding this adapter.
		return handle.GetSource() == null ? false : handle.GetSource().enabled;
	}
	public void SetEnabled(bool value) {
		if (handle.GetSource() != null) handle.GetSource().enabled = value;
	}
	public bool HasSource() {
		return handle.GetSource() != null;
	}


	public bool GetInverted() {
		return handle.GetSource() == null ? false : handle.GetSource().inverted;
	}

	/// <summary>
	/// The handle's playerIndex is cast directly to the enum, so its numeric values must match
	/// GCControllerPlayerIndex.
	/// </summary>
	public GCControllerPlayerIndex GetPlayerIndex() { return (GCControllerPlayerIndex)handle.playerIndex; }
	public IntPtr GetControllerHandle() { return handle.nativeHandle; }

	public void SetUpdateLoop(Rewired.UpdateLoopType b) { }
	public void ReadState(ref UpdateData b) { }
	public void Reset() { handle.Reset(true); }

	public string GetElementName(RWControllerElementIdentifier b, uint g) { return handle.GetElementName(b, g); }
	public string GetElementLabel(RWControllerElementIdentifier b, uint g) { return handle.GetElementLabel(b, g); }
	public string GetElementSymbol(RWControllerElementIdentifier b, uint g) { return handle.GetElementSymbol(b, g); }
	public string GetElementKey(RWControllerElementIdentifier b, uint g) { return handle.GetElementKey(b, g); }
}
