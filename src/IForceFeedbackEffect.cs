/*
 * Operations that configure a force effect's gain, envelope, condition and periodic settings, plus
 * a call that starts it. Each call names the device and effect by integer id.
 */
using Rewired;
using System.Runtime.CompilerServices;
using UnityEngine;


internal interface IForceFeedbackEffect {
	#region Methods

	void SetEffectGain(
		ForceEffect effect,
		int deviceId,
		int effectId
		);

	void SetEffectEnvelope(
		ForceEffect effect,
		int deviceId,
		int effectId
		);

	void SetEffectCondition(
		ForceEffect effect,
		int deviceId,
		int effectId,
		int value
		);

	void SetEffectPeriodic(
		ForceEffect effect,
		int deviceId,
		int effectId,
		int value
		);

	void StartEffect(
		ForceEffect effect,
		int deviceId,
		int effectId
		);

	#endregion
}
