using System;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LDUpdateManager.Interface;
using BrireTo.SDK.LDUpdateManager.Managers;

namespace BrireTo.SDK.LDUpdateManager;

/// <summary>
/// Provides a factory mechanism for creating and configuring instances of <see
/// cref="IUpdateManager"/> based on the specified meter type.
/// </summary>
/// <remarks>Use this class to obtain an <see cref="IUpdateManager"/> instance appropriate for a given meter type,
/// such as calibrator or Spartan meters. This is typically used in scenarios where the update management logic must be
/// tailored to the hardware being serviced. All creation and initialization is performed asynchronously to support
/// non-blocking operation in UI or background service contexts.</remarks>
public class ManagerFactory : IUpdateManagerFactory
{
    /// <summary>
    /// Asynchronously creates and initializes an <see cref="IUpdateManager"/> instance appropriate for the specified
    /// meter type.
    /// </summary>
    /// <param name="meterType">The type of meter for which to create an update manager. Determines the specific implementation returned.
    /// Supported values include calibrator types and Spartan meter types.</param>
    /// <returns>A task that represents the asynchronous operation. The result contains an <see cref="IUpdateManager"/>
    /// instance configured for the specified meter type, or null if the meter type is not supported.</returns>
    public async Task<IUpdateManager> GetUpdateManagerAsync(MeterType meterType)
    {
        // Stays null when no case matches, so callers must check for null before using the result.
        IUpdateManager returnValue = null;

        // Each group of meter types shares one manager; adding a new meter type here is required,
        // or the factory returns null for it.
        switch (meterType)
        {
            case MeterType t when t.GetMeterCategory() == MeterCategory.Calibrator:
                // Calibrator-family meters are updated through the DFU firmware updater.
                returnValue = await UpdateCalibrator.FactoryCreateAsync();
                break;

            case MeterType t when t.GetMeterCategory() is MeterCategory.C831 or MeterCategory.LegacyLxt:
                // These meter types go through the native upload library over USB or network.
                returnValue = await UpdateLegacySlm.FactoryCreateAsync();
                break;

            case MeterType t when t.Is730() || t.IsX21():
                // Spartan-family meters also use the DFU updater, with retries on failure.
                returnValue = await UpdateSpartan.FactoryCreateAsync();
                break;

            default:
                break;
        }

        return returnValue;
    }
}
