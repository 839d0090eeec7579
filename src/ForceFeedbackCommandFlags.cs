/// <summary>
/// Commands sent to a whole device through FFDeviceSendForceFeedbackCommand.
/// </summary>
internal enum ForceFeedbackCommandFlags : uint
{
	Reset = 1u,
	StopAll = 2u,
	Pause = 4u,
	Continue = 8u,
	ActuatorsOn = 0x10u,
	ActuatorsOff = 0x20u
}
