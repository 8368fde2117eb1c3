/*
 * Contract returning the padding, as a MAUI Thickness, that layouts need.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Platform;

namespace DrariTec.Utilities
{

    public interface IDeviceHelper
    {
        Microsoft.Maui.Thickness GetPaddingNeeded();
    }
}
