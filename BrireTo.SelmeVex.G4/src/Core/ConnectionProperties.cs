/*
 * Holds the settings for one meter connection as plain properties and checks some of them by field
 * name through the string indexer. The constructor seeds Port from the stored LastIpPort option,
 * and every other field starts at its default. The setters only store a new value and raise no
 * change notification, so the indexer always checks whatever was last assigned. Error returns an
 * empty string whatever the state.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using System;
using System.Runtime.Versioning;

namespace BrireTo.SelmeVex.G4.Core
{
    [SupportedOSPlatform("windows10.0.19041")]
    public class ConnectionProperties
    {
        private int _catalogID;
        private string _connectionString;
        private string _serialNumber;
        private string _status;
        private string _ipAddress;
        private int _port;
        private int _usbID;
        private string _meterName;
        private string _password;
        private string _baudRate;
        private string _phoneNumber;
        private bool _tapi;
        private string _lastConnected;

        public ConnectionProperties()
        {
            // The option is read as a ushort, so the seeded port lies between 0 and 65535, with
            // SlmConstants.DefaultNonSecurePort passed as the default argument.
            Port = App.Options.Get<ushort>("", "LastIpPort", SlmConstants.DefaultNonSecurePort);
        }

        public int CatalogID
        {
            get { return _catalogID; }
            set
            {
                // Every setter uses the same guard and skips the store when the value is
                // unchanged. For strings this is a value comparison, so null and an empty string
                // count as different.
                if (_catalogID != value)
                {
                    _catalogID = value;
                }
            }
        }

        public string ConnectionString
        {
            get { return _connectionString; }
            set
            {
                if (_connectionString != value)
                {
                    _connectionString = value;
                }
            }
        }

        public string SerialNumber
        {
            get { return _serialNumber; }
            set
            {
                if (_serialNumber != value)
                {
                    _serialNumber = value;
                }
            }
        }

        public string Status
        {
            get { return _status; }
            set
            {
                if (_status != value)
                {
                    _status = value;
                }
            }
        }

        public string IpAddress
        {
            get { return _ipAddress; }
            set
            {
                if (_ipAddress != value)
                {
                    _ipAddress = value;
                }
            }
        }

        public int Port
        {
            get { return _port; }
            set
            {
                if (_port != value)
                {
                    _port = value;
                }
            }
        }

        public int UsbID
        {
            get { return _usbID; }
            set
            {
                if (_usbID != value)
                {
                    _usbID = value;
                }
            }
        }

        public string MeterName
        {
            get { return _meterName; }
            set
            {
                if (_meterName != value)
                {
                    _meterName = value;
                }
            }
        }

        public string Password
        {
            get { return _password; }
            set
            {
                if (_password != value)
                {
                    _password = value;
                }
            }
        }

        public string BaudRate
        {
            get { return _baudRate; }
            set
            {
                if (_baudRate != value)
                {
                    _baudRate = value;
                }
            }
        }

        public string PhoneNumber
        {
            get { return _phoneNumber; }
            set
            {
                if (_phoneNumber != value)
                {
                    _phoneNumber = value;
                }
            }
        }

        public bool Tapi
        {
            get { return _tapi; }
            set
            {
                if (_tapi != value)
                {
                    _tapi = value;
                }
            }
        }       

        /// <summary>
        /// Only code in this assembly can set ConnectionType, while outside callers can only read
        /// it.
        /// </summary>
        public ConnectionType ConnectionType { get; internal set; }

        public string LastConnected
        {
            get { return _lastConnected; }
            set
            {
                if (_lastConnected != value)
                {
                    _lastConnected = value;
                }
            }
        }

        public string Error
        {
            get
            {
                var rtn = string.Empty;
                
                return rtn;
            }
        }

        /// <summary>
        /// Returns a message when the named field fails its check, or null when it passes or the
        /// name is none of the five listed. Each name matches at most one block, so at most one
        /// message is set.
        /// </summary>
        public string this[string value]
        {
            get
            {
                string rtn = null;

                if (value == "Connection")
                {
                    // Fewer than three characters fails: "ab" gives the message and "abc" passes.
                    if (string.IsNullOrEmpty(ConnectionString) || (ConnectionString.Length < 3))
                    {
                        rtn = ("Please enter a valid IP Address and Port");
                    }
                }

                if (value == "IpAddress")
                {
                    if (string.IsNullOrEmpty(IpAddress) || (IpAddress.Length < 8))
                    {
                        rtn = ("Please enter an IpAddress");
                    }
                }

                if (value == "IpPort")
                {
                    // The accepted range is 75 to 65535, so 70 fails and 502 passes. Port is an
                    // int, so the setter accepts values above UInt16.MaxValue and this check
                    // catches them.
                    if (Port < 75 || Port > UInt16.MaxValue)
                    {
                        rtn = ("Please enter a valid Port");
                    }
                }

                if (value == "MeterName")
                {
                    // A null or empty name fails, and any single character passes.
                    if (string.IsNullOrEmpty(MeterName) || (MeterName.Length < 1))
                    {
                        rtn = ("Please enter a meter Name");
                    }
                }

                if (value == "Password")
                {
                    // Same rule as the name: any non-empty password passes.
                    if (string.IsNullOrEmpty(Password) || (Password.Length < 1))
                    {
                        rtn = ("Please enter a Password");
                    }
                }

                return rtn;
            }
        }
    }
}
