/*
 * Slope, intercept and decay time for each of T20, T30 and EDT: nine floats in three groups of
 * three.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Legacy;

[Serializable]
public struct Rt60Data_t
{
	public float slopeT20;

	public float interceptT20;

	public float decayTimeT20;

	public float slopeT30;

	public float interceptT30;

	public float decayTimeT30;

	public float slopeEdt;

	public float interceptEdt;

	public float decayTimeEdt;
}
