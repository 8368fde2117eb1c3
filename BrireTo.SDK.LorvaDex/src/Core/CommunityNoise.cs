/*
 * Sums the time-history samples of one metric of an SlmRecord as power, 10^(level/10), into day,
 * evening and night buckets. Each sample's bucket comes from its time of day compared with the
 * record's DayTime, EveningTime and NightTime offsets. Edit bands from the record's metadata are
 * walked in step with the sample index, so a band can drop samples or add a dB offset to them. The
 * bucket sums and sample counts are then scaled by the time-history sample period into the Lden
 * and Ldn results.
 */
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Utilities;
using System;
using System.Linq;

namespace BrireTo.SDK.LorvaDex.Core
{
    public static class CommunityNoise
    {
        /// <summary>
        /// A record without edit bands is summed as when ignoreEditBands is true.
        /// </summary>
        public static CommNoiseResults GetCommunityNoise(SlmRecord rec, int metricIdx, bool ignoreEditBands = false)
        {
            // Index of the current edit band. It only moves forward as the sample index passes
            // each band's End, so the walk relies on the bands being ordered by position.
            int editBandIdx = 0;
            // Added to every summed sample. While bands are active it is reset for each sample,
            // and it is set to 0.0 once the last band has been passed.
            double editBandOffset = 0.0;

            // Linear power sums per period, with timeDay, timeEve and timeNight counting the
            // samples added to each.
            double sumDayPwr = 0, sumEvePwr = 0, sumNightPwr = 0;
            // Each sample overwrites these values; if that fails, the values from the previous
            // sample stay in use.
            DateTime ha = DateTime.Now, hd = DateTime.Now;
            DateTime dayBeg = DateTime.Now, eveBeg = DateTime.Now, nightBeg = DateTime.Now;
            double timeDay = 0, timeEve = 0, timeNight = 0;
            // With no edit bands there is nothing to skip or offset.
            ignoreEditBands |= !(rec?.MetaRec?.EditBandBlock?.EditBands?.Count > 0);
            try
            {
                // Always true after the line above, since either bands exist or ignoring was
                // forced.
                if (rec?.MetaRec?.EditBandBlock?.EditBands?.Count > 0 | ignoreEditBands)
                {
                    EditBandInfo editBand;

                    // Starts with the first band in the collection's order.
                    if (!ignoreEditBands) editBand = rec.MetaRec.EditBandBlock.EditBands.ElementAt(editBandIdx).Value;
                    else editBand = null;

                    // Turns false once the last band has been passed, after which no sample is
                    // skipped or offset.
                    bool editBands = !ignoreEditBands;

                    for (int i = 0; i < rec.THMngr.THRecs.Count; i++)
                    {
                        // Advances at most one band per sample, when the index goes past the
                        // current band's End.
                        if (!ignoreEditBands & editBands && i > rec.MetaRec.EditBandBlock.EditBands.Values[editBandIdx].End)
                        {
                            if (++editBandIdx <= rec.MetaRec.EditBandBlock.EditBands.Count() - 1) editBand = rec.MetaRec.EditBandBlock.EditBands.Values[editBandIdx];
                            else
                            {
                                editBandOffset = 0.0;
                                editBands = false;
                            }
                        }

                        try
                        {
                            // Timestamps are seconds after SlmConstants.Epoch; hd is midnight of
                            // that date, and the three period starts are seconds after it.
                            ha = SlmConstants.Epoch.AddSeconds(rec.THMngr.THRecs[i].TimeStamp);
                            hd = new DateTime(ha.Year, ha.Month, ha.Day, 0, 0, 0);
                            dayBeg = hd.AddSeconds(rec.DayTime);
                            eveBeg = hd.AddSeconds(rec.EveningTime);
                            nightBeg = hd.AddSeconds(rec.NightTime);
                        }
                        catch (Exception ex)
                        {
                            LogFileStd.WriteLog($"{DateTime.Now.ToString("dd HH:mm:ss.fffff")}: CommunityNoise.cs: GetCommunityNoise(): Initializing DateTimes - Exception thrown: " + ex.Message);
                        }


                        // Only worry about measured data
                        if (rec.THMngr.THRecs[i].Action == 0)
                        {
                            if (editBands)
                            {
                                // Samples inside an Exclude band are left out of both the sums and
                                // the counts; samples inside any other band get that band's
                                // Offset.
                                if (i >= editBand.Begin && i <= editBand.End && editBand.Action == EditBandAction.Exclude) continue;
                                editBandOffset = (i >= editBand.Begin && i <= editBand.End) ? editBand.Offset : 0.0;
                            }

                            // Example: a 60 dB sample with no offset adds 10^6 to one sum.
                            double val = rec.THMngr.THRecs[i].THFloatVals[metricIdx] + editBandOffset;
                            try
                            {
                                // Day is [dayBeg, eveBeg) and evening is [eveBeg, nightBeg);
                                // anything else, including times before dayBeg on the same date,
                                // counts as night.
                                if (ha >= dayBeg && ha < eveBeg)
                                {
                                    sumDayPwr += Math.Pow(10.0, (val / 10.0));
                                    timeDay += 1;
                                }
                                else if (ha >= eveBeg && ha < nightBeg)
                                {
                                    sumEvePwr += Math.Pow(10.0, (val / 10.0));
                                    timeEve += 1;
                                }
                                else
                                {
                                    sumNightPwr += Math.Pow(10.0, (val / 10.0));
                                    timeNight += 1;
                                }
                            }
                            catch (Exception ex)
                            {
                                LogFileStd.WriteLog($"{DateTime.Now.ToString("dd HH:mm:ss.fffff")}: CommunityNoise.cs: GetCommunityNoise(): Summing Day/Eve/Night - Exception thrown: " + ex.Message);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On any exception the sums gathered so far are still turned into a result.
                LogFileStd.WriteLog($"{DateTime.Now.ToString("dd HH:mm:ss.fffff")}: CommunityNoise.cs: GetCommunityNoise(): Processing Edit Bands - Exception thrown: " + ex.Message);
            }


            double refTime = 0.1;
            // Both the sums and the counts are multiplied by this period; the sums are also
            // divided by refTime.
            double hourDeltaT = rec.GetTimeHistorySamplePeriod(); // sec

            // Example: two day samples at 60 dB with a 1 s period give LdenDay = 2,000,000 × 1 /
            // 0.1 = 20,000,000 and T_LdenDay = 2 s. Ldn folds the evening sums and counts into its
            // day values, and its night values match Lden's.
            return new CommNoiseResults()
            {
                LdenDay = sumDayPwr * hourDeltaT / refTime,
                LdenEve = sumEvePwr * hourDeltaT / refTime,
                LdenNight = sumNightPwr * hourDeltaT / refTime,
                LdnDay = (sumDayPwr + sumEvePwr) * hourDeltaT / refTime,
                LdnNight = sumNightPwr * hourDeltaT / refTime,
                T_LdenDay = timeDay * hourDeltaT,
                T_LdenEve = timeEve * hourDeltaT,
                T_LdenNight = timeNight * hourDeltaT,
                T_LdnDay = (timeDay + timeEve) * hourDeltaT,
                T_LdnNight = timeNight * hourDeltaT,
            };
        }
    }
}
