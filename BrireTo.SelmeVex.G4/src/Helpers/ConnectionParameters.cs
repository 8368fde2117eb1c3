/*
 * Holds one meter's connection settings as properties that raise PropertyChanged when assigned, so
 * bound views can follow edits. Most setters compare against the stored value first, so assigning
 * the same value again is silent. The connection-related setters also set the public
 * connTableModified flag, which nothing here clears. While HidePassword is true, Password reads
 * back masked.
 */
using System;
using System.ComponentModel;

namespace BrireTo.SelmeVex.G4.Helpers {
    public class ConnectionParameters : INotifyPropertyChanged {
        /// <summary>
        /// Set to true on a real change of name, model, address, verification, port, password, type
        /// or last-connected time. CatalogId, KeyId, SerialNumber and HidePassword leave it
        /// untouched.
        /// </summary>
        public bool connTableModified;
        /// <summary>
        /// Returned by Password instead of a non-empty stored password while HidePassword is true.
        /// </summary>
        public const string HIDE_PWD = "********";
        public const string HIDE_NO_PWD = "        ";
        private string _keyId = string.Empty;
        private string _meterName = string.Empty;
        private string _serialNumber = string.Empty;
        private string _model = string.Empty;
        private string _ipAddress = string.Empty;
        private string _port = string.Empty;
        private string _password = string.Empty;
        /// <summary>
        /// Starts true, so Password reads masked until this is set to false.
        /// </summary>
        private bool _hidePassword = true;
        private string _meterType = string.Empty;
        private int _catalogId;
        private bool _ipAddressVerified;
        private DateTime? _lastConnected;

        /// <summary>
        /// Unlike most setters here, this one raises PropertyChanged on every assignment, even when
        /// the value is unchanged.
        /// </summary>
        public int CatalogId {
            get { return _catalogId; }
            set {
                _catalogId = value;
                NotifyPropertyChanged("CatalogId");
            }
        }

        public string KeyId {
            get { return _keyId; }
            set {
                _keyId = value; 
                NotifyPropertyChanged("KeyId");
            }
        }

        public string MeterName {
            get { return _meterName;  }
            set {
                // String equality is by value, so assigning the same text again raises no event
                // and does not flag the table.
                if (_meterName != value) {
                    _meterName = value;
                    NotifyPropertyChanged("MeterName");
                    connTableModified = true;
                }
            }
        }

        /// <summary>
        /// A change notifies listeners but does not set connTableModified.
        /// </summary>
        public string SerialNumber {
            get { return _serialNumber; }
            set {
                if (_serialNumber != value) {
                    _serialNumber = value;
                    NotifyPropertyChanged("SerialNumber");
                }
            }
        }

        public string Model {
            get { return _model; }
            set {
                if (_model != value) {
                    _model = value;
                    NotifyPropertyChanged("Model");
                    connTableModified = true;
                }
            }
        }

        public string IpAddress {
            get { return _ipAddress; }
            set {
                if (_ipAddress != value) {
                    _ipAddress = value;
                    NotifyPropertyChanged("IpAddress");
                    connTableModified = true;
                }
            }
        }

        public bool IpAddressVerified {
            get { return _ipAddressVerified; }
            set {
                if (_ipAddressVerified != value) {
                    _ipAddressVerified = value;
                    NotifyPropertyChanged("IpAddressVerified");
                    connTableModified = true;
                }
            }
        }

        public string Port {
            get { return _port; }
            set {
                if (_port != value) {
                    _port = value;
                    NotifyPropertyChanged("Port");
                    connTableModified = true;
                }
            }
        }

        public string Password {
            // Example: with "abc" stored and HidePassword true, the getter returns "********". An
            // empty stored password reads back empty, unmasked.
            get { return _hidePassword && !string.IsNullOrEmpty(_password) ? HIDE_PWD : _password; }
            set {
                // Writing the mask back, as a two-way binding showing it would, is ignored, so the
                // stored password is kept. A value equal to the current meter name is also
                // dropped. There is no equality check, so reassigning the same password still
                // notifies and flags the table.
                if (HIDE_PWD != value && _meterName != value) {
                    _password = value;
                    NotifyPropertyChanged("Password");
                    connTableModified = true;
                }
            }        
        }

        public bool HidePassword {
            get { return _hidePassword; }
            set {
                _hidePassword = value;
                NotifyPropertyChanged("HidePassword");
            }
        }

        public string MeterType {
            get { return _meterType; }
            set {
                if (_meterType != value) {
                    _meterType = value;
                    NotifyPropertyChanged("MeterType");
                    connTableModified = true;
                }
            }
        }

        public DateTime? LastConnected {
            get { return _lastConnected; }
            set {
                // Nullable comparison: going from null to a time, or from a time to null, counts
                // as a change.
                if (_lastConnected != value) {
                    _lastConnected = value;
                    NotifyPropertyChanged("LastConnected");
                    connTableModified = true;
                }
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void NotifyPropertyChanged(string property) {
            // With no subscribers the event is null, and nothing is raised.
            if (PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }
    }
}
