/*
 * Plain holder describing a meter during an upgrade: its serial number, model and network
 * endpoint, the project and upgrade type, the firmware, BLE and options versions before, and the
 * firmware and BLE versions after. The empty constructor leaves every property at its default for
 * callers to fill in.
 */
using System;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Core
{
    public class UpgradingMeter
    {

        public UpgradingMeter()
        {

        }
        public String SerialNumber { get; set; }
        public MeterType Model { get; set; }
        public String Host { get; set; }

        public int Port { get; set; }

        public int ProjectId { get; set; }

        public UpgradeType TypeOfUpgrade { get; set; }

        public String PrevFirmwareVersion { get; set; }

        public String PrevBleVersion { get; set; }

        public UInt32 PrevOptionsVersion { get; set; }

        public String NewFirmwareVersion { get; set; }

        public String NewBleVersion { get; set; }

    }
}
