/*
 * Backs a TCP/IP connection form with a name, a host, a port and a SecureString password; each
 * raises PropertyChanged when set. Field errors come through the IDataErrorInfo indexer, which
 * routes to Validate. The static checks IpAddressHostNameValid and PortNumValid are separate from
 * Validate. Each of them stores its result in a static flag shared by all instances.
 */
using System;
using System.ComponentModel;
using System.Security;
using System.Text.RegularExpressions;
using GalaSoft.MvvmLight.Command;
using BrireTo.SelmeVex.G4.Dialogs;
using System.Windows;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SelmeVex.G4.ViewModels
{
    public class TcpConnectionViewModel : INotifyPropertyChanged, IDataErrorInfo
    {
        /// <summary>
        /// Static, so each flag holds the last result of its check across every instance, not per
        /// form.
        /// </summary>
        private static bool ipAddressValid = false;
        private static bool portValid = false;

        private string name;
        public string Name
        {
            set
            {
                name = value;
                OnPropertyChanged("Name");
            }
            get
            {
                return name;
            }
        }

        private string ipAddress;
        public string IpAddress
        {
            set
            {
                ipAddress = value;
                OnPropertyChanged("IpAddress");
            }
            get
            {
                return ipAddress;
            }
        }

        /// <summary>
        /// Held as text starting from the SDK's default non-secure port. Non-numeric input can
        /// reach this property and is then reported by Validate.
        /// </summary>
        private string port = SlmConstants.DefaultNonSecurePort.ToString();
        public string Port
        {
            set
            {
                port = value;
                OnPropertyChanged("Port");
            }
            get
            {
                return port;
            }
        }

        private SecureString _securePassword;
        public SecureString SecurePassword
        {
            set
            {
                _securePassword = value;
                OnPropertyChanged("SecurePassword");
            }
            get
            {
                return _securePassword;
            }
        }

        public TcpConnectionViewModel()
        {
            InitializeTcpProperties();
        }

        private void InitializeTcpProperties()
        {
            PopulatePassword();
        }

        private void PopulatePassword()
        {
        }

        private string BuildConnectionString()
        {
            return "connstring";
        }

        private static void SendConnectBtnEnMsg()
        {
        }

        public static bool IpAddressHostNameValid(string text)
        {
            bool result = false;

            // Accepts 1 to 253 characters made only of letters, digits, hyphens and dots. For
            // example, "host-1.lan" passes, while text with a space or a colon gives false.
            if (text != null && text.Length <= 253 && !String.IsNullOrEmpty(text))
            {
                result = Regex.IsMatch(text, @"^[a-zA-Z0-9-.]+$");
            }

            ipAddressValid = result;
            SendConnectBtnEnMsg();

            return result;
        }

        public static bool PortNumValid(string text)
        {
            bool result = false;

            // Accepts 1 to 5 characters that are all digits. The 65535 bound is not tested here,
            // so "99999" returns true while Validate reports it.
            if (text != null && text.Length <= 5 && !String.IsNullOrEmpty(text))
            {
                //Check for only digits 0-9
                Regex regex = new Regex("[^0-9]");
                result = !regex.IsMatch(text);
            }

            portValid = result;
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
            // Only IpAddress and Port are checked, and any other name returns empty. IpAddress
            // fails only when it is null or empty.
            switch (propertyName)
            {
                case "IpAddress":
                    if (string.IsNullOrEmpty(IpAddress))
                        errorMessage = "Password cannot be blank";
                    break;

                case "Port":
                    // TryParse overwrites the initial 80 in every case, and null or non-numeric
                    // text fails at this step. For example, "8080" passes all three checks,
                    // "123456" parses but fails the length check, and "70000" passes the length
                    // check but fails the range check.
                    var portNum = 80;
                    if (!Int32.TryParse(Port, out portNum))
                    {
                        errorMessage = "Port must be a number from 0 - 65535";
                    }
                    else
                    {
                        if ((Port.Length == 0) || Port.Length > 5)
                        {
                            errorMessage = "Password cannot be blank or longer than 5 digits";
                        }
                        else
                        {
                            if (portNum > 65535)
                            {
                                errorMessage = "Port must be a number from 0 - 65535";
                            }
                        }
                    }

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
