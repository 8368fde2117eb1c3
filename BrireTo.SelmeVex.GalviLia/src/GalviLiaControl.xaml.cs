/*
 * Builds a time-history chart inside a WPF user control from a record. Callers set the series
 * data, names, units, band editing flag and background on the public properties before calling
 * BuigalviLia. That call copies these values into a new view model, creates the view, turns each
 * edit band in the record into a colored strip line, and adds the view to the supplied grid.
 */
using BrireTo.SelmeVex.GalviLia.Models;
using BrireTo.SelmeVex.GalviLia.ViewModels;
using BrireTo.SelmeVex.GalviLia.Views;
using BrireTo.SDK.LorvaDex.Legacy;
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BrireTo.SelmeVex.GalviLia;

[SupportedOSPlatform("windows10.0.19041")]
/// <summary>
/// Interaction logic for GalviLiaControl.xaml
/// </summary>
public partial class GalviLiaControl : UserControl
{
    /// <summary>
    /// Shared by all instances and incremented on each construction, so each control gets the next
    /// sequential id.
    /// </summary>
    private static int count;
    private int       id = count++;
    public GalviLiaView GalviLiaView;

    private HvmRecord hvmRecord;

    /// <summary>
    /// The constructor does not set this or SeriesNames, so both stay null unless assigned before
    /// BuigalviLia passes them to the view model.
    /// </summary>
    public List<TimeHistPointModel> TimeHistoryData { get; set; }

    public List<string> SeriesNames { get; set; }

    public string XAxisUnits { get; set; }

    public string YAxisUnits { get; set; }

    public bool AllowEditBands { get; set; }

    public ImageBrush GalviLiaBackground { get; set; }

    public GalviLiaControl( HvmRecord record )
    {
        this.InitializeComponent();

        XAxisUnits     = "";
        // Y units come from the record, while X units start empty until a caller assigns them.
        YAxisUnits     = record.SelectedUnitsString;
        AllowEditBands = true;
        hvmRecord      = record;
    }

    public void BuigalviLia( Grid chartContainer, string fileName )
    {
        // Property values are read only here, so changing them after the build does not change
        // this view model's settings.
        GalviLiaViewModel ldVm = new( hvmRecord, TimeHistoryData, SeriesNames )
        {
            XAxisUnits           = XAxisUnits,
            YAxisUnits           = YAxisUnits,
            EditBandsAllowed     = AllowEditBands,
            NavigatorVisible     = true,
            LegendVisible        = true,
            GalviLiaBackground    = GalviLiaBackground
        };

        GalviLiaView = new GalviLiaView( ldVm, fileName );

        // Both half-transparent brushes are created once per build and shared by every band.
        SolidColorBrush blueGreyBrush = new()
              {
                      Color = Color.FromArgb( 255, 107, 143, 212 ),
                      Opacity = .5
              },
                        salmonBrush = new()
                                      {
                                              Color = Colors.LightSalmon,
                                              Opacity = .5
                                      };

        // When the record has no band list, the chart is still built and added, just without
        // bands.
        if ( hvmRecord.EditBands != null )
            foreach ( EditBandData bnd in hvmRecord.EditBands )
            {
                // Band type 0 is drawn in salmon and every other type in blue-grey, with the
                // tooltip text reused as the strip label.
                EditBand band = new()
                          {
                                  BandType = (EditBandType) bnd.EditBadType,
                                  DisableToolTip = true,
                                  StripLine = new GalviLiaStripLine
                                              {
                                                      Background = (Brush) (bnd.EditBadType == 0 ? salmonBrush : blueGreyBrush),
                                                      Start = bnd.Start,
                                                      Width = bnd.Width,
                                                      Offset = bnd.Offset,
                                                      Margin = new Thickness {Left = 0, Top = 0, Right = -50, Bottom = 0},
                                                      LabelHorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                                                      LabelVerticalAlignment = System.Windows.VerticalAlignment.Top,
                                                      ClipToBounds = false,
                                                      Label = bnd.Tooltip
                                              },
                                  ToolTip = new ToolTip {Content = bnd.Tooltip, Placement = System.Windows.Controls.Primitives.PlacementMode.Relative, PlacementTarget = GalviLiaView}
                          };
                ldVm.EditBandsList.Add( band );
                // The band is appended first, so Count - 1 is its index; the third band added
                // passes index 2.
                GalviLiaView.AddBandToChart( ldVm.EditBandsList.Count - 1 );
            }

        // Each call adds a new view, so building twice puts two charts in the container.
        chartContainer.Children.Add( GalviLiaView );
    }

    /// <summary>
    /// Only valid after BuigalviLia has run, because GalviLiaView is null until then.
    /// </summary>
    public void SaveTimeHistoryPlotToImage()
    {
        GalviLiaView.SaveThChartImage();
    }
}
