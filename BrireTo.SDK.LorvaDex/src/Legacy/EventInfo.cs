/*
 * Loads one recorded event from an MFC archive, reading values strictly in stream order. These
 * are: version, two text timestamps, time-history indexes and sample counts, overall levels, the
 * nested RT60 block, four optional octave arrays, overload flags and an optional time history.
 * Serialize(IArchive) forwards only MfcArchive instances and ignores any other archive. Storing
 * throws, so the type is read-only with respect to archives. ETHData and T2 are created in the
 * constructor because loading fills them through their own Serialize calls.
 */
using System;
using BrireTo.SDK.LorvaDex.Archive;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    // This is the legacy type for handling full events, read from
    // MFC archives.

    [Serializable]
    public class EventInfo : IArchive
    {
        public Int64 StartTime { get; set; }
        public Int64 MaxSPLTime { get; set; }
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


        
        private EventTimeHistoryManager _ethData;
        public EventTimeHistoryManager ETHData
        {
            get { return _ethData; }
            set { _ethData = value; }
        }

        private MeasureRt60 _t2;
        public MeasureRt60 T2
        {
            get { return _t2; }
            set { _t2 = value; }
        } 
        // new
        public Int32 EventRecordVersion { get; set; }
        /// <summary>
        /// Like EventRecordVersion, this property and all of those below it are never set by
        /// Serialize, so they keep their defaults after loading.
        /// </summary>
        public UInt32 StartTimeMicro { get; set; }
        public UInt32 MaxSPLTimeMicro { get; set; }

        public EventTriggerInfo_t EventTriggerInfo { get; set; }
        public EventLevelInfo_t EventLevelInfo { get; set; }
        public EventWeatherInfo_t EventWeatherInfo { get; set; }
        public Int32 TriggerSource { get; set; }
        public float TriggerLevel { get; set; }

        public float LAeq  { get; set; }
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

        /// <summary>
        /// Both objects must exist before loading, since Serialize calls T2.Serialize and
        /// ETHData.Serialize without null checks; setting either property to null makes loading
        /// throw.
        /// </summary>
        public EventInfo()
        {
            _ethData = new EventTimeHistoryManager();
            _t2 = new MeasureRt60();
        }

        public void Serialize(IArchive ar)
        {
            // Any archive that is not an MfcArchive leaves the object unchanged, with no error.
            MfcArchive mfcAr = ar as MfcArchive;
            if (mfcAr != null)
                Serialize(mfcAr);
        }

        public void Serialize(MfcArchive ar)
        {
            if (ar.IsStoring())
            {
                // Serializing out not yet supported.
                throw new NotImplementedException();
            }

            // Loading from archive.
            int version;
            int temp32;
            uint temp32u;
            byte ucount;
            bool flag;
            float newFloat;
            string str = String.Empty;

            // The version value does not change how the rest is read, but it must still be
            // consumed to keep the stream aligned.
            ar.Read(out version);

            ar.Read(out str);
            // Both timestamps are stored as strings and converted to the Int64 properties by
            // SlmConvert.GetSecondsFromArchiveString.
            StartTime = SlmConvert.GetSecondsFromArchiveString(str);

            ar.Read(out str);
            MaxSPLTime = SlmConvert.GetSecondsFromArchiveString(str);

            // Reads go into locals first because out arguments cannot target properties.
            ar.Read(out temp32);
            Id = temp32;

            ar.Read(out temp32u);
            SRNumber = temp32u;
            ar.Read(out temp32u);
            THIndex = temp32u;
            ar.Read(out temp32u);
            ExcTHIndex = temp32u;
            ar.Read(out temp32u);
            NumTHSamples = temp32u;
            ar.Read(out temp32u);
            NumPreTrigTHSamples = temp32u;
            ar.Read(out temp32u);
            NumPostTrigTHSamples = temp32u;

            ar.Read(out newFloat);
            Duration = newFloat;

            ar.Read(out newFloat);
            Leq = newFloat;
            ar.Read(out newFloat);
            MaxSPL = newFloat;
            ar.Read(out newFloat);
            PeakMax = newFloat;
            ar.Read(out newFloat);
            TrigLevel = newFloat;

            // The RT60 block sits between the trigger level and the first octave flag, and T2
            // consumes it from the same archive position.
            T2.Serialize(ar);

            // Each optional array is preceded by a byte that acts only as a presence flag: zero
            // leaves the array null and reads no floats, while any other value reads the full
            // fixed bin count.
            ar.Read(out ucount);
            if (ucount != 0)
            {
                // Array lengths come from SlmConstants, not from the archive, so a file written
                // with different bin counts is misread from here on.
                FullOctaveLeq = new float[SlmConstants.FullOctaveBins];
                for (int i = 0; i < SlmConstants.FullOctaveBins; ++i)
                {
                    ar.Read(out newFloat);
                    FullOctaveLeq[i] = newFloat;
                }
            }
            
            ar.Read(out ucount);
            if (ucount != 0)
            {
                FullOctaveLMax = new float[SlmConstants.FullOctaveBins];
                for (int i = 0; i < SlmConstants.FullOctaveBins; ++i)
                {
                    ar.Read(out newFloat);
                    FullOctaveLMax[i] = newFloat;
                }
            }

            // The arrays come in a fixed order, full-octave Leq, full-octave LMax, third-octave
            // Leq and third-octave LMax, so this block must stay after the two full-octave reads.
            ar.Read(out ucount);
            if (ucount != 0)
            {
                ThirdOctaveLeq = new float[SlmConstants.ThirdOctaveBins];
                for (int i = 0; i < SlmConstants.ThirdOctaveBins; ++i)
                {
                    ar.Read(out newFloat);
                    ThirdOctaveLeq[i] = newFloat;
                }
            }
            
            ar.Read(out ucount);
            if (ucount != 0)
            {
                ThirdOctaveLMax = new float[SlmConstants.ThirdOctaveBins];
                for (int i = 0; i < SlmConstants.ThirdOctaveBins; ++i)
                {
                    ar.Read(out newFloat);
                    ThirdOctaveLMax[i] = newFloat;
                }
            }
            
            // The four overload flags follow in this order: OBA, overall, time history, and OBA
            // time history.
            ar.Read(out flag);
            ObaOverLoad = flag;
            ar.Read(out flag);
            OverLoad = flag;
            ar.Read(out flag);
            THOverLoad = flag;
            ar.Read(out flag);
            ObaTHOverLoad = flag;

            // Read Time History Data.
            ar.Read(out ucount);
            // A zero byte skips the time history, leaving ETHData as the empty instance from the
            // constructor.
            if (ucount != 0)
                ETHData.Serialize(ar);
        }
    }
}
