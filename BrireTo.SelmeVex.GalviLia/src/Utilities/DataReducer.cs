/*
 * Reduces the samples at indices xBeg up to, but not including, xEnd to chart points for metric m.
 * If the slice holds more than threshold samples, it keeps the first and last samples. For each of
 * the threshold-2 buckets between them, it keeps the sample that forms the largest triangle with
 * the previously kept sample and the average of the next bucket. Shorter slices are copied whole.
 * Negative metric values become zero in emitted points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrireTo.SelmeVex.GalviLia.Models;

namespace BrireTo.SelmeVex.GalviLia.Utilities
{
    public class DataReducer
    {
        /// <summary>
        /// DataPoints sampled and reduced to visulaizable points first
        /// </summary>
        public static IList<TimeHistDataPoint> ZipAndDownsampleData(List<TimeHistPointModel> data, int threshold, int m, int xBeg, int xEnd, double overRangeThreshold)
        {
            IList<TimeHistDataPoint> sampled = null;

            // This is static, so it is shared by every TimeHistDataPoint and must be set before
            // any points are built here.
            TimeHistDataPoint.overRangeThreshold = overRangeThreshold;

            if (xEnd - xBeg > threshold)
            {
                var num = xEnd - xBeg;

                // Bucket size. Leave room for start and end data points
                sampled = new List<TimeHistDataPoint>(threshold);

                // For example, xBeg=0, xEnd=102 and threshold=12 give num=102 and every=100/10=10.
                double every = (double)(num - 2) / (threshold - 2);

                int a = xBeg, nextA = 0;

                TimeHistDataPoint maxAreaPoint = new TimeHistDataPoint(0, 0);

                double maxArea = 0;
                double area = 0;
                nextA = a;

                sampled.Add(new TimeHistDataPoint(data[a].TimeStamp.ToOADate(), Math.Max(0, data[a].Metrics[m])));

                for (int i = 0; i < (threshold - 2); i++)
                {
                    // Calculate point average for next bucket (containing c)
                    double avgX = 0;
                    double avgY = 0;
                    // With every=10 and i=0, this averages indices 11 to 20. The clamp below makes
                    // the last bucket (i=9) stop at xEnd, so it averages only the final sample,
                    // index 101.
                    int avgRangeStart = (int)Math.Floor((i + 1) * every) + 1 + xBeg;
                    int avgRangeEnd = (int)Math.Floor((i + 2) * every) + 1 + xBeg;
                    avgRangeEnd = avgRangeEnd < num + xBeg ? avgRangeEnd : num + xBeg;
                    int avgRangeLength = avgRangeEnd - avgRangeStart;

                    for (; avgRangeStart < avgRangeEnd; avgRangeStart++)
                    {
                        avgX += data[avgRangeStart].TimeStamp.ToOADate();
                        avgY += data[avgRangeStart].Metrics[m];
                    }

                    avgX /= avgRangeLength;
                    avgY /= avgRangeLength;

                    // Get the range for this bucket
                    int rangeOffs = (int)Math.Floor((i + 0) * every) + 1 + xBeg;
                    int rangeTo = (int)Math.Floor((i + 1) * every) + 1 + xBeg;

                    // Point a
                    double pointAX = data[a].TimeStamp.ToOADate();
                    double pointAY = data[a].Metrics[m];

                    // Starting at -1 lets the first candidate win even when its area is zero.
                    maxArea = area = -1;

                    for (; rangeOffs < rangeTo; rangeOffs++)
                    {
                        // Calcs area of triangle

                        var xVertices = (pointAX - avgX) * (data[rangeOffs].Metrics[m] - pointAY);
                        var yVertices = (pointAX - data[rangeOffs].TimeStamp.ToOADate()) * (avgY - pointAY);

                        // This is half the absolute cross product, computed on raw values that
                        // have not been clamped to zero.
                        area = Math.Abs(xVertices - yVertices) * 0.5;

                        if (area > maxArea)
                        {
                            maxArea = area;
                            maxAreaPoint = new TimeHistDataPoint(data[rangeOffs].TimeStamp.ToOADate(), Math.Max(0, data[rangeOffs].Metrics[m]));
                            nextA = rangeOffs; // Next a is this point
                        }
                    }

                    sampled.Add(maxAreaPoint); // Pick this point from the bucket

                    // The kept sample becomes the fixed vertex for the next bucket.
                    a = nextA; // This a is the next a (chosen b)
                }

                // Index num+xBeg-1 equals xEnd-1, the final sample of the slice.
                sampled.Add(new TimeHistDataPoint(data[num + xBeg - 1].TimeStamp.ToOADate(), Math.Max(0, data[num + xBeg - 1].Metrics[m]))); // Always add last
            }
            else
            {
                sampled = new List<TimeHistDataPoint>(data.Count);

                for (int i = xBeg; i < xEnd; i++)
                {
                    // This branch passes the DateTime itself, not its OLE Automation date.
                    sampled.Add(new TimeHistDataPoint(data[i].TimeStamp, Math.Max(0, data[i].Metrics[m])));
                }
            }

            return sampled;
        }

    }
}
