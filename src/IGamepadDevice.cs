/*
 * Gamepad source exposing its device context and reading axes, buttons, hats and sticks by index.
 * Being IDisposable, it needs disposing.
 */
using Rewired;
using System;
using UnityEngine;


internal interface IGamepadDevice : IControllerSource, IDisposable {
	#region Properties

	IDeviceContext Device { get; }

	#endregion

	#region Methods

	float GetAxisValue(
		int index
		);

	int GetButtonValue(
		int index
		);

	bool IsButtonPressed(
		int index
		);

	int GetHatValue(
		int index
		);

	Vector2 GetStickValue(
		int index
		);

	#endregion
}
