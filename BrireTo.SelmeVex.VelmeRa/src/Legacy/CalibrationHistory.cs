/*
 * Wraps the list of calibration records saved under a CalHistory root, each record stored as a
 * Calibration element inside Calibrations. The default constructor starts with an empty
 * collection.
 */
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using BrireTo.SelmeVex.VelmeRa.Mvvm;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
    /// <summary>
    /// Serialized under the CalHistory root. Records live in Calibrations.
    /// </summary>
    [XmlRoot("CalHistory")]
    public class CalibrationHistory
    {
        ObservableCollection<Calibration> _calibrations;

        #region Constructors
        public CalibrationHistory() : this (new ObservableCollection<Calibration>())
        {
        }

        /// <summary>
        /// Keeps the caller's collection itself, so later changes made through either reference are
        /// seen by both.
        /// </summary>
        public CalibrationHistory(ObservableCollection<Calibration> collection)
        {
            _calibrations = collection;
        }
        #endregion

        #region Properties
        [XmlArray("Calibrations")]
        [XmlArrayItem("Calibration")]
        public ObservableCollection<Calibration> Calibrations
        {
            get => _calibrations;
            set => _calibrations = value;
        }
        #endregion
    }
}
