/*
 * Declares the device side of a Spartan firmware upgrade as a set of async operations. Every
 * member takes the same SpartanFirmwareUpgradeRequest and a CancellationToken, so one request
 * object is passed through the whole run. The declarations run in this order: snapshot, entering
 * mass storage, copying side payloads, leaving mass storage, entering DFU, the DFU transfer,
 * waiting for post-DFU processing, reconnecting and reading versions.
 * SpartanFirmwareUpgradeMilestone lists stages with matching names.
 */
using System.Threading;
using System.Threading.Tasks;
using BrireTo.SDK.LDViewModelsStd.FirmwareUpgrade;

namespace BrireTo.SDK.LDViewModelsStd.FirmwareUpgrade
{
    public interface ISpartanFirmwareUpgradeDevice
    {
        Task<SpartanFirmwareUpgradeSnapshot> CaptureSnapshotAsync(SpartanFirmwareUpgradeRequest request, CancellationToken token);

        Task<SpartanFirmwareUpgradeStepResult> EnterMassStorageAsync(SpartanFirmwareUpgradeRequest request, CancellationToken token);

        Task<SpartanFirmwareUpgradeStepResult> CopySidePayloadAsync(
            SpartanFirmwareUpgradeRequest request,
            SpartanFirmwarePayload payload,
            CancellationToken token);

        Task<SpartanFirmwareUpgradeStepResult> LeaveMassStorageAsync(SpartanFirmwareUpgradeRequest request, CancellationToken token);

        /// <summary>
        /// Returns the same step result type as the forward steps, so callers can check its outcome
        /// the same way.
        /// </summary>
        Task<SpartanFirmwareUpgradeStepResult> RecoverAfterMassStorageFailureAsync(SpartanFirmwareUpgradeRequest request, CancellationToken token);

        Task<SpartanFirmwareUpgradeStepResult> EnterDfuAsync(SpartanFirmwareUpgradeRequest request, CancellationToken token);

        Task<SpartanFirmwareUpgradeStepResult> TransferDfuAsync(SpartanFirmwareUpgradeRequest request, CancellationToken token);

        /// <summary>
        /// This is the only member that takes a progress reporter.
        /// </summary>
        Task<SpartanFirmwareUpgradeStepResult> WaitForPostDfuProcessingAsync(
            SpartanFirmwareUpgradeRequest request,
            System.IProgress<SpartanFirmwareUpgradeProgress> progress,
            CancellationToken token);

        Task<SpartanFirmwareUpgradeStepResult> WaitForReconnectAsync(SpartanFirmwareUpgradeRequest request, CancellationToken token);

        Task<SpartanFirmwareVersionReport> ReadVersionsAsync(SpartanFirmwareUpgradeRequest request, CancellationToken token);
    }
}
