using System.Collections.ObjectModel;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using BrireTo.SelmeVex.G4.Core;
using Syncfusion.UI.Xaml.Charts;
using BrireTo.SelmeVex.DrasaVex.Views;
using BrireTo.SelmeVex.G4.Models;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.Windows;

namespace BrireTo.SelmeVex.G4.ViewModels
{
    /// <summary>
    /// Tab of an FFT-mode SLM data file: the spreadsheet the translator wrote, the record's FFT
    /// spectra and, with tonality analysis on, the tones found in them (overall first, then one list
    /// per FFT history entry).
    /// </summary>
    [SupportedOSPlatform("windows10.0.19041")]
    public class FftFileViewModel : BaseViewModel
    {
        private readonly BaseFileModel _baseModel;
        private IList<IList<ToneInfo>> _toneData;
        private IList<ToneInfo>? _chartedTones;
        // The standard and settings the tones in _toneData were found with.
        private FftTonalityStandard _toneStandard;
        private float _toneSeekDeltaUsed;
        private float _regressionRangeUsed;
        private bool _showLogYAxis;
        private Visibility _showTonalityVisibility = Visibility.Visible;
        private bool _std1996RadioBtnSelected = true;
        private bool _std20065RadioBtnSelected;
        private bool _tonalityIsActive;
        private string _tonalityStandardNotice = string.Empty;
        private string _chartTonalityTitle = string.Empty;
        private float _toneSeekDelta;
        private int _regressionRange;
        private string _frequencySpan = string.Empty;
        private int _fftLines;
        private string _fftWindow = string.Empty;
        private string _frequencyWeighting = string.Empty;
        private string _fftGraphXAxisLabel = string.Empty;

        /// <summary>Raised when tonality analysis is switched on, so the view redraws the chart in tonality mode.</summary>
        public event EventHandler<PlotTonalityGraphsEventArgs>? PlotTonalityGraphs;

        public class PlotTonalityGraphsEventArgs : EventArgs
        {
            public PlotTonalityGraphsEventArgs(FftTonalityStandard standard) => Standard = standard;
            public FftTonalityStandard Standard { get; }
        }

        public FftFileViewModel(string header, SlmRecord slmRec, string filename, IList<IList<ToneInfo>> waveForms, BaseFileModel Model)
            : base(header, ConnectionType.Offline, string.Empty)
        {
            SlmRec = slmRec;
            FileName = filename;
            TmpFolderFileName = filename;
            _toneData = waveForms ?? new List<IList<ToneInfo>>();
            _baseModel = Model;
            SelectedTonalityStandard = slmRec.FftTonality;
            _toneStandard = slmRec.FftTonality;
            _toneSeekDeltaUsed = slmRec.GetFftToneSeekDelta();
            _regressionRangeUsed = slmRec.GetFftRegressionRange();
            TabType = Core.TabType.Fft;
        }

        /// <summary>The file model the tab was opened with.</summary>
        public BaseFileModel BaseModel => _baseModel;

        /// <summary>The tones per spectrum (overall first), as the last analysis left them.</summary>
        public IList<IList<ToneInfo>> ToneData => _toneData;

        /// <summary>The FFT history entry the chart shows (0 = first history spectrum).</summary>
        public int FftHistoryIndex { get; set; }
        public float MinYValue { get; set; }
        public float MaxYValue { get; set; }
        /// <summary>Set while the chart is redrawn after a change of display units.</summary>
        public bool ReprocessPlot { get; set; }
        /// <summary>Converts a stored level to the display units the user picked.</summary>
        public Func<float, float>? ConvertFunc { get; set; }
        public string SelectedDisplayUnits { get; set; } = string.Empty;
        public string FftXAxisUnits { get; set; } = "Hz";
        public FftTonalityStandard SelectedTonalityStandard { get; set; }

        public bool ShowLogYAxis { get => _showLogYAxis; set => SetProperty(ref _showLogYAxis, value); }
        public Visibility ShowTonalityVisibility { get => _showTonalityVisibility; set => SetProperty(ref _showTonalityVisibility, value); }
        public bool Std1996RadioBtnSelected { get => _std1996RadioBtnSelected; set => SetProperty(ref _std1996RadioBtnSelected, value); }
        public bool Std20065RadioBtnSelected { get => _std20065RadioBtnSelected; set => SetProperty(ref _std20065RadioBtnSelected, value); }
        public string TonalityStandardNotice { get => _tonalityStandardNotice; set => SetProperty(ref _tonalityStandardNotice, value); }
        public string ChartTonalityTitle { get => _chartTonalityTitle; set => SetProperty(ref _chartTonalityTitle, value); }
        public float ToneSeekDelta { get => _toneSeekDelta; set => SetProperty(ref _toneSeekDelta, value); }
        public int RegressionRange { get => _regressionRange; set => SetProperty(ref _regressionRange, value); }
        public string FrequencySpan { get => _frequencySpan; set => SetProperty(ref _frequencySpan, value); }
        public int FftLines { get => _fftLines; set => SetProperty(ref _fftLines, value); }
        public string FftWindow { get => _fftWindow; set => SetProperty(ref _fftWindow, value); }
        public string FrequencyWeighting { get => _frequencyWeighting; set => SetProperty(ref _frequencyWeighting, value); }
        public string FFtGraphXAxisLabel { get => _fftGraphXAxisLabel; set => SetProperty(ref _fftGraphXAxisLabel, value); }

