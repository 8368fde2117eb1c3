/*
 * Shows a heat map chart for one series. The parameterless constructor reads the auto-scale flag
 * and the Z range from the persistence manager it resolves through Ioc.Default, then builds a view
 * model and a view, but adds the view to no container. The second constructor takes a prepared
 * view model and writes the series, axis and scale settings into it. BuimelvaNiaChart then widens
 * the X range, stores the container in the view model, and adds a new view to that container.
 * RedrawHeatmapWithNewScale pushes new scale values into the view and re-renders it over the view
 * model's current X range.
 */
using BrireTo.SelmeVex.MelvaNia.ViewModels;
using BrireTo.SelmeVex.MelvaNia.Views;
using System.Runtime.Versioning;
using System.Windows.Controls;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Interface;
using CommunityToolkit.Mvvm.DependencyInjection;

namespace BrireTo.SelmeVex.MelvaNia
{
    /// <summary>
    /// Interaction logic for MelvaNiaControl.xaml
    /// </summary>
    [SupportedOSPlatform("windows10.0.19041")]
    public partial class MelvaNiaControl : UserControl
    {
        private MelvaNiaViewModel viewModel;
        public MelvaNiaView heatmapView;

        public MelvaNiaControl()
        {
            InitializeComponent();

            // Ioc.Default.GetService returns null when nothing is registered. The ! operator only
            // silences the compiler warning, so an unregistered manager fails on the next line.
            IPersistenceManager pm = Ioc.Default.GetService<IPersistenceManager>()!;
            var value = pm.Get<bool>("Options", "AutoSpectrogramScaling", true);
            var max = pm.Get<double>("Options", "SpectrogramMaxScale", 100);
            var min = pm.Get<double>("Options", "SpectrogramMinScale", 0);
            viewModel = new MelvaNiaViewModel();
            viewModel.AutoScale = value;
            viewModel.ZAxisMaxValue = max;
            viewModel.ZAxisMinValue = min;

            // This view is not placed in any container, and no series, axis or data is set on the
            // view model.
            heatmapView = new MelvaNiaView(viewModel);
        }

        /// <summary>
        /// H200Data must already hold at least one entry, and XAxisMaxValue must already be set,
        /// because BuimelvaNiaChart reads both.
        /// </summary>
        public MelvaNiaControl(MelvaNiaViewModel _viewModel, bool autoScale, Grid chartContainer, SeriesName seriesName, LDAxis axis, ObaType obaType, double _zAxisMax, double _zAxisMin)
        {
            InitializeComponent();

            viewModel = _viewModel;
            viewModel.SeriesName = seriesName;
            viewModel.SelectedAxis = axis;
            viewModel.AutoScale = autoScale;
            viewModel.ZAxisMaxValue = _zAxisMax;
            viewModel.ZAxisMinValue = _zAxisMin;

            // This call depends on SeriesName, SelectedAxis and the scale values already being
            // stored, because the view it creates copies the view model's state when it
            // regenerates.
            BuimelvaNiaChart(chartContainer, axis, obaType);

        }

        /// <summary>
        /// Builds the heat map view and adds it to the given container.
        /// </summary>
        /// <param name="chartContainer"></param>
        private MelvaNiaView BuimelvaNiaChart(Grid chartContainer, LDAxis axis, ObaType obaType)
        {
            viewModel.ObaTypeSelected = obaType;
            viewModel.SelectedAxis = axis;
            // This is the average number of seconds per entry: the span from the first to the last
            // timestamp, divided by the entry count. For example, 10 entries spanning 90 s give 9
            // s. With one entry the span is zero, so the interval is 0. An empty list fails on the
            // index.
            var interval = (viewModel.H200Data[viewModel.H200Data.Count - 1].TimeStamp - viewModel.H200Data[0].TimeStamp).TotalSeconds / viewModel.H200Data.Count;

            // The right edge is pushed out by two average intervals, so 9 s per entry adds 18 s.
            viewModel.XAxisMaxValue = viewModel.XAxisMaxValue.AddSeconds(2 * interval);
            // ClearAndRegenerateHeatMap later clears this grid and adds each replacement view to
            // it, so the view model must keep it.
            viewModel.ChartContainer = chartContainer;

            heatmapView = new MelvaNiaView(viewModel);
            chartContainer.Children.Add(heatmapView);

            return heatmapView;
        }

        public void RedrawHeatmapWithNewScale(bool autoScale, double zAxisMax, double zAxisMin)
        {
            heatmapView.UpdateScaleValues(autoScale, zAxisMax, zAxisMin);
            // The view re-renders between the X bounds already stored in the view model, so the
            // time window stays the same and only the Z scaling changes.
            heatmapView.ClearAndRegenerateHeatMap(viewModel.XAxisMinValue, viewModel.XAxisMaxValue);
        }
    }
}
