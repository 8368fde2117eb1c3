/*
 * Lists the stages of a Spartan upgrade in order. The explicit values keep each stage's integer
 * fixed if the members are reordered.
 */
namespace BrireTo.SDK.LDViewModelsStd.FirmwareUpgrade
{
    public enum SpartanFirmwareUpgradeMilestone
    {
        PreparePackage = 0,
        PrepareMeter = 1,
        TransferSidePayloads = 2,
        EnterDfu = 3,
        TransferDfu = 4,
        PostDfuProcessing = 5,
        Reconnect = 6,
        VerifyFinalVersion = 7,
    }
}
