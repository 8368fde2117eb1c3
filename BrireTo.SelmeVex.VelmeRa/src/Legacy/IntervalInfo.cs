/*
 * Reads one measurement interval's stored results from an MFC archive into this object:
 * timestamps, statistical tables, band levels, dose and profile arrays, GPS, weather, overload,
 * spectra and event counters, and from version 8 on also flags and RTA data. The constructor
 * allocates every fixed-size array from SlmConstants, so Serialize can fill them by index and
 * trims any longer stored array to those sizes. Serialize(IArchive) only forwards to the
 * MfcArchive overload. That overload reads fields strictly in archive order, so each read depends
 * on every earlier read having consumed its bytes. Writing is not supported.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using BrireTo.SelmeVex.VelmeRa.Archive;
using BrireTo.SelmeVex.VelmeRa.Core;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
    /// <summary>
    /// Only loading is implemented, and SEL gets a value only at the end of a complete Serialize
    /// read.
    /// </summary>
    [Serializable]
    public class IntervalInfo :  IArchive
    {
        public long StartTime { get; set; }
        public long EndTime { get; set; }
        public long PeakMaxTime { get; set; }
        public long MaxTime { get; set; } 
        public long MinTime { get; set; }
        /// <summary>
        /// Holds SlmConstants.NumStatBins entries after construction; Serialize overwrites at most
        /// that many, and later entries stay zero when the archive stores fewer.
        /// </summary>
        public int[] LnTable { get; set; }
        /// <summary>
        /// Band count read from the archive; it sets the second dimension of SpectralLn and is
        /// rejected when above SlmConstants.ThirdOctaveBins.
        /// </summary>
        public int NumOba { get; set; }
        public UInt32 SRNumber { get; set; }
        public float RunTime { get; set; }
        public float Leq { get; set; }
        public float LCeq { get; set; }
        public float LAeq { get; set; }
        /// <summary>
        /// Not stored in the archive; Serialize derives it from Leq and RunTime after every other
        /// field has been read.
        /// </summary>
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
        /// <summary>
        /// Stays null unless the archive reports a positive band count; it is then
        /// SlmConstants.NumLns rows by NumOba columns.
        /// </summary>
        public float[,] SpectralLn { get; set; } 
        public float Altitude { get; set; }

        /// <summary>
        /// Both spectra start with overall, max and min arrays of SlmConstants.ThirdOctaveBins
        /// values, the full-octave one included; a stored spectra block replaces the whole struct.
        /// </summary>
        private SpectraInfo_t _fullOctaveSpectra;
        public SpectraInfo_t FullOctaveSpectra { get { return _fullOctaveSpectra; } set { _fullOctaveSpectra = value; } }
        private SpectraInfo_t _thirdOctaveSpectra;
        public SpectraInfo_t ThirdOctaveSpectra { get { return _thirdOctaveSpectra; } set { _thirdOctaveSpectra = value; } }


        public degmin Latitude;
        public degmin Longitude;
        public UInt16 GpsFlags;
        public WeatherData_t Weather;
        public Overload_t CurrentOverloads;
        /// <summary>
        /// Has SlmConstants.NumEventCounters slots; Serialize fills as many as fit in the stored
        /// byte count.
        /// </summary>
        public EventCounts_t[] ExceedCnts;


        public EnvPreampData_t P426A12Data;

        #region RTA

        public UInt32 Flags { get; set; }
        private MeasureRta _rta;
        public MeasureRta Rta { get { return _rta; } set { _rta = value; } }

        #endregion RTA
        #region constructors

        /// <summary>
        /// Allocation here is a precondition of Serialize. Serialize writes LnTable, LnValues,
        /// LnPercents, TWA, CurrentProfile and ExceedCnts by index without allocating them, and it
        /// uses ExceedCnts[0] to size one event counter record.
        /// </summary>
        public IntervalInfo()
        {
            LnTable = new int [SlmConstants.NumStatBins];
            LnValues = new float [SlmConstants.NumLns];
            LnPercents = new float [SlmConstants.NumLns];
            TWA = new float [SlmConstants.DoseChannels];
            CurrentProfile = new float [SlmConstants.ProfileSize];
            SpectralLn = null;

            Latitude = new degmin();
            Longitude = new degmin();
            Weather = new WeatherData_t();
            CurrentOverloads = new Overload_t();

            _fullOctaveSpectra = new SpectraInfo_t();
            _fullOctaveSpectra.overallSpectra = new float [SlmConstants.ThirdOctaveBins]; ;
            _fullOctaveSpectra.maxSpectra = new float [SlmConstants.ThirdOctaveBins]; ;
            _fullOctaveSpectra.minSpectra = new float[SlmConstants.ThirdOctaveBins]; ;
            
            _thirdOctaveSpectra = new SpectraInfo_t();
            _thirdOctaveSpectra.overallSpectra = new float [SlmConstants.ThirdOctaveBins]; ;
            _thirdOctaveSpectra.maxSpectra = new float [SlmConstants.ThirdOctaveBins]; ;
            _thirdOctaveSpectra.minSpectra = new float [SlmConstants.ThirdOctaveBins]; ;

            ExceedCnts = new EventCounts_t [SlmConstants.NumEventCounters];
            P426A12Data = new EnvPreampData_t();

            Rta = new MeasureRta();
        }

        #endregion constructor

        #region serialization - convert to IArchive
        /// <summary>
        /// Convert to IArchive
        /// </summary>
        /// <param name="ar"></param>
        public void Serialize(IArchive ar)
        {
            // Any other archive kind is ignored and leaves the object as constructed.
            var mfcAr = ar as MfcArchive;
            if (mfcAr == null)
                return;

            Serialize(mfcAr);
        }

        public void Serialize(MfcArchive ar)
        {
            // The version read first decides, near the end of the read, whether flags and RTA data
            // follow.
            Int32 version = 0;  // archive version number
            Int32 i32Val = 0;   // temporary holder for values stored in the MFC archive representd by an int
            Int32 arrSiz = 0;   // temporary holder for array size in bytes
            UInt32 u32Val = 0;  // temporary holder for UInt values
            Single flt = 0.0f;  // temporary holder for float values
            if (ar.IsStoring())
                throw new NotImplementedException();

            /* version number */
            ar.Read(out version);
            /* start time */
            CTime tm;
            // Each CTime read is converted to its Time value; the five timestamps come in this
            // fixed order: start, end, peak maximum, maximum, minimum.
            ar.Read(out tm);
            StartTime = tm.Time;
            /* end time */
            ar.Read(out tm);
            EndTime = tm.Time;
            /* max time for peak */
            ar.Read(out tm);
            PeakMaxTime = tm.Time;
            /* max time */
            ar.Read(out tm);
            MaxTime = tm.Time;
            /* min time */
            ar.Read(out tm);
            MinTime = tm.Time;

            /* LN Table */
            ar.Read(out arrSiz);
            // The first int is the stored entry count, and each following int is one table entry.
            // Example: a count of 3 reads three more ints into LnTable[0..2].
            i32Val = arrSiz;
            if (i32Val > 0)
            {
                for (int ndx = 0; ndx < i32Val && ndx < SlmConstants.NumStatBins; ndx++)
                {
                    ar.Read(out arrSiz);
                    LnTable[ndx] = arrSiz;
                }
            }

            /* output bands */
            ar.Read(out arrSiz);
            NumOba = arrSiz;
            // Checked before allocation, so SpectralLn never has more columns than there are
            // third-octave bands.
            if (NumOba > SlmConstants.ThirdOctaveBins)
                throw new InvalidDataException("Number of output bands out of range: " + NumOba);
            if (NumOba > 0)
            {
                // Values are stored row by row: all NumOba bands of the first Ln row, then the
                // next row. Example: NumOba 2 reads NumLns × 2 floats.
                SpectralLn = new float[SlmConstants.NumLns,NumOba];
                for (int ndx = 0; ndx < SlmConstants.NumLns; ndx++)
                {
                    for (int idy=0; idy<NumOba; idy++)
                    {
                        ar.Read(out flt);
                        SpectralLn[ndx, idy] = flt;
                    }
                }
            }

            /* id */
            ar.Read(out u32Val);
            SRNumber = u32Val;

            /* run time */
            ar.Read(out flt);
            RunTime = flt;

            /* leq */
            ar.Read(out flt);
            Leq = flt;

            /* laeq */
            ar.Read(out flt);
            LAeq = flt;

            /* lceq */
            ar.Read(out flt);
            LCeq = flt;

            /* max */
            ar.Read(out flt);
            Max = flt;

            /* Peak */
            ar.Read(out flt);
            Peak = flt;

            /* min */
            ar.Read(out flt);
            Min = flt;

            /* sea */
            ar.Read(out flt);
            SEA = flt;

            /* lt5 */
            ar.Read(out flt);
            LTm5 = flt;

            /* pause time */
            ar.Read(out flt);
            PauseTime = flt;

            /* altitude */
            ar.Read(out flt);
            Altitude = flt;

            /* lw1eq */
            ar.Read(out flt);
            LwIeq = flt;

            /* lweq */
            ar.Read(out flt);
            Lweq = flt;

            byte[] bytes;
            int len;
            // The byte length read here applies to both the LnValues block and the LnPercents
            // block that follow, so both are read with the same size.
            ar.Read(out i32Val);
            len = i32Val;
            bytes = new byte[len];
            // Converts the byte length to a float count. Example: 40 bytes gives 10 floats; only
            // the first SlmConstants.NumLns are kept, but all 40 bytes are still consumed.
            arrSiz = len/sizeof (float); // for floats

            ar.Read(out bytes, len);
            for (int ndx = 0; (ndx < arrSiz)  && ndx < SlmConstants.NumLns; ndx++) 
                LnValues[ndx] = BitConverter.ToSingle(bytes, ndx * sizeof(float));

            ar.Read(out bytes, len);
            for (int ndx = 0; (ndx < arrSiz)  && (ndx < SlmConstants.NumLns); ndx++) 
                LnPercents[ndx] = BitConverter.ToSingle(bytes, ndx * sizeof(float));

            // TWA has its own length prefix; values beyond SlmConstants.DoseChannels are read but
            // dropped.
            ar.Read(out i32Val);
            len = i32Val;
            bytes = new byte[len];
            arrSiz = len/sizeof (float); // for floats

            ar.Read(out bytes, len);
            for (int ndx = 0; (ndx < arrSiz) && (ndx < SlmConstants.DoseChannels); ndx++) 
                TWA[ndx] = BitConverter.ToSingle(bytes, ndx * sizeof(float));

            // The profile uses the same length-prefixed float block, capped at
            // SlmConstants.ProfileSize.
            ar.Read(out i32Val);
            len = i32Val;
            bytes = new byte[len];
            arrSiz = len/sizeof (float); // for floats
            ar.Read(out bytes, len);

            for (int ndx = 0; (ndx < arrSiz) && (ndx < SlmConstants.ProfileSize); ndx++) 
                CurrentProfile[ndx] = BitConverter.ToSingle(bytes, ndx * sizeof(float));

            /* read GPS */
            ar.Read(out i32Val);
            len = i32Val;
            // A length of zero or less means no GPS block follows, and the constructed positions
            // remain. Otherwise latitude and longitude are two blocks of the same length, each
            // decoded into a degmin by TaldeFen.ByteArrayToStruct from offset 0.
            if (len > 0)
            {
                bytes = new byte[len];
                ar.Read(out bytes, len);
                degmin c = new degmin();
                c = TaldeFen.ByteArrayToStruct<degmin>(bytes, 0);
                Latitude = c;
                ar.Read(out bytes, len);
                c = new degmin();
                c = TaldeFen.ByteArrayToStruct<degmin>(bytes, 0);
                Longitude = c;
            }

            /* Weather */
            ar.Read(out i32Val);
            len = i32Val;
            // Same optional length-prefixed block as GPS: skipped on a length of zero or less,
            // otherwise decoded into one WeatherData_t.
            if (len > 0)
            {
                bytes = new byte[len];
                ar.Read(out bytes, len);
                var c = new WeatherData_t();
                c = TaldeFen.ByteArrayToStruct<WeatherData_t>(bytes, 0);
                Weather = c;
            }

            /* Overload */
            ar.Read(out i32Val);
            len = i32Val;
            // The overload record uses the same optional block pattern.
            if (len > 0)
            {
                bytes = new byte[len];
                ar.Read(out bytes, len);
                var c = new Overload_t();
                c = TaldeFen.ByteArrayToStruct<Overload_t>(bytes, 0);
                CurrentOverloads = c;
            }

            /* spectra */
            ar.Read(out i32Val);
            len = i32Val;
            // One length covers both spectra: the full-octave struct is read first, then the
            // third-octave struct with the same byte count. Each replaces the struct and arrays
            // allocated in the constructor.
            if (len > 0)
            {
                bytes = new byte[len];
                ar.Read(out bytes, len);
                var c = new SpectraInfo_t();
                c = TaldeFen.ByteArrayToStruct<SpectraInfo_t>(bytes, 0);
                FullOctaveSpectra = c;
                ar.Read(out bytes, len);
                c = TaldeFen.ByteArrayToStruct<SpectraInfo_t>(bytes, 0);
                ThirdOctaveSpectra = c;
            }

            /* event counters */
            ar.Read(out i32Val);
            len = i32Val;
            if (len > 0)
            {
                // The marshalled size of one EventCounts_t divides the block. Example: 48 bytes
                // with a 12-byte record gives four counters, each decoded at offset ndx × evSiz;
                // records beyond SlmConstants.NumEventCounters are ignored.
                int evSiz = Marshal.SizeOf<EventCounts_t>(ExceedCnts[0]);
                bytes = new byte[len];
                ar.Read(out bytes, len);
                arrSiz = len/evSiz; // array of structs
                for (int ndx=0; ndx<arrSiz && ndx < SlmConstants.NumEventCounters; ndx++)
                    ExceedCnts[ndx] = TaldeFen.ByteArrayToStruct<EventCounts_t>(bytes, ndx * evSiz);
            }

 
            // Archives older than version 8 leave Flags and Rta at their constructed values.
            // Rta.Serialize continues reading from the same archive, so this must stay the last
            // read.
            if (version >= 8) // RTA was added in version 8
            {
                /* flags */
                ar.Read(out u32Val);
                Flags = u32Val;

                /* RTA data */
                Rta.Serialize(ar);
            }

            SEL = SlmConstants.InvalidVal;
            // SEL stays SlmConstants.InvalidVal unless Leq is above that marker and RunTime is
            // positive. Otherwise it is Leq plus SlmConvert.VsqTodB applied to the run time.
            if (Leq > SlmConstants.InvalidVal && RunTime > 0)
                SEL = Leq + SlmConvert.VsqTodB(RunTime);

        }
        #endregion serialization - convert to IArchive
    }
}