        /// <summary>Switching tonality on asks the view to redraw in tonality mode.</summary>
        public bool TonalityIsActive
        {
            get => _tonalityIsActive;
            set
            {
                if (SetProperty(ref _tonalityIsActive, value) && value)
                {
                    PlotTonalityGraphs?.Invoke(this, new PlotTonalityGraphsEventArgs(SelectedTonalityStandard));
                }
            }
        }

        public void SetSpreadsheetDataView(DrasaVexView drasaVexView)
        {
            if (DrasaVex != null)
            {
                DrasaVex.DrasaVexView = drasaVexView;
            }
        }

        /// <summary>Loads the translated spreadsheet into the tab's sheet.</summary>
        public bool LoadSpreadsheet()
        {
            try
            {
                return DrasaVex?.LoadSpreadsheet(FileName) ?? false;
            }
            catch (Exception ex)
            {
                LogFileStd.WriteLog("Error loading FFT spreadsheet.", ex.Message + "\n" + ex.StackTrace);
                return false;
            }
        }

        /// <summary>True when the record holds an FFT spectrum to chart (overall or history).</summary>
        public bool LoadFftData() => SlmRec != null && (SlmRec.GetFftOverallCount() > 0 || SlmRec.GetFftHistCount() > 0);

        /// <summary>
        /// Runs the tonality analysis again with the given tone-seek delta and regression range.
        /// With <paramref name="skipIfSameStandard"/>, the stored tones are kept when they were
        /// found under the record's current standard with the same settings. Returns true when tones are
        /// available.
        /// </summary>
        public bool UpdateTonalityData(float toneSeekDelta, float regressionRange, bool skipIfSameStandard = false)
        {
            if (SlmRec == null)
            {
                return false;
            }
            var same = skipIfSameStandard && _toneData.Count > 0 && _toneStandard == SlmRec.FftTonality
                && toneSeekDelta == _toneSeekDeltaUsed && regressionRange == _regressionRangeUsed;
            if (!same)
            {
                var (error, tones) = new TonalityUtility().GetTonalityData(SlmRec, toneSeekDelta, regressionRange, true);
                if (error != null)
                {
                    LogFileStd.WriteLog("Tonality analysis failed.", error.Message);
                    return false;
                }
                _toneData = tones;
                _toneStandard = SlmRec.FftTonality;
                _toneSeekDeltaUsed = toneSeekDelta;
                _regressionRangeUsed = regressionRange;
            }
            return _toneData.Count > 0;
        }

        /// <summary>The spectra the tab can chart: the overall spectrum, then the FFT history.</summary>
        public ObservableCollection<Leaf> FftTree { get; } = new();

        /// <summary>
        /// Fills the tree: the overall spectrum (average and max) and each history entry (average and
        /// max). In tonality mode only the spectra that have tones are listed. The overall average
        /// starts checked.
        /// </summary>
        public void BuildTreeView(GraphTypes mode)
        {
            FftTree.Clear();
            if (SlmRec == null)
            {
                return;
            }
            bool HasTones(int measIndex) => mode != GraphTypes.Tonality || (_toneData.Count > measIndex + 1 && _toneData[measIndex + 1]?.Count > 0);

            if (SlmRec.GetFftOverallCount() > 0 && HasTones(-1))
            {
                var avg = new FftPlotModel("Average", LeafType.OverallAvg, -1) { IsChecked = true };
                FftTree.Add(new Leaf(new Leaf[] { avg, new FftPlotModel("Max", LeafType.OverallMax, -1) }) { Caption = "Overall", IsExpanded = true });
            }
            var entries = new List<Leaf>();
            for (var i = 0; i < SlmRec.FftHistory?.Count; i++)
            {
                if (HasTones(i))
                {
                    var caption = $"{i + 1}";
                    entries.Add(new Leaf(new Leaf[] { new FftPlotModel("Average", LeafType.MeasAvg, i), new FftPlotModel("Max", LeafType.MeasMax, i) }) { Caption = caption });
                }
            }
            if (entries.Count > 0)
            {
                FftTree.Add(new Leaf(entries) { Caption = "Measurements" });
            }
        }

