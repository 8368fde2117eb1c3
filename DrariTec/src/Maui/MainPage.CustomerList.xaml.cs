/*
 * Code-behind for the customer list page. OnAppearing restores the selected customer from the
 * "MainPage" page parameter, binds the list and starts a pending-work refresh at most once a day.
 * The same parameter is written whenever the selection changes and when the page is navigated away
 * from. Device rows lead to an IO, instruction or instrument page depending on the device's
 * settings. The header's refresh and scan buttons are found by position in OnSizeAllocated and
 * shrink while pressed. Their tap handlers share the IsWaiting flag and a 3-second throttle held
 * in btn_refreshclick.
 */
namespace DrariTec.Maui;

using DrariTec.Helpers;
using DrariTec.Maui.Views;
using DrariTec.Utilities;
using DrariTec.ViewModels;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

public partial class MainPage : ContentPage
{
    private Button btn_refresh;
    /// <summary>
    /// Time of the last scan or refresh tap, shared by both handlers, so either tap blocks the
    /// other for 3 seconds. It starts 10 seconds in the past, so the first tap already passes the
    /// 3-second check.
    /// </summary>
    private DateTime btn_refreshclick = DateTime.Now.AddSeconds(-10);
    private Button btn_scan;
    private Grid buttonGridHolder;
    /// <summary>
    /// Loaded from Instrument.LastWorkingDate in OnAppearing; OnDateSelected clamps it and writes
    /// it back there.
    /// </summary>
    private DateTime currentWorkingDate;
    private DateTime pageAppearingTimeStamp = DateTime.Now;

    #region Fileds

    private MainPageViewModel vm;

    #endregion Fileds

    public MainPage()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// Created lazily from Instrument.views on first access, so every handler that uses ViewModel
    /// shares one instance for the page's lifetime.
    /// </summary>
    private MainPageViewModel ViewModel
    {
        get
        {
            if (this.vm == null)
            {
                this.vm = new MainPageViewModel(Instrument.views);
            }
            return this.vm;
        }
    }

