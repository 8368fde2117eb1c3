/*
 * Backs an analog modem connection form. It loads the last-used phone number, modem port, baud
 * rate and numeric password from the registry and exposes them as properties that raise change
 * notifications. On every read of AnalogConnectionString it joins the current selections into one
 * semicolon-separated string. The constructor runs the populate steps in a fixed order. Toggling
 * UseTAPI re-runs port enumeration, and that enumeration can write UseTAPI back. Password checks
 * go through the IDataErrorInfo indexer, which stores its result in a static flag shared by all
 * instances.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows;
using System.Text.RegularExpressions;
using BrireTo.SelmeVex.G4.Dialogs;
using System.Collections.Generic;
using BrireTo.SelmeVex.G4.Utilities;
using GalaSoft.MvvmLight.Command;
using BrireTo.SDK.MimeMex;
using BrireTo.SelmeVex.G4.Core;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LDDialogServiceStd;

namespace BrireTo.SelmeVex.G4.ViewModels
{
    public class AnalogConnectionViewModel : INotifyPropertyChanged, IDataErrorInfo
    {
        /// <summary>
        /// Static, so it holds the last result of NumPasswordTextValid across every instance of
        /// this view model, not per form.
        /// </summary>
        private static bool numPwdValid = false;
        private string numPassword;
        private ObservableCollection<PortInfo> modemPorts = new ObservableCollection<PortInfo>();
        private PortInfo selectedModemPort;
        private ObservableCollection<string> modemBaudRates = new ObservableCollection<string>();
        private string selectedBaudRate;
        private ObservableCollection<string> sitePhones = new ObservableCollection<string>();
        private string selectedSitePhone;
        private bool _useTapi;
        OpenNewMeterDialog newMeterDialog;

        public string NumPassword
        {
            get { return numPassword; }
            set
            {
                numPassword = value;
                OnPropertyChanged("NumPassword");
            }
        }

        public ObservableCollection<PortInfo> ModemPorts
        {
            get { return modemPorts; }
            set
            {
                modemPorts = value;
                OnPropertyChanged("ModemPorts");
            }
        }

        public PortInfo SelectedModemPort
        {
            get { return selectedModemPort; }
            set
            {
                selectedModemPort = value;
                OnPropertyChanged("SelectedModemPort");
            }
        }

        public ObservableCollection<string> ModemBaudRates
        {
            get { return modemBaudRates; }
            set
            {
                modemBaudRates = value;
                OnPropertyChanged("ModemBaudRates");
            }
        }

        public string SelectedBaudRate
        {
            get { return selectedBaudRate; }
            set
            {
                selectedBaudRate = value;
                OnPropertyChanged("SelectedBaudRate");
            }
        }

        public ObservableCollection<string> SitePhones
        {
            get { return sitePhones; }
            set
            {
                sitePhones = value;
                OnPropertyChanged("SitePhones");
            }
        }

        public string SelectedSitePhone
        {
            get { return selectedSitePhone; }
            set
            {
                selectedSitePhone = value;
                OnPropertyChanged("SelectedSitePhone");
            }
        }

        public bool UseTAPI
        {
            get
            {
                return _useTapi;
            }
            set
            {
                // The equality guard matters because PopulatePortsList writes UseTAPI back after
                // enumeration. A write-back of the same value does nothing here, which keeps
                // PopulatePortsList from calling itself again.
                if (_useTapi != value)
                {
                    _useTapi = value;
                    OnPropertyChanged("UseTAPI");
                    PopulatePortsList();
                }
            }
        }

        /// <summary>
        /// Rebuilt on each read and never cached. No setter raises a change for this name, so bound
        /// clients see a new value only when they read it again.
        /// </summary>
        public string AnalogConnectionString
        {
            get
            {
                return BuildConnectionString();
            }
        }

        public AnalogConnectionViewModel(OpenNewMeterDialog _newMeterDialog)
        {
            newMeterDialog = _newMeterDialog;
            // The populate steps run in order: phones, then ports, then baud rates, then password.
            // Port enumeration can show a message box while the object is still being constructed.
            InitializeAnalogProperties();
        }

        private void InitializeAnalogProperties()
        {
            PopulatePhoneNumbers();
            PopulatePortsList();
            PopulateBaudRatesList();
            PopulatePassword();
        }
        

        private void PopulatePassword()
        {
            // Reads the saved password as text, with string.Empty as the fallback when no value is
            // stored.
            var numPwdObj = RegistryAccess.Instance.Get<string>("", "LastNumPassword", string.Empty);
            string numPwdStr = numPwdObj.ToString();
            NumPassword = numPwdStr;
            if (!string.IsNullOrEmpty(numPwdStr))
            {
                // Removes every non-digit, so a stored "12a34" becomes "1234". An empty stored
                // value skips the regex and leaves NumPassword empty.
                NumPassword = Regex.Replace(numPwdStr, @"[^\d]", "");
            }
        }

        private void PopulatePhoneNumbers()
        {
            List<string> downloadNumbersFromAll = new List<string>();
            foreach (var siteNumber in downloadNumbersFromAll)
            {
                SitePhones.Add(siteNumber);
            }
            // Any saved phone number is used first. Otherwise the first entry of SitePhones is
            // taken, and otherwise an empty string, so the phone field starts as empty text rather
            // than null.
            var siteNumberObj = RegistryAccess.Instance.Get<string>("", "LastSitePhone", string.Empty);
            string siteNumberStr = siteNumberObj.ToString();
            if (!string.IsNullOrEmpty(siteNumberStr))
            {
                SelectedSitePhone = siteNumberStr;
            }
            else
            {
                if (SitePhones.Count > 0)
                {
                    SelectedSitePhone = SitePhones[0];
                }
                else
                {
                    SelectedSitePhone = "";
                }
            }
        }

        public void PopulatePortsList()
        {
            // A property cannot be passed by ref, so the flag goes through a local. GetComPorts
            // may change it before it is written back through the property setter.
            bool useTapi = UseTAPI;
            // Cleared first so ports from an earlier call, such as one triggered by a UseTAPI
            // toggle, do not remain in the list.
            ModemPorts.Clear();
            Utility.GetComPorts(ModemPorts, ref useTapi);
            UseTAPI = useTapi;
            // An empty list only produces a warning. The selection code below still runs and
            // leaves SelectedModemPort null, which makes BuildConnectionString return an empty
            // string.
            if (ModemPorts.Count == 0)
            {
                MsgBox.Show(Lang.Get("GIDS_ERROR_NO_COMPORTS_OR_MODEMS"), "Not Found",
                    MessageBoxButton.OK,
                    MessageBoxImage.Asterisk, MessageBoxResult.None, WindowStyle.None,
                    DontShowList.ShowAlways);
            }

                    // The saved name is compared with each PortInfo's ToString text, and count
                    // stops at the index of the match. For example, a saved "COM3" against ports
                    // COM1, COM3 gives count 1. With no match the first port is taken, or null
                    // when the list is empty.
                    var lastModemPortObj = RegistryAccess.Instance.Get<string>("", "LastModemPort", "COM1");
                    string lastModemPortStr = lastModemPortObj.ToString();
                    int count = 0;
                    bool foundPort = false;
                    foreach (PortInfo comPort in ModemPorts)
                    {
                        if (comPort.ToString() == lastModemPortStr)
                        {
                            foundPort = true;
                            break;
                        }
                        count++;
                    }
                    if (foundPort)
                    {
                        SelectedModemPort = ModemPorts[count];
                    }
                    else
                    {
                        if (ModemPorts.Count > 0)
                        {
                            SelectedModemPort = ModemPorts[0];
                        }
                        else
                        {
                            SelectedModemPort = null;
                        }
                    }
        }

        private void PopulateBaudRatesList()
        {
            foreach (AnalogModemBaud baudRate in Enum.GetValues(typeof(AnalogModemBaud)))
            {
                // Each member name has its four-character "Baud" text cut out, so a member named
                // Baud9600 becomes "9600". Every member name must contain "Baud", because IndexOf
                // returning -1 makes Remove throw.
                string modifiedBaudRate = baudRate.ToString().Remove(baudRate.ToString().IndexOf("Baud"), 4);
                ModemBaudRates.Add(modifiedBaudRate);
            }
            var lastTapiModBaudRateObj = RegistryAccess.Instance.Get<string>("", "LastModemBaudRate", "2400");
            string lastBaudRateStr = lastTapiModBaudRateObj.ToString();
            // The saved rate, or "2400" when none is stored, is selected as plain text and goes
            // into the connection string unchanged.
            SelectedBaudRate = lastBaudRateStr;
        }
        private void PopulateTapiCheckbox()
        {
            var tapiCheckboxObj = RegistryAccess.Instance.Get<string>("", "LastTapiModem", string.Empty);
            string tapiIsCheckedStr = tapiCheckboxObj.ToString();
            UseTAPI = false;
        }

        /// <summary>
        /// Format is "TYPE;portId;baud;password;phone" with TYPE TAPIEX or MODEM; a null
        /// selectedModemPort (no ports found) gives an empty string.
        /// </summary>
        private string BuildConnectionString()
        {
            if (selectedModemPort == null)
            {
                return string.Empty;
            }
            // Only the leading keyword depends on UseTAPI. For example, port Id 3, rate "9600",
            // password "1234" and phone "100" give "MODEM;3;9600;1234;100", or
            // "TAPIEX;3;9600;1234;100" with TAPI on.
            if (UseTAPI)
            {
                return string.Format("TAPIEX;{0};{1};{2};{3}",
                    selectedModemPort.Id,
                    SelectedBaudRate,
                    NumPassword,
                    SelectedSitePhone
                    );
            }
            else
            {
                return string.Format("MODEM;{0};{1};{2};{3}",
                    selectedModemPort.Id,
                    SelectedBaudRate,
                    NumPassword,
                    SelectedSitePhone
                    );
            }
        }

        private static void SendConnectBtnEnMsg()
        {
        }

        public static bool NumPasswordTextValid(string text)
        {
            bool result = false;

            // Accepts 1 to 8 characters that are all digits 0-9. For example, "1234" passes, while
            // "12a4", "123456789", an empty string and null all give false.
            if (text != null && text.Length <= 8 && !String.IsNullOrEmpty(text))
            {
                //Check for only digits 0-9
                Regex regex = new Regex("[^0-9]+");
                result = !regex.IsMatch(text);
            }

            // The result is stored in the shared static flag as well as returned.
            numPwdValid = result;
            SendConnectBtnEnMsg();

            return result;
        }

        #region IDataErrorInfo Members

        public string Error
        {
            get
            {
                return "Error String";
            }
        }

        /// <summary>
        /// WPF binding calls this indexer with a property name to get that field's error text. An
        /// empty string means the field has no error.
        /// </summary>
        public string this[string stringProperty]           //Indexer   
        {
            get
            {
                return Validate(stringProperty);
            }
        }

        #endregion

        #region Validation

        /// <summary>
        /// This method validates all the View Model public properties.
        /// </summary>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        public string Validate(string propertyName)
        {
            //Check for properties one by one
            // Error message which will be shown in controls who's properties will 
            //be check against this method
            string errorMessage = string.Empty;
            // Only NumPassword is checked, and any other name returns empty. For an empty password
            // both tests fail; the blank test runs second, so its message replaces the digits
            // message.
            switch (propertyName)
            {
                case "NumPassword":
                    if (!NumPasswordTextValid(NumPassword))
                        errorMessage = "Only numbers are allowed.";
                    if (NumPassword.Length == 0)
                        errorMessage = "Password cannot be blank";
                    break;
            }
            return errorMessage;
        }

        #endregion //Validation

        #region NotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion
    }
}
