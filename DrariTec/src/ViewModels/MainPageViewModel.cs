/*
 * Builds the main page's view model from the IoC container and routes app-wide string
 * notifications to navigation, data-file and calibration handling. The constructor resolves the
 * navigation service, the mobile device panel and the dialog handler, publishes the panel by name
 * and subscribes to MessagePayload messages. Initialize is called afterwards to initialize the
 * DrariTec connection service and activate the device panel. Spartan file view models opened from
 * data files are kept in a list until a "CloseDataFiles" notification disposes them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MVVM;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.ViewModels;
using DrariTec.Connection;
using DrariTec.Maui.Utilities;
using BrireTo.SDK.TelvoTec.Utilities;
using DrariTec.Utilities;

namespace DrariTec.ViewModels
{
    public class MainPageViewModel
    {
        public INavigationService _navigationService;
        public DrariTecConnectionService mobileConnService;

        public IDevicePanelViewModelMobile devicePanelViewModel { get; set; }

        internal DialogServiceHandler DialogServiceHandler { get; set; }

        /// <summary>
        /// Initialize starts the connection service only when the registered IConnectionService is
        /// a DrariTecConnectionService; otherwise mobileConnService stays null. The device panel is
        /// activated in both cases.
        /// </summary>
        public void Initialize()
        {
            if (Ioc.Default.GetService<IConnectionService>() is DrariTecConnectionService connServ)
            {
                connServ.Initialize();
                mobileConnService = connServ;
            }
            
            devicePanelViewModel.Activator.Activate();
        }

        /// <summary>
        /// Both adding to and clearing this list happen inside CheckBeginInvokeOnUi callbacks, so
        /// each change goes through the UI dispatcher.
        /// </summary>
        List<SpartanFileViewModel> openFileVMs = new List<SpartanFileViewModel>();
        public MainPageViewModel(Ioc container)
        {
            try
            {
                _navigationService = container.GetService<INavigationService>();
                devicePanelViewModel = container.GetService<IDevicePanelViewModelMobile>();
                DialogServiceHandler = container.GetService<DialogServiceHandler>();
                
                // The device panel is registered under "DevPanelVM" so it can be looked up by that
                // name elsewhere; an exception during setup leaves the view model without the
                // registration or message handling.
                NamedSourceExtension.Add("DevPanelVM", devicePanelViewModel);
                
                // WeakReferenceMessenger holds this recipient weakly, so the registration does not
                // keep the view model alive. The handler receives every MessagePayload sent on the
                // default messenger.
                WeakReferenceMessenger.Default.Register<MessagePayload>(this, ProcessMessage);
            }
            catch (Exception)
            {
            }
        }

        private void ProcessMessage(object recipient, MessagePayload notificationMessage)
        {
            // Notifications are matched by exact string, and any text not listed below is ignored.
            switch (notificationMessage.Notification)
            {
                case "ShowAddNewMeterDlg":
                {
                        _navigationService.NavigateTo("AddMeterPage");
                    break;
                }
                case "OpenDataFileSuccess":
                {
                    var data = notificationMessage.MessageObj;
                    // Any payload that is not a List<ILDRecord> is skipped. Only the first record
                    // of the list is examined.
                    if (data is List<ILDRecord> files)
                    {
                        Ioc.Default.GetService<IDispatcherHelper>().CheckBeginInvokeOnUi(() =>
                        {
                            var spartanFile = files.FirstOrDefault() as SpartanRecord;
                            // A data file opens only when the first record is a SpartanRecord and
                            // the dosimeter page is current; anything else is dropped.
                            if (spartanFile != null && _navigationService.CurrentPageKey == "DosimeterPage")
                            {
                                var pathProvider = Ioc.Default.GetService<IPathProvider>();
                                // The file view model is built with the shared device panel, a new
                                // MobileAudioPlayer and an empty string as the last argument.
                                var spartanFileVM = new SpartanFileViewModel(devicePanelViewModel, spartanFile, pathProvider, new MobileAudioPlayer(), "");
                                //keep track so we can dispose it later
                                openFileVMs.Add(spartanFileVM);
                                _navigationService.NavigateTo("DosimeterFilePage", spartanFileVM as SpartanFileViewModel);
                            }
                        });
                    }
                    break;
                }
                case "OpenPdfFile":
                {
                    // For this notification the file path travels in Message rather than
                    // MessageObj. A null path means no navigation.
                    var filePath = notificationMessage.Message;
                    if (filePath != null)
                    {
                        Ioc.Default.GetService<IDispatcherHelper>().CheckBeginInvokeOnUi(() =>
                        {
                            _navigationService.NavigateTo("PdfView", filePath);
                        });
                    }
                    break;
                }
                case "CloseDataFiles":
                    {
                        Ioc.Default.GetService<IDispatcherHelper>().CheckBeginInvokeOnUi(() =>
                        {
                            // The loop iterates over a copy because it removes items from the list
                            // while looping.
                            foreach (var file in openFileVMs.ToArray())
                            {
                                openFileVMs.Remove(file);
                                ((ReactiveObservableBase)file).Dispose();
                            }
                        });
                        break;
                    }
                case "Add Calibration":
                    {
                        var data = notificationMessage.MessageObj;
                        // Calibration payloads must arrive as a List<Calibration>; any other
                        // payload type adds nothing to the history.
                        if (data is List<Calibration> calsData)
                        {
                            foreach (var calItem in calsData)
                            {
                                // AddUniqueHistory is called for each entry, so entries already in
                                // the history are not added again.
                                CalHistoryAccessor.AddUniqueHistory(calItem, false);
                            }
                        }
                        break;
                    }


            }
        }

    }
}
