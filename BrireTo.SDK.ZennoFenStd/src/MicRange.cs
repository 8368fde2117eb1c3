/*
 * Maps a microphone model to an upper and lower level limit, with a raised range for the 377A12
 * and an unbounded range for unknown models.
 */
namespace BrireTo.SDK.ZennoFenStd;

using System;
using BrireTo.SDK.LorvaDex.Core;

public class MicRange
{
	private const int LnUpperLimit = 140;
	private const int LnLowerLimit = 20;
	private const int LnA12UpperLimit = 182;
	private const int LnA12LowerLimit = 62;

	public (float upper, float lower) GetRange(MicModel micModel)
	{
		switch (micModel)
		{
			case MicModel.MIC_377A12:
				return (LnA12UpperLimit, LnA12LowerLimit);
			case MicModel.Unknown:
				// Unknown models get the full int span, so no level falls outside it.
				return (Int32.MaxValue, Int32.MinValue);
			case MicModel.MIC_OTHER:
			case MicModel.MIC_377B02:
			default:
				return (LnUpperLimit, LnLowerLimit);
		}
	}
}
