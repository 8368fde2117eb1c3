/*
 * Pushes chart data to a script host as JavaScript calls whose arguments are JSON built with
 * Newtonsoft, and hands each command string to ExecuteScriptAsync, which a derived class supplies.
 * AddHeatMap sends its whole array in one call. AddOba, AddTimes and AddThumb cut their data into
 * calls of at most the constructor's block size, sending the full blocks first and then a shorter
 * remainder. AddOba and AddTimes first thin their input to evenly spaced samples when it is longer
 * than skipThreshold.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Base
{
    public abstract class ChartDataInteropBase
    {
        /// <summary>
        /// Items per script call; it must be nonzero, because the chunk counts divide by it.
        /// </summary>
        int _blockSize;

        protected abstract void ExecuteScriptAsync(string script);

        public ChartDataInteropBase(int blockSize)
        {
            _blockSize = blockSize;
        }

        /// <summary>
        /// Every series goes out in a single addHeat call.
        /// </summary>
        public void AddHeatMap(HeatSeries[] heatSeries)
        {
            string addData = @"addHeat(" + JsonConvert.SerializeObject(heatSeries) + ")";
            ExecuteScriptAsync(addData);
        }

        /// <summary>
        /// In the thinned path, heatData is read as back-to-back rows of obaFreqs values and only
        /// whole rows are copied. The unthinned path slices by _blockSize and can split a row
        /// across calls.
        /// </summary>
        public void AddOba(float[] heatData, int series, int skipThreshold, int obaFreqs)
        {
            int size = heatData.Length;
            int chunks = size / _blockSize;
            // Past the threshold, skip is a whole number of rows chosen to leave about 100,000
            // rows. size / obaFreqs is integer division first, so 6,000,000 values with 30
            // frequencies give 200,000 rows, ceil(2.0) = 2, skip = 60 values, and setSkipCount
            // receives 2.
            if (size > skipThreshold)
            {
                // no more than ~100k data points
                // round to obaFreqs
                int skip = (int)Math.Ceiling(size / obaFreqs / 100000.0) * obaFreqs;
                // send skip amount
                ExecuteScriptAsync($"setSkipCount({skip/obaFreqs});");
                // init skippedData
                int idx = 0;
                // Chunk capacity is rounded down to whole rows: a block of 1000 with 30
                // frequencies gives 990, which is 33 rows. Because idx rises by obaFreqs per row,
                // it lands on newSize exactly.
                int newSize = _blockSize / obaFreqs * obaFreqs;
                float[] skippedData = new float[newSize];
                int loopCount = size / skip;
                for (int i = 0; i < loopCount; i++)
                {
                    int skipIdx = i * skip;
                    try
                    {
                        for (int j = 0; j < obaFreqs; j++)
                        {
                            skippedData[idx++] = heatData[skipIdx + j];
                        }
                    }
                    catch(Exception e)
                    {
                        // An exception while copying is printed, and the loop continues with the
                        // next row.
                        Console.WriteLine(e.Message);
                    }
                    // if filled, send js chunk.
                    if (idx >= newSize)
                    {
                        string command = @"addOba(" + JsonConvert.SerializeObject(skippedData.ToList()) + "," + series.ToString() + ")";
                        ExecuteScriptAsync(command);
                        idx = 0;
                    }
                }
                // send remainder
                if (idx < newSize)
                {
                    // Sends the rows gathered since the last full chunk; if that chunk ended
                    // exactly full, idx is 0 and an empty array is still sent.
                    string command = @"addOba(" + JsonConvert.SerializeObject(skippedData.Take(idx).ToList()) + "," + series.ToString() + ")";
                    ExecuteScriptAsync(command);
                }
            }
            else
            {
                // loop through chunks
                for (int i = 0; i < chunks; i++)
                {
                    // For example, 2,500 values with a block of 1000 go out as 1000 and 1000 here,
                    // then 500 in the remainder call.
                    string addData = @"addOba(" + JsonConvert.SerializeObject(heatData.Skip(i * _blockSize).Take(_blockSize).ToList()) + "," + series.ToString() + ")";
                    ExecuteScriptAsync(addData);
                }
                // send remainder
                if (chunks * _blockSize < size)
                {
                    string addData = @"addOba(" + JsonConvert.SerializeObject(heatData.Skip(chunks * _blockSize).Take(size - chunks * _blockSize).ToList()) + "," + series.ToString() + ")";
                    ExecuteScriptAsync(addData);
                }
            }
            Console.WriteLine("Sent heat " + series.ToString() + " data.");
        }

        /// <summary>
        /// With the default int.MaxValue no list count can exceed the threshold, so times are
        /// thinned only when a caller passes a limit.
        /// </summary>
        public void AddTimes(List<double> times, int skipThreshold = int.MaxValue)
        {
            int chunks = times.Count / _blockSize;
            int totalSize = times.Count;
            if(totalSize > skipThreshold)
            {
                // Keeps every skip-th time: 250,000 times against a threshold of 100,000 give skip
                // 3 and 250,000 / 3 = 83,333 values, which never exceeds the threshold.
                int skip = (int)Math.Ceiling(totalSize / (double)skipThreshold);
                var largeArray = times.ToArray();
                chunks = largeArray.Length / _blockSize;
                int idx = 0;
                int newSize = _blockSize;
                double[] skippedData = new double[newSize];

                int loopCount = totalSize / skip;
                for (int i = 0; i < loopCount; i++)
                {
                    int skipIdx = i * skip;
                    try
                    {
                        skippedData[idx++] = largeArray[skipIdx];
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                    }
                    // if filled, send js chunk.
                    if (idx >= newSize)
                    {
                        string command = @"addTimes(" + JsonConvert.SerializeObject(skippedData.ToList()) + ")";
                        ExecuteScriptAsync(command);
                        idx = 0;
                    }
                }
                // send remainder
                if (idx < newSize)
                {
                    string command = @"addTimes(" + JsonConvert.SerializeObject(skippedData.Take(idx).ToList()) + ")";
                    ExecuteScriptAsync(command);
                }


            }
            else
            {
                // loop through chunks
                for (int i = 0; i < chunks; i++)
                {
                    string addData = @"addTimes(" + JsonConvert.SerializeObject(times.Skip(i * _blockSize).Take(_blockSize).ToList()) + ")";
                    ExecuteScriptAsync(addData);
                }
                // send remainder
                if (chunks * _blockSize < totalSize)
                {
                    string addData = @"addTimes(" + JsonConvert.SerializeObject(times.Skip(chunks * _blockSize).Take(totalSize - chunks * _blockSize).ToList()) + ")";
                    ExecuteScriptAsync(addData);
                }
            }
            Console.WriteLine("Sent Times data.");
        }

        /// <summary>
        /// Sends thumb rows in _blockSize slices with no thinning; each double?[] becomes one JSON
        /// array, with nulls written as null.
        /// </summary>
        public void AddThumb(List<double?[]> thumbData)
        {
            // loop through chunks
            int chunks = thumbData.Count / _blockSize;
            for (int i = 0; i < chunks; i++)
            {
                string addData = @"addThumb(" + JsonConvert.SerializeObject(thumbData.Skip(i * _blockSize).Take(_blockSize).ToList()) + ")";
                ExecuteScriptAsync(addData);
            }
            // send remainder
            if (chunks * _blockSize < thumbData.Count)
            {
                string addData = @"addThumb(" + JsonConvert.SerializeObject(thumbData.Skip(chunks * _blockSize).Take(thumbData.Count - chunks * _blockSize).ToList()) + ")";
                ExecuteScriptAsync(addData);
            }
            Console.WriteLine("Sent all Thumb series data.");
        }
    }
}
