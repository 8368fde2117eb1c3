/*
 * Recomputes a modified copy of the meter results and writes it into the summary worksheet.
 * RecalculateSlmSummary builds ModifiedSlmRecord from SlmRec and has BuildUpMetricList create one
 * accumulator per time history item. It passes that list to CalculateMetrics, whose return becomes
 * RunTime. Get831Metrics or GetLxTMetrics, chosen by meter type, then read Leq, max, min and peak
 * back out of the list into ModifiedSlmRecord, so that record must be assigned before either runs.
 * Community noise and TWA are added when their PurOptions bits are set, and the section is placed
 * at a row kept in _modifiedResultsRow.
 */
#region Using Statements

using LDConstants = BrireTo.SDK.LorvaDex.Core.SlmConstants;
using System;
using System.Collections.Generic;

using SpreadsheetGear;
using CommunityToolkit.Mvvm.Messaging;

using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using Anal = BrireTo.SDK.LorvaDex.Legacy;

#endregion  // --- End Using Statements --- //

namespace BrireTo.SelmeVex.DrasaVex
{
	public partial class DrasaVex
	{
		/// <summary>
		/// ignoreEditBands forces a recalculation even when no edit bands exist and clears the
		/// bands on the modified record, so the results cover the whole run. Errors are written to
		/// the console and the standard log rather than thrown.
		/// </summary>
		private void RecalculateSlmSummary(IWorksheet summary, bool groupMetrics, bool ignoreEditBands = false)  // Method only
		{
			try
			{
				// ** Recalculate the data for ModifiedSlmRecord
				bool doUpdateModifiedResults = true;
				int commNoiseLeqIndex = 0;
				// The non-short-circuit | evaluates both sides. A null anywhere in the chain makes
				// the comparison false, so in that case only ignoreEditBands can open this branch.
				if (SlmRec?.MetaRec?.EditBandBlock?.EditBands?.Count > 0 | ignoreEditBands)
				{
					var cells = summary.Cells;
					var range = cells["A1"];
					int modifiedResultsRow_AfterUpdaingReport = summary.UsedRange.RowCount;
					// The row is fixed only while the field is still 0, two rows below the used
					// range, so later calls pass the same row. For example, a used range of 40
					// rows gives row 42.
					_modifiedResultsRow = _modifiedResultsRow == 0 ? modifiedResultsRow_AfterUpdaingReport + 2 : _modifiedResultsRow;
					if (doUpdateModifiedResults)
					{
						// Create a new SlmRecord and set to ModifiedSlmRecord
						ModifiedSlmRecord = new Anal.SlmRecord();
						ModifiedSlmRecord.InitModifiedSlmRecord(SlmRec);
						if (ignoreEditBands)
						{
							// Clearing happens after initialisation from SlmRec, so the
							// calculation runs as if no bands were defined on the modified record.
							ModifiedSlmRecord.MetaRec.EditBandBlock.EditBands.Clear();
						}
						IList<stTHItemInfo_t> thValueArray = SlmRec.TimeHistOptions.BuildTHItemInfoList(SlmRec, true);
						// Only the first numThMetrics items become metrics. If the item list is
						// shorter, BuildUpMetricList logs an error and adds nothing.
						int numThMetrics = SlmRec.THMngr.NumFloatVals;

						//build metrics lists
						var THMetricsList = new List<TimeHistoryMetric>();

						// Build the metric list from the time history items
						BuildUpMetricList(thValueArray, numThMetrics, ref THMetricsList);

						// Calculate the maxs, mins & peaks, Lxx, SEL ect and set ModifiedSlmRecord values
						float runTime = CalculateMetrics(SlmRec, THMetricsList, false, 0, SlmRec.THMngr.NumTHRecords, ignoreEditBands);
						ModifiedSlmRecord.RunTime = runTime;
						// LnValues receives a clone of SlmRec's values, while THMngr is assigned
						// straight from SlmRec.
						ModifiedSlmRecord.LnValues = ObjectCopier.Clone(SlmRec.LnValues);
						ModifiedSlmRecord.THMngr = SlmRec.THMngr;
						// Failures while extracting values are caught inside this block. The
						// results section below is then still written with whatever fields were
						// set before the failure.
						try
						{
							// Get metrics
							if (SlmRec!.MeterType == MeterType.LxT | SlmRec!.MeterType == MeterType.LxTse)
							{
								// commNoiseLeqIndex is a position in THMetricsList, not a record
								// column. The community noise step reads that entry's MetricIdx.
								GetLxTMetrics(THMetricsList, out commNoiseLeqIndex);
							}
							else
							{
								Get831Metrics(THMetricsList, out commNoiseLeqIndex);
							}
							//Community Noise
							DailyNoise_t dailyValues = ModifiedSlmRecord.DailyNoise;
							// Lden_Day is reset first so that it stays invalid when community
							// noise is not computed. The other daily fields keep their earlier
							// values in that case.
							dailyValues.Lden_Day = LDConstants.InvalidVal;

							// Bit 1024 of PurOptions gates community noise. A negative index means
							// no Leq metric was found for the weighting.
							if (commNoiseLeqIndex >= 0 && (SlmRec.PurOptions & 1024u) > 0)
							{
								int indx = THMetricsList[commNoiseLeqIndex].MetricIdx;
								if (indx >= 0)
								{
									// This call receives the record column index from MetricIdx,
									// not the list position.
									CommNoiseResults res = CommunityNoise.GetCommunityNoise(ModifiedSlmRecord, indx, ignoreEditBands);

									dailyValues.Lden_Day = (float)res.LdenDay;
									dailyValues.Lden_Eve = (float)res.LdenEve;
									dailyValues.Lden_Night = (float)res.LdenNight;
									dailyValues.Ldn_Day = (float)res.LdnDay;
									dailyValues.Ldn_Night = (float)res.LdnNight;

									dailyValues.T_Lden_Day = (float)res.T_LdenDay;
									dailyValues.T_Lden_Eve = (float)res.T_LdenEve;
									dailyValues.T_Lden_Night = (float)res.T_LdenNight;
									dailyValues.T_Ldn_Day = (float)res.T_LdnDay;
									dailyValues.T_Ldn_Night = (float)res.T_LdnNight;
								}
							}
							// The edited copy is stored back. If DailyNoise_t is a value type, the
							// changes above would otherwise not reach the record.
							ModifiedSlmRecord.DailyNoise = dailyValues;

							// Get Mand Ms
							if (SlmRec!.MeterType == MeterType.LxT | SlmRec!.MeterType == MeterType.LxTse)
							{
								GetLxTMandMs(THMetricsList);
							}
							else
							{
								Get831MandMs(THMetricsList);
							}

							// Get TWA
							int idx = 0;
							// Bit 64 of PurOptions gates TWA. A missing LTWA1 or LTWA2 metric is
							// stored as InvalidVal, so the array still holds two entries.
							if ((SlmRec.PurOptions & 64u) > 0)
							{
								idx = FindMetricInList(THMetricsList, THOptionId.LTWA1);
								float valDose1 = idx >= 0 ? (float)THMetricsList[idx].Value : LDConstants.InvalidVal;
								idx = FindMetricInList(THMetricsList, THOptionId.LTWA2);
								float valDose2 = idx >= 0 ? (float)THMetricsList[idx].Value : LDConstants.InvalidVal;

								ModifiedSlmRecord.TWA = [valDose1, valDose2];
							}

						}
						catch (InvalidOperationException ioEx)
						{
							// The formatted exception text is built and discarded, so nothing is
							// logged for failures in this block.
							_ = ioEx.ToFullExceptionString(int.MaxValue);
						}
						catch (Exception ex)
						{
							_ = ex.ToFullExceptionString(int.MaxValue);
						}

						AddEditBandResultsSection(summary, ModifiedSlmRecord, _modifiedResultsRow, 0, ignoreEditBands);
					}
				}
				else
				{
					// With no edit bands and no override, the edit band results section is removed
					// instead of being rebuilt.
					RemoveEditBandResultsSection();
				}
			}
			catch (Exception ex)
			{
				// Only the message goes to the console and log, not the stack trace.
				string st = "Exception in DrasaVex.cs: RecalculateSlmSummary()" + _cr + _cr + ex.Message;
				Console.WriteLine(st);
				LogFileStd.WriteLog(st);
			}
		}


