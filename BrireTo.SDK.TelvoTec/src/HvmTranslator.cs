/*
 * Base for translators of HVM meter files. Derived classes supply the full translation, while this
 * class fills record metadata from a JSON sidecar file and computes a whole-body eight-hour
 * vibration value from per-axis Aeq figures. The one-argument TranslateFileComplete and
 * TranslateOverallComplete both route to the abstract two-argument overload with autoMerge set to
 * false.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

using Newtonsoft.Json.Linq;

using BrireTo.SDK.TelvoTec.Interface;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Legacy;

using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.TelvoTec.Base;
using BrireTo.SDK.LorvaDex.Services;

namespace BrireTo.SDK.TelvoTec
{
    public abstract class HvmTranslator : TranslatorBase, ILDTranslator, IHvmTranslator
    {
        protected readonly int SetupSize = 56;
        protected readonly int RunTimeSize = sizeof(long);
        protected readonly int FileNameLengthInBytes = 12;
        protected readonly int FileNameIndex = 28;
        protected readonly int LastSectionLength = 260;
        protected readonly int RecordLength = 2560;
        protected readonly int RunTimeOffset = 2222;
        protected readonly int MaxDataSectionSize = 1920;
        protected readonly int BytesPerSample = 2;
        /// <summary>
        /// Unlike the neighbouring layout values this one is not readonly, so it can be assigned
        /// after construction.
        /// </summary>
        protected int FileVersionOffset;
        protected readonly int FileRegisterOffset = 2235;
        protected string MachineName = Environment.MachineName;
        protected DateTime prevRecEndTime = DateTime.MinValue;

        public override Tuple<ServiceReply, IDataFileInfo> TranslateFileComplete(string fileName) => TranslateFileComplete(fileName, false);

        public abstract Tuple<ServiceReply, IDataFileInfo> TranslateFileComplete(string fileName, bool autoMerge);

        /// <summary>
        /// A meter without a separate overall-only path translates the whole file.
        /// </summary>
        public virtual Tuple<ServiceReply, IDataFileInfo> TranslateOverallComplete(string fileName) => TranslateFileComplete(fileName);

        public override GeneralInfo ReadMetaData(ILDRecord record, string filename)
        {
            GeneralInfo result = null;
            if (record is HvmRecord hvmRecord)
            {
                // The sidecar shares the data file's folder and base name, so data/run1.hvm is
                // paired with data/run1.meta. When that file is absent, or the record is not an
                // HvmRecord, the method returns null and leaves the record untouched.
                var metaFilename = Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename) + ".meta");
                if (File.Exists(metaFilename))
                {
                    JObject jsonbject = JObject.Parse(File.ReadAllText(metaFilename));
                    hvmRecord.Model = (string)jsonbject?["Model"];
                    hvmRecord.MeterType = TaldeFen.GetMeterTypeFromModel(hvmRecord.Model);
                    hvmRecord.SerialNumber = (string)jsonbject?["SerialNumber"];
                    hvmRecord.FwVersion = (string)jsonbject?["FirmwareVersion"];
                    hvmRecord.User = (string)jsonbject?["User"];
                    hvmRecord.Location = (string)jsonbject?["Location"];
                    hvmRecord.JobDescription = (string)jsonbject?["JobDescription"];
                    hvmRecord.GenInfoNote = (string)jsonbject?["Note"];
                    // Missing string keys leave the fields null, while the limit-line flag and
                    // value fall back to false and 0.0.
                    hvmRecord.DisplayLimitLine = (bool?)jsonbject?["DisplayLimitLine"] ?? false;
                    hvmRecord.LimitLineValue = (double?)jsonbject?["LimitLineValue"] ?? 0.0;
                    result = new GeneralInfo { User = hvmRecord.User, Location = hvmRecord.Location, JobDescription = hvmRecord.JobDescription, Note = hvmRecord.GenInfoNote };
                }
            }
            return result;
        }

        protected float GetA8ForWholeBody(HvmRecord record, uint A8RunTime)
        {
            double maxAeqt = 0;
            double p;
            double weightedAeq;

            // Find Max Aeqt and return it as an 8-hour average.
            for (int i = 0; i < 3; i++)
            {
                // X and Y (indices 0 and 1) are weighted by 1.4 and Z by 1.0, and the summed value
                // at index 3 is never considered here.
                p = i == 2 ? 1.0 : 1.4;

                var ODAeq = GetIndexedAeq(record, i);

                // Find result in meter/seconds^2.
                weightedAeq = p * ODAeq * Math.Sqrt(A8RunTime / (double)TaldeFen.ConvertHoursToSeconds(8));
                // Because the maximum starts at zero, the result is never negative.
                if (weightedAeq > maxAeqt)
                    maxAeqt = weightedAeq;
            }

            // Convert from meters/second^2 to user-specified units (m/s^2 or G's).
            return ((float)maxAeqt).FromMps2(record);
        }

        private double GetIndexedAeq(HvmRecord record, object index)
        {
            var result = 0.0;

            // Index is an object, so each case matches only a boxed int of that value, and any
            // other number or type leaves the result at 0.0.
            switch (index)
            {
                case 0: result = record.OvAeqX; break;
                case 1: result = record.OvAeqY; break;
                case 2: result = record.OvAeqZ; break;
                case 3: result = record.OvAeqSum; break;
            }
            return result;
        }
    }
}
