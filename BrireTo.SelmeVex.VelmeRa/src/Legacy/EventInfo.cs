/*
 * Holds the summary of one recorded event and fills it from an MfcArchive in a fixed field order;
 * storing is not supported and throws NotImplementedException. Serialize reads a schema value, two
 * time strings that SlmConvert turns into seconds, indexes, sample counts and levels. It then
 * passes the same archive to T2 and, when a flag byte allows, to ETHData, so their reads happen at
 * exactly those points in the stream. Each octave array and the time history block is preceded by
 * a presence byte, and a zero byte means that block is absent.
 */
using BrireTo.SelmeVex.VelmeRa.Archive;
using BrireTo.SelmeVex.VelmeRa.Core;
using BrireTo.SelmeVex.VelmeRa.Utilities;
using Microsoft.Win32;
using System;
using System.Xml.Serialization;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
    [Serializable]
    public class EventInfo : IArchive
    {
        private EventTimeHistoryManager _ethData;
        private MeasureRt60 _t2;

        public long StartTime { get; set; }
        public long MaxSPLTime { get; set; }
        public int Id { get; set; }
        public uint SRNumber { get; set; }
        public uint THIndex { get; set; }
        public uint ExcTHIndex { get; set; }
        public uint NumTHSamples { get; set; }
        public uint NumPreTrigTHSamples { get; set; }
        public uint NumPostTrigTHSamples { get; set; }
        public float Duration { get; set; }
        public float Leq { get; set; }
        public float MaxSPL { get; set; }
        public float PeakMax { get; set; }
        public float TrigLevel { get; set; }
        public float[] FullOctaveLeq { get; set; }
        public float[] FullOctaveLMax { get; set; }
        public float[] ThirdOctaveLeq { get; set; }
        public float[] ThirdOctaveLMax { get; set; }
        public bool ObaOverLoad { get; set; }
        public bool OverLoad { get; set; }
        public bool THOverLoad { get; set; }
        public bool ObaTHOverLoad { get; set; }

        public EventTimeHistoryManager ETHData
        {
            get => _ethData;
            set => _ethData = value;
        }

        public MeasureRt60 T2
        {
            get => _t2;
            set => _t2 = value;
        }

        /// <summary>
        /// Serialize below reads neither this property nor any that follow, so a deserialized
        /// instance keeps their defaults.
        /// </summary>
        public int EventRecordVersion { get; set; }
        public uint StartTimeMicro { get; set; }
        public uint MaxSPLTimeMicro { get; set; }
        public EventTriggerInfo_t EventTriggerInfo { get; set; }
        public EventLevelInfo_t EventLevelInfo { get; set; }
        public EventWeatherInfo_t EventWeatherInfo { get; set; }
        public int TriggerSource { get; set; }
        public float TriggerLevel { get; set; }
        public float LAeq { get; set; }
        public float LAmax { get; set; }
        public float LApeak { get; set; }
        public float LCeq { get; set; }
        public float LCmax { get; set; }
        public float LCpeak { get; set; }
        public float LZeq { get; set; }
        public float LZmax { get; set; }
        public float LZpeak { get; set; }
        public float LMaxWindSpeed { get; set; }
        public float LMaxWindDir { get; set; }
        public float MaxWindSpeed { get; set; }
        public float MaxWindDir { get; set; }

        public EventInfo()
        {
            // Both are created here so that Serialize can read into T2 and ETHData without null
            // checks.
            _ethData = new EventTimeHistoryManager();
            _t2 = new MeasureRt60();
        }

        /// <summary>
        /// Only an MfcArchive is handled; any other IArchive, or null, leaves the object unchanged.
        /// </summary>
        public void Serialize(IArchive ar)
        {
            MfcArchive archive = ar as MfcArchive;
            if (archive != null) { Serialize(archive); }
        }
        public void Serialize(MfcArchive ar)
        {
            // Checked first, so a storing archive fails before any field is changed.
            if (ar.IsStoring()) { throw new NotImplementedException(); }

            int schema = 0;
            int v32i;
            uint v32u;
            byte v8;
            bool v8b;
            float v32f;
            string s;

            // The order of the reads must match the archive layout exactly; adding, dropping or
            // reordering one read shifts every value after it.
            ar.Read(out schema);
            ar.Read(out s);
            // Times arrive as strings and are kept as seconds counts.
            StartTime = SlmConvert.GetSecondsFromArchiveString(s);
            ar.Read(out s);
            MaxSPLTime = SlmConvert.GetSecondsFromArchiveString(s);
            ar.Read(out v32i);
            Id = v32i;
            ar.Read(out v32u);
            SRNumber = v32u;
            ar.Read(out v32u);
            THIndex = v32u;
            ar.Read(out v32u);
            ExcTHIndex = v32u;
            ar.Read(out v32u);
            NumTHSamples = v32u;
            ar.Read(out v32u);
            NumPreTrigTHSamples = v32u;
            ar.Read(out v32u);
            NumPostTrigTHSamples = v32u;
            ar.Read(out v32f);
            Duration = v32f;
            ar.Read(out v32f);
            Leq = v32f;
            ar.Read(out v32f);
            MaxSPL = v32f;
            ar.Read(out v32f);
            PeakMax = v32f;
            ar.Read(out v32f);
            TrigLevel = v32f;
            // T2 reads its own block from the current position, between TrigLevel and the first
            // presence byte.
            T2.Serialize(ar);

            // A zero byte means no floats follow for this array, and the property keeps its
            // earlier value, which is null on a fresh instance.
            ar.Read(out v8);
            if (v8 != 0)
            {
                // The length comes from SlmConstants rather than from the archive, so the stored
                // block must hold exactly FullOctaveBins floats.
                FullOctaveLeq = new float[SlmConstants.FullOctaveBins];
                for (int i = 0; i < SlmConstants.FullOctaveBins; i++)
                {
                    ar.Read(out v32f);
                    FullOctaveLeq[i] = v32f;
                }
            }

            ar.Read(out v8);
            if (v8 != 0)
            {
                FullOctaveLMax = new float[SlmConstants.FullOctaveBins];
                for (int i = 0; i < SlmConstants.FullOctaveBins; i++)
                {
                    ar.Read(out v32f);
                    FullOctaveLMax[i] = v32f;
                }
            }

            ar.Read(out v8);
            if (v8 != 0)
            {
                // Same presence-byte pattern as above, sized by ThirdOctaveBins.
                ThirdOctaveLeq = new float[SlmConstants.ThirdOctaveBins];
                for (int i = 0; i < SlmConstants.ThirdOctaveBins; i++)
                {
                    ar.Read(out v32f);
                    ThirdOctaveLeq[i] = v32f;
                }
            }

            ar.Read(out v8);
            if (v8 != 0)
            {
                ThirdOctaveLMax = new float[SlmConstants.ThirdOctaveBins];
                for (int i = 0; i < SlmConstants.ThirdOctaveBins; i++)
                {
                    ar.Read(out v32f);
                    ThirdOctaveLMax[i] = v32f;
                }
            }

            // Four overload flags in this fixed order.
            ar.Read(out v8b); ObaOverLoad = v8b;
            ar.Read(out v8b); OverLoad = v8b;
            ar.Read(out v8b); THOverLoad = v8b;
            ar.Read(out v8b); ObaTHOverLoad = v8b;

            // A final byte decides whether a time history block follows; when it is zero, ETHData
            // stays as constructed.
            ar.Read(out v8);
            if (v8 != 0)
            {
                ETHData.Serialize(ar);
            }
        }
    }
}
