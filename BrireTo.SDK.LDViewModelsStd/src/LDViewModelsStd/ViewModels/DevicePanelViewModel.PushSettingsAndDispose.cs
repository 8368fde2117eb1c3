/*
 * Routes a settings push to a model-specific generic helper, keeps the saved project list in the
 * same order as the project tabs and writes it back as JSON, and tears the panel down on dispose.
 * Dispose unhooks connection events, stops download monitoring, backs up and disposes tab headers,
 * and releases the semaphore and disposables, with the base dispose always run. Small helpers
 * build project tabs, hold per-meter firmware results and look up a meter view model by connection
 * id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.ComponentModel;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.MVVM;
using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LDViewModelsStd.Base;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.Utilities;

using Newtonsoft.Json;

using ReactiveUI;

using static BrireTo.SDK.LDDialogServiceStd.Utilities.SharedInteractions;

namespace BrireTo.SDK.LDViewModelsStd.ViewModels
{
    public partial class DevicePanelViewModel : ReactiveObservableBase, IDevicePanelViewModel, IShowMessage
    {
        #region Methods

        private async Task PushSettingsToAll(MeterViewModelBase vm)
        {
            // Only these two meter view model types are handled; any other type falls through and
            // nothing is pushed.
            switch (vm)
            {
                case IMx21MeterViewModel imx21:
                    await CloseAllSpartans<IMx21MeterViewModel, IMx21MeterModel>(imx21);
                    break;

                case IM730MeterViewModel im730:
                    await CloseAllSpartans<IM730MeterViewModel, IM730MeterModel>(im730);
                    break;
            }
        }

        public void UpdateProjectList(CollectionTabViewModel collectionVM)
        {
            // Ends as the lowest index among the matched entries, measured after earlier removals,
            // so the block goes back where the first of them was. If nothing matches, the list is
            // written back unchanged.
            int idxProj = Int32.MaxValue;
            var pList = new List<ProjectEntry>();
            foreach (var proj in collectionVM.Items.Where(i => i is ProjectTabViewModel))
            {
                var proj2 = _projectList.Find(p => p.Id == proj.Id);
                if (proj2 == null)
                {
                    // Tabs with no matching entry are skipped and do not affect the order.
                    continue;
                }

                int i = _projectList.IndexOf(proj2);
                if (i < idxProj)
                {
                    idxProj = i;
                }

                pList.Add(proj2);
                _projectList.Remove(proj2);
            }

            // Every entry is inserted at the same index, so each one pushes the previous one down.
            // Reversing first restores tab order. Example: list A,B,C,D with tabs D,B gives
            // A,D,B,C.
            pList.Reverse();
            foreach (var p in pList)
            {
                _projectList.Insert(idxProj, p);
            }

            _projectList.WriteAsJson(ProjectSource);
        }

        #region Dispose

        protected override void Dispose(bool disposing)
        {
            try
            {
                // Repeat calls skip the cleanup, but the finally block still calls the base
                // dispose each time.
                if (!_isDisposed)
                {
                    if (disposing)
                    {
                        // Unhooking these handlers stops the connection service from calling into
                        // the disposed panel.
                        _connectionService.Resolved -= _connectionService_Resolved;
                        _connectionService.Discovered -= _connectionService_Discovered;
                        _connectionService.DuplicateFound -= _connectionService_DuplicateFound;

                        foreach (KeyValuePair<int, IMeterViewModel> entry in ViewModelDictionary)
                        {
                            DownloadManager.StopMonitoring(entry.Value);
                        }

                        if (TabHeaderList != null)
                        {
                            // The headers are backed up before they are disposed and the list is
                            // cleared.
                            BackupTabHeaderList();
                            // Null entries are skipped; the snapshot from ToList is what gets
                            // iterated.
                            TabHeaderList.Where(th => th != null).ToList().ForEach(th => th.Dispose());
                            TabHeaderList = null;
                        }

                        // Dispose managed resources.
                        _spartanUpdateSemaphore?.Dispose();
                        _disposables?.Dispose();
                        // Nulling the field lets the null-conditional call above skip this step on
                        // any later pass.
                        _disposables = null;
                    }

                    // Note disposing has been done.
                    IsDisposed = true;
                }
            }
            finally
            {
                // Call base class implementation.
                base.Dispose(disposing);
            }
        }

        #endregion Dispose

        #endregion Methods

        private static readonly TimeSpan MultiMeterFinalUpdateTaskTimeout = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan MultiMeterFinalSummaryGraceTimeout = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Pairs the saved entry with a new tab that copies its name, id and expanded state.
        /// </summary>
        private Tuple<ProjectEntry, ProjectTabViewModel> CreateProject(ProjectEntry p) =>
            new Tuple<ProjectEntry, ProjectTabViewModel>(p, new ProjectTabViewModel(this)
            {
                HeaderText = p.Name,
                Id = p.Id,
                IsExpanded = p.IsExpanded
            });

        /// <summary>
        /// String fields start empty rather than null.
        /// </summary>
        private sealed class MultiMeterFirmwareUpdateResult
        {
            public IMeterViewModel Meter { get; set; }
            public bool Completed { get; set; }
            public bool Success { get; set; }
            public string Message { get; set; } = string.Empty;
            public string ModelName { get; set; } = string.Empty;
            public string SerialNumber { get; set; } = string.Empty;
            public string FromVersion { get; set; } = string.Empty;
            public string ToVersion { get; set; } = string.Empty;
        }

        private ISpartanMeterViewModel<M> GetActiveDtoForBatch<T, M>(ILDConnection c)
            where T : ISpartanMeterViewModel<M>
            where M : class, ISpartanMeterModel
        {
            // The lookup result is ignored, so a missing id leaves the value null. The cast also
            // returns null when the stored view model is not of the requested type.
            ViewModelDictionary.TryGetValue(key: c.Id, value: out var mvm);
            return mvm as ISpartanMeterViewModel<M>;
        }
    }
}
