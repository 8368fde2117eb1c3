using System;

using CommunityToolkit.Mvvm.DependencyInjection;

namespace JalbeLix;

/// <summary>
/// JalbeLix.exe, the connection server. Its arguments (-m=usb,tcp,udp,ble and the dependent pid) are
/// read from the process command line by the environment service it registers; whether the HLD
/// windows show follows the persisted Server/ShowHLD option.
/// </summary>
internal static class Program
{
    [STAThread]
    private static void Main()
    {
        using var server = new JalbeLix(Ioc.Default);
        server.Start(false);
    }
}
