using BrireTo.SDK.LorvaDex.Interface;

namespace DrariTec.Utilities
{
    public class NullSpartanConnectedDeviceHelper
        : ISpartanConnectedDeviceHelper
    {
    }
}
