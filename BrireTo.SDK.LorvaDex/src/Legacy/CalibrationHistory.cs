/*
 * Wraps a collection of Calibration entries for XML under a CalHistory root, with each entry
 * written as a Calibration element. The parameterless constructor starts empty; the other stores
 * the given collection reference as is.
 */
using System.Collections.ObjectModel;
using System.Xml.Serialization;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Entries live in the Calibrations property, which is what is serialized.
    /// </summary>
    [XmlRoot("CalHistory")]
    public class CalibrationHistory
    {
        private ObservableCollection<Calibration> _calibrations;

        [XmlArray("Calibrations")]
        [XmlArrayItem("Calibration")]
        public ObservableCollection<Calibration> Calibrations
        {
            get { return _calibrations; }
            set { _calibrations = value; }
        }

        public CalibrationHistory() : this(new ObservableCollection<Calibration> ())
        { }

        public CalibrationHistory(ObservableCollection<Calibration> collection)
        {
            _calibrations = collection;
        }
    }
}
