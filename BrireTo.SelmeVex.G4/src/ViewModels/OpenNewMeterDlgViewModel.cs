/*
 * Holds the state of the new-meter dialog: a device category, an upgrade flag, the last connection
 * type for two meter families, and whether an upgrade option is shown. Only ShowUpgradeIntEt
 * raises change notifications, through ObservableObject.Set. ConfigureConnByMeterType sets the
 * category from a meter model.
 */
using GalaSoft.MvvmLight;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.G4.Views;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SelmeVex.G4.ViewModels
{
    public class OpenNewMeterDlgViewModel : ObservableObject
    {
        private bool _showUpgradeIntEt;

        #region Properties

        public DeviceType DeviceType { get; set; }
        public bool UpgradeMeter { get; set; }
        public ConnectionType last831ConnType { get; set; }
        public ConnectionType lastHvm200ConnType { get; set; }

        public bool ShowUpgradeIntEt
        {
            get { return _showUpgradeIntEt; }
            set { Set(ref _showUpgradeIntEt, value); }
        }

        #endregion

        #region Constructors
        /// <summary>
        /// Both remembered connection types start as USB and the category starts as Hvm, until
        /// ConfigureConnByMeterType is called.
        /// </summary>
        public OpenNewMeterDlgViewModel()
        {
            last831ConnType = ConnectionType.USB;
            lastHvm200ConnType = ConnectionType.USB;
            DeviceType = DeviceType.Hvm;
        }

        #endregion

        #region Internal Methods
        /// <summary>
        /// Only the device category is set from the model; newMeterDlg is not read. Every model
        /// except the HVM200 and HVM100 ends up as an SLM.
        /// </summary>
        public void ConfigureConnByMeterType(OpenNewMeterDialog newMeterDlg, MeterType meterType)
        {
            // LxT and LxTse get the same result as the default branch. Each branch returns right
            // after its single assignment.
            switch (meterType)
            {
                case MeterType.LxT:
                case MeterType.LxTse:
                    DeviceType = DeviceType.Slm;
                    return;

                case MeterType.HVM200:
                case MeterType.HVM100:
                    DeviceType = DeviceType.Hvm;
                    return;

                default:
                    DeviceType = DeviceType.Slm;
                    return;
            }
        }
        #endregion
    }
}
