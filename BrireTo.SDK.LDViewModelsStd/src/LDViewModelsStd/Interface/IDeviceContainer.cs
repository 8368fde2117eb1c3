/*
 * Declares what a device container offers to meter view models. It holds shared update state such
 * as UpdateKind and the in-progress flags, and an int-keyed dictionary of view models. It also has
 * operations to include, exclude, take offline and track updating meters, plus dialog helpers.
 * SpartanMeterViewModelBase uses it during a firmware update: it sets UpdateKind to Dfu and later
 * back to None, and reports the Reboot stage through SetUpdateStage.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Utilities;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.LDDialogServiceStd.Interface;
using BrireTo.SDK.LDDialogServiceStd.ViewModels;
using BrireTo.SDK.LDViewModelsStd.Utilities;
using BrireTo.SDK.LDViewModelsStd.ViewModels;

namespace BrireTo.SDK.LDViewModelsStd.Interface
{
    public interface IDeviceContainer
    {
        int StatusInterval { get; set; }
        MeterType MultiSelectMeterType { get; set; }
        MultiSelectEvent MultiSelectEvent { get; set; }
        bool IsMultiSelectColumnVisible { get; set; }
        bool DfuModeUpdateInProgress { get; set; }
        bool IsAnyMeterUpdateInProgress { get; set; }
        /// <summary>
        /// A meter view model sets this to Dfu when its DFU upload begins and back to None in its
        /// finally block, so Dfu is seen only while that update runs.
        /// </summary>
        UpdateKind UpdateKind { get; set; }
        IUpdateManagerFactory UpdaterFactory { get; }
        IPersistenceManager Options { get; }
        DownloadEvent AutoDownloadDefault { get; set; }
        MeterType DfuMeterType { get; set; }
        ILdEnvironment LDEnvironment { get; }

        KnownMeterReader DeviceSource { get; }
        /// <summary>
        /// Keyed by int; the include, exclude and exclude-on-update-complete members below also
        /// take int ids.
        /// </summary>
        ConcurrentDictionary<int, IMeterViewModel> ViewModelDictionary { get; set; }
        ILogProvider LogProvider { get; }

        Task AddUpdatingMeter(UpdateMeter updateMeter);
        /// <summary>
        /// A meter view model calls this with itself and Reboot once its DFU upload has returned.
        /// </summary>
        Task SetUpdateStage(IMeterViewModel mvm, UpdateProgressStage stage);

        Task CheckUpdatingMeters(IMeterViewModel mvm);

        /// <summary>
        /// force defaults to false; the task yields an IMeterViewModel.
        /// </summary>
        Task<IMeterViewModel> SetToOffline(IMeterViewModel mvm, bool force = false);

        Task IncludeMeter(int id);
        Task ExcludeMeter(int id);
        Task AddExcludeOnUpdateComplete(int id);
        /// <summary>
        /// The list overloads take several ids in one call, alongside the single-id forms.
        /// </summary>
        Task AddExcludeOnUpdateComplete(IList<int> ids);
        Task CheckExcludeOnUpdateComplete(int id);
        Task RemoveExcludeOnUpdateComplete(int id);
        Task RemoveExcludeOnUpdateComplete(IList<int> ids);

        Task<OpenFileDialogViewModel> ShowOpenFileDialog(OpenFileDialogViewModel ofvm);
        Task<LDMessageBoxResult> ShowMessageDialog(MessageDialogViewModel mdvm);

        System.IObservable<System.Reactive.Unit> ShowUnhandledException(System.Exception ex);
        /// <summary>
        /// Returns a bool directly, unlike the other dialog members, which return tasks or an
        /// observable.
        /// </summary>
        bool ShowConfirmUpdateStopsMeter(string msg);

        ProjectEntry GetProject(int projId);

        event System.EventHandler<MeterAvailabilityChangedEventArgs> MeterAvailabilityChanged;
    }
}
