/*
 * Loads one interval record of a measurement from an MfcArchive into an IntervalInfo object;
 * storing is not supported and throws. The constructor sizes the fixed arrays from SlmConstants so
 * that Serialize can fill them in place, and each copy is capped at those sizes. Serialize reads
 * fields in stream order: a schema number, five CTime stamps, counted integer and float tables,
 * scalar levels, then length-prefixed byte blocks that are converted to floats or marshalled to
 * structs. Schema 8 and later add Flags and a nested MeasureRta record, and SEL is derived last
 * from Leq and RunTime.
 */
using System.Runtime.InteropServices;
using System;
using System.IO;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Archive;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    [Serializable]
    public class IntervalInfo : IArchive
    {
        public long StartTime { get; set; }

        public long EndTime { get; set; }

        public long PeakMaxTime { get; set; }

        public long MaxTime { get; set; }

        public long MinTime { get; set; }

        public int[] LnTable { get; set; }

        public int NumOba { get; set; }

        public uint SRNumber { get; set; }

        public float RunTime { get; set; }

        public float Leq { get; set; }

        public float LCeq { get; set; }

        public float LAeq { get; set; }

        public float SEL { get; set; }

        public float Max { get; set; }

        public float Peak { get; set; }

        public float Min { get; set; }

        public float SEA { get; set; }

        public float LTm5 { get; set; }

        public float PauseTime { get; set; }

        public float LwIeq { get; set; }

        public float Lweq { get; set; }

        public float[] LnValues { get; set; }

        public float[] LnPercents { get; set; }

        public float[] TWA { get; set; }

        public float[] CurrentProfile { get; set; }

        public float[,] SpectralLn { get; set; }

        /// <summary>
        /// Latitude and Longitude are replaced only when the archive holds a location block;
        /// otherwise they keep the defaults set by the constructor.
        /// </summary>
        public Degmin Latitude;
        public Degmin Longitude;
        public float Altitude { get; set; }
        /// <summary>
        /// Serialize sets this to 1 only when a location block was read and both coordinates pass
        /// its range checks; nothing in this class clears it.
        /// </summary>
        public ushort GpsFlags;
        public WeatherData_t Weather;
        public Overload_t CurrentOverloads;

        private SpectraInfo_t _fullOctaveSpectra;
        public SpectraInfo_t FullOctaveSpectra
        {
            get 
            { 
                return this._fullOctaveSpectra; 
            }

            set
            {
                this._fullOctaveSpectra = value;
            }
        }

        private SpectraInfo_t _thirdOctaveSpectra;
        public SpectraInfo_t ThirdOctaveSpectra
        {
            get 
            { 
                return this._thirdOctaveSpectra; 
            }

            set
            {
                this._thirdOctaveSpectra = value;
            }
        }

        /// <summary>
        /// The constructor sizes this to SlmConstants.NumEventCounters, and Serialize fills at most
        /// that many entries.
        /// </summary>
        public EventCounts_t[] ExceedCnts;

        public EnvPreampData_t P426A12Data;
        public uint Flags { get; set; }

        private MeasureRta _rta;
        public MeasureRta Rta
        {
            get 
            { 
                return this._rta; 
            }

            set
            {
                this._rta = value;
            }
        }

        /// <summary>
        /// Allocates the fixed-size arrays up front because Serialize writes into them by index
        /// rather than replacing them. SpectralLn stays null until a record with a positive band
        /// count is read. Rta is created here so that a schema 8 record can deserialize into it.
        /// </summary>
        public IntervalInfo()
        {
            this.LnTable = new int[SlmConstants.NumStatBins];
            this.LnValues = new float[SlmConstants.NumLns];
            this.LnPercents = new float[SlmConstants.NumLns];
            this.TWA = new float[SlmConstants.DoseChannels];
            this.CurrentProfile = new float[SlmConstants.ProfileSize];

            this.SpectralLn = null;
            this.Latitude = default(Degmin);
            this.Longitude = default(Degmin);
            this.Weather = default(WeatherData_t);
            this.CurrentOverloads = default(Overload_t);

            this._fullOctaveSpectra = default(SpectraInfo_t);
            this._fullOctaveSpectra.overallSpectra = new float[SlmConstants.ThirdOctaveBins];
            this._fullOctaveSpectra.maxSpectra = new float[SlmConstants.ThirdOctaveBins];
            this._fullOctaveSpectra.minSpectra = new float[SlmConstants.ThirdOctaveBins];

            this._thirdOctaveSpectra = default(SpectraInfo_t);
            this._thirdOctaveSpectra.overallSpectra = new float[SlmConstants.ThirdOctaveBins];
            this._thirdOctaveSpectra.maxSpectra = new float[SlmConstants.ThirdOctaveBins];
            this._thirdOctaveSpectra.minSpectra = new float[SlmConstants.ThirdOctaveBins];

            this.ExceedCnts = new EventCounts_t[SlmConstants.NumEventCounters];
            this.P426A12Data = default(EnvPreampData_t);

            this.Rta = new MeasureRta();
        }

        #region IArchive Members
        /// <summary>
        /// Only MfcArchive instances are handled; any other archive type returns without reading
        /// anything.
        /// </summary>
        public void Serialize(IArchive ar)
        {
            MfcArchive m_ar = ar as MfcArchive;
            if (m_ar != null)
            {
                this.Serialize(m_ar);
            }
        }

        /// <summary>
        /// Reads the record in the exact order it was written. Every read advances the archive, so
        /// reordering or skipping a read misaligns all later fields. Calling it on a storing
        /// archive throws NotImplementedException.
        /// </summary>
        public void Serialize(MfcArchive ar)
        {
            if (ar.IsStoring())
            {
                throw new NotImplementedException();
            }

            int schema = 0;

            int tmpInt = 0;
            uint tmpUint = 0;
            float tmpFloat = 0;

            CTime tmpCTime = null;

            // The schema number is kept local and is checked only at the end, to decide whether
            // the Flags and Rta fields follow.
            ar.Read(out schema);

            // Each CTime is reduced to its Time value, so the five timestamps are stored as longs.
            ar.Read(out tmpCTime);
            this.StartTime = tmpCTime.Time;

            ar.Read(out tmpCTime);
            this.EndTime = tmpCTime.Time;

            ar.Read(out tmpCTime);
            this.PeakMaxTime = tmpCTime.Time;

            ar.Read(out tmpCTime);
            this.MaxTime = tmpCTime.Time;

            ar.Read(out tmpCTime);
            this.MinTime = tmpCTime.Time;

            // A count-prefixed integer table: at most NumStatBins values are read, and a count of
            // zero or less reads none, which leaves the constructor's zeros.
            ar.Read(out tmpInt);
            int iCount = tmpInt;
            if (iCount > 0)
            {
                for (int i = 0; i < iCount && i < SlmConstants.NumStatBins; i++)
                {
                    ar.Read(out tmpInt);
                    this.LnTable[i] = tmpInt;
                }
            }

            ar.Read(out tmpInt);
            this.NumOba = tmpInt;
            // A band count above ThirdOctaveBins stops the load with InvalidDataException before
            // any table is allocated.
            if (this.NumOba > SlmConstants.ThirdOctaveBins)
            {
                throw new InvalidDataException("Invalid number of octave bands in interval record.");
            }

            // The table is NumLns rows by NumOba columns, read row by row. For example, with
            // NumOba 3 the stream holds row 0 bands 0 to 2, then row 1 bands 0 to 2, and so on. A
            // zero or negative count leaves SpectralLn null.
            if (this.NumOba > 0)
            {
                this.SpectralLn = new float[SlmConstants.NumLns,this.NumOba];
                for (int j = 0; j < SlmConstants.NumLns; j++)
                {
                    for (int k = 0; k < this.NumOba; k++)
                    {
                        ar.Read(out tmpFloat);
                        this.SpectralLn[j,k] = tmpFloat;
                    }
                }
            }

            ar.Read(out tmpUint);
            this.SRNumber = tmpUint;

            ar.Read(out tmpFloat);
            this.RunTime = tmpFloat;

            ar.Read(out tmpFloat);
            this.Leq = tmpFloat;

            ar.Read(out tmpFloat);
            this.LAeq = tmpFloat;

            ar.Read(out tmpFloat);
            this.LCeq = tmpFloat;

            ar.Read(out tmpFloat);
            this.Max = tmpFloat;

            ar.Read(out tmpFloat);
            this.Peak = tmpFloat;

            ar.Read(out tmpFloat);
            this.Min = tmpFloat;

            ar.Read(out tmpFloat);
            this.SEA = tmpFloat;

            ar.Read(out tmpFloat);
            this.LTm5 = tmpFloat;

            ar.Read(out tmpFloat);
            this.PauseTime = tmpFloat;

            ar.Read(out tmpFloat);
            this.Altitude = tmpFloat;

            ar.Read(out tmpFloat);
            this.LwIeq = tmpFloat;

            ar.Read(out tmpFloat);
            this.Lweq = tmpFloat;

            // A byte-length-prefixed float block: the length is in bytes and each float takes 4,
            // converted with BitConverter in machine byte order. For example, a prefix of 42 gives
            // 10 floats and the 2 extra bytes are ignored. Copies stop at NumLns.
            ar.Read(out tmpInt);
            byte[] tmpBytes = new byte[tmpInt];
            ar.Read(out tmpBytes, tmpInt);
            iCount = tmpInt / 4;   // length in *floats*
            for (int i = 0; (i < iCount) && (i < SlmConstants.NumLns); i++)
            {
                this.LnValues[i] = BitConverter.ToSingle(tmpBytes, i * 4);
            }

            // LnPercents has no prefix of its own; it reuses the byte count read for LnValues, so
            // both blocks must have the same length in the stream.
            ar.Read(out tmpBytes, tmpInt);
            for (int i = 0; (i < iCount) && (i < SlmConstants.NumLns); i++)
            {
                this.LnPercents[i] = BitConverter.ToSingle(tmpBytes, i * 4);
            }

            // TWA and CurrentProfile use the same byte-length-prefixed layout, each with its own
            // prefix, and are capped at DoseChannels and ProfileSize respectively.
            ar.Read(out tmpInt);
            tmpBytes = new byte[tmpInt];
            ar.Read(out tmpBytes, tmpInt);
            iCount = tmpInt / 4;
            for (int i = 0; (i < iCount) && (i < SlmConstants.DoseChannels); i++)
            {
                this.TWA[i] = BitConverter.ToSingle(tmpBytes, i * 4);
            }

            ar.Read(out tmpInt);
            tmpBytes = new byte[tmpInt];
            ar.Read(out tmpBytes, tmpInt);
            iCount = tmpInt / 4;
            for (int i = 0; (i < iCount) && (i < SlmConstants.ProfileSize); i++)
            {
                this.CurrentProfile[i] = BitConverter.ToSingle(tmpBytes, i * 4);
            }

            // One length prefix covers two consecutive blocks of that size, latitude then
            // longitude, each marshalled into a Degmin; a length of zero reads neither.
            ar.Read(out tmpInt);
            if (tmpInt > 0)
            {
                tmpBytes = new byte[tmpInt];
                ar.Read(out tmpBytes, tmpInt);
                Degmin degMin = new Degmin();
                degMin = TaldeFen.ByteArrayToStruct<Degmin>(tmpBytes, 0);
                this.Latitude = degMin;

                ar.Read(out tmpBytes, tmpInt);
                degMin = new Degmin();
                degMin = TaldeFen.ByteArrayToStruct<Degmin>(tmpBytes, 0);
                this.Longitude = degMin;
            }

            // Minutes must be at least 0 and below 60, and degrees must fall within the bounds
            // tested here. If a location block was present but either check fails, GpsFlags keeps
            // whatever value it already had.
            bool latOK = (this.Latitude.deg <= 180) && (this.Latitude.deg >= -90) && (this.Latitude.min >= 0F) && (this.Latitude.min < 60);
            bool lonOK = (this.Longitude.deg <= 360) && (this.Longitude.deg >= -180) && (this.Longitude.min >= 0F) && (this.Longitude.min < 60);
            if ((tmpInt > 0) && latOK && lonOK)
            {
                this.GpsFlags = 1;
            }

            // The weather and overload blocks are each a single length-prefixed struct; a length
            // of zero keeps the constructor default.
            ar.Read(out tmpInt);
            if (tmpInt > 0)
            {
                tmpBytes = new byte[tmpInt];
                ar.Read(out tmpBytes, tmpInt);
                WeatherData_t weatherData = new WeatherData_t();
                weatherData = TaldeFen.ByteArrayToStruct<WeatherData_t>(tmpBytes, 0);
                this.Weather = weatherData;
            }

            ar.Read(out tmpInt);
            if (tmpInt > 0)
            {
                tmpBytes = new byte[tmpInt];
                ar.Read(out tmpBytes, tmpInt);
                Overload_t tmpOver = new Overload_t();
                tmpOver = TaldeFen.ByteArrayToStruct<Overload_t>(tmpBytes, 0);
                this.CurrentOverloads = tmpOver;
            }

            // read 1/1 and 1/3 octave spectra
            ar.Read(out tmpInt);
            // As with the location, one prefix sizes both spectra blocks, full octave first and
            // third octave second. The assigned structs replace the ones the constructor set up.
            if (tmpInt > 0)
            {
                tmpBytes = new byte[tmpInt];
                ar.Read(out tmpBytes, tmpInt);
                SpectraInfo_t temp = new SpectraInfo_t();
                temp = TaldeFen.ByteArrayToStruct<SpectraInfo_t>(tmpBytes, 0);
                this.FullOctaveSpectra = temp;

                ar.Read(out tmpBytes, tmpInt);
                temp = TaldeFen.ByteArrayToStruct<SpectraInfo_t>(tmpBytes, 0);
                this.ThirdOctaveSpectra = temp;
            }

            // The block holds consecutive EventCounts_t records whose size comes from
            // Marshal.SizeOf on the first array element. For example, a 96-byte block with 24-byte
            // records yields 4 entries. The count is capped at NumEventCounters, and a partial
            // trailing record is ignored.
            ar.Read(out tmpInt);
            if (tmpInt > 0)
            {
                tmpBytes = new byte[tmpInt];
                ar.Read(out tmpBytes, tmpInt);
                int len = Marshal.SizeOf(this.ExceedCnts[0]);
                iCount = tmpInt / len;
                for (int i = 0; (i < iCount) && (i < SlmConstants.NumEventCounters); i++)
                {
                    this.ExceedCnts[i] = TaldeFen.ByteArrayToStruct<EventCounts_t>(tmpBytes, i * len);
                }
            }

            // Flags and the nested Rta record exist only from schema 8 on; older records leave
            // Flags at 0 and Rta as constructed.
            if (schema >= 8)
            {
                ar.Read(out tmpUint);
                this.Flags = tmpUint;

                this.Rta.Serialize(ar);
            }

            // SEL is derived rather than read. It stays InvalidVal unless Leq is above InvalidVal
            // and RunTime is positive; in that case it is Leq plus the decibel conversion of
            // RunTime.
            this.SEL = SlmConstants.InvalidVal;
            if ((this.Leq > SlmConstants.InvalidVal) && (this.RunTime > 0F))
            {
                this.SEL = this.Leq + SlmConvert.ToDecibels(this.RunTime, true);
            }
        }
        #endregion
    }
}
