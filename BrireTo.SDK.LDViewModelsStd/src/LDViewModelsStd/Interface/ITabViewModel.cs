/*
 * Base contract for a tab entry in a device panel, extended by IMeterViewModel. It combines the
 * multi-select, browser, info-panel, messaging, file, async-initialization, legacy and IDisposable
 * contracts. It adds layout values, display flags (visibility, editing, new, online, active,
 * selected, parent expanded) and the icons drawn for meter, connection, security, mode, info and
 * context menu.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using System;

namespace BrireTo.SDK.LDViewModelsStd.Interface;

public interface ITabViewModel : ISupportMultiSelect, ISupportBrowser, ITabInfoPanel,
    IShowMessage, IHasFiles, IAsyncInitialization, ILegacyCompliant, IDisposable
{
    #region Properties

    // The devicePanel that contains this tabViewModel
    IDevicePanelViewModel Container { get; set; }
    /// <summary>
    /// Read-only, unlike Container, which is also an IDevicePanelViewModel but settable.
    /// </summary>
    IDevicePanelViewModel DevPanelVM { get; }

    // Note this is an int in DrariTec not time
    int MeterEntryHeight { get; }

    // For deleting
    int TabId { get; set; }

    // The contextPanel for the meterEntry
    int Depth { get; }

    TabType TabType { get; set; }
    bool IsInfoPanelVisible { get; set; }
    bool IsUpdatePanelVisible { get; set; }
    bool ContextPanelVisible { get; set; }
    bool ContinuousStatus { get; set; }
    bool IsHeaderTextEditable { get; set; }
    string HeaderTextTooltip { get; }

    string MeterCellBackground { get; set; }
    bool InhibitOpeningMeter { get; set; }
    bool IsNewMeter { get; set; }
    bool IsOnline { get; set; }
    bool IsActive { get; set; }
    bool IsSelected { get; set; }
    bool IsParentExpanded { get; set; }

    //
    // Props to display the meter
    //
    ImageId MeterIcon { get; set; }
    ImageId ConnectionIcon { get; set; }
    ImageId SecurityIcon { get; set; }
    ImageId ModeIcon { get; set; }
    ImageId InfoIcon { get; set; }
    ImageId ContextMenuIcon { get; set; }
    ImageId ContextMenuIconTall { get; set; }    

    #endregion Properties
}
