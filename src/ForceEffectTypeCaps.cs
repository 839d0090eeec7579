/*
 * Bit flags, one per force effect type, that combine by OR into a capability mask. Values run from
 * 0x1 to 0x800, each a distinct bit.
 */
using Rewired;
using System.Runtime.CompilerServices;
using UnityEngine;


internal enum ForceEffectTypeCaps : uint {
	FFCAP_ET_CONSTANTFORCE = 0x00000001u,
	FFCAP_ET_RAMPFORCE = 0x00000002u,
	FFCAP_ET_SQUARE = 0x00000004u,
	FFCAP_ET_SINE = 0x00000008u,
	FFCAP_ET_TRIANGLE = 0x00000010u,
	FFCAP_ET_SAWTOOTHUP = 0x00000020u,
	FFCAP_ET_SAWTOOTHDOWN = 0x00000040u,
	FFCAP_ET_SPRING = 0x00000080u,
	FFCAP_ET_DAMPER = 0x00000100u,
	FFCAP_ET_INERTIA = 0x00000200u,
	FFCAP_ET_FRICTION = 0x00000400u,
	FFCAP_ET_CUSTOMFORCE = 0x00000800u,
}
