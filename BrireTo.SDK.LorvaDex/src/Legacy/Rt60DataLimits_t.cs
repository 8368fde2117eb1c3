/*
 * Four int indices into a decay trace, in the same order that Rt60DataPoint numbers them, 0 to 3.
 */
using System;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy;

[Serializable]
public struct Rt60DataLimits_t : ISupportByteArrayConversion
{
	public int startPoint;

	public int twentydBPoint;

	public int thirtydBPoint;

	public int stopPoint;
}
