/*
 * Playback state codes for a force effect, with not-playing as zero.
 */
using Rewired;


internal enum ForceEffectState : uint {
	FFEGES_NOTPLAYING = 0x00000000u,
	FFEGES_PLAYING = 0x00000001u,
	FFEGES_EMULATED = 0x00000002u,
}
