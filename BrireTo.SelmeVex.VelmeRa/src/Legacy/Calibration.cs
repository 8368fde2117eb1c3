/*
 * Holds one meter-and-preamp calibration record that is serialized to XML under the element names
 * in its attributes, with observable setters for binding. The stored values are the raw ones:
 * type, scale, level, a date counted in seconds from SlmConstants.Epoch, and spectral bins. The
 * Str properties and GetCalOffset work out display text and a dB offset from those values each
 * time they are read. The second constructor copies a CalData2_t plus a level supplied by the
 * caller. Equality and hashing use only preamp type and name, meter model, serial number and date,
 * so records that differ only in scale, level or spectra compare equal.
 */
using BrireTo.SelmeVex.VelmeRa.Core;
using BrireTo.SelmeVex.VelmeRa.Mvvm;
using System;
using System.Text;
using System.Xml.Serialization;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
    [XmlType("Calibration")]
    public class Calibration : ObservableObject, IEquatable<Calibration>
    {
        /// <summary>
        /// Backing fields for the XML-serialized properties below; the second constructor writes
        /// them directly rather than through the property setters.
        /// </summary>
        private CalibrationType _calibrationType;
        private PreampType _preampType;
        private string _preampName;
        private string _meterModel;
        private string _serialNumber;
        private uint _calibrationDate;
        private float _calibrationScale;
        private float _calibrationLevel;
        private float _calibrationOffset;
        private float _deviation;
        private int _bins;
        private float[] _spectralData;
        private bool _sessionLog;

        /// <summary>
        /// Caches for the formatted strings; each getter rebuilds its field on every read, so a
        /// cached value never lags behind the numbers it shows.
        /// </summary>
        private string _calibrationDateStr;
        private string _calibrationDateShortStr;
        private string _calibrationScaleStr;
        private string _calibrationLevelStr;
        private string _calibrationOffsetStr;
        private string _deviationStr;
        // Model and Serial Number
        private string _modelSerialKey;

        [XmlElement("CalType")]
        public CalibrationType CalibrationType
        {
            get => _calibrationType;
            set => Set(nameof(CalibrationType), ref _calibrationType, value);
        }

        [XmlElement("PreampType")]
        public PreampType PreampType
        {
            get => _preampType;
            set => Set(nameof(PreampType), ref _preampType, value);
        }

        [XmlElement("PreampName")]
        public string PreampName
        {
            get => _preampName;
            set => Set(nameof(PreampName), ref _preampName, value);
        }

        [XmlElement("Model")]
        public string MeterModel
        {
            get => _meterModel;
            set => Set(nameof(MeterModel), ref _meterModel, value);
        }

        [XmlElement("SerialNumber")]
        public string SerialNumber
        {
            get => _serialNumber;
            set => Set(nameof(SerialNumber), ref _serialNumber, value);
        }

        /// <summary>
        /// Seconds after SlmConstants.Epoch, converted by GetCalDateTime and the date strings; 0
        /// therefore means the epoch itself.
        /// </summary>
        [XmlElement("CalDate")]
        public uint CalibrationDate
        {
            get => _calibrationDate;
            set => Set(nameof(CalibrationDate), ref _calibrationDate, value);
        }

        [XmlElement("CalScale")]
        public float CalibrationScale
        {
            get => _calibrationScale;
            set => Set(nameof(CalibrationScale), ref _calibrationScale, value);
        }

        /// <summary>
        /// dB SPL
        /// </summary>
        [XmlElement("CalLevel")]
        public float CalibrationLevel
        {
            get => _calibrationLevel;
            set => Set(nameof(CalibrationLevel), ref _calibrationLevel, value);
        }

        /// <summary>
        /// Stored apart from GetCalOffset: the second constructor fills it once from GetCalOffset,
        /// and later changes to type or scale do not update it, while CalibrationOffsetStr
        /// recomputes on each read.
        /// </summary>
        [XmlElement("CalOffset")]
        public float CalibrationOffset
        {
            get => _calibrationOffset;
            set => Set(nameof(CalibrationOffset), ref _calibrationOffset, value);
        }

        [XmlElement("Deviation")]
        public float Deviation
        {
            get => _deviation;
            set => _deviation = value;
        }

        [XmlElement("Bins")]
        public int Bins
        {
            get => _bins;
            set => Set(nameof(Bins), ref _bins, value);
        }

        /// <summary>
        /// Written as a Spectra element with one Bin child per array value.
        /// </summary>
        [XmlArray("Spectra")]
        [XmlArrayItem("Bin")]
        public float[] SpectralData
        {
            get => _spectralData;
            set => Set(nameof(SpectralData), ref _spectralData, value);
        }

        /// <summary>
        /// Depends on the Bins count alone, not on whether SpectralData is set or how long it is.
        /// </summary>
        [XmlIgnore]
        public bool SpectralDataAvailable => _bins > 0;

        /// <summary>
        /// Not saved with the record; it is set only by the constructor argument or this setter.
        /// </summary>
        [XmlIgnore]
        public bool SessionLog
        {
            get => _sessionLog;
            set => Set(nameof(SessionLog), ref _sessionLog, value);
        }

        [XmlIgnore]
        public string CalibrationDateStr
        {
            get
            {
                // Example: a CalibrationDate of 90061 adds one day, one hour, one minute and one
                // second to the epoch. Month names follow the current culture, and the result is
                // an empty string if formatting throws.
                _calibrationDateStr = string.Format("{0}", GetCalDateTimeString("dd MMM yyyy HH:mm:ss"));
                return _calibrationDateStr;
            }
            private set => _calibrationDateStr = value;
        }

        [XmlIgnore]
        public string CalibrationDateShortStr
        {
            get
            {
                _calibrationDateShortStr = string.Format("{0}", GetCalDateTimeString("yyyy-MM-dd"));
                return _calibrationDateShortStr;
            }
            private set => _calibrationDateShortStr = value;
        }

        [XmlIgnore]
        public string CalibrationScaleStr
        {
            get
            {
                // F2 rounds to two decimals, so a scale of 0.98765 shows as 0.99 dB, using the
                // current culture's decimal separator.
                _calibrationScaleStr = string.Format("{0:F2} dB", CalibrationScale);
                return _calibrationScaleStr;
            }
            private set => _calibrationScaleStr = value;
        }

        [XmlIgnore]
        public string CalibrationLevelStr
        {
            get
            {
                _calibrationLevelStr = string.Format("{0:F2} dB", CalibrationLevel);
                return _calibrationLevelStr;
            }
            private set => _calibrationLevelStr = value;
        }

        [XmlIgnore]
        public string CalibrationOffsetStr
        {
            get
            {
                // Uses GetCalOffset rather than the stored CalibrationOffset, so the text follows
                // the current type and scale.
                _calibrationOffsetStr = string.Format("{0:F2} dB", GetCalOffset());
                return _calibrationOffsetStr;
            }
            private set => _calibrationOffsetStr = value;
        }

        [XmlIgnore]
        public string DeviationStr
        {
            get
            {
                _deviationStr = string.Format("{0:F2} dB", Deviation);
                return _deviationStr;
            }
            private set => _deviationStr = value;
        }

        [XmlIgnore]
        public string ModelSerialKey
        {
            get
            {
                // Built lazily from model and serial only while the cached key is null or empty;
                // once it is set, later changes to MeterModel or SerialNumber leave it as it is.
                if (string.IsNullOrEmpty(_modelSerialKey))
                {
                    _modelSerialKey = string.Format("{0} {1}", _meterModel, _serialNumber);
                }
                return _modelSerialKey;
            }
            set => _modelSerialKey = value;
        }


        /// <summary>
        /// Parameterless constructor needed by XmlSerializer; fields keep their defaults until
        /// deserialization fills them.
        /// </summary>
        public Calibration()
        {
        }

        public Calibration(CalibrationType calType,
            string name,
            string model,
            string serial,
            CalData2_t calData,
            float level,
            bool sessionLog = false)
        {
            _calibrationType = calType;
            // Plain cast with no range check, so an unknown code becomes an unnamed PreampType
            // value.
            _preampType = (PreampType)calData.preampType;
            _preampName = name;
            _meterModel = model;
            _serialNumber = serial;
            _calibrationDate = calData.calibrationDate;
            _calibrationScale = calData.calibrationScale;
            _calibrationLevel = level;
            // Must follow the assignments of type and scale, because GetCalOffset reads both
            // through their properties.
            _calibrationOffset = GetCalOffset();
            _bins = calData.bins;
            _spectralData = calData.spectralData;
            _sessionLog = sessionLog;

            // Set eagerly here; the lazy path in ModelSerialKey covers records built by
            // XmlSerializer, where this XmlIgnore property is never read from the file.
            _modelSerialKey = string.Format("{0} {1}", model, serial);
        }

        /// <summary>
        /// Get the calibration date and time as a standard DateTime structure.
        /// </summary>
        /// <returns></returns>
        public DateTime GetCalDateTime()
        {
            return SlmConstants.Epoch.AddSeconds(CalibrationDate);
        }

        /// <summary>
        /// Get the calibration date and time as a string.
        /// </summary>
        /// <returns></returns>
        public string GetCalDateTimeString()
        {
            // The default format adds the abbreviated weekday in front of the date.
            return GetCalDateTimeString("ddd dd MMM yyyy HH:mm:ss");
        }

        /// <summary>
        /// Get the calibration date and time as a string using the desired format.
        /// </summary>
        /// <param name="dateFormat"></param>
        /// <returns></returns>
        public string GetCalDateTimeString(string dateFormat)
        {
            string dateString = string.Empty;

            DateTime dt = SlmConstants.Epoch.AddSeconds(CalibrationDate);

            // An invalid format string makes ToString throw FormatException; that is caught here,
            // and the method then returns an empty string.
            try
            {
                dateString = dt.ToString(dateFormat);
            }
            catch (System.Exception e)
            {
                string msg = e.Message;
            }
            return dateString;
        }

        public float GetCalOffset()
        {
            float offset = 0;
            // Any CalibrationType other than Normal and CalCheck leaves the offset at 0.
            switch (CalibrationType)
            {
                case CalibrationType.Normal:
                    // The scale is a linear gain turned into dB: 0.5 gives about 6.02, 1 gives 0,
                    // and 0.1 gives 20. A scale of 0 gives positive infinity and a negative scale
                    // gives NaN.
                    offset = (float)(-20 * Math.Log10(CalibrationScale));
                    break;
                case CalibrationType.CalCheck:
                    // For CalCheck the scale is used directly as the offset in dB.
                    offset = CalibrationScale;
                    break;
            }
            return offset;
        }

        /// <summary>
        /// Produces pipe-separated text: type, model, serial, preamp name, level, offset, date,
        /// then BIN with the count and each spectral value to two decimals.
        /// </summary>
        public override string ToString()
        {
            string levelStr = " --- ";
            string deviationStr = " --- ";

            // The level is shown only when it is positive; otherwise the placeholder stays.
            if (CalibrationLevel > 0)
            {
                levelStr = CalibrationLevelStr;
            }

            // The offset is shown only for a positive scale, which also keeps the Normal-type
            // Log10 away from zero and negative inputs.
            if (CalibrationScale > 0)
            {
                deviationStr = CalibrationOffsetStr;
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("{0}|", CalibrationType.ToString());
            sb.AppendFormat("{0}|", MeterModel);
            sb.AppendFormat("{0}|", SerialNumber);
            sb.AppendFormat("{0}|", PreampName);
            sb.AppendFormat("{0}|", levelStr);
            sb.AppendFormat("{0}|", deviationStr);
            sb.AppendFormat("{0}|", CalibrationDateStr);
            // The count printed comes from Bins, while the values that follow come from the
            // array's own length, so the two can differ.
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

        public bool Equals(Calibration other)
        {
            // First check to see if this is a reference match.
            // This is the fastest thing and will cause the greatest number of hits. 
            // If we can't whack it by pointer then we have to check each member of the struct.
            if (other is null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Only these five fields decide equality; string comparison is ordinal and treats null
            // as unequal to any non-null string.
            return (PreampType == other.PreampType &&
                PreampName == other.PreampName &&
                MeterModel == other.MeterModel &&
                SerialNumber == other.SerialNumber &&
                CalibrationDate == other.CalibrationDate);
        }

        // If Equals() returns true for a pair of objects
        // then GetHashCode() must return the same value for these objects.

        public override bool Equals(object obj)
        {
            return Equals(obj as Calibration);
        }

        public override int GetHashCode()
        {
            // Folds the same five fields as Equals, hashing null strings as empty, so records that
            // compare equal always share a hash.
            return
                ((((unchecked(17 * 23) ^ (int)PreampType) * 23 ^ (PreampName ?? "").GetHashCode()) * 23 ^
                  (MeterModel ?? "").GetHashCode()) * 23 ^ (SerialNumber ?? "").GetHashCode()) * 23 ^
                (int)CalibrationDate;
        }

        public static bool operator ==(Calibration lhs, Calibration rhs)
        {
            // Check for null on left side.
            if (lhs is null)
            {
                // Two null references are equal; a null on only one side is not.
                return rhs is null;
            }
            // Equals handles a null rhs and the reference shortcut.
            return lhs.Equals(rhs);
        }

        public static bool operator !=(Calibration lhs, Calibration rhs) => !(lhs == rhs);
    }
}
