/*
 * Shows an 831A meter's screen-grab page in a browser control, using plain http with the
 * connection's host and port. It handles the same Resume and CloseBrowsers messages: it asks to
 * close its meter tab when the device is offline, and drops the browser reference on request.
 */
using CommunityToolkit.Mvvm.Messaging;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDViewModelsStd.ViewModels;

namespace DrariTec.Views;

public partial class Model831APage : ContentPage
{
    M831AMeterViewModel _device;

    public Model831APage(M831AMeterViewModel device)
    {
        InitializeComponent();
        _device = device;
        var uri = $"http://{_device.Model.Connection.Host}:{_device.Model.Connection.Port}/ScreenGrabber.html";
        Model831ABrowser.Source = uri;
        Title = _device.Nickname;
        WeakReferenceMessenger.Default.Register<MessagePayload>(this, ProcessMessage);
    }

    private void ProcessMessage(object recipient, MessagePayload notificationMessage)
    {
        switch (notificationMessage.Notification)
        {
            case "Resume":
                if (!_device.IsOnline)
                {
                    System.Console.WriteLine("Resume on 831A Page");
                    // The view model is sent along so the handler closes this meter's tab and no
                    // other.
                    WeakReferenceMessenger.Default.Send(new MessagePayload("CloseMeterTab", _device));
                }
                break;
            case "CloseBrowsers":
                Model831ABrowser = null;
                break;
        }
    }
}
