/*
 * Shows an HVM200 meter's own web page in a browser control, building the URL from the
 * connection's protocol, host and the HTML locale. The page listens on the weak messenger: on
 * Resume it asks for its meter tab to close if the device is offline, and on CloseBrowsers it
 * drops its browser reference.
 */
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Input;
using BrireTo.SDK.LDViewModelsStd.Base;
using BrireTo.SDK.LDViewModelsStd.ViewModels;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LorvaDex.Interface;
using DrariTec.Helpers;

namespace DrariTec.Views;

public partial class HVMPage : ContentPage
{
    private Hvm200MeterViewModel _device;

    public HVMPage(Hvm200MeterViewModel device)
    {
        _device = device;
        InitializeComponent();
        // Set Browser Source as the StreamingData.html file
        // Pass information about the meter host and type
        string locale = TranslateExtension.GetHtmlLocale();
        // The URL takes the form {protocol}://{host}/{locale}/HVM/StreamingData.html?meter&HVM200.
        var uri = $"{_device.Model.Connection.Protocol}://{_device.Model.Connection.Host}/{locale}/HVM";
        uri += "/StreamingData.html?meter&HVM200";
        HVMBrowser.Source = uri;
        Title = _device.Nickname;
        // The weak messenger does not keep this page alive just because it is registered.
        WeakReferenceMessenger.Default.Register<MessagePayload>(this, ProcessMessage);
    }

    private void ProcessMessage(object recipient, MessagePayload notificationMessage)
    {
        switch (notificationMessage.Notification)
        {
            case "Resume":
                if (!_device.IsOnline)
                {
                    System.Console.WriteLine("Resume on HVMPage");
                    // The view model is passed with the message so the handler knows which meter's
                    // tab to close.
                    WeakReferenceMessenger.Default.Send(new MessagePayload("CloseMeterTab", _device));
                }
                break;
            case "CloseBrowsers":
                HVMBrowser = null;
                break;
        }
    }
}
