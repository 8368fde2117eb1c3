/*
 * Records one meter calibration as an observable object that serializes to XML under the element
 * names given in its attributes, with its date held as seconds from SlmConstants.Epoch. Most
 * setters go through SetProperty, so bound views are told when values change. The Str properties,
 * SpectralDataAvailable and SessionLog carry XmlIgnore and JsonIgnore, so they are not persisted,
 * and each Str property is rebuilt from the stored values on every read. GetCalOffset turns the
 * scale into a dB offset and serves both the constructor and CalibrationOffsetStr. Equality and
 * hashing use the preamp, meter and date fields plus the spectra, and ignore type, level, scale
 * and offset.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    [XmlType("Calibration")]
    public class Calibration : ObservableObject, IEquatable<Calibration>
    {
        private CalibrationType _calibrationType;
        private PreampType _preampType;
        private string _preampName;
        private string _meterModel;
        private string _serialNumber;
        /// <summary>
        /// Seconds counted from SlmConstants.Epoch; GetCalDateTime and every date string add this
        /// count to that epoch.
        /// </summary>
        private UInt32 _calibrationDate;
        private float _calibrationScale;
        private float _calibrationLevel;
        private float _calibrationOffset;
        private float _deviation;
        private Int32 _bins;
        private float[] _spectralData;
        private bool _sessionLog;

        /// <summary>
        /// Caches for the Str properties below; each getter overwrites its field on every read, so
        /// nothing else keeps these current.
        /// </summary>
        private string _calibrationDateStr;
        private string _calibrationDateShortStr;
        private string _calibrationScaleStr;
        private string _calibrationLevelStr;
        private string _calibrationOffsetStr;
        private string _deviationStr;
        /// <summary>
        /// Built from model and serial when first read or set by the full constructor; once
        /// non-empty it is not rebuilt when MeterModel or SerialNumber change later.
        /// </summary>
        private string _modelSerialKey;

        [XmlElement("CalType")]
        public CalibrationType CalibrationType
        {
            get { return _calibrationType; }
            set { SetProperty(ref _calibrationType, value); }
        }
        [XmlElement("PreampType")]
        public PreampType PreampType
        {
            get { return _preampType; }
            set { SetProperty(ref _preampType, value); }
        }
        [XmlElement("PreampName")]
        public string PreampName
        {
            get { return _preampName; }
            set { SetProperty(ref _preampName, value); }
        }
        [XmlElement("Model")]
        public string MeterModel
        {
            get { return _meterModel; }
            set { SetProperty(ref _meterModel, value); }
        }
        [XmlElement("SerialNumber")]
        public string SerialNumber
        {
            get { return _serialNumber; }
            set { SetProperty(ref _serialNumber, value); }
        }
        [XmlElement("CalDate")]
        public uint CalibrationDate
        {
            get { return _calibrationDate; }
            set { SetProperty(ref _calibrationDate, value); }
        }
        [XmlElement("CalScale")]
        public float CalibrationScale
        {
            get { return _calibrationScale; }
            set { SetProperty(ref _calibrationScale, value); }
        }
        [XmlElement("CalLevel")]
        public float CalibrationLevel
        {
            get { return _calibrationLevel; }
            set { SetProperty(ref _calibrationLevel, value); }
        }
        [XmlElement("CalOffset")]
        public float CalibrationOffset
        {
            get { return _calibrationOffset; }
            set { SetProperty(ref _calibrationOffset, value); }
        }
        [XmlElement("Deviation")]
        public float Deviation
        {
            get { return _deviation; }
            set { _deviation = value; }
        }
        [XmlElement("Bins")]
        public Int32 Bins
        {
            get { return _bins; }
            set { SetProperty(ref _bins, value); }
        }
        [XmlArray("Spectra")]
        [XmlArrayItem("Bin")]
        public float[] SpectralData
        {
            get { return _spectralData; }
            set { SetProperty(ref _spectralData, value); }
        }

        [System.Xml.Serialization.XmlIgnore]
        [JsonIgnore]
        public bool SpectralDataAvailable
        {
            // Decided by Bins alone: Bins of 0 or less gives false even when SpectralData holds
            // values, and a positive Bins gives true even when SpectralData is null.
            get { return _bins > 0 ? true : false; }
        }
        [System.Xml.Serialization.XmlIgnore]
        [JsonIgnore]
        public bool SessionLog
        {
            get { return _sessionLog; }
            set { SetProperty(ref _sessionLog, value); }
        }

        [System.Xml.Serialization.XmlIgnore]
        [JsonIgnore]
        public string CalibrationDateStr
        {
            // Recomputed from CalibrationDate on each read; if GetCalDateTimeString fails to
            // format, this returns an empty string.
            get { return _calibrationDateStr = string.Format("{0}", GetCalDateTimeString("dd MMM yyyy HH:mm:ss")); }
            private set { _calibrationDateStr = value; }
        }
        [System.Xml.Serialization.XmlIgnore]
        [JsonIgnore]
        public string CalibrationDateShortStr
        {
            get { return _calibrationDateShortStr = string.Format("{0}", GetCalDateTimeString("yyyy-MM-dd")); }
            private set { _calibrationDateShortStr = value; }
        }
        [System.Xml.Serialization.XmlIgnore]
        [JsonIgnore]
        public string CalibrationScaleStr
        {
            // Formats with two decimals in the current culture, so a scale of 1.5 reads "1.50 dB".
            get { return _calibrationScaleStr = string.Format("{0} dB", CalibrationScale.ToString("F2")); }
            private set { _calibrationScaleStr = value; }
        }
        [System.Xml.Serialization.XmlIgnore]
        [JsonIgnore]
        public string CalibrationLevelStr
        {
            get { return _calibrationLevelStr = string.Format("{0} dB", CalibrationLevel.ToString("F2")); }
            private set { _calibrationLevelStr = value; }
        }
        [System.Xml.Serialization.XmlIgnore]
        [JsonIgnore]
        public string CalibrationOffsetStr
        {
            // Shows the freshly computed offset rather than the stored _calibrationOffset, so it
            // follows later changes to CalibrationType or CalibrationScale.
            get { return _calibrationOffsetStr = string.Format("{0} dB", GetCalOffset().ToString("F2")); }
            private set { _calibrationOffsetStr = value; }
        }
        [System.Xml.Serialization.XmlIgnore]
        [JsonIgnore]
        public string DeviationStr
        {
            get { return _deviationStr = string.Format("{0} dB", Deviation.ToString("F2")); }
            private set { _deviationStr = value; }
        }
        [System.Xml.Serialization.XmlIgnore]
        [JsonIgnore]
        public string ModelSerialKey
        {
            get
            {
                // An empty key counts as unset, so assigning an empty string makes the next read
                // rebuild it; model "M1" and serial "42" give "M1 42".
                if (string.IsNullOrEmpty(_modelSerialKey))
                {
                    _modelSerialKey = string.Format("{0} {1}", _meterModel, _serialNumber);
                }
                return _modelSerialKey;
            }
            set { _modelSerialKey = value; }
        }

        public Calibration()
        {

        }

        /// <summary>
        /// Preamp type, date, scale, bin count and spectra come from calData, while type, name,
        /// model, serial and level come from the arguments; fields are assigned directly, so no
        /// change notices are raised.
        /// </summary>
        public Calibration(CalibrationType calType, string name, string model, string serial, CalData2_t calData, float level, bool sessionLog = false)
        {
            _calibrationType = calType;
            _preampType = calData.preampType;
            _preampName = name;
            _meterModel = model;
            _serialNumber = serial;
            _calibrationDate = calData.calibrationDate;
            _calibrationScale = calData.calibrationScale;
            _calibrationLevel = level;
            // Must follow the type and scale assignments above, because GetCalOffset reads
            // CalibrationType and CalibrationScale; placed earlier, it would compute from their
            // default values.
            _calibrationOffset = GetCalOffset();
            _bins = calData.bins;
            _spectralData = calData.spectralData;
            _sessionLog = sessionLog;
            // Built here in the same form ModelSerialKey uses, so that getter returns it without
            // rebuilding.
            _modelSerialKey = string.Format("{0} {1}", model, serial);
        }

        /// <summary>
        /// CalibrationDate counts seconds from SlmConstants.Epoch.
        /// </summary>
        public DateTime GetCalDateTime()
        {
            DateTime dt = SlmConstants.Epoch.AddSeconds(CalibrationDate);
            return dt;
        }

        public string GetCalDateTimeString()
        {
            // The default format puts the abbreviated weekday before the day, unlike the formats
            // CalibrationDateStr and CalibrationDateShortStr use.
            return GetCalDateTimeString("ddd dd MMM yyyy HH:mm:ss");
        }

        public string GetCalDateTimeString(string dateFormat)
        {
            string strDate = string.Empty;
            DateTime dt = SlmConstants.Epoch.AddSeconds(CalibrationDate);
            // A format string the DateTime formatter rejects throws; the exception is caught, its
            // message is discarded, and the method returns an empty string.
            try
            {
                strDate = dt.ToString(dateFormat);
            }
            catch (System.Exception ex)
            {
                string s = ex.Message;
            }
            return strDate;
        }

        public float GetCalOffset()
        {
            float offset = 0.0f;
            // Normal gives -20·log10(scale), so a scale of 0.5 yields about 6.02 dB and 1.0 yields
            // 0 dB; CalCheck returns the scale itself; any other type returns 0.
            switch (CalibrationType)
            {
                case CalibrationType.Normal:
                    offset = (float)(-20.0 * Math.Log10(CalibrationScale));
                    break;
                case CalibrationType.CalCheck:
                    offset = CalibrationScale;
                    break;
            }
            return offset;
        }


        /// <summary>
        /// Returns formatted string of stored data.  Helpful for debugging.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            string levels = " --- ";
            string offset = " --- ";

            // Non-positive levels are shown as the " --- " placeholder instead of a number.
            if (CalibrationLevel > 0)
            {
                levels = CalibrationLevelStr;
            }
            // Only a positive scale shows an offset; under Normal a scale of 0 would make Log10
            // return negative infinity and a negative scale would give NaN.
            if (CalibrationScale > 0)
            {
                offset = CalibrationOffsetStr;
            }

            // Output is pipe-separated: type, model, serial, preamp name, level, offset and date,
            // then "BIN|" with the bin count, then each spectral value to two decimals; Bins 2
            // with {1.234, 5} ends in "BIN|2|1.23|5.00".
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("{0}|", CalibrationType.ToString());
            sb.AppendFormat("{0}|", MeterModel);
            sb.AppendFormat("{0}|", SerialNumber);
            sb.AppendFormat("{0}|", PreampName);
            sb.AppendFormat("{0}|", levels);
            sb.AppendFormat("{0}|", offset);
            sb.AppendFormat("{0}|", CalibrationDateStr);
            sb.AppendFormat("BIN|{0}", Bins);
            if (SpectralData != null)
            {
                for (int i = 0; i < SpectralData.Length; i++)
                {
                    sb.AppendFormat("|{0:F2}", SpectralData[i]);
                }
            }
            return sb.ToString();
        }


        #region IEquatable<Calibration> Implementation  ... Used to compare Calibration objects.

        public bool Equals(Calibration other)
        {
            if (other is null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            // Two null arrays compare equal through their null lengths, and a null array against a
            // non-null one fails the length test before the element-by-element comparison runs.
            return PreampType == other.PreampType && 
                PreampName == other.PreampName && 
                MeterModel == other.MeterModel && 
                SerialNumber == other.SerialNumber && 
                CalibrationDate == other.CalibrationDate && 
                SpectralDataAvailable == other.SpectralDataAvailable && 
                SpectralData?.Length == other.SpectralData?.Length &&
                (SpectralData == null || SpectralData.AsSpan().SequenceEqual(other.SpectralData.AsSpan()));
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Calibration);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Mixes only the five scalar fields that Equals compares, so objects that compare
                // equal always get equal hashes; a null string hashes like an empty one.
                // Multiplication binds tighter than ^, so each step is (hash * 23) ^ field.
                int hash = 17;

                hash = hash * 23 ^ PreampType.GetHashCode();
                hash = hash * 23 ^ (PreampName ?? "").GetHashCode();
                hash = hash * 23 ^ (MeterModel ?? "").GetHashCode();
                hash = hash * 23 ^ (SerialNumber ?? "").GetHashCode();
                hash = hash * 23 ^ CalibrationDate.GetHashCode();
                return hash;
            }
        }

        public static bool operator == (Calibration lhs, Calibration rhs)
        {
            // The 'is null' pattern avoids calling this operator recursively, which a == null test
            // here would do.
            if (lhs is null)
            {
                return rhs is null; // if both null they are equal and 'null == null' yields true;
            }
            // With lhs non-null, Equals returns false for a null rhs.
            return lhs.Equals(rhs);
        }

        public static bool operator != (Calibration lhs, Calibration rhs)
        {
            return !(lhs == rhs);
        }

        #endregion

    }
}
