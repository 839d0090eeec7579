/// <summary>
/// Bit flags choosing which effect parameter fields FFEffectGetParameters and FFEffectSetParameters
/// read or write.
/// </summary>
internal enum EffectParameterFlags : uint
{
	Type = 1u,
	Duration = 2u,
	SamplePeriod = 4u,
	Gain = 8u,
	TriggerButton = 0x10u,
	TriggerRepeatInterval = 0x20u,
	Axes = 0x40u,
	Direction = 0x80u,
	Envelope = 0x100u,
	StartDelay = 0x200u,
	/// <summary>
	/// Union of the ten standard bits from 0x1 through 0x200.
	/// </summary>
	AllStandard = 0x3FFu,
	TypeSpecific = 0x20000000u,
	Custom = 0x40000000u,
	Extended = 0x80000000u,
	Everything = 0xFFFFFFFFu
}
