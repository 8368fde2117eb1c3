/*
 * Configures statistical level bins in decibels: bins per dB and resolution, lower and upper
 * limits with span, bin counts including under and over bins, and percent bounds, plus helpers for
 * range, formatting and updating one LnTable_t bin.
 */
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Interface;

public interface ILnStatConfig
{
	int BinsPerdB { get; set; }
	float BinResolutiondB { get; set; }
	float LowerdB { get; set; }
	float UpperdB { get; set; }
	float SpandB { get; set; }
	int NumStatBins { get; set; }
	int NumLnStatBins { get; set; }
	int UnderBin { get; set; }
	int OverBin { get; set; }
	float MinPercent { get; set; }
	float MaxPercent { get; set; }
	float CalculateUpperdB(int numBins, bool hasOverUnder = true);
	(float lowerGraph, float upperGraph) GetRange();
	string GetFormattedLevelWithinRange(float level);
	(bool success, LnTable_t lnTable) UpdateLnTableBin(LnTable_t lnTable, int bin);
}
