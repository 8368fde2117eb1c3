/*
 * Reports Bluetooth permission from CoreBluetooth's app-wide authorization. Only AllowedAlways
 * yields true; Restricted, Denied, NotDetermined and any other value yield false.
 */
using CoreBluetooth;
using BrireTo.SDK.LDConnectionStd.Utilities;
using DrariTec.BLE;

namespace DrariTec.Maui.Platforms.iOS
{
    public class BleMonitor_iOS : MobileBLEMonitor
    {
        public BleMonitor_iOS(KnownMeterManager deviceManager) : base(deviceManager)
        {
        }

        public override bool HasBluetoothPermission()
        {
            bool state = false;

            CBManagerAuthorization authorization = CBManager.Authorization;

            switch (authorization)
            {
                case CBManagerAuthorization.Restricted:
                case CBManagerAuthorization.Denied:
                    break;

                case CBManagerAuthorization.AllowedAlways:
                    state = true;
                    break;

                // NotDetermined lands here, so a permission that has not been asked for yet reads
                // as false.
                default:
                    break;
            }

            return state;
        }
    }
}