    // Row template with the add-device button and the header text.
    private DataTemplate CreateAddDeviceTemplate()
    {
        // Each row is split 12:78:12 by star widths, so the add image and the header text get
        // about 12% and 76% of the row width.
        return new DataTemplate(() =>
        {
            var grid = new Grid
            {
                HeightRequest = 40,
                BackgroundColor = Color.FromArgb("#141A22"),
            };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(78, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12, GridUnitType.Star) });

            var trigger = new DataTrigger(typeof(Grid)) { Value = "true" };
            trigger.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.FromArgb("#1A00FF00") });
            grid.Triggers.Add(trigger);

            var addImage = new Image
            {
                Source = ImageSource.FromFile("add_new.png"),
                WidthRequest = 50,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
            };
            Grid.SetColumn(addImage, 0);
            var addTap = new TapGestureRecognizer();
            addTap.Tapped += this.AddDeviceTapped;
            // Binding "." passes the row's own data item as the command parameter, so
            // AddDeviceTapped can tell which row was tapped.
            addTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
            addImage.GestureRecognizers.Add(addTap);
            grid.Children.Add(addImage);

            var headerLabel = new Label
            {
                FontSize = 24,
                TextColor = Colors.White,
                FontFamily = "Arial",
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
            };
            Grid.SetColumn(headerLabel, 1);
            headerLabel.SetBinding(Label.TextProperty, new Binding("HeaderText"));
            grid.Children.Add(headerLabel);

            return new ViewCell { Height = 40, View = grid };
        });
    }

    protected override void OnAppearing()
    {
        try
        {
            // The item source is rebuilt only when the configuration is newer than the last list
            // update.
            if (Instrument.LastUpdateTime < Instrument.ConfigTime)
            {
                this.ViewModel.UpdateItemSource();
            }
            // Left-to-right is used only when the current language is not RTL and the application
            // and its resources exist. A null Application.Current also falls through to
            // right-to-left.
            if (Application.Current != null && Application.Current.Resources != null && !LanguageHelper.IsCurrentRTL)
            {
                // The header's parent is cast to StackLayout. A different parent type throws, and
                // the catch at the end of this method logs it.
                this.Header.FlowDirection = Microsoft.Maui.FlowDirection.LeftToRight;
                ((StackLayout)this.Header.Parent).FlowDirection = Microsoft.Maui.FlowDirection.LeftToRight;
            }
            else
            {
                this.Header.FlowDirection = Microsoft.Maui.FlowDirection.RightToLeft;
                ((StackLayout)this.Header.Parent).FlowDirection = Microsoft.Maui.FlowDirection.RightToLeft;
            }
            this.ViewModel.FontFamily = Instrument.FontFamily;
            // Clearing the selection first means the restore below starts from nothing, and an
            // empty list ends with no selection.
            this.ViewModel.SelectedItem = null;
            if (this.ViewModel.ListCount > 0)
            {
                var storedItem = Instrument.RetrievePageParameter("MainPage");
                // With no stored customer, the first row is selected and its ShortName is stored,
                // so the next appearance restores the same row.
                if (storedItem == null || string.IsNullOrEmpty(storedItem.Key))
                {
                    this.ViewModel.SelectedItem = this.ViewModel.Items[0];
                    Instrument.StorePageParameter("MainPage", ((ObviRa.Customer)this.ViewModel.Items[0]).ShortName);
                }
                else
                {
                    // Rows are matched by ShortName. If the stored customer no longer exists, the
                    // first row is selected, but the stored key is left unchanged.
                    foreach (var obj in this.ViewModel.Items)
                    {
                        if (((ObviRa.Customer)obj).ShortName == storedItem.Key)
                        {
                            this.ViewModel.SelectedItem = obj;
                            break;
                        }
                    }
                    if (this.ViewModel.SelectedItem == null)
                    {
                        this.ViewModel.SelectedItem = this.ViewModel.Items[0];
                    }
                }
            }
            this.gridView.SelectedItem = this.ViewModel.SelectedItem;
            this.gridView.ItemsSource = this.ViewModel.Items;
            // The selection is set again after the new ItemsSource, so it still holds if replacing
            // the source reset it.
            this.gridView.SelectedItem = this.ViewModel.SelectedItem;
            this.ViewModel.IsWaiting = false;
            this.ViewModel.ScrollCellIntoView();
            // Runs when no time was ever recorded, or at least one whole day has passed, and there
            // is at least one customer. For example, a run 23 h 59 min after the last one is
            // skipped, and one at 24 h proceeds. The stored text is parsed with DateTime.Parse; a
            // FormatException goes to the catch.
            if ((string.IsNullOrEmpty(this.ViewModel.LastAppTimeAtMainPage) || DateTime.Now.Subtract(DateTime.Parse(this.ViewModel.LastAppTimeAtMainPage)).TotalDays >= 1.0) && this.ViewModel.ListCount > 0)
            {
                this.ViewModel.LastAppTimeAtMainPage = DateTime.Now.ToString();
                // Not awaited, so the page finishes appearing while the pending works refresh.
                this.ViewModel.RefreshPendingWorksAsync();
                Instrument.CleanupNotificationsOnResume();
            }
            this.pageAppearingTimeStamp = DateTime.Now;
            this.currentWorkingDate = Instrument.LastWorkingDate;
        }
        catch (Exception exception)
        {
            // Clearing IsWaiting here keeps a failure from leaving the page stuck in its busy
            // state.
            this.ViewModel.IsWaiting = false;
            Instrument.LogSendingAndLogging(exception);
        }
    }

    protected override async void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);
        // The buttons are found by fixed child positions: the header's second child is a Grid, and
        // that Grid's second child holds refresh at index 0 and scan at index 1. A change in the
        // header layout breaks these casts.
        this.btn_refresh = (((this.Header.Children[1] as Grid).Children[1]) as Grid).Children[0] as Button;
        this.btn_scan = (((this.Header.Children[1] as Grid).Children[1]) as Grid).Children[1] as Button;
        this.btn_refresh.Pressed += Btn_refresh_Pressed;
        this.btn_scan.Pressed += Btn_scan_Pressed;
        this.btn_refresh.Released += Btn_refresh_Released;
        this.btn_scan.Released += Btn_scan_Released;
        await Task.Delay(500);
        // Set only after the 500 ms delay. The press and release handlers use it, so they need it
        // to be assigned by then.
        this.buttonGridHolder = this.btn_refresh.Parent as Grid;
    }

    protected override void OnDisappearing()
    {
        // The null checks cover a page that disappears before OnSizeAllocated has found the
        // buttons.
        if (this.btn_refresh != null)
        {
            this.btn_refresh.Released -= Btn_refresh_Released;
            this.btn_refresh.Pressed -= Btn_refresh_Pressed;
        }
        if (this.btn_scan != null)
        {
            this.btn_scan.Released -= Btn_scan_Released;
            this.btn_scan.Pressed -= Btn_scan_Pressed;

        }
        base.OnDisappearing();
    }

    protected override void OnNavigatedFrom(NavigatedFromEventArgs args)
    {
        // Saves the selected customer so OnAppearing can restore it after navigation. An empty
        // list has no selection, so nothing is saved.
        if (this.ViewModel.SelectedItem != null)
        {
            Instrument.StorePageParameter("MainPage", ((ObviRa.Customer)this.ViewModel.SelectedItem).ShortName);
        }
        base.OnNavigatedFrom(args);
    }

    #region Events

    private void Btn_refresh_Pressed(object sender, EventArgs e)
    {
        // While a button is pressed, the shared button grid shrinks to 95% and its margin grows.
        // Release restores scale 1 and margin (5.1, 10, 0, 10).
        this.buttonGridHolder.Scale = 0.95;
        this.buttonGridHolder.Margin = new Thickness(8.5, 15, 5.1, 15);
    }

    private void Btn_refresh_Released(object sender, EventArgs e)
    {
        this.buttonGridHolder.Scale = 1;
        this.buttonGridHolder.Margin = new Thickness(5.1, 10, 0, 10);
    }

    private void Btn_scan_Pressed(object sender, EventArgs e)
    {
        this.buttonGridHolder.Scale = 0.95;
        this.buttonGridHolder.Margin = new Thickness(7.5, 15, 5.1, 15);
    }

    private void Btn_scan_Released(object sender, EventArgs e)
    {
        this.buttonGridHolder.Scale = 1;
        this.buttonGridHolder.Margin = new Thickness(5.1, 10, 0, 10);
    }

    //Customer selection event handler....
    private async void OnCustomerSelectionChanged(object sender, Syncfusion.Maui.ListView.ItemSelectionChangedEventArgs e)
    {
        try
        {
            // Deselection events arrive with no added items and are ignored, as are selections
            // that are not a Customer.
            if (e == null || e.AddedItems == null || e.AddedItems.Count == 0 || !(this.gridView.SelectedItem is ObviRa.Customer))
            {
                return;
            }
            this.ViewModel.SelectedItem = this.gridView.SelectedItem;
            this.gridView.SelectedItem = this.ViewModel.SelectedItem;
            this.ViewModel.ScrollCellIntoView();
            Instrument.StorePageParameter("MainPage", ((ObviRa.Customer)this.ViewModel.SelectedItem).ShortName);
            // The list's multi-selection is cleared once the choice is copied into the view model
            // and stored, so the stored selection lives in ViewModel.SelectedItem.
            this.gridView.SelectedItems.Clear();
        }
        catch (Exception exeption)
        {
            Instrument.LogSendingAndLogging(exeption);
        }
    }

    private async void P7430_ItemTapped(object sender, Syncfusion.Maui.ListView.ItemTappedEventArgs e)
    {
        try
        {
            // IsWaiting acts as a lock: a tap that arrives while one is being handled is dropped.
            if (!this.ViewModel.IsWaiting)
            {
                this.ViewModel.IsWaiting = true;
                if (e != null && e.DataItem != null && e.DataItem is InstrumentViewModel)
                {
                    var itemmodel = e.DataItem as InstrumentViewModel;
                    // The machine clock state is queried only when GetPorts returns true for this
                    // device.
                    var isp4 = await ServerProxy.GetServerProxy(itemmodel.Info).GetPorts(itemmodel.Info);
                    if (isp4)
                    {
                        await ServerProxy.GetServerProxy(itemmodel.Info).GetMachineClockState(itemmodel.Info);
                    }
                    var s4databits = 0;
                    // A Databits value that parses to 55 opens IOPage. A value such as "8", or
                    // text that is not a number, goes to the branch below.
                    if (int.TryParse(itemmodel.Databits, out s4databits) && s4databits == 55)
                    {
                        await App.Current.MainPage.Navigation.PushAsync(new IOPage(itemmodel));
                    }
                    else
                    {
                        var sendingC800 = new List<InstSendConfig>();
                        foreach (var s in itemmodel.Info.Sendings)
                        {
                            sendingC800.Add(s);
                        }
                        // The sendings are copied and ordered by Seqno before the Any check below.
                        sendingC800 = sendingC800.OrderBy(x => x.Seqno).ToList();
                        // InstructionPage opens only if all three hold: the device is not a
                        // RevolutionPr while a revision token is set; it is none of the five
                        // listed Cmx types; and it has no "H" tab sending at Tabseq 1 or 3 with
                        // the Temperature code. For example, a Cmx800 always goes to
                        // InstrumentPage, and a RevolutionPr with an empty token goes to
                        // InstructionPage unless it has such a temperature sending.
                        if ((itemmodel.Info.DeviceType != DeviceTypes.RevolutionPr || string.IsNullOrEmpty(Instrument.CurrentRevisionToken)) &&
                            itemmodel.Info.DeviceType != DeviceTypes.Cmx108 && itemmodel.Info.DeviceType != DeviceTypes.Cmx776 && itemmodel.Info.DeviceType != DeviceTypes.Cmx840 && itemmodel.Info.DeviceType != DeviceTypes.Cmx800 && itemmodel.Info.DeviceType != DeviceTypes.Cmx820 &&
                            (!sendingC800.Any(x => x.Tabtype == "H" && (x.Tabseq == 1 || x.Tabseq == 3) && x.Code == (int)SendCodes.Temperature)))
                        {
                            try
                            {
                                await App.Current.MainPage.Navigation.PushAsync(new InstructionPage(itemmodel, 2000000));
                            }
                            catch (Exception ex)
                            {
                                // A failure to open InstructionPage is only written to debug
                                // output and is not sent to the log.
                                System.Diagnostics.Debug.WriteLine($"Err: {ex.Message}");
                            }
                        }
                        else
                        {
                            await App.Current.MainPage.Navigation.PushAsync(new InstrumentPage(itemmodel));
                        }
                    }
                }
                this.ViewModel.IsWaiting = false;
            }
        }
        catch (Exception exception)
        {
            this.ViewModel.IsWaiting = false;
            Instrument.LogSendingAndLogging(exception);
        }
    }

    private async void OnAdd_Device_Clicked(object sender, EventArgs e)
    {
        try
        {
            // A DevicesAllowed value of 0 means no limit. With a limit of 5, a list of 5 shows the
            // alert, and a list of 4 opens AddAppConfig.
            if (this.ViewModel.DevicesAllowed != 0u && (uint)this.ViewModel.ListCount >= this.ViewModel.DevicesAllowed)
            {
                // The dialog service is taken from the MAUI service container of the current main
                // page's handler.
                var userDialogs = Microsoft.Maui.Controls.Application.Current.MainPage.Handler.MauiContext.Services.GetService(typeof(Acr.UserDialogs.IUserDialogs)) as Acr.UserDialogs.IUserDialogs;
                userDialogs.Alert($"You Can Configure a Max of {this.ViewModel.DevicesAllowed} Devices, Remove any Existing Device and Try!");
            }
            else
            {
                await Microsoft.Maui.Controls.Application.Current.MainPage.Navigation.PushAsync(new AddAppConfig(), true);
            }
        }
        catch (Exception exception)
        {
            Instrument.LogSendingAndLogging(exception);
            this.ViewModel.IsWaiting = false;
        }
    }

    private async void Btn_scan_Tapped(object sender, EventArgs e)
    {
        try
        {
            // Requires a selected Customer, at least 3 seconds since the last scan or refresh, and
            // a working internet check. Otherwise the tap does nothing.
            if (this.ViewModel.SelectedItem is ObviRa.Customer && (ObviRa.Customer)((MainPageViewModel)this.BindingContext).SelectedItem != null && DateTime.Now.Subtract(this.btn_refreshclick).TotalSeconds > 3.0 && Instrument.CheckInternet())
            {
                if (!this.ViewModel.IsWaiting)
                {
                    this.ViewModel.IsWaiting = true;
                    // The throttle time is taken when work starts, not when it ends, so a slow
                    // search does not extend the 3-second window.
                    this.btn_refreshclick = DateTime.Now;
                    await this.gridView.ScrollToRowIndex(2);
                    var search = await (this.BindingContext as MainPageViewModel).Searchforthedevice();
                    if (search)
                    {
                        // The customer and device grid is redrawn only when the search reports
                        // that something was found.
                        await this.gridAppDevices_Customers.RefreshView();
                    }
                    await this.gridView.ScrollToRowIndex(2);
                    this.ViewModel.IsWaiting = false;
                }
            }
        }
        catch (Exception exception)
        {
            this.ViewModel.IsWaiting = false;
            Instrument.LogSendingAndLogging(exception);
        }
    }

    private async void Btn_refresh_Tapped(object sender, EventArgs e)
    {
        try
        {
            // Same guard as the scan handler, sharing btn_refreshclick with it.
            if (this.ViewModel.SelectedItem is ObviRa.Customer && (ObviRa.Customer)((MainPageViewModel)this.BindingContext).SelectedItem != null && DateTime.Now.Subtract(btn_refreshclick).TotalSeconds > 3.0 && Instrument.CheckInternet())
            {
                if (!this.ViewModel.IsWaiting)
                {
                    this.ViewModel.IsWaiting = true;
                    this.btn_refreshclick = DateTime.Now;

                    this.ViewModel.UserDialogs.ShowLoading(LanguageHelper.Translate(10114));
                    await this.gridView.ScrollToRowIndex(2);
                    // The selected customer's devices are refreshed one at a time, with a 50 ms
                    // pause between devices.
                    foreach (var device in this.ViewModel.GetDeviceModels((ObviRa.Customer)((MainPageViewModel)this.BindingContext).SelectedItem))
                    {
                        await (this.BindingContext as MainPageViewModel).RefreshingtheDevice(device);
                        await Task.Delay(50);
                    }
                    this.ViewModel.UserDialogs.HideLoading();
                    await this.gridView.ScrollToRowIndex(2);
                    this.ViewModel.IsWaiting = false;
                }
            }
        }
        catch (Exception exception)
        {
            Instrument.LogSendingAndLogging(exception);
        }
        finally
        {
            // Because finally runs on every tap, a tap rejected by the guard still clears
            // IsWaiting and hides any loading dialog.
            this.ViewModel.IsWaiting = false;
            this.ViewModel.UserDialogs.HideLoading();
        }
    }

    protected override bool OnBackButtonPressed()
    {
        // The back button on this page quits the application instead of navigating back.
        Microsoft.Maui.Controls.Application.Current.Quit();
        return false;
    }
    #region Footer and header events

    /// <summary>
    /// Settings and About open as popups on top of the page, not as pushed pages.
    /// </summary>
    private async void OnSettings(object sender, EventArgs e) =>
        await PopupNavigation.Instance.PushAsync(new Settings(), true);

    private async void AboutTap(object sender, EventArgs e) =>
        await PopupNavigation.Instance.PushAsync(new About(), true);

    private void LogoutTap(object sender, EventArgs e) => this.ViewModel.Logout();

    #endregion Header and footer events

    private void OneClickGoTapped(object sender, EventArgs e)
    {
        try
        {
            var viewModel = (this.BindingContext as MainPageViewModel);
            ObviRa.Customer selectedItem = null;

            // The view model's selection is preferred; the list's own selection is the fallback.
            if (viewModel.SelectedItem is ObviRa.Customer)
            {
                selectedItem = ((ObviRa.Customer)viewModel.SelectedItem);
            }
            else if (this.gridView.SelectedItem is ObviRa.Customer)
            {
                selectedItem = this.gridView.SelectedItem as ObviRa.Customer;
            }

            if (selectedItem != null)
            {
                // A new request starts only if none of this customer's devices is still in the
                // Loading state. This prevents overlapping one-click loads for the same customer.
                var request = viewModel.DeviceModels.Any(x => x.Info.Customer == selectedItem.ShortName && x.LoadingStatus == DeviceModelStatus.Loading) == false;
                if (request)
                {
                    this.ViewModel.UserDialogs.ShowLoading(LanguageHelper.Translate(10114));
                    // This body runs on a worker task that is not awaited, so exceptions thrown
                    // inside it do not reach the catch below. The page is created and pushed on
                    // the UI thread.
                    Task.Run(() =>
                    {
                        // If this status call fails, the loading dialog is hidden and no page is
                        // opened.
                        var loadingstatus = this.ViewModel.GetOneClickStatus(selectedItem, true);
                        if (!loadingstatus)
                        {
                            this.ViewModel.UserDialogs.HideLoading();
                            return;
                        }

                        Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
                        {
                            var hostingPage = new OneClickPage(viewModel, selectedItem);
                            hostingPage.Unloaded += (snd, args) =>
                            {
                                // When the one-click page unloads, the customer's status is
                                // fetched again, this time without the second argument.
                                this.ViewModel.GetOneClickStatus(selectedItem);
                            };
                            // PushAsync is not awaited, so the loading dialog is hidden and the
                            // status updated right after the push starts.
                            App.Current.MainPage.Navigation.PushAsync(hostingPage);
                            this.ViewModel.UserDialogs.HideLoading();
                            this.ViewModel.UpdateOneClickGoStatus();
                        });
                    });
                }
            }
        }
        catch (Exception ex)
        {
            // Failures here go to the console only, not to Instrument's log.
            Console.WriteLine(ex);
        }
    }

    public void OnDateSelected(object sender, Syncfusion.Maui.Calendar.SelectionChangedEventArgs e)
    {
        // Only the first profile whose Customer equals the selected ShortName is updated, because
        // of the break below.
        foreach (var prf in ((MainPageViewModel)BindingContext).Profiles)
        {
            if (prf.Customer.Equals(((ObviRa.Customer)((MainPageViewModel)this.BindingContext).SelectedItem).ShortName))
            {
                ((MainPageViewModel)this.BindingContext).Customer_ProfileList = (null, prf);
                ((MainPageViewModel)this.BindingContext).Customer_ProfileList = (((ObviRa.Customer)((MainPageViewModel)this.BindingContext).SelectedItem).ShortName, prf);

                // A date less than 24 hours before now becomes the current time. At 14:00, picking
                // midnight today gives 14 hours, so now is used. Midnight yesterday gives 38 hours
                // and is kept. Any future day gives a negative span and also becomes now.
                if (e.NewValue is DateTime dt)
                {
                    if (DateTime.Now.Subtract(dt).TotalHours < 24)
                    {
                        dt = DateTime.Now;
                    }
                    // The result is capped at the start of tomorrow before it is sent to the view
                    // model and the profile.
                    currentWorkingDate = dt > DateTime.Now.Date.AddDays(1) ? DateTime.Now.Date.AddDays(1) : dt;
                    (this.BindingContext as MainPageViewModel).UpdateSelectedDate(currentWorkingDate);
                    prf.SelectedDate = currentWorkingDate;
                    ((MainPageViewModel)this.BindingContext).Customer_ProfileList = (null, null);
                    // Persisted so OnAppearing reloads the same working date next time.
                    Instrument.LastWorkingDate = currentWorkingDate;
                }
                break;
            }
        }

    }
    #endregion Events
}
