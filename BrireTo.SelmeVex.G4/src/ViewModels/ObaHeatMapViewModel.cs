/*
 * Builds the two heat-map panels, RMS and Peak, for one axis of an HVM record's octave-band data,
 * and lets their color scale be redrawn later. The constructor takes default Z limits from the
 * application options and creates the view, passing itself. LoadObaHeatMaps sets the time range
 * and picks the bitmap files by band type. It can replace the limits with the data's own extremes,
 * builds one MelvaNiaControl per series and adds the view to the grid. Z limits are kept as
 * strings and parsed back to doubles whenever a control is built or redrawn.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using BrireTo.SelmeVex.MelvaNia;
using BrireTo.SelmeVex.MelvaNia.ViewModels;
using BrireTo.SelmeVex.G4.Views;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LDViewModelsStd.Interface;
using System.IO;
using System.Runtime.Versioning;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BrireTo.SelmeVex.G4.ViewModels
{
    [SupportedOSPlatform("windows10.0.19041")]
    public partial class ObaHeatMapViewModel : ObservableObject
    {
        /// <summary>
        /// Set by InsertMelvaNia for the RMS series and used by UpdateMelvaNia; null until
        /// LoadObaHeatMaps has run.
        /// </summary>
        public MelvaNiaControl _rmsMelvaNia;
        /// <summary>
        /// Holds the control for every series other than RMS, set and used the same way.
        /// </summary>
        public MelvaNiaControl _peakMelvaNia;
        private HvmRecord _hvmRec;
        private ObaHeatMapView _heatMapView;

        [ObservableProperty]
        private string _obaRmsHeatMap;

        [ObservableProperty]
        private string _obaPeakHeatMap;

        [ObservableProperty]
        private DateTime _xAxisMinTime;

        [ObservableProperty]
        private DateTime _xAxisMaxTime;

        [ObservableProperty]
        private string _zAxisMinValRms;

        [ObservableProperty]
        private string _zAxisMaxValRms;

        [ObservableProperty]
        private string _zAxisMinValPeak;
        
        [ObservableProperty]
        private string _zAxisMaxValPeak;
        
        /// <summary>
        /// When true, LoadObaHeatMaps overwrites the option defaults with limits taken from the
        /// data; the value is also passed to every control build and redraw.
        /// </summary>
        public bool _autoScaleOption = true;
        private readonly string _formatCode = "G3";

        public ObaHeatMapViewModel(HvmRecord _hvmRecord)
        {
            // Defaults are on, 100 and 0 when the options are absent. The view is created before
            // any data is loaded.
            _autoScaleOption = App.Options.Get("Options", "AutoSpectrogramScaling", true);
            double maxDefaultScale = App.Options.Get("Options", "SpectrogramMaxScale", 100.00);
            double minDefaultScale = App.Options.Get("Options", "SpectrogramMinScale", 0.00);

            ZAxisMaxValRms = maxDefaultScale.ToString(_formatCode);
            ZAxisMaxValPeak = maxDefaultScale.ToString(_formatCode);
            ZAxisMinValRms = minDefaultScale.ToString(_formatCode);
            ZAxisMinValPeak = minDefaultScale.ToString(_formatCode);
            
            _hvmRec = _hvmRecord;
            _heatMapView = new ObaHeatMapView(this);
        }

        /// <summary>
        /// HVMSampleData must hold at least one sample, because its first and last entries set the
        /// time range. Bitmap paths are the input path without extension, then "_&lt;axis&gt;_",
        /// then Rms_11.bmp and Peak_11.bmp for Full or the _13 names otherwise. For data\run.hvm
        /// and axis X, the RMS file is data\run_X_Rms_11.bmp.
        /// </summary>
        public void LoadObaHeatMaps(int numObaMetrics, Grid chart, string fileName, LDAxis axis,
            ObaType mapObaType)
        {
            string directory = Path.GetDirectoryName(fileName);
            string baseFilename = Path.GetFileNameWithoutExtension(fileName);
            string heatMapName = Path.Combine(directory, baseFilename);

            string axisString = $"_{axis}_";

            XAxisMinTime = _hvmRec.HVMSampleData[0].TimeStamp;
            XAxisMaxTime = _hvmRec.HVMSampleData[_hvmRec.HVMSampleData.Count - 1].TimeStamp;

            if (mapObaType == ObaType.Full)
            {
                ObaRmsHeatMap = heatMapName + axisString + "Rms_11.bmp";
                ObaPeakHeatMap = heatMapName + axisString + "Peak_11.bmp";

                // Each series gets the lowest and highest band value over all intervals for this
                // axis; with auto scaling off, the constructor's defaults remain.
                if (_autoScaleOption)
                {
                    ZAxisMaxValRms = MaxMagnitude(_hvmRec.HVMSampleData, axis, SeriesName.RMS, ObaType.Full).ToString(_formatCode);
                    ZAxisMinValRms = MinMagnitude(_hvmRec.HVMSampleData, axis, SeriesName.RMS, ObaType.Full).ToString(_formatCode);
                    ZAxisMaxValPeak = MaxMagnitude(_hvmRec.HVMSampleData, axis, SeriesName.Peak, ObaType.Full).ToString(_formatCode);
                    ZAxisMinValPeak = MinMagnitude(_hvmRec.HVMSampleData, axis, SeriesName.Peak, ObaType.Full).ToString(_formatCode);
                }
            }
            else
            {
                ObaRmsHeatMap = heatMapName + axisString + "Rms_13.bmp";
                ObaPeakHeatMap = heatMapName + axisString + "Peak_13.bmp";

                if (_autoScaleOption)
                {
                    ZAxisMaxValRms = MaxMagnitude(_hvmRec.HVMSampleData, axis, SeriesName.RMS, ObaType.Third).ToString(_formatCode);
                    ZAxisMinValRms = MinMagnitude(_hvmRec.HVMSampleData, axis, SeriesName.RMS, ObaType.Third).ToString(_formatCode);
                    ZAxisMaxValPeak = MaxMagnitude(_hvmRec.HVMSampleData, axis, SeriesName.Peak, ObaType.Third).ToString(_formatCode);
                    ZAxisMinValPeak = MinMagnitude(_hvmRec.HVMSampleData, axis, SeriesName.Peak, ObaType.Third).ToString(_formatCode);
                }
            }

            // Both limit strings must already be set before the controls are built, because
            // InsertMelvaNia parses them.
            if (mapObaType == ObaType.Full)
            {
                InsertMelvaNia(ObaRmsHeatMap, _heatMapView.RmsHeatMapContainer, SeriesName.RMS, axis, ObaType.Full);
                InsertMelvaNia(ObaPeakHeatMap, _heatMapView.PeakHeatMapContainer, SeriesName.Peak, axis, ObaType.Full);
            }
            else
            {
                InsertMelvaNia(ObaRmsHeatMap, _heatMapView.RmsHeatMapContainer, SeriesName.RMS, axis, ObaType.Third);
                InsertMelvaNia(ObaPeakHeatMap, _heatMapView.PeakHeatMapContainer, SeriesName.Peak, axis, ObaType.Third);
            }

            // The view is attached only after both containers have their controls.
            chart.Children.Add(_heatMapView);
        }

        /// <summary>
        /// Starting at 1000 means an empty list returns 1000 and values above 1000 never lower the
        /// result. Exactly -1.0 is reported as 0.0: per-interval minima 3.2 and -1.0 give 0.0,
        /// while -1.5 stays -1.5.
        /// </summary>
        public double MinMagnitude(List<H1IntervalData> data, LDAxis axis, SeriesName series, ObaType obaType)
        {
            double result = 1000.0;

            foreach (H2IntervalData timeSlotdata in data)
            {
                double mag = FindIntervalMagnitude(timeSlotdata, axis, series, obaType, true);
                result = mag < result ? mag : result;
            }

            result = result == -1.0 ? 0.0 : result;

            return result;
        }

        /// <summary>
        /// Mirrors MinMagnitude from -1000 without the -1.0 mapping; an empty list returns -1000.
        /// </summary>
        public double MaxMagnitude(List<H1IntervalData> data, LDAxis axis, SeriesName series, ObaType obaType)
        {
            double result = -1000.0;

            foreach (H2IntervalData timeSlotdata in data)
            {
                double mag = FindIntervalMagnitude(timeSlotdata, axis, series, obaType, false);
                result = mag > result ? mag : result;
            }

            return result;
        }

        /// <summary>
        /// The axis picks the X, Y or Z field, and any other axis uses the Sum field; RMS reads the
        /// Rms fields and every other series the Peak ones. An interval with no bands returns 1000
        /// or -1000, which leaves the caller's running minimum or maximum unchanged.
        /// </summary>
        private double FindIntervalMagnitude(H2IntervalData timeSlotdata, LDAxis axis, SeriesName series, ObaType obaType, bool findMin)
        {
            double result = 0.0;
            double tmpMinVal = 1000.00;
            double tmpMaxVal = -1000.00;

            if (obaType == ObaType.Full)
            {
                for (int i = 0; i < timeSlotdata.FullOba.Count; i++)
                {
                    switch (axis)
                    {
                        case LDAxis.X:
                            result = series == SeriesName.RMS ? timeSlotdata.FullOba[i].RmsX : timeSlotdata.FullOba[i].PeakX;
                            break;
                        case LDAxis.Y:
                            result = series == SeriesName.RMS ? timeSlotdata.FullOba[i].RmsY : timeSlotdata.FullOba[i].PeakY;
                            break;
                        case LDAxis.Z:
                            result = series == SeriesName.RMS ? timeSlotdata.FullOba[i].RmsZ : timeSlotdata.FullOba[i].PeakZ;
                            break;
                        default:
                            result = series == SeriesName.RMS ? timeSlotdata.FullOba[i].RmsSum : timeSlotdata.FullOba[i].PeakSum;
                            break;
                    }

                    tmpMinVal = result < tmpMinVal ? result : tmpMinVal;
                    tmpMaxVal = result > tmpMaxVal ? result : tmpMaxVal;
                }
            }
            else
            {
                for (int i = 0; i < timeSlotdata.ThirdOba.Count; i++)
                {
                    switch (axis)
                    {
                        case LDAxis.X:
                            result = series == SeriesName.RMS ? timeSlotdata.ThirdOba[i].RmsX : timeSlotdata.ThirdOba[i].PeakX;
                            break;
                        case LDAxis.Y:
                            result = series == SeriesName.RMS ? timeSlotdata.ThirdOba[i].RmsY : timeSlotdata.ThirdOba[i].PeakY;
                            break;
                        case LDAxis.Z:
                            result = series == SeriesName.RMS ? timeSlotdata.ThirdOba[i].RmsZ : timeSlotdata.ThirdOba[i].PeakZ;
                            break;
                        default:
                            result = series == SeriesName.RMS ? timeSlotdata.ThirdOba[i].RmsSum : timeSlotdata.ThirdOba[i].PeakSum;
                            break;
                    }

                    tmpMinVal = result < tmpMinVal ? result : tmpMinVal;
                    tmpMaxVal = result > tmpMaxVal ? result : tmpMaxVal;
                }
            }

            if (!findMin)
            {
                return tmpMaxVal;
            }
            else
            {
                return tmpMinVal;
            }
        }

        /// <summary>
        /// Each call builds a new MelvaNiaViewModel and replaces the stored control for its series.
        /// The Y range is the first to last entry of ObaFreqList, whatever obaType is. The filename
        /// must be an absolute path, since new Uri throws UriFormatException for a relative one.
        /// </summary>
        private void InsertMelvaNia(string filename, Grid heatMapContainer, SeriesName seriesName, LDAxis axis, ObaType obaType)
        {
            MelvaNiaViewModel heatVM = new MelvaNiaViewModel();
            heatVM.HvmRecord = _hvmRec;
            heatVM.SeriesName = seriesName;
            heatVM.YAxisUnits = "Hz";

            var octaves = new OctaveFreqs();

            heatVM.XAxisMinValue = _hvmRec.HVMSampleData[0].TimeStamp;
            heatVM.XAxisMaxValue = _hvmRec.HVMSampleData[_hvmRec.HVMSampleData.Count - 1].TimeStamp;
            heatVM.YAxisMinValue = octaves.ObaFreqList[0].Frequency;
            heatVM.YAxisMaxValue = octaves.ObaFreqList[octaves.ObaFreqList.Count - 1].Frequency;
            heatVM.H200Data = _hvmRec.HVMSampleData;


            ImageBrush imageBrush = new();
            imageBrush.ImageSource = new BitmapImage(new Uri(filename));
            heatVM.GalviLiaBackground = imageBrush;
            if(seriesName == SeriesName.RMS)
            {
                _rmsMelvaNia = new MelvaNiaControl(heatVM, _autoScaleOption, heatMapContainer, seriesName, axis, obaType, Convert.ToDouble(ZAxisMaxValRms), Convert.ToDouble(ZAxisMinValRms));
            }
            else
            {
                _peakMelvaNia = new MelvaNiaControl(heatVM, _autoScaleOption, heatMapContainer, seriesName, axis, obaType, Convert.ToDouble(ZAxisMaxValPeak), Convert.ToDouble(ZAxisMinValPeak));
            }            
        }

        /// <summary>
        /// Must follow LoadObaHeatMaps, because the stored controls are null before it. It re-reads
        /// the current limit strings and _autoScaleOption, so changes made after loading take
        /// effect here; any series other than RMS redraws the Peak control.
        /// </summary>
        public void UpdateMelvaNia(SeriesName series)
        {
            if(series == SeriesName.RMS)
            {
                _rmsMelvaNia.RedrawHeatmapWithNewScale(_autoScaleOption, Convert.ToDouble(ZAxisMaxValRms), Convert.ToDouble(ZAxisMinValRms));
            }
            else
            {
                _peakMelvaNia.RedrawHeatmapWithNewScale(_autoScaleOption, Convert.ToDouble(ZAxisMaxValPeak), Convert.ToDouble(ZAxisMinValPeak));
            }
        }
    }
}
