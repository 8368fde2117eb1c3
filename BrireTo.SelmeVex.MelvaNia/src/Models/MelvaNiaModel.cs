using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SelmeVex.MelvaNia.Models
{
    /// <summary>
    /// Renders OBA heat maps (spectrograms) of HVM interval data as bitmaps: one column per interval,
    /// one row per octave band (lowest band at the bottom), each cell coloured on the blue-to-red scale
    /// between the minimum and maximum. The view stretches the image over its time and frequency axes.
    /// </summary>
    public class MelvaNiaModel
    {
        /// <summary>
        /// Writes every heat map ObaHeatMapViewModel.LoadObaHeatMaps reads, beside filePath:
        /// "&lt;folder&gt;\&lt;name&gt;_&lt;axis&gt;_&lt;Rms|Peak&gt;_&lt;11|13&gt;.bmp" for each axis, series and band
        /// set (11 full octave, 13 third octave), auto scaled over the whole record.
        /// </summary>
        public void CreateAllObaHeatMaps(HvmRecord record, string filePath)
        {
            if (record?.HVMSampleData == null || record.HVMSampleData.Count == 0 || string.IsNullOrEmpty(filePath))
                return;
            string baseName = Path.Combine(Path.GetDirectoryName(filePath) ?? string.Empty, Path.GetFileNameWithoutExtension(filePath));
            DateTime begin = record.HVMSampleData[0].TimeStamp;
            DateTime end = record.HVMSampleData[record.HVMSampleData.Count - 1].TimeStamp;
            foreach (LDAxis axis in Enum.GetValues(typeof(LDAxis)))
                foreach (SeriesName name in new[] { SeriesName.RMS, SeriesName.Peak })
                    foreach (ObaType type in new[] { ObaType.Full, ObaType.Third })
                    {
                        var config = new HeatMapConfig { Record = record, H200Data = record.HVMSampleData, AutoScale = true, Type = type, Axis = axis, Name = name };
                        WriteHeatMap(config, $"{baseName}_{axis}_{FileTag(name, type)}.bmp", begin, end);
                    }
        }

        /// <summary>
        /// Renders the intervals from begin to end for the configured axis, series and band set, scaled
        /// to the configured limits or, with AutoScale, to the data's own range. Returns the bitmap's
        /// path, or an empty string when no interval falls in the range.
        /// </summary>
        public string CreateSingleObaHeatMap(HeatMapConfig configuration, string baseName, DateTime begin, DateTime end)
        {
            string path = $"{baseName}_{configuration.Axis}_{FileTag(configuration.Name, configuration.Type)}_{begin:yyyyMMddHHmmss}-{end:yyyyMMddHHmmss}.bmp";
            return WriteHeatMap(configuration, path, begin, end) ? path : string.Empty;
        }

        private static string FileTag(SeriesName name, ObaType type) =>
            (name == SeriesName.RMS ? "Rms" : "Peak") + (type == ObaType.Full ? "_11" : "_13");

        /// <summary>
        /// The band values of one interval for the configured axis and series; negative values are 0.
        /// </summary>
        public static double[] BandValues(H1IntervalData interval, HeatMapConfig config)
        {
            if (interval is not H2IntervalData data)
                return Array.Empty<double>();
            var bins = config.Type == ObaType.Full ? data.FullOba : data.ThirdOba;
            bool rms = config.Name == SeriesName.RMS;
            return bins.Select(b => (double)Math.Max(0f, config.Axis switch
            {
                LDAxis.X => rms ? b.RmsX : b.PeakX,
                LDAxis.Y => rms ? b.RmsY : b.PeakY,
                LDAxis.Z => rms ? b.RmsZ : b.PeakZ,
                _ => rms ? b.RmsSum : b.PeakSum,
            })).ToArray();
        }

        private static bool WriteHeatMap(HeatMapConfig config, string path, DateTime begin, DateTime end)
        {
            var columns = (config.H200Data ?? new List<H1IntervalData>())
                .Where(d => d.TimeStamp >= begin && d.TimeStamp <= end)
                .Select(d => BandValues(d, config)).ToList();
            int height = columns.Count == 0 ? 0 : columns.Max(c => c.Length);
            if (height == 0)
                return false;

            double min = config.MinValue, max = config.MaxValue;
            if (config.AutoScale)
            {
                min = columns.SelectMany(c => c).Min();
                max = columns.SelectMany(c => c).Max();
            }

            int width = columns.Count;
            int stride = (width * 3 + 3) & ~3;
            var pixels = new byte[stride * height];
            for (int x = 0; x < width; x++)
                for (int y = 0; y < columns[x].Length; y++)
                {
                    double t = max > min ? (columns[x][y] - min) / (max - min) : 0;
                    var (r, g, b) = ScaleColour(Math.Clamp(t, 0, 1));
                    int i = y * stride + x * 3; // bottom-up rows: band 0 is the bottom row
                    pixels[i] = b;
                    pixels[i + 1] = g;
                    pixels[i + 2] = r;
                }

            using var writer = new BinaryWriter(File.Create(path));
            writer.Write((byte)'B');
            writer.Write((byte)'M');
            writer.Write(54 + pixels.Length);
            writer.Write(0);
            writer.Write(54);
            writer.Write(40);
            writer.Write(width);
            writer.Write(height);
            writer.Write((short)1);
            writer.Write((short)24);
            writer.Write(0);
            writer.Write(pixels.Length);
            writer.Write(2835);
            writer.Write(2835);
            writer.Write(0);
            writer.Write(0);
            writer.Write(pixels);
            return true;
        }

        /// <summary>
        /// 0 is blue, then cyan, green and yellow, up to red at 1.
        /// </summary>
        public static (byte R, byte G, byte B) ScaleColour(double t)
        {
            double r = Math.Clamp(4 * t - 2, 0, 1);
            double g = t < 0.75 ? Math.Clamp(4 * t, 0, 1) : Math.Clamp(4 - 4 * t, 0, 1);
            double b = Math.Clamp(2 - 4 * t, 0, 1);
            return ((byte)(255 * r), (byte)(255 * g), (byte)(255 * b));
        }
    }
}
