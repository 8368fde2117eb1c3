using System;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Management;
using BrireTo.SelmeVex.G4.Core;

namespace BrireTo.SelmeVex.G4.Utilities
{
    public static class Utility
    {
        /// <summary>
        /// Fills <paramref name="ports"/> with the ports a modem connection can use. With TAPI the installed
        /// modems are listed (WMI Win32_POTSModem, by index); when there are none the serial COM ports are
        /// listed instead and <paramref name="useTapi"/> is cleared.
        /// </summary>
        public static void GetComPorts(ObservableCollection<PortInfo> ports, ref bool useTapi)
        {
            if (useTapi)
            {
                try
                {
                    using var searcher = new ManagementObjectSearcher("SELECT Index, Name FROM Win32_POTSModem");
                    foreach (ManagementBaseObject modem in searcher.Get())
                    {
                        ports.Add(new PortInfo(Convert.ToInt32(modem["Index"]), modem["Name"]?.ToString(), true));
                    }
                }
                catch (Exception)
                {
                    // WMI is not available: fall through to the COM ports.
                }
                if (ports.Count > 0)
                {
                    return;
                }
                useTapi = false;
            }

            foreach (string portName in SerialPort.GetPortNames())
            {
                if (portName.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
                    && int.TryParse(portName.Substring(3), out int id))
                {
                    ports.Add(new PortInfo(id, portName, false));
                }
            }
        }
    }
}
