/*
 * Serializable set of five float quality indicators, field for field the same as RT60_QI_t.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Legacy;

[Serializable]
public struct Rt60QualityIndicator_t
{
	public float Cu;

	public float NL_T20;

	public float NL_T30;

	public float SD_T20;

	public float SD_T30;
}
