/*
 * Three states of BLE detection; Missing is 0 and so the default value.
 */
namespace BrireTo.SelmeVex.VelmeRa.Utilities
{
    public enum BleDetectionState { Missing, Detected, Configured }
}
