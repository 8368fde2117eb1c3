/*
 * Observable holder for a serial COM port number and baud rate; each setter goes through Set,
 * which raises PropertyChanged only when the value actually changes.
 */
using GalaSoft.MvvmLight;
using BrireTo.SDK.LDConnectionStd;

namespace BrireTo.SelmeVex.G4.Core
{
    public class SerialConnectionProperties : ObservableObject
    {
        private int _comPort;

        private int _baudRate;

        public int ComPort
        {
            get => _comPort;
            set => Set(ref _comPort, value);
        }

        public int BaudRate
        {
            get => _baudRate;
            set => Set(ref _baudRate, value);
        }
    }
}
