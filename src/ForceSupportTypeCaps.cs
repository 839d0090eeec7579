/*
 * Two distinct bit flags naming the kinds of force support offered.
 */
using Rewired;


internal enum ForceSupportTypeCaps : uint {
	FFCAP_ST_KINESTHETIC = 0x00000001u,
	FFCAP_ST_VIBRATION = 0x00000002u,
}