        /// <summary>Charts the checked spectra; returns their lowest and highest levels.</summary>
        public float[] InsertFftDataIntoChart(SfChart chart, ref IList<ToneInfo>? toneInfo, GraphTypes graphType)
            => UpdateChartFromTree(chart, ref toneInfo, graphType, null);

        /// <summary>
        /// Redraws the chart from the checked spectra of the tree (or, when <paramref name="branch"/>
        /// is given, of the tree root it belongs to): one line per spectrum, level against frequency, in the display units of
        /// <see cref="ConvertFunc"/>. In tonality mode <paramref name="toneInfo"/> gets the tones of
        /// the first charted spectrum. Returns the lowest and highest level charted.
        /// </summary>
        public float[] UpdateChartFromTree(SfChart chart, ref IList<ToneInfo>? toneInfo, GraphTypes graphType, Leaf? branch)
        {
            var min = float.MaxValue;
            var max = float.MinValue;
            chart.Series.Clear();
            var leaves = new List<FftPlotModel>();
            void Collect(Leaf leaf)
            {
                if (leaf is FftPlotModel plot && leaf.IsChecked == true)
                {
                    leaves.Add(plot);
                }
                foreach (var child in leaf.Children)
                {
                    Collect(child);
                }
            }
            var top = branch;
            while (top?.Parent != null)
            {
                top = top.Parent;
            }
            foreach (var root in top != null ? new[] { top } : FftTree.ToArray())
            {
                Collect(root);
            }
            if (SlmRec == null || leaves.Count == 0)
            {
                return new[] { 0f, 0f };
            }
            foreach (var plot in leaves)
            {
                var spectrum = plot.SlmRecMeasIndex < 0 ? SlmRec.FftOverall : SlmRec.FftHistory[plot.SlmRecMeasIndex];
                var level = (plot.Type & LeafType.Average) == LeafType.Average ? FftLevel.Avg : FftLevel.Max;
                var resolution = spectrum.GetResolution();
                var points = new List<ChartPoint>();
                for (var ndx = 0; ndx < spectrum.ArraySize; ndx++)
                {
                    var value = spectrum.GetData(level, ndx, VsqConvert.VsqAsdB);
                    value = ConvertFunc?.Invoke(value) ?? value;
                    min = Math.Min(min, value);
                    max = Math.Max(max, value);
                    points.Add(new ChartPoint { x = ndx * resolution, y = value });
                }
                var caption = plot.SlmRecMeasIndex < 0 ? $"Overall {plot.Caption}" : $"{plot.SlmRecMeasIndex + 1} {plot.Caption}";
                chart.Series.Add(new FastLineSeries { ItemsSource = points, XBindingPath = nameof(ChartPoint.x), YBindingPath = nameof(ChartPoint.y), Label = caption });
                if (graphType == GraphTypes.Tonality && toneInfo == null && _toneData.Count > plot.SlmRecMeasIndex + 1)
                {
                    toneInfo = _toneData[plot.SlmRecMeasIndex + 1];
                }
            }
            _chartedTones = toneInfo;
            return new[] { min, max };
        }

        /// <summary>Lists the tones of the charted spectrum (frequency, level, audibility, adjustment) in the panel.</summary>
        public void InitializeToneMetricsPanel(Panel panel)
        {
            panel.Children.Clear();
            var tones = _chartedTones ?? _toneData.FirstOrDefault(t => t?.Count > 0);
            if (!TonalityIsActive || tones == null)
            {
                return;
            }
            foreach (var tone in tones)
            {
                panel.Children.Add(new TextBlock { Text = $"{tone.ToneNum}: {tone.ToneFreq:0.#} Hz  {tone.ToneLevel:0.0} dB  ΔL {tone.Audibility:0.0} dB  K {tone.Adjustment:0.0} dB" });
            }
        }

        /// <summary>
        /// Follows the mouse over the tonality chart: the tone nearest the frequency under the
        /// cursor is shown in bold in the tone metrics panel.
        /// </summary>
        public void MouseMoveUpdateCursors(SfChart chart, IList<ToneInfo>? tones, Panel panel, double x)
        {
            if (chart?.PrimaryAxis == null || tones == null || tones.Count == 0)
            {
                return;
            }
            var freq = chart.PointToValue(chart.PrimaryAxis, new Point(x, 0));
            var nearest = tones.OrderBy(t => Math.Abs(t.ToneFreq - freq)).First();
            var index = tones.IndexOf(nearest);
            for (var i = 0; i < panel.Children.Count; i++)
            {
                if (panel.Children[i] is TextBlock line)
                {
                    line.FontWeight = i == index ? FontWeights.Bold : FontWeights.Normal;
                }
            }
        }
    }
}
