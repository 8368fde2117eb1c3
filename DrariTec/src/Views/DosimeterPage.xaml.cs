/*
 * Shows a live, connected meter in a hybrid web view and keeps the meter's active state and BLE
 * link in step with the page. The HTML page is chosen from the view model type, or an unsupported
 * page for unsupported meter types, and the device view model and its file manager are injected
 * for the script. Appearing marks the meter active and reconnects BLE, while disappearing stops
 * live data, disconnects and drops the web view. Both steps are skipped when the _subPagePushed
 * flag from MeterPage shows that a sub page was pushed on top, so the connection survives that
 * navigation.
 */
using CommunityToolkit.Mvvm.Messaging;
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.ViewModels;
using DrariTec.Utilities;
using BrireTo.SelmeVex.HybridWebView;
using DrariTec.BLE;
using BrireTo.SDK.LDViewModelsStd.Base;
using BrireTo.SDK.ObviRa.Interface;

namespace DrariTec.Views;

public partial class DosimeterPage : MeterPage
{
    private bool _pageActive;
    private ISpartanMeterViewModel<ISpartanMeterModel> _device;
    private double _width;
    private double _height;

    public DosimeterPage(ISpartanMeterViewModel<ISpartanMeterModel> device)
    {
        InitializeComponent();
        _device = device;
        Title = _device.Nickname;
        string tailArgs = "?meter=" + TaldeFen.GetModelFromMeterType(((IMeter)_device.Model).MeterType);
        // Mx21MeterViewModel gets the x21 page and every other view model the 730 page; an
        // unsupported meter type overrides either choice.
        var _html = (_device is Mx21MeterViewModel) ? "dory_x21.html" : "dory_730.html";
        if (((IMeter)_device.Model).MeterType.IsSupported() == false)
            _html = "unsupported.html";

        hybridWebView.HybridAssetRoot = "Resources";
        hybridWebView.MainFile = $"Spartan/{_html}{tailArgs}";

        Padding = new Thickness(0, 0, 0, 0);
        hybridWebView.InjectObjectIntoJavascript("spartan", device);
        _device.Model.IsActiveMeter = true;
        hybridWebView.InjectObjectIntoJavascript("fileMgr", _device.FileMgr);
    }

    #region NavigationControls
    protected override async void OnAppearing()
    {
        _pageActive = true;
        // Coming back from a sub page only clears the flag, since the meter stayed active and
        // connected while the sub page was shown.
        if (_subPagePushed)
            _subPagePushed = false;
        else if (_device != null)
        {
            _device.Model.IsActiveMeter = true;
            _device.IsActive = true;
            base.OnAppearing();
            if (_device.IsOnline)
            {
                var conn = _device.Model.Connection;

                // Only BLE connections are reopened here; IsOpen is set after ConnectAsync
                // finishes.
                if (conn is BLEConnection bleConn)
                {
                    await bleConn.ConnectAsync();
                    bleConn.IsOpen = true;
                }
            }
        }
        // CloseDataFiles is broadcast on every appearance, including a return from a sub page.
        WeakReferenceMessenger.Default.Send(new MessagePayload("CloseDataFiles"));
    }

    protected override async void OnDisappearing()
    {
        // Clearing _pageActive first makes OnSizeAllocated ignore size changes while the page is
        // leaving.
        _pageActive = false;
        if (!_subPagePushed)
        {
            if (_device != null)
            {
                // Live updates are stopped before the active flags are cleared and the link is
                // dropped.
                await _device.StopLiveDataUpdates();
                _device.Model.IsActiveMeter = false;
                _device.IsActive = false;
                // The BLE link is left open while a format command is running, so that command is
                // not cut off.
                if (_device.Model.Connection is BLEConnection bleConn
                    && !_device.FormatCmdInProgress)
                {
                    bleConn.Disconnect();
                    bleConn.IsOpen = false;
                }
            }
            if (hybridWebView != null)
            {
                // After a real exit, the web view is detached and the field nulled; the null check
                // keeps a second disappearance from repeating this.
                RemoveLogicalChild(hybridWebView);
                hybridWebView = null;
            }
        }
        base.OnDisappearing();
    }

    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);
        if (_pageActive)
        {
            if (_width != width || _height != height)
            {
                _width = width;
                _height = height;
                DrariTec.Utilities.DeviceOrientations _orientation = DependencyService.Get<IDeviceOrientation>().GetOrientation();
                if (_orientation == DrariTec.Utilities.DeviceOrientations.Portrait)
                {
                    NavigationPage.SetHasNavigationBar(this, true);
                }
                else
                {
                }

                ForceLayout();
            }
        }
    }
    #endregion
}
