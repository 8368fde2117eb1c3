/*
 * Code-behind for the main page's records-interpreter and report flow, the per-meter state-change
 * panel, the import and export buttons, the macro help popups and a meter list cell built in code.
 * DisplayRIAndExit shows the records-interpreter page as a modal and runs ArchiveWork on the
 * page's pgodMeters. Whatever that work does, its finally block pops the modal, may show a PDF
 * report through ReportInterpreter, and brings the main-page buttons back. The report and import
 * tap handlers use a bool flag each so that a second tap does nothing while the first run is still
 * being awaited. MeterCellTemplate builds a ViewCell tree whose taps route to handlers on the
 * owning page, so those handlers serve both the list cells and the page.
 */
using Syncfusion.Maui.PdfViewer;
using DrariTec.Maui.overrides;
using DrariTec.Model;
using System.Diagnostics;
using LDViewModels;
using LDViewModels.actions;
using DrariTec.Maui.domain;
using System.Threading;
using LDDialogServiceStd;
using System.ComponentModel;
using System.Reflection;
using Debug = System.Diagnostics.Debug;
using LDModels.models.reports;
using System;
using System.IO;
using DrariTec.Maui.assets;
using Microsoft.Maui.Controls;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.Concurrent;
using LDModels.fileSync;
using Syncfusion.Maui.Core;
using DrariTec.Responsive;
using ReactiveUI;
using System.Linq;
using System.Reactive;
using LDModels.enums;
using DrariTec.Utilities;
using LDModels.models.meters;
using LDModels.useCase.hcManagement;
using Microsoft.Maui.Platform;
using LDModels.crossTable.sync;
using Syncfusion.Maui.ListView;
using DrariTec.Helpers;
using Microsoft.Maui.Devices;

namespace DrariTec.Maui
{
    public partial class MainPage : ContentPage
    {
        #region constructor
        /// <summary>
        /// Lock object taken in DisplayRIAndExit's finally block while it detaches the
        /// VisualActivityEvent handler. The debug lines interpolate it, which prints its type name
        /// rather than any state.
        /// </summary>
        private object _pgodLock = new();
        private bool _IsRecordsInterpreterReady = false;
        private async void BaseContentPage_Loaded(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Opens the state-change panel. Cell elements built by MeterCellTemplate call this
        /// handler, and so does tapping the online status icons.
        /// </summary>
        private void ShowChangeStateTapped(object sender, TappedEventArgs e)
        {
            MeterStateChangePanel.IsVisible = true;
        }

        private async void NicknameEntry_Unfocused(object sender, FocusEventArgs e)
        {
        }

        private void NicknameEntry_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsFocused")
            {
                if (this.NicknameEntry.IsFocused)
                {
                }
                else
                {
                    // lost focus...
                }
            }
        }
        /// <summary>
        /// Runs one records-interpreter session from start to end. It clears both static payloads,
        /// pushes the interpreter page as a modal, attaches to VisualActivityEvent and awaits
        /// ArchiveWork on pgodMeters. The finally block detaches, pops the modal and, when the
        /// interpreter reports ReportsAvailable and a payload is set, builds a ReportInterpreter
        /// from the first ReportImageHelperThings file path. An exception from ArchiveWork is
        /// rethrown, but only after the finally block has run.
        /// </summary>
        private async Task DisplayRIAndExit()
        {
            try
            {
                // Clear the persistent payloads on the RecordsInterpreter
                DrariTec.Maui.MainPage.RecordsInterpreterPayload = null;
                DrariTec.Maui.MainPage.MainPageRecordsInterpreterPayload = null;
                // The push and the timer shutdown are awaited together on the main thread, so
                // ArchiveWork starts only after the modal is on screen.
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    await Navigation.PushModalAsync(elements.RecordsInterpreterPage.Instance);
                    this.TopRowReportButtonGroup.SetVisibility(false);

                    // Turn off UI thread DispatcherTimer:
                    this.EnsOffUIThreadTimers();

                });

                Debug.WriteLine("RecordsInterpreter visible CheckForUpdates with a skip");

                // This handler is detached in the finally block, so every exit path removes it,
                // including one where ArchiveWork throws.
                _DevPanelVM.MainPageBase.RecordsInterpreterVM.VisualActivityEvent += RecordsInterpreterVM_VisualActivityEvent;

                Debug.WriteLine($"Triggering Records Interpreter Page with {_pgodLock}");

                // A fresh source replaces any earlier one on each run. Its token is not passed to
                // ArchiveWork here, so cancelling it only skips the button and background restore
                // that follows.
                this.OnGoingTaskCancellationContext = new CancellationTokenSource();
                try
                {
                    this.ForcedGcWatchDog();
                    await _DevPanelVM.MainPageBase.RecordsInterpreterVM.ArchiveWork(this.pgodMeters);

                }
                catch (Exception exception)
                {
                    throw;
                }
                this.ForcedGcWatchDog();