		/// <summary>
		/// Fills the list passed in with a metric and its accumulate and finish functions for each time history item
		/// </summary>
		public void BuildUpMetricList(IList<stTHItemInfo_t> thItems, int numThMetrics, ref List<TimeHistoryMetric> thMetricList)
		{
			// flag becomes -1 at a stopwatch item, so in ungrouped mode later items move down one
			// column to close the gap. For example, LeqA, LAmxNStopwatch, LASmax give idx 0 and 1.
			// Because flag is set rather than decremented, a second stopwatch item shifts nothing
			// further.
			int flag = 0;
			// This guard keeps thItems[i] in range. When it fails, the list is left as passed in
			// and an error is logged.
			if (thItems.Count >= numThMetrics)
			{
				for (int i = 0; i < numThMetrics; i++)                      // Look at Metrics
				{
					if (thItems[i].id == THOptionId.LAmxNStopwatch)      // Skip stopwatch
					{
						flag = -1;
						continue;
					}

					int idx;

					if (_groupMetrics == true)
					{
						// The grouped mapping is used directly, with no stopwatch adjustment.
						idx = SlmRec.TimeHistOptions.MetricsOrderMapping[i];      // Put metrics in the grouped order
					}
					else
					{
						idx = i + flag;                                          // Metrics as is
					}

					// Ids matched by no case add no metric, so the list can be shorter than
					// numThMetrics. Lookups on it must therefore handle a negative index.
					switch (thItems[i].id)                                   // Process by metric (switch)
					{
						case THOptionId.Leq://Leq
						case THOptionId.LeqA:
						case THOptionId.LeqC:
						case THOptionId.LeqZ:
							// Energy average: each sample adds 10^(L/10), and finish turns the sum
							// over the count back into dB. For 60 and 70 dB: 1e6 + 1e7 = 1.1e7, /2
							// = 5.5e6, 10·log10 gives about 67.4 dB.
							var THMetric = new TimeHistoryMetric(thItems[i].id, idx, (double curVal, double mth) =>
							{
								return mth + Math.Pow(10.0, curVal / 10.0);
							}, (double mth, double cnt) =>
							{
								return 10.0 * Math.Log10(mth / cnt);  // conv sum to Leq
							});

							thMetricList.Add(THMetric);
							break;

						case THOptionId.Lmax://category Max
						case THOptionId.SlowLmaxA:
						case THOptionId.FastLmaxA:
						case THOptionId.ImpLmaxA:
						case THOptionId.SlowLmaxC:
						case THOptionId.FastLmaxC:
						case THOptionId.ImpLmaxC:
						case THOptionId.SlowLmaxZ:
						case THOptionId.FastLmaxZ:
						case THOptionId.ImpLmaxZ:
							// The running value keeps the larger of itself and each sample, and
							// finish returns it unchanged.
							THMetric = new TimeHistoryMetric(thItems[i].id, idx, (double curVal, double mx) =>
							{
								return curVal >= mx ? curVal : mx;
							}, (double mx, double __) =>
							{
								return mx;
							});

							thMetricList.Add(THMetric);
							break;

						case THOptionId.Lmin:// category Min
						case THOptionId.SlowLminA:
						case THOptionId.FastLminA:
						case THOptionId.ImpLminA:
						case THOptionId.SlowLminC:
						case THOptionId.FastLminC:
						case THOptionId.ImpLminC:
						case THOptionId.SlowLminZ:
						case THOptionId.FastLminZ:
						case THOptionId.ImpLminZ:
							THMetric = new TimeHistoryMetric(thItems[i].id, idx, (double curVal, double mn) =>
							{
								// A running value of 0 counts as unset, so the first sample seeds
								// it, capped at 10000. For example, 0 then 45 gives 45, and a
								// later 50 leaves 45. A true minimum of exactly 0 would be
								// re-seeded by the next sample.
								if (mn == 0)
									return curVal <= 10000 ? curVal : 10000;
								return curVal <= mn ? curVal : mn;
							}, (double mn, double _) =>
							{
								return mn;
							});

							thMetricList.Add(THMetric);
							break;

						case THOptionId.Lpeak:// category Peak
						case THOptionId.PeakA:
						case THOptionId.PeakC:
						case THOptionId.PeakZ:
							// Peak uses the same keep-larger rule as the max group.
							THMetric = new TimeHistoryMetric(thItems[i].id, idx, (double curVal, double mx) =>
							{
								return curVal >= mx ? curVal : mx;
							}, (double mx, double __) =>
							{
								return mx;
							});

							thMetricList.Add(THMetric);
							break;

						case THOptionId.LTWA1:
							double exchVal = 0.0; //5 dB is 0;  15 is 1;  12 is 2; 10 is 3
							// exchRate codes 0 to 3 choose the divisor that replaces 10 in both
							// the sum and the final log. With code 0 this reduces to the Leq
							// average above.
							switch (SlmRec.Dose[0].exchRate)
							{
								case 0: exchVal = 10.0; break;
								case 1: exchVal = 13.288; break;
								case 2: exchVal = 16.61; break;
								case 3: exchVal = 20.0; break;
							}
							// The lambdas capture this local, so LTWA1 uses Dose[0] and LTWA2 uses
							// the separate exchVal2 from Dose[1].
							THMetric = new TimeHistoryMetric(thItems[i].id, idx, (double curVal, double smd) =>
							{
								return smd + Math.Pow(10.0, curVal / exchVal);
							}, (double smd, double cnt) =>
							{
								return exchVal * Math.Log10(smd / cnt);
							});

							thMetricList.Add(THMetric);
							break;

						case THOptionId.LTWA2:
							double exchVal2 = 0.0; //5 dB is 0;  15 is 1;  12 is 2; 10 is 3
							switch (SlmRec.Dose[1].exchRate)
							{
								case 0: exchVal2 = 10.0; break;
								case 1: exchVal2 = 13.288; break;
								case 2: exchVal2 = 16.61; break;
								case 3: exchVal2 = 20.0; break;
							}
							THMetric = new TimeHistoryMetric(thItems[i].id, idx, (double curVal, double smd) =>
							{
								return smd + Math.Pow(10.0, curVal / exchVal2);
							}, (double smd, double cnt) =>
							{
								return exchVal2 * Math.Log10(smd / cnt);
							});

							thMetricList.Add(THMetric);
							break;

						case THOptionId.CPB:        // For items named X.CPB
							// CPB items use the same energy average as Leq.
							THMetric = new TimeHistoryMetric(thItems[i].id, idx, (double curVal, double sum) =>
							{
								return sum + Math.Pow(10.0, curVal / 10.0);
							}, (double sum, double cnt) =>
							{
								return 10.0 * Math.Log10(sum / cnt);
							});

							thMetricList.Add(THMetric);
							break;

						case THOptionId.ASlowSPL:
						case THOptionId.CSlowSPL:
						case THOptionId.ZSlowSPL:
						case THOptionId.Wslowspl:
							// Slow, fast and impulse SPL items in every weighting are
							// energy-averaged identically, giving the Leq of that channel over the
							// run.
							THMetric = new TimeHistoryMetric(thItems[i].id, idx, (double curVal, double smd) =>
							{
								return smd + Math.Pow(10.0, curVal / 10.0);
							}, (double smd, double cnt) =>
							{
								return 10.0 * Math.Log10(smd / cnt);   // = conv sum to Leq
							});

							thMetricList.Add(THMetric);
							break;

						case THOptionId.AFastSPL:
						case THOptionId.CFastSPL:
						case THOptionId.ZFastSPL:
						case THOptionId.Wfastspl:
							THMetric = new TimeHistoryMetric(thItems[i].id, idx, (double curVal, double smd) =>
							{
								return smd + Math.Pow(10.0, curVal / 10.0);
							}, (double smd, double cnt) =>
							{
								return 10.0 * Math.Log10(smd / cnt);   // = conv sum to Leq
							});

							thMetricList.Add(THMetric);
							break;

						case THOptionId.AImplSPL:
						case THOptionId.CImplSPL:
						case THOptionId.ZImplSPL:
						case THOptionId.Wimplspl:
							THMetric = new TimeHistoryMetric(thItems[i].id, idx, (double curVal, double smd) =>
							{
								return smd + Math.Pow(10.0, curVal / 10.0);
							}, (double smd, double cnt) =>
							{
								return 10.0 * Math.Log10(smd / cnt);   // = conv sum to Leq
							});

							thMetricList.Add(THMetric);
							break;

						case THOptionId.LAmxN:      // For items named X.LAmxN
							// LAmxN items are energy-averaged too. Only the stopwatch variant is
							// skipped above.
							THMetric = new TimeHistoryMetric(thItems[i].id, idx, (double curVal, double sum) =>
							{
								return sum + Math.Pow(10.0, curVal / 10.0);
							}, (double sum, double cnt) =>
							{
								return 10.0 * Math.Log10(sum / cnt);
							});

							thMetricList.Add(THMetric);
							break;
					}
				}
			}
			else
			{
				string message = $"DrasaVex.cs: {DateTime.Now} -- The length of the array 'thItems' < numThMetrics, which should never happen!";
				_logProvider?.GetLog(LogType.FileProcessing).Write(LogLevel.Error, message);

			}
		}


