/*
 * Responds to a connection with a secured device by showing an alert that names its serial number
 * and asks for security to be disabled. After the alert closes, it flags the matching meter tab in
 * the page's device panel to show unsupported information.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using System;
using System.Linq;
using System.Threading.Tasks;
using BrireTo.SDK.LDDialogService.Interfaces;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LDViewModelsStd.Base;
using System.Runtime.CompilerServices;
using BrireTo.SDK.LDViewModelsStd.Enums;
using BrireTo.SDK.LDConnectionStd.Enums;
using BrireTo.SDK.LDConnectionStd.Connection;
using BrireTo.SDK.LDViewModelsStd.Helpers;
using BrireTo.SDK.LDConnectionStd.Utilities;
using Microsoft.Extensions.DependencyInjection;
using BrireTo.SDK.LorvaDex.Dispatcher;
using Microsoft.Maui.Dispatching;
using BrireTo.SDK.LorvaDex.Interfaces;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDConnectionStd.Protocol.Setting;
using BrireTo.SDK.MimeMex;
using BrireTo.SDK.LDConnectionStd.Protocol.Ver2;
using System.Text.Json;
using DrariTec.ViewModels;
using BrireTo.SDK.TeldeVex.Extensions;
using DrariTec.Repository.Extensions;
using DrariTec.Repository;
using BrireTo.SDK.LDViewModelsStd;
using BrireTo.SDK.LorvaDex;
using BrireTo.SDK.LDConnectionStd.Model.Meter.ModelInfo;
using BrireTo.SDK.LDConnectionStd.Model.Meter.ModelInfo.ValueObject;
using BrireTo.SDK.LD4300.MainPageViewModel;
using BrireTo.SDK.LD4100.MainPageViewModel;
using BrireTo.SDK.LD5300.MainPageViewModel;
using BrireTo.SDK.LD5500.MainPageViewModel;
using System.Xml.Serialization;
using EnumMeterType_OLD = BrireTo.SDK.LDConnectionStd.Constants.Enums.EnumMeterType;

namespace DrariTec.Maui;
public partial class MainPage : ContentPage
{
    /// <summary>
    /// Reads e.Connection without a null check, so it must be set.
    /// </summary>
    private async Task CatchPlusSecuredDeviceConnnectionAndPromptUser(ConnectionEventArgs e)
    {
        // Awaited, so the flag below is set only after the user dismisses the alert.
        await DisplayAlert(Resources.GIDS_FOUND_SECURE_831C, $"{Resources.GIDS_TO_CONNECT_TO} {e.Connection.SerialNumber}, {Resources.GIDS_PLEASE_DISABLE_SECURITY}.", Resources.GIDS_OKAY);
        // The null-conditional steps make this a no-op if the view model, panel or list is
        // missing; only the first meter header with an equal serial number is flagged.
        if (_vm?.devicePanelViewModel?.FlatTabHeaderList?.FirstOrDefault(d => d is MeterViewModelBase meter && meter.Model?.Connection?.SerialNumber == e.Connection.SerialNumber) is MeterViewModelBase deviceViewModel)
        {
            deviceViewModel.EnableUnsupportedInfo = true;
        }
    }
}
