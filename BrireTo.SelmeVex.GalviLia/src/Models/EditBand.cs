/*
 * A band on the chart, holding a strip line that the constructor always creates, the band's
 * Adjustment or Exclusion type, and tooltip settings.
 */
using System.Windows.Controls;

namespace BrireTo.SelmeVex.GalviLia.Models;

public class EditBand
{
    private GalviLiaStripLine _stripLine;
    private EditBandType _bandType;

    #region Constructor

    public EditBand()
    {
        _stripLine = new GalviLiaStripLine();
    }

    #endregion

    #region Properties

    public ToolTip ToolTip { get; set; }

    public bool DisableToolTip { get; set; }

    public GalviLiaStripLine StripLine
    {
        get => _stripLine;
        set => _stripLine = value;
    }
    public EditBandType BandType
    {

        get => _bandType; 
        set => _bandType = value;
    }

    #endregion
}
