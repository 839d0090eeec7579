/// <summary>
/// Lists force-feedback effect kinds as single-bit flags, so a device's supported kinds combine
/// into one mask that is tested with bitwise AND; for example, 1 | 128 = 129 means constant force
/// plus spring.
/// </summary>
internal enum ForceFeedbackEffectType : uint
{
  FFCAP_ET_CONSTANTFORCE = 1U,
  FFCAP_ET_RAMPFORCE = 2U,
  FFCAP_ET_SQUARE = 4U,
  FFCAP_ET_SINE = 8U,
  FFCAP_ET_TRIANGLE = 16U, // 0x00000010
  FFCAP_ET_SAWTOOTHUP = 32U, // 0x00000020
  FFCAP_ET_SAWTOOTHDOWN = 64U, // 0x00000040
  FFCAP_ET_SPRING = 128U, // 0x00000080
  FFCAP_ET_DAMPER = 256U, // 0x00000100
  FFCAP_ET_INERTIA = 512U, // 0x00000200
  FFCAP_ET_FRICTION = 1024U, // 0x00000400
  FFCAP_ET_CUSTOMFORCE = 2048U, // 0x00000800
}

/// <summary>
/// Two capability subtypes: kinesthetic force or vibration.
/// </summary>
internal enum ForceFeedbackSubtype : uint
{
  FFCAP_ST_KINESTHETIC = 1U,
  FFCAP_ST_VIBRATION = 2U,
}
