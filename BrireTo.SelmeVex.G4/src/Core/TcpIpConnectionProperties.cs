/*
 * Observable connection settings for a network-attached meter, with IDataErrorInfo validation for
 * WPF bindings. The constructor seeds Port from the registry value "LastIpPort", falling back to
 * SlmConstants.DefaultNonSecurePort. Each setter goes through Set, which raises PropertyChanged,
 * so a bound field can ask the indexer again. The indexer returns a message for a failing field
 * and null when it passes.
 */
using System.ComponentModel;
using GalaSoft.MvvmLight;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.SelmeVex.G4.Core
{
    public class TcpIpConnectionProperties : ObservableObject, IDataErrorInfo
    {
        private string _connectionString;

        private string _ipAddress;

        private int _port;

        private int _usbID;

        private string _meterName;

        private string _password;

        private string _baudRate;

        private string _tapi;

        public TcpIpConnectionProperties()
        {
            Port = RegistryAccess.Instance.Get(string.Empty, @"LastIpPort", SlmConstants.DefaultNonSecurePort);
        }

        public string ConnectionString
        {
            get => _connectionString;
            set => Set(ref _connectionString, value);
        }

        public string IpAddress
        {
            get => _ipAddress;
            set => Set(ref _ipAddress, value);
        }

        public int Port
        {
            get => _port;
            set => Set(ref _port, value);
        }

        public int UsbID
        {
            get => _usbID;
            set => Set(ref _usbID, value);
        }

        public string MeterName
        {
            get => _meterName;
            set => Set(ref _meterName, value);
        }

        public string Password
        {
            get => _password;
            set => Set(ref _password, value);
        }

        public string BaudRate
        {
            get => _baudRate;
            set => Set(ref _baudRate, value);
        }

        public string Tapi
        {
            get => _tapi;
            set => Set(ref _tapi, value);
        }

        /// <summary>
        /// Empty string means no object-level error, so every message comes from the indexer.
        /// </summary>
        public string Error => string.Empty;

        /// <summary>
        /// Keys are binding column names, not always property names: "Connection" checks
        /// ConnectionString and "IpPort" checks Port. Any other key returns null, which means
        /// valid.
        /// </summary>
        public string this[string value]
        {
            get
            {
                string msg = null;
                if (value == "Connection")
                {
                    // A string shorter than three characters, such as "ab", fails.
                    if (string.IsNullOrEmpty(ConnectionString) || ConnectionString.Length < 3)
                    {
                        msg = "Please enter a valid IP Address and Port";
                    }
                }

                if (value == "IpAddress")
                {
                    if (string.IsNullOrEmpty(IpAddress) || IpAddress.Length < 8)
                    {
                        msg = "Please enter an IpAddress";
                    }
                }

                if (value == "IpPort")
                {
                    // Accepted range is 75 through 65535 inclusive; 74 and 65536 both fail.
                    if (Port < 75 || Port > 65535)
                    {
                        msg = "Please enter a valid Port";
                    }
                }

                if (value == "MeterName")
                {
                    // Any non-empty name passes, including one made only of spaces.
                    if (string.IsNullOrEmpty(MeterName) || MeterName.Length < 1)
                    {
                        msg = "Please enter a meter Name";
                    }
                }

                if (value == "Password")
                {
                    // Any non-empty password passes, including one made only of spaces.
                    if (string.IsNullOrEmpty(Password) || Password.Length < 1)
                    {
                        msg = "Please enter a Password";
                    }
                }

                // Each key matches at most one test above, so at most one message is returned.
                return msg;
            }
        }
    }
}