                // Checked once, after ArchiveWork returns. If cancellation was requested during
                // the work, the buttons and background stay as they were for this step, but the
                // finally block still shows the buttons again.
                if (!this.OnGoingTaskCancellationContext.Token.IsCancellationRequested)
                {
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        this.HideMainPageButtons = false;
                    });

                    this.Background = Microsoft.Maui.Graphics.Color.FromRgba("#37404A");
                }
            }
            finally
            {
                // Detaching happens under _pgodLock so it cannot overlap other code that locks the
                // same object.
                lock (_pgodLock)
                {
                    _RecordsInterpreterVM.VisualActivityEvent -= RecordsInterpreterVM_VisualActivityEvent;
                }

                Debug.WriteLine($"RecordsInterpreter Policy TC7 all done tc7 policy complete 1 {_pgodLock}");
                // Pops the modal pushed at the start. This runs even when ArchiveWork threw,
                // before the exception reaches the caller. If the push itself failed, there
                // may be no modal to pop.
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    await Navigation.PopModalAsync();
                    // Turn off UI thread DispatcherTimer:
                    this.EnsOffUIThreadTimers();
                });
                // On iOS, a state other than ReportsAvailable goes to RiDoews instead of showing a
                // PDF.
                if (AppDeviceService.Instance.IsIOS)
                {
                    if (_DevPanelVM.MainPageBase.RecordsInterpreterVM.InterpreterState ==
                        RecordsInterpreterEnums.InterpreterState.ReportsAvailable)
                    {
                        // Display pdf...
                        await MainThread.InvokeOnMainThreadAsync(async () =>
                        {
                            if (DrariTec.Maui.MainPage.RecordsInterpreterPayload != null)
                            {
                                // Expects ReportImageHelperThings to hold at least one entry. An
                                // empty list makes the [0] index throw, and that exception leaves
                                // the finally block.
                                ReportInterpreter ri = new ReportInterpreter(this.pgodMeters, _DevPanelVM.MainPageBase.RecordsInterpreterVM.ReportImageHelperThings[0].FilePath);
                                await ri.PressMetterRi();
                            }
                        });
                    }
                    else
                    {
                        await this.RiDoews();
                    }
                }
                else
                {
                    if (_DevPanelVM.MainPageBase.RecordsInterpreterVM.InterpreterState ==
                        RecordsInterpreterEnums.InterpreterState.ReportsAvailable)
                    {
                        // Display pdf...
                        await MainThread.InvokeOnMainThreadAsync(async () =>
                        {
                            if (DrariTec.Maui.MainPage.RecordsInterpreterPayload != null)
                            {
                                ReportInterpreter ri = new ReportInterpreter(this.pgodMeters,
                                    _DevPanelVM.MainPageBase.RecordsInterpreterVM.ReportImageHelperThings[0]
                                        .FilePath);
                                await ri.PressMetterRi();
                            }
                        });
                    }

                    // On non-iOS platforms this check does not depend on InterpreterState. A
                    // report is built here whenever the static payload is non-null, in addition to
                    // the ReportsAvailable branch above.
                    if (DrariTec.Maui.MainPage.RecordsInterpreterPayload != null)
                    {
                        ReportInterpreter ri = new ReportInterpreter(this.pgodMeters,
                            _DevPanelVM.MainPageBase.RecordsInterpreterVM.ReportImageHelperThings[0].FilePath);
                        await ri.PressMetterRi();
                    }
                }

                // This is queued without awaiting, so the method can return before the buttons are
                // visible again.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    this.HideMainPageButtons = false;
                    this.TopRowReportButtonGroup.SetVisibility(false);
                });

            }
        }
        public bool AbortPolicyCall = false;
        /// <summary>
        /// Public so code outside this method can request cancellation of the current
        /// records-interpreter run. It stays null until DisplayRIAndExit first runs.
        /// </summary>
        public CancellationTokenSource OnGoingTaskCancellationContext;
        /// <summary>
        /// When the meter is in CheckReady, the meter wipe is cleared before the panel hides. The
        /// handler passes null sender and args, so BtnClearMeterWipe must not rely on them.
        /// </summary>
        private void CloseMeterStateChangeTapped(object sender, TappedEventArgs e)
        {
            if (this.MeterState == MeterStates.CheckReady)
            {
                this.BtnClearMeterWipe(null, null);
            }
            this.MeterStateChangePanel.IsVisible = false;
        }
        // Handle Change State for both regular meter and simulated meters:
        private async void ChangeStateTapped1(object sender, TappedEventArgs e)
        {
            // The chosen state comes from the "meter_state_choice" preference. When the preference
            // is absent, the default 0 is cast, which gives the MeterStates member whose
            // underlying value is zero.
            this.MeterState = (MeterStates)Preferences.Get("meter_state_choice", 0);
            MainPageState mps = _DevPanelVM.MainPageBase.MainPageState;
            // MainPageState is read, changed and then assigned back through the property, so the
            // new MainMeterState goes through that property's setter.
            mps.MainMeterState = this.MeterState;
            this._DevPanelVM.MainPageBase.MainPageState = mps;
            if (this.MeterState == MeterStates.Run)
            {
                // In the Run state, an UnInstall command for all current pgodMeters goes to the
                // meter model scanner. The panel closes only if the broadcast reports success. On
                // failure, the returned message and its MessageBox title are shown instead.
                var evr = await this.LdConnection.BroadcastCrossTableEventAsync(
                        CommandReceiver.MeterModelScanner,
                        CommandMessage.UnInstall,
                        new PolicyODD()
                        {
                            Meters = pgodMeters.ToArray()
                        },
                        CommandSender.MobileUI
                    );
                if (evr.IsSuccess)
                {
                    MeterStateChangePanel.IsVisible = false;
                    // This value marks the first button as the cause of the last state change.
                    // ChangeStateTapped2 uses 2.
                    MeterStateChanged = 1;
                }
                else
                {
                    await this.DialogService.ShowAlert(evr.Message, evr.MessageBox.Title);
                }
            }
            else
            {
                // For any state other than Run, PerformRi is broadcast instead. Its result is not
                // inspected, so the panel stays open and MeterStateChanged is left unchanged.
                await this.LdConnection.BroadcastCrossTableEventAsync(
                        CommandReceiver.MeterModelScanner,
                        CommandMessage.PerformRi,
                        new PolicyODD()
                        {
                            Meters = pgodMeters.ToArray()
                        },
                        CommandSender.MobileUI
                    );
            }
        }

        /// <summary>
        /// Second state-change button. It reads the same preference and updates MainPageState in
        /// the same way as ChangeStateTapped1.
        /// </summary>
        private async void ChangeStateTapped2(object sender, TappedEventArgs e)
        {
            this.MeterState = (MeterStates)Preferences.Get("meter_state_choice", 0);
            MainPageState mps = _DevPanelVM.MainPageBase.MainPageState;
            mps.MainMeterState = this.MeterState;

            this._DevPanelVM.MainPageBase.MainPageState = mps;
            // The Out state only closes the panel and records 2 locally, with no broadcast. Every
            // other state broadcasts PerformRi for all pgodMeters and keeps the panel open.
            if (this.MeterState == MeterStates.Out)
            {
                MeterStateChangePanel.IsVisible = false;
                MeterStateChanged = 2;

            }
            else
            {
                await this.LdConnection.BroadcastCrossTableEventAsync(
                        CommandReceiver.MeterModelScanner,
                        CommandMessage.PerformRi,
                        new PolicyODD()
                        {
                            Meters = pgodMeters.ToArray()
                        },
                        CommandSender.MobileUI
                    );
            }
        }
        ReactiveCommand<Unit, RecordsInterpreterPayload?>? AcceptTarget { get; set; }
        ReactiveCommand<Unit, RecordsInterpreterPayload?>? CancelTarget { get; set; }
        IObservable<RecordsInterpreterPayload?> RiAcceptDialogShared { get; set; } = null;
        IObservable<RecordsInterpreterPayload?> RiCancelDialogShared { get; set; } = null;
        ReactiveCommand<Unit, ImportExportPayload?>? ImportAcceptTarget { get; set; }
        ReactiveCommand<Unit, ImportExportPayload?>? ImportCancelTarget { get; set; }
        IObservable<ImportExportPayload?> ImportAcceptDialogShared { get; set; } = null;
        IObservable<ImportExportPayload?> ImportCancelDialogShared { get; set; } = null;
        IDisposable dxRiAcceptDialogShared;
        IDisposable dxRiCancelDialogShared;
        IDisposable dxImportAcceptDialogShared;
        IDisposable dxImportCancelDialogShared;
        #endregion


        bool IsPressingMeterRIFromMainPage { get; set; } = false;
        /// <summary>
        /// ReportsAvailable shows the existing report. Any other interpreter state starts RiDoews
        /// instead.
        /// </summary>
        private async void PressMetterRIFromMainPage(object sender, TappedEventArgs e)
        {
            if (!IsPressingMeterRIFromMainPage)
            {
                IsPressingMeterRIFromMainPage = true;
                // The work is awaited on the main thread, so the flag stays set until the report
                // or RiDoews work has finished.
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    if (_DevPanelVM.MainPageBase.RecordsInterpreterVM.InterpreterState ==
                                       RecordsInterpreterEnums.InterpreterState.ReportsAvailable)
                    {
                        await this.DisplayReportFromMainPage();
                    }
                    else
                    {
                        await this.RiDoews();
                    }
                });
                // Runs only after the awaited work completes, so a fast second tap cannot start
                // another DisplayReportFromMainPage or RiDoews while the first is still running.
                IsPressingMeterRIFromMainPage = false;
            }
        }
        /// <summary>
        /// Shows a report and, when one was already on screen, deletes the old report file after
        /// the new one is displayed.
        /// </summary>
        async Task DisplayReportFromMainPage()
        {
            if(CurrentShowedReportFromMainPage == null)
                await this.DisplayReport();
            else
            {
                // The old path is kept locally and the field is cleared before DisplayReport runs.
                // DisplayReport therefore starts with no current report, and the old file is
                // removed only once the new report is up.
                string OldReco = CurrentShowedReportFromMainPage;
                
                CurrentShowedReportFromMainPage = null;
                await this.DisplayReport();
                try
                {
                    // Any exception from deleting, such as a locked file or a denied permission,
                    // is swallowed, so a failed cleanup never undoes the report just shown.
                    System.IO.File.Delete(OldReco);
                }
                catch
                { 
                
                }
            }
        }
        #region import-export pressing
        bool IsPressingImportFromMainPage { get; set; } = false;
        bool IsRecordInterpreterReady { get; set; } = false;
        /// <summary>
        /// Handler for the import button on the main page.
        /// </summary>
        private async void PressImportFromMainPage(object sender, TappedEventArgs e)
        {
            if (!IsPressingImportFromMainPage)
            {
                IsPressingImportFromMainPage = true;
                // Same pattern as the report button: Import is awaited and the flag is cleared
                // only after it finishes, so overlapping imports are prevented.
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    await this.Import();
                });
                IsPressingImportFromMainPage = false;
            }
        }


        bool IsPressingExportFromMainPage { get; set; } = false;
        ImportExportPayload importPayload = null;
        private async void PressExportFromMainPage(object sender, TappedEventArgs e)
        {
            if (!IsPressingExportFromMainPage)
            {
                IsPressingExportFromMainPage = true;
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    this.Export();
                });
                IsPressingExportFromMainPage = false;
            }
        }

        #endregion
        #region lock code ctrl

        private void LockCodeButton_Clicked(object sender, EventArgs e)
        {
        }

        private async void OnDialogFinish(object sender, EventArgs eventArgs)
        {
        }

        #endregion

        #region Handle Active Meter 5/16/25
        internal ReactiveCommand<Unit, int> IotMeterSwitchBackCommand { get; set; }
        private bool _IotMeterSwitchBackCommandLock = false;
        private void NewIotMeters_PositionChanging(object sender, StepChangingEventArgs e)
        {
        }
        /// <summary>
        /// Returns a new RespBase straight away. The view-state change is only queued on the main
        /// thread, so it may not have happened yet when the caller sees the response. The iotMeter
        /// argument is not read.
        /// </summary>
        public async Task<RespBase> SwitchBackToPhysicalMeter(Meter? iotMeter)
        {
            RespBase resp = new();
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // This is investigated, and it makes the app switch back correctly. 7/17/25:
                this.CurrentViewState = LDModels.enums.PolicySheetState.Meters;
                this.HideMainPageButtons = false;
            });
            return resp;
        }

        #endregion
        #region pdf report code ctrl
        CancellationTokenSource cts { get; set; } = new();
        #endregion

        #region Helpers
        #region Macros
        /// <summary>
        /// Each macro method below shows a fixed help text for one macro name through
        /// DialogService.ShowState and returns once that call completes. None of them runs the
        /// macro itself.
        /// </summary>
        async Task FCLEX()
        {
            await this.DialogService.ShowState($"FCLEX\n\nClose all Files\n\nallowed on Exit\n\nor stop");
        }
        async Task FCLOSE()
        {
            await this.DialogService.ShowState($"FCLOSE\n\nClose File Opened on List\n\nError when no File is\n\nopen on List");
        }
        /// <summary>
        /// Help text split across two interpolated strings joined with "+". It includes a sample
        /// record layout for the form data.
        /// </summary>
        async Task OPENGLL()
        {
            await this.DialogService.ShowState(
                $"OPENGLL filename\n\nOpens Guideline List filename.TXT stored in guamobil.zip\n\nReturns: 0= Success\n\n1= No permission to open file\n\n Data for pgod form:\n\n-Acct # -Name -Address -City\n\n-Rates: Code -Code\n\nSamples:\n\nFile=in-sys/sec contents="+
                $"\n\n10001    SAMPLE VALLEY HOA\n\n        100 EXAMPLE ROAD\n\nSAMPLEVILLE\n\nD             DEFRM\n\nData are available\n\nby using the following\n\nGLLXXXXXN functions:\n\n-XXXX: Macro Key\n\n-N: Read Data #");
        }

        async Task OPENXL()
        {
            await this.DialogService.ShowState($"OPENXL filename\n\nOpens New Execution List in filename.TXT on guamobil.zip\n\nReturns:\n0= Success\n\n1= No permission to open file");
        }
        async Task PWCOMM()
        {
            await this.DialogService.ShowState($"PWCOMM\n\nSend File via\n\nBluetooth");
        }
        async Task CONNEC()
        {
            await this.DialogService.ShowState($"CONNEC\n\nConnect\n\nto Master\n\nController");
        }
        async Task DISCON()
        {
            await this.DialogService.ShowState($"DISCON\n\nDisconnect\n\nfrom Master\n\nController");
        }

        


        #endregion



        #endregion

        #region meter cell template
        private sealed partial class MeterCellTemplate
        {
            /// <summary>
            /// Builds the meter row. The 80-high cell holds a three-column grid with star weights
            /// 12, 78 and 10; in a 400-wide row that comes to 48, 312 and 40. The middle column
            /// stacks the status grid, the info panel and the state-change panel, and bindings on
            /// their IsVisible decide which of them shows. Tap handlers come from root, and the
            /// image converter is looked up once and shared by every image binding in the cell.
            /// </summary>
            internal object LoadDataTemplate()
            {
                var cell = new ViewCell { Height = 80 };
                // A new NameScope per cell lets every cell register the same element names, such
                // as "NicknameEntry" or "InfoButton", without clashing with other cells or the
                // page.
                var cellNames = new Microsoft.Maui.Controls.Internals.NameScope();
                Microsoft.Maui.Controls.Internals.NameScope.SetNameScope(cell, cellNames);
                // Resolved once per cell. If no resource named "imageConv" exists, the lookup can
                // return null or throw, and the icon bindings then get no converter.
                IValueConverter imageConverter = FindConverter("imageConv");

                var cellLayout = new StackLayout { BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#3A404A") };

                var meterGrid = new Grid { HeightRequest = 80 };
                meterGrid.ColumnDefinitions.Add(StarColumn(12));
                meterGrid.ColumnDefinitions.Add(StarColumn(78));
                meterGrid.ColumnDefinitions.Add(StarColumn(10));
                var selectedTrigger = new DataTrigger(typeof(Grid)) { Value = "true" };
                selectedTrigger.Setters.Add(new Setter
                {
                    Property = VisualElement.BackgroundColorProperty,
                    Value = Microsoft.Maui.Graphics.Color.FromArgb("#1A00FF00")
                });
                meterGrid.Triggers.Add(selectedTrigger);

                // Meter icon
                var meterIconSource = new FileImageSource();
                meterIconSource.SetBinding(FileImageSource.FileProperty, new Binding("MeterIcon", converter: imageConverter));
                var meterIcon = new Image
                {
                    WidthRequest = 40,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Center,
                    Source = meterIconSource
                };
                Grid.SetColumn(meterIcon, 0);
                meterGrid.Children.Add(meterIcon);

                // Nickname and status icons
                var statusGrid = new Grid();
                // The status columns use star weights 60, 6, 6 and 6. The nickname gets 60/78 of
                // the width, about 77%, and each icon about 7.7%.
                Grid.SetColumn(statusGrid, 1);
                statusGrid.ColumnDefinitions.Add(StarColumn(60));
                statusGrid.ColumnDefinitions.Add(StarColumn(6));
                statusGrid.ColumnDefinitions.Add(StarColumn(6));
                statusGrid.ColumnDefinitions.Add(StarColumn(6));

                var nicknameLabel = new Label
                {
                    FontSize = 24,
                    TextColor = Microsoft.Maui.Graphics.Colors.White,
                    FontFamily = "Arial",
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    HorizontalOptions = LayoutOptions.StartAndExpand
                };
                Grid.SetColumn(nicknameLabel, 0);
                nicknameLabel.SetBinding(Label.TextProperty, new Binding("Nickname"));
                statusGrid.Children.Add(nicknameLabel);

                // Shares column 0 with the nickname label. Its visibility follows
                // IsHeaderTextEditable, so the label and the editable entry overlap in the same
                // space.
                var nicknameEntry = new Entry
                {
                    Text = "",
                    MaxLength = 24,
                    FontSize = 24,
                    ReturnType = Microsoft.Maui.ReturnType.Done,
                    TextColor = Microsoft.Maui.Graphics.Colors.Black,
                    BackgroundColor = Microsoft.Maui.Graphics.Colors.White,
                    FontFamily = "Arial",
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    WidthRequest = 230,
                    HorizontalOptions = LayoutOptions.StartAndExpand
                };
                // Registered under the same name the page-level NicknameEntry field uses. Inside
                // the cell it resolves only through this cell's scope.
                RegisterName(cellNames, "NicknameEntry", nicknameEntry);
                Grid.SetColumn(nicknameEntry, 0);
                nicknameEntry.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsHeaderTextEditable"));
                // The page handlers are attached to the cell's entry.
                // NicknameEntry_PropertyChanged itself tests the page's own NicknameEntry field,
                // not the sender.
                nicknameEntry.PropertyChanged += root.NicknameEntry_PropertyChanged;
                nicknameEntry.Unfocused += root.NicknameEntry_Unfocused;
                // The markup extension is evaluated by hand. TemplateServiceProvider supplies the
                // entry as target and the page as root, so the "DevPanelVM" source can be resolved
                // outside XAML.
                object devPanel = ((Microsoft.Maui.Controls.Xaml.IMarkupExtension)new NamedSourceExtension { Source = "DevPanelVM" })
                    .ProvideValue(new TemplateServiceProvider(nicknameEntry, root));
                nicknameEntry.SetBinding(Entry.ReturnCommandProperty, new Binding("TextBoxLostFocusCommandMobile", source: devPanel));
                // The command parameter is bound to the entry's own Text, so pressing Done passes
                // the typed nickname to TextBoxLostFocusCommandMobile. Completed also raises
                // OnNicknameEntryCompleted.
                nicknameEntry.SetBinding(Entry.ReturnCommandParameterProperty, new Binding("Text", source: RelativeBindingSource.Self));
                nicknameEntry.Completed += root.OnNicknameEntryCompleted;
                statusGrid.Children.Add(nicknameEntry);

                // An invisible area over status columns 1 to 3 opens the state-change panel. The
                // icons added after it sit on top and carry the same tap, so taps land on that
                // handler even where an icon is hidden offline.
                var stateTapArea = new ContentView
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand
                };
                Grid.SetColumn(stateTapArea, 1);
                Grid.SetColumnSpan(stateTapArea, 3);
                AddTap(stateTapArea, root.ShowChangeStateTapped);
                statusGrid.Children.Add(stateTapArea);

                // The converter parameter picks the kind of icon. "BattPerc" maps the battery
                // percentage and "Run" maps the run state to an image file.
                var batterySource = new FileImageSource();
                batterySource.SetBinding(FileImageSource.FileProperty, new Binding("Model.BatteryPercent", converter: imageConverter, converterParameter: "BattPerc"));
                statusGrid.Children.Add(OnlineIcon(batterySource, 1, 20));

                var runStateSource = new FileImageSource();
                runStateSource.SetBinding(FileImageSource.FileProperty, new Binding("Model.MeterRunState", converter: imageConverter, converterParameter: "Run"));
                statusGrid.Children.Add(OnlineIcon(runStateSource, 2, 20));

                // The Bluetooth icon uses a fixed file rather than a binding. It is 40 wide
                // against 20 for the other icons, and like them it is shown only while IsOnline.
                statusGrid.Children.Add(OnlineIcon(new FileImageSource { File = "bluetooth.png" }, 3, 40));
                meterGrid.Children.Add(statusGrid);

                // Info panel
                var infoLayout = new StackLayout { VerticalOptions = LayoutOptions.CenterAndExpand };
                Grid.SetColumn(infoLayout, 1);
                // Info panel with columns weighted 55/45 and three rows. It is registered as
                // "hidden_panel", takes its colour and visibility from the item, and opens info
                // when tapped.
                var infoPanel = new Grid { Padding = new Microsoft.Maui.Thickness(5, 10, 0, 10) };
                RegisterName(cellNames, "hidden_panel", infoPanel);
                Grid.SetColumn(infoPanel, 1);
                infoPanel.SetBinding(VisualElement.BackgroundColorProperty, new Binding("InfoPanelColor"));
                infoPanel.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsInfoPanelVisible"));
                AddTap(infoPanel, root.Info_OnTapped);
                infoPanel.ColumnDefinitions.Add(StarColumn(55));
                infoPanel.ColumnDefinitions.Add(StarColumn(45));
                infoPanel.RowDefinitions.Add(new RowDefinition());
                infoPanel.RowDefinitions.Add(new RowDefinition());
                infoPanel.RowDefinitions.Add(new RowDefinition());
                // The four info blocks fill a 2×2 block in rows 0 and 1 and show only while
                // online. The connection host label in column 1, row 2 ignores IsOnline and stays
                // visible.
                infoPanel.Children.Add(InfoLabel("InfoBlock1", 0, 0, true));
                infoPanel.Children.Add(InfoLabel("InfoBlock2", 1, 0, true));
                infoPanel.Children.Add(InfoLabel("InfoBlock3", 0, 1, true));
                infoPanel.Children.Add(InfoLabel("InfoBlock4", 1, 1, true));
                infoPanel.Children.Add(InfoLabel("Model.Connection.Host", 1, 2, false));
                infoLayout.Children.Add(infoPanel);
                meterGrid.Children.Add(infoLayout);

                // Meter state change panel
                var stateChangeLayout = new StackLayout { VerticalOptions = LayoutOptions.CenterAndExpand };
                Grid.SetColumn(stateChangeLayout, 1);
                // The tap on the outer layout also closes the panel, so a tap anywhere in that
                // layout other than on a button dismisses it.
                AddTap(stateChangeLayout, root.CloseMeterStateChangeTapped);
                var stateChangeGrid = new Grid();
                stateChangeGrid.ColumnDefinitions.Add(StarColumn(70));
                stateChangeGrid.ColumnDefinitions.Add(StarColumn(30));

                // Takes 70% of stateChangeGrid. Its columns are 25, 25 and 10 (two buttons and a
                // close icon), and its single row has a fixed height of 50.
                var stateChangePanel = new Grid
                {
                    BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#646B76"),
                    Padding = new Microsoft.Maui.Thickness(5)
                };
                RegisterName(cellNames, "meterStateChangePanel", stateChangePanel);
                Grid.SetColumn(stateChangePanel, 0);
                stateChangePanel.SetBinding(VisualElement.IsVisibleProperty, new Binding("MeterStateChangeVisible"));
                stateChangePanel.ColumnDefinitions.Add(StarColumn(25));
                stateChangePanel.ColumnDefinitions.Add(StarColumn(25));
                stateChangePanel.ColumnDefinitions.Add(StarColumn(10));
                stateChangePanel.RowDefinitions.Add(new RowDefinition(new Microsoft.Maui.GridLength(50)));

                // Each state button sits over a transparent tap area in its column with the same
                // handler, so a tap anywhere in the column works, not only on the 30-wide image.
                stateChangePanel.Children.Add(TapArea(0, root.ChangeStateTapped1));
                var stateChangeButton1 = StateChangeButton("Model.MeterRunStateChange1", 0, imageConverter, root.ChangeStateTapped1);
                RegisterName(cellNames, "StateChangeButton1", stateChangeButton1);
                stateChangePanel.Children.Add(stateChangeButton1);

                stateChangePanel.Children.Add(TapArea(1, root.ChangeStateTapped2));
                var stateChangeButton2 = StateChangeButton("Model.MeterRunStateChange2", 1, imageConverter, root.ChangeStateTapped2);
                RegisterName(cellNames, "StateChangeButton2", stateChangeButton2);
                stateChangePanel.Children.Add(stateChangeButton2);

                var closeStateChange = new Image
                {
                    Source = ImageSource.FromFile("close1.png"),
                    WidthRequest = 30,
                    VerticalOptions = LayoutOptions.Start,
                    HorizontalOptions = LayoutOptions.Center
                };
                RegisterName(cellNames, "CloseMeterStateChange", closeStateChange);
                Grid.SetColumn(closeStateChange, 2);
                AddTap(closeStateChange, root.CloseMeterStateChangeTapped);
                stateChangePanel.Children.Add(closeStateChange);

                stateChangeGrid.Children.Add(stateChangePanel);
                stateChangeLayout.Children.Add(stateChangeGrid);
                meterGrid.Children.Add(stateChangeLayout);

                // Info button
                meterGrid.Children.Add(TapArea(2, root.Info_OnTapped));
                // Column 2 likewise has a full-size tap area under the 30-wide info image, both
                // running Info_OnTapped.
                var infoButton = new Image
                {
                    Source = ImageSource.FromFile("circle_info.png"),
                    WidthRequest = 30,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Center,
                    IsVisible = true
                };
                RegisterName(cellNames, "InfoButton", infoButton);
                Grid.SetColumn(infoButton, 2);
                AddTap(infoButton, root.Info_OnTapped);
                meterGrid.Children.Add(infoButton);

                cellLayout.Children.Add(meterGrid);

                // A one-unit black line under each row separates consecutive meters.
                var separator = new BoxView
                {
                    VerticalOptions = LayoutOptions.Start,
                    HorizontalOptions = LayoutOptions.Fill,
                    HeightRequest = 1,
                    Color = Microsoft.Maui.Graphics.Colors.Black
                };
                cellLayout.Children.Add(separator);

                cell.View = cellLayout;
                return cell;
            }

            /// <summary>
            /// Builds a proportional column. Weights are relative within one grid, so 12/78/10 and
            /// 55/45 each share out that grid's width.
            /// </summary>
            private static ColumnDefinition StarColumn(double weight)
            {
                return new ColumnDefinition(new Microsoft.Maui.GridLength(weight, Microsoft.Maui.GridUnitType.Star));
            }

            /// <summary>
            /// Registers the element in the cell's scope and also uses the name as StyleId, but
            /// only when no StyleId is set yet, so an existing StyleId is kept.
            /// </summary>
            private static void RegisterName(Microsoft.Maui.Controls.Internals.NameScope scope, string name, Element element)
            {
                ((Microsoft.Maui.Controls.Internals.INameScope)scope).RegisterName(name, element);
                if (element.StyleId == null)
                {
                    element.StyleId = name;
                }
            }

            /// <summary>
            /// The command parameter is bound to ".", the element's binding context, so a handler
            /// receives the row's item through the TappedEventArgs parameter and can tell which
            /// meter was tapped.
            /// </summary>
            private static void AddTap(View view, EventHandler<TappedEventArgs> handler)
            {
                var tap = new TapGestureRecognizer();
                tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
                tap.Tapped += handler;
                view.GestureRecognizers.Add(tap);
            }

            /// <summary>
            /// Transparent ContentView that fills a grid column, used to widen the tap target
            /// behind a small image.
            /// </summary>
            private static ContentView TapArea(int column, EventHandler<TappedEventArgs> handler)
            {
                var area = new ContentView
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand
                };
                Grid.SetColumn(area, column);
                AddTap(area, handler);
                return area;
            }

            /// <summary>
            /// Status icon that shows only while IsOnline and opens the state-change panel when
            /// tapped.
            /// </summary>
            private Image OnlineIcon(ImageSource source, int column, double width)
            {
                var icon = new Image
                {
                    WidthRequest = width,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Center,
                    Source = source
                };
                Grid.SetColumn(icon, column);
                icon.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsOnline"));
                AddTap(icon, root.ShowChangeStateTapped);
                return icon;
            }

            /// <summary>
            /// The image source is bound with the "Run" converter parameter, so both state buttons
            /// use the same run-state icon mapping as the status row.
            /// </summary>
            private static Image StateChangeButton(string path, int column, IValueConverter imageConverter, EventHandler<TappedEventArgs> handler)
            {
                var button = new Image
                {
                    WidthRequest = 30,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Center
                };
                Grid.SetColumn(button, column);
                button.SetBinding(Image.SourceProperty, new Binding(path, converter: imageConverter, converterParameter: "Run"));
                AddTap(button, handler);
                return button;
            }

            /// <summary>
            /// Info text label for a grid cell. When onlineOnly is true, its visibility also
            /// follows IsOnline.
            /// </summary>
            private static Label InfoLabel(string path, int column, int row, bool onlineOnly)
            {
                var label = new Label
                {
                    TextColor = Microsoft.Maui.Graphics.Colors.Black,
                    FontFamily = "Arial",
                    VerticalOptions = LayoutOptions.Center
                };
                Grid.SetColumn(label, column);
                Grid.SetRow(label, row);
                label.SetBinding(Label.TextProperty, new Binding(path));
                if (onlineOnly)
                {
                    label.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsOnline"));
                }
                return label;
            }

            /// <summary>
            /// Checks the resources of each VisualElement in parentValues in order, then the page's
            /// resources, then the application's. The first match wins, and a resource that is not
            /// a converter makes the cast throw.
            /// </summary>
            private IValueConverter FindConverter(string key)
            {
                foreach (object parent in parentValues)
                {
                    if (parent is VisualElement element && element.Resources.TryGetValue(key, out object value))
                    {
                        return (IValueConverter)value;
                    }
                }
                if (root.Resources.TryGetValue(key, out object rootValue))
                {
                    return (IValueConverter)rootValue;
                }
                // With no current Application this returns null instead of looking up the key.
                return (IValueConverter)Microsoft.Maui.Controls.Application.Current?.Resources[key];
            }

            /// <summary>
            /// Minimal service provider for calling a markup extension's ProvideValue in code. The
            /// target property is always Entry.ReturnCommandProperty, whatever element is passed.
            /// </summary>
            private sealed class TemplateServiceProvider : IServiceProvider,
                Microsoft.Maui.Controls.Xaml.IProvideValueTarget,
                Microsoft.Maui.Controls.Xaml.IRootObjectProvider
            {
                public TemplateServiceProvider(object targetObject, object rootObject)
                {
                    TargetObject = targetObject;
                    RootObject = rootObject;
                }

                public object TargetObject { get; }

                public object TargetProperty => Entry.ReturnCommandProperty;

                public object RootObject { get; }

                /// <summary>
                /// Returns itself for IServiceProvider, IProvideValueTarget and
                /// IRootObjectProvider, and null for any other service type.
                /// </summary>
                public object GetService(Type serviceType)
                {
                    return serviceType.IsInstanceOfType(this) ? this : null;
                }
            }
        }
        #endregion
    }
}
