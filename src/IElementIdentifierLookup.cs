/*
 * Translates a Rewired element type and index into the identifier and uint index that
 * RWController_GetElementById takes.
 */
using Rewired;
using Rewired.Platforms.Apple.GameController.Native;


internal interface IElementIdentifierLookup {
	#region Methods

	bool TryGetElementIdentifier(
		ControllerElementType elementType,
		int index,
		out RWControllerElementIdentifier identifier,
		out uint elementIndex
		);

	#endregion
}
