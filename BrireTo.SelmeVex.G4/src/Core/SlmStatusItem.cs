using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BrireTo.SelmeVex.G4.Core
{
    /// <summary>
    /// One row of the meter status panel: which status value it is, the text last read from the
    /// meter, and whether the normal/maximised and the minimised panels show it.
    /// </summary>
    public class SlmStatusItem : ObservableObject
    {
        public enum ID
        {
            MODEL, SERNUM, FW_VERSION, INT_ET_FW_VER, CONN_TYPE, COMMS_LATENCY,
            INST_TIME, INST_TIME_ZONE, PC_TIME, DELTA_TIME, OPS_MODE, SLM_STATE, LOCKMODE,
            BAT_CHARGE, BAT_VOLTAGE, EXT_VOLTAGE, USB_VOLTAGE,
            FREE_MEMORY, TOTAL_MEMORY, USB_DRIVE, NUM_RECORDS,
            PREAMP, PREAMP_SERNUM, PREAMP_FWVERSION, PREAMP_TEMPERATURE, PREAMP_RELHUMIDITY, PREAMP_DEWPOINT, PREAMP_HEATER,
            DATA_VALID, DATA_STORED, DATA_WAIT, DATA_RESET, STATUS_FLAGS, RUN_FLAGS
        }

        private string _value = string.Empty;
        private bool _showInMaxNormalView;
        private bool _showInMinView;

        public SlmStatusItem(ID itemId, bool showInMaxNormalView = true, bool showInMinView = false)
        {
            ItemID = itemId;
            _showInMaxNormalView = showInMaxNormalView;
            _showInMinView = showInMinView;
        }

        public ID ItemID { get; }
        public string Name => ItemID.ToString();
        public string Value { get => _value; set => SetProperty(ref _value, value); }
        public bool ShowInMaxNormalView { get => _showInMaxNormalView; set => SetProperty(ref _showInMaxNormalView, value); }
        public bool ShowInMinView { get => _showInMinView; set => SetProperty(ref _showInMinView, value); }
    }

    /// <summary>
    /// The master list of status items, one per <see cref="SlmStatusItem.ID"/>, that each meter tab
    /// fills from the meter's status messages and picks its panel rows from.
    /// </summary>
    public class SlmStatusCollection
    {
        public ObservableCollection<SlmStatusItem> StatusComponentList { get; } =
            new(Enum.GetValues<SlmStatusItem.ID>().Select(id => new SlmStatusItem(id)));
    }
}