		//**********************//
		//   Parsing functions    //
		//**********************//
		private void Get831Metrics(List<TimeHistoryMetric> thMetricList, out int commNoiseLeqIndex)
		{
			// This is seconds since 1970 UTC. It is used as the time for peak, max and min when
			// their metric is absent.
			long now = (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
			THOptionId id = 0; int thMetricListIndex = 0;
			int rmsWichIdx = (int)SlmRec.RmsWeightIndex;
			int pkWichIdx = (int)SlmRec.PeakWeightIndex;
			// Linear integration passes -1 as the detector. Only the first two characters of the
			// tag are then used to choose LeqA, LeqC or LeqZ.
			int timeWichIdx = SlmRec.Integration == IntegrationMethod.Linear ? -1 : (int)SlmRec.DetectorIndex;
			string tag = Anal.SlmLegacy.MakeLWeightDetectorString(rmsWichIdx, timeWichIdx, "eq");
			switch (tag.Substring(0, 2))
			{
				case "LA": id = THOptionId.LeqA; break;
				case "LC": id = THOptionId.LeqC; break;
				case "LZ": id = THOptionId.LeqZ; break;
				// On an unmatched tag only a message box request is sent. id keeps its current
				// value, 0 here, and the lookup still runs, storing InvalidVal if no metric
				// matches.
				default:
					string errstr = string.Format("Leq value not found for {0}", tag);
					WeakReferenceMessenger.Default.Send<MessagePayload>(new MessagePayload("ShowMsgBox", errstr));
					break;
			}
			// Calculate the Leq in full file processing
			thMetricListIndex = FindMetricInList(thMetricList, id);
			ModifiedSlmRecord.Leq = thMetricListIndex >= 0 ? (float)thMetricList[thMetricListIndex].Value : LDConstants.InvalidVal;
			// Returned so the caller can locate the Leq metric for community noise. It is negative
			// when the metric is absent.
			commNoiseLeqIndex = thMetricListIndex;

			// Peak uses the peak weighting index, not the RMS one. As with every switch after the
			// first, an unmatched tag leaves id at the previous switch's value.
			tag = Anal.SlmLegacy.MakeLWeightDetectorString(pkWichIdx, -99, "pk");
			switch (tag)
			{
				case "LApk": id = THOptionId.PeakA; break;
				case "LCpk": id = THOptionId.PeakC; break;
				case "LZpk": id = THOptionId.PeakZ; break;
				default:
					string errstr = string.Format("Lwpk(max) value not found for {0}", tag);
					WeakReferenceMessenger.Default.Send<MessagePayload>(new MessagePayload("ShowMsgBox", errstr));
					break;
			}
			thMetricListIndex = FindMetricInList(thMetricList, id);
			// A missing peak metric leaves its time at now and its level at InvalidVal.
			ModifiedSlmRecord.PeakMaxTime = thMetricListIndex >= 0 ? thMetricList[thMetricListIndex].Time : now;
			ModifiedSlmRecord.Peak = thMetricListIndex >= 0 ? (float)thMetricList[thMetricListIndex].Value : LDConstants.InvalidVal;

			// Max and min take the detector from ModifiedSlmRecord rather than timeWichIdx, so the
			// -1 used for linear Leq does not apply to them.
			int wi = (int)ModifiedSlmRecord.DetectorIndex;
			tag = Anal.SlmLegacy.MakeLWeightDetectorString(rmsWichIdx, wi, "max");
			switch (tag)
			{
				case "LASmax": id = THOptionId.SlowLmaxA; break;
				case "LAFmax": id = THOptionId.FastLmaxA; break;
				case "LAImax": id = THOptionId.ImpLmaxA; break;
				case "LCSmax": id = THOptionId.SlowLmaxC; break;
				case "LCFmax": id = THOptionId.FastLmaxC; break;
				case "LCImax": id = THOptionId.ImpLmaxC; break;
				case "LZSmax": id = THOptionId.SlowLmaxZ; break;
				case "LZFmax": id = THOptionId.FastLmaxZ; break;
				case "LZImax": id = THOptionId.ImpLmaxZ; break;

				// Tags without a time letter fall back to the slow variants.
				case "LAmax": id = THOptionId.SlowLmaxA; break;
				case "LCmax": id = THOptionId.SlowLmaxC; break;
				case "LZmax": id = THOptionId.SlowLmaxZ; break;
				default:
					string errstr = string.Format("Lweq(max) value not found for {0}", tag);
					WeakReferenceMessenger.Default.Send<MessagePayload>(new MessagePayload("ShowMsgBox", errstr));
					break;
			}
			thMetricListIndex = FindMetricInList(thMetricList, id);
			ModifiedSlmRecord.MaxTime = thMetricListIndex >= 0 ? thMetricList[thMetricListIndex].Time : now;
			ModifiedSlmRecord.Max = thMetricListIndex >= 0 ? (float)thMetricList[thMetricListIndex].Value : LDConstants.InvalidVal;

			tag = Anal.SlmLegacy.MakeLWeightDetectorString(rmsWichIdx, wi, "min");
			switch (tag)
			{
				case "LASmin": id = THOptionId.SlowLminA; break;
				case "LAFmin": id = THOptionId.FastLminA; break;
				case "LAImin": id = THOptionId.ImpLminA; break;
				case "LCSmin": id = THOptionId.SlowLminC; break;
				case "LCFmin": id = THOptionId.FastLminC; break;
				case "LCImin": id = THOptionId.ImpLminC; break;
				case "LZSmin": id = THOptionId.SlowLminZ; break;
				case "LZFmin": id = THOptionId.FastLminZ; break;
				case "LZImin": id = THOptionId.ImpLminZ; break;

				// As for max, tags without a time letter map to the slow minimum.
				case "LAmin": id = THOptionId.SlowLminA; break;
				case "LCmin": id = THOptionId.SlowLminC; break;
				case "LZmin": id = THOptionId.SlowLminZ; break;
				default:
					string errstr = string.Format("Lweq(min) value not found for {0}", tag);
					WeakReferenceMessenger.Default.Send<MessagePayload>(new MessagePayload("ShowMsgBox", errstr));
					break;
			}
			thMetricListIndex = FindMetricInList(thMetricList, id);
			// A missing minimum metric falls back to now and InvalidVal, like max and peak.
			ModifiedSlmRecord.MinTime = thMetricListIndex >= 0 ? thMetricList[thMetricListIndex].Time : now;
			ModifiedSlmRecord.Min = thMetricListIndex >= 0 ? (float)thMetricList[thMetricListIndex].Value : LDConstants.InvalidVal;
		}

		// Calculate metrics for LxT in full file processing
		private void GetLxTMetrics(List<TimeHistoryMetric> thMetricList, out int commNoiseLeqIndex)
		{
			long now = (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
			int thMetricListIndex = 0;
			int rmsWichIdx = (int)SlmRec.RmsWeightIndex;
			int pkWichIdx = (int)SlmRec.PeakWeightIndex;
			THOptionId id = 0;
			int timeWichIdx = SlmRec.Integration == IntegrationMethod.Linear ? -1 : (int)SlmRec.DetectorIndex;
			// LxT meters read fixed ids Leq, Lmax, Lpeak and Lmin, whatever the weighting or
			// detector settings.
			id = THOptionId.Leq;
			thMetricListIndex = FindMetricInList(thMetricList, id);
			ModifiedSlmRecord.Leq = thMetricListIndex >= 0 ? (float)thMetricList[thMetricListIndex].Value : LDConstants.InvalidVal;
			// Same contract as the 831 path: the list index of the Leq metric, negative when
			// absent.
			commNoiseLeqIndex = thMetricListIndex;

			id = THOptionId.Lmax;
			thMetricListIndex = FindMetricInList(thMetricList, id);
			// Each absent metric falls back to the current time and InvalidVal, as in
			// Get831Metrics.
			ModifiedSlmRecord.MaxTime = thMetricListIndex >= 0 ? thMetricList[thMetricListIndex].Time : now;
			ModifiedSlmRecord.Max = thMetricListIndex >= 0 ? (float)thMetricList[thMetricListIndex].Value : LDConstants.InvalidVal;

			id = THOptionId.Lpeak;
			thMetricListIndex = FindMetricInList(thMetricList, id);
			ModifiedSlmRecord.PeakMaxTime = thMetricListIndex >= 0 ? thMetricList[thMetricListIndex].Time : now;
			ModifiedSlmRecord.Peak = thMetricListIndex >= 0 ? (float)thMetricList[thMetricListIndex].Value : LDConstants.InvalidVal;

			id = THOptionId.Lmin;
			thMetricListIndex = FindMetricInList(thMetricList, id);
			ModifiedSlmRecord.MinTime = thMetricListIndex >= 0 ? thMetricList[thMetricListIndex].Time : now;
			ModifiedSlmRecord.Min = thMetricListIndex >= 0 ? (float)thMetricList[thMetricListIndex].Value : LDConstants.InvalidVal;
		}
	}
}
