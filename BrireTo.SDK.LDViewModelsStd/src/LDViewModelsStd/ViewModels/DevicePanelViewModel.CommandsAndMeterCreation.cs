/*
 * Exposes the device panel's user actions as relay commands and maintains the meter view models
 * behind the panel's tabs. TabHeaderList holds the meters tab at index 0 and the projects tab at
 * index 1, and meter view models are also kept in ViewModelDictionary under their Id. A connection
 * becomes a meter view model through ActivateMeter, which either inserts a new view model or hands
 * the connection to one already listed by ActivateConnection. SetToOffline swaps a live connection
 * for an OfflineConnection. Both of these, and ActivateMeter's lookup and insert, run under the
 * shared _lock. Most async methods catch exceptions, build their full text and discard it, then
 * return a default result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;

using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

using DynamicData;
using DynamicData.Binding;

using Humanizer;

using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.MVVM;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LDConnectionStd.Models;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.LDDialogServiceStd.ViewModels;
using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LDViewModelsStd.Base;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.Utilities;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Exceptions;

using ReactiveUI;
using LDConstants = BrireTo.SDK.LorvaDex.Core.SlmConstants;


#nullable disable

namespace BrireTo.SDK.LDViewModelsStd.ViewModels
{
      public partial class DevicePanelViewModel : ReactiveObservableBase, IDevicePanelViewModel, IDisposable, IShowMessage
      {
            #region viewmodel claimed properties

            /// <summary>
            /// Each command is created on first access through ??= and cached in its backing field,
            /// so bindings always get the same instance. Only the first two tabs persist their
            /// "show inactive" option; any other tab only gets SetHideInactive(vm, false), and the
            /// setting is not saved.
            /// </summary>
            public RelayCommand<CollectionTabViewModel> ShowAll => _showAllCommand ??= new RelayCommand<CollectionTabViewModel>(
                        (vm) =>
                        {
                              if (vm == TabHeaderList[0])
                              {
                                    _options.Set("Options", "HideInactiveInMeters", false);
                              }
                              else if (vm == TabHeaderList[1])
                              {
                                    _options.Set("Options", "HideInactiveInProjects", false);
                              }
                              SetHideInactive(vm, false);
                        });

            /// <summary>
            /// The async lambda is passed where an Action is expected, so the command returns as
            /// soon as LoadAllOfflineMeters reaches its first await, not when loading finishes.
            /// </summary>
            public RelayCommand LoadAllOfflineMetersCommand => _loadAllOfflineMetersCommand ??= new RelayCommand(async () => await LoadAllOfflineMeters());

            /// <summary>
            /// The items are sorted first, then the sorting is written, then BackupTabHeaderList
            /// saves projects and known meters. The saved state therefore reflects the new order.
            /// </summary>
            public RelayCommand<CollectionTabViewModel> SortAscendingCommand => _sortAscendingCommand ??= new RelayCommand<CollectionTabViewModel>(
                  async (vm) =>
                  {
                        await vm.SortItems(ascending: true);
                        await WriteSorting(vm);
                        BackupTabHeaderList();
                  });

            /// <summary>
            /// Same sequence as the ascending command, with the order reversed.
            /// </summary>
            public RelayCommand<CollectionTabViewModel> SortDescendingCommand => _sortDescendingCommand ??= new RelayCommand<CollectionTabViewModel>(
                  async (vm) =>
                  {
                        await vm.SortItems(ascending: false);
                        await WriteSorting(vm);
                        BackupTabHeaderList();
                  });

            /// <summary>
            /// The dialog commands below only forward their parameter to the matching async method
            /// and await it inside the lambda.
            /// </summary>
            public RelayCommand<CollectionTabViewModel> AddNewMeterDlgCommand => _addNewMeterDlgCommand ??= new RelayCommand<CollectionTabViewModel>(
                        async (vm) => await AddNewTcpMeter(vm)
                        );

            public RelayCommand<MeterViewModelBase> ModifyMeterConnectionDlgCommand => _modifyMeterConnectionDlgCommand ??= new RelayCommand<MeterViewModelBase>(
                  async (vm) => await ModifyConnection(vm)
                        );

            public RelayCommand<CollectionTabViewModel> AddNewProjectDlgCommand => _addNewProjectDlgCommand ??= new RelayCommand<CollectionTabViewModel>(
                        async (vm) => await AddNewProject(vm)
                        );

            public RelayCommand UnhideMeterDlgCommand => _unhideMeterDlgCommand ??= new RelayCommand(async () => await DoUnhideForget());

            /// <summary>
            /// Renaming is not done here: a "SelectHeaderText" message carrying the sender goes out
            /// on the default WeakReferenceMessenger, and any registered MessagePayload recipient
            /// starts the header edit.
            /// </summary>
            public RelayCommand<object> RenameCommand => _renameCommand ??= new RelayCommand<object>((sender) => WeakReferenceMessenger.Default.Send(new MessagePayload("SelectHeaderText", sender)));

            /// <summary>
            /// This command sends a bool payload, while the mobile variant below sends a string
            /// under the same "EndHeaderTextEdit" name. Recipients must accept both payload types.
            /// </summary>
            public RelayCommand<bool> TextBoxLostFocusCommand => _textBoxLostFocusCommand ??= new RelayCommand<bool>((result) => WeakReferenceMessenger.Default.Send(new MessagePayload("EndHeaderTextEdit", result)));
            public RelayCommand<string> TextBoxLostFocusCommandMobile => _textBoxLostFocusCommandMobile ??= new RelayCommand<string>((result) => WeakReferenceMessenger.Default.Send(new MessagePayload("EndHeaderTextEdit", result)));
            /// <summary>
            /// Toggling is delegated entirely to the tab view model; the panel keeps no state for
            /// it.
            /// </summary>
            public RelayCommand<TabViewModelBase> ToggleAutoDownloadCommand => _toggleAutoDownloadCommand ??=  new RelayCommand<TabViewModelBase>((vm) => vm.ToggleAutoDownload());

            public RelayCommand<MeterViewModelBase> HideMeterCommand => _hideMeterCommand ??= new RelayCommand<MeterViewModelBase>((meter) => HideMeter(meter));
            /// <summary>
            /// The meter parameter must be non-null, because its Id is read before ForgetMeter is
            /// called.
            /// </summary>
            public RelayCommand<MeterViewModelBase> ForgetMeterCommand => _forgetMeterCommand ??= new RelayCommand<MeterViewModelBase>(async (meter) => await ForgetMeter(meter.Id));

            /// <summary>
            /// The given meter is passed to PushSettingsToAll as the source of the settings.
            /// </summary>
            public RelayCommand<MeterViewModelBase> PushSettingsCommand => _pushSettingsCommand ??= new RelayCommand<MeterViewModelBase>(async (meter) => await PushSettingsToAll(meter));


            #endregion

            #region viewmodel handled properties

            /// <summary>
            /// These Interactions let a view register handlers that return a bool confirmation for
            /// a string prompt. The backing fields are assigned outside this part of the class.
            /// </summary>
            public Interaction<string, bool> ConfirmUpdateDirection => _confirmUpdateDirection;
            public Interaction<string, bool> ConfirmUpdateStopsMeter => _confirmUpdateStopsMeter;
            public Interaction<string, bool> ConfirmAgencyUpdate => _confirmAgencyUpdate;
            public Interaction<string, bool> ConfirmUpdateDfuMeter => _confirmUpdateDfuMeter;
            public Interaction<string, bool> DisplayMessageNoResponse => _displayMessageNoResponse;


            #endregion

            public event EventHandler<MeterAvailabilityChangedEventArgs> MeterAvailabilityChanged;

            public bool OnlyActiveMode { get; set; }

            public bool HapticFeedbackEnabled { get; set; }

            #region IDevicePanelViewModel interface

            /// <summary>
            /// Virtual and settable, so a derived panel or the host can supply its own observable.
            /// </summary>
            public virtual IObservable<bool> CanTriggerDfuScan { get; set; }

            /// <summary>
            /// Nicknames of the tabs themselves and of the items in the first two tabs are compared
            /// with current-culture, case-insensitive equality, and null or empty nicknames are
            /// skipped. For example, with an existing "Lab A", the new name "lab a" is rejected, a
            /// warning dialog is shown and false is returned. The result starts at false, so any
            /// exception also yields false. This includes a TabHeaderList with fewer than two tabs.
            /// </summary>
            public async Task<bool> IsNameUnique(string newName)
            {
                  bool result = false;
                  try
                  {
                        bool isInvalidName = TabHeaderList.Any(d => !string.IsNullOrEmpty(d.Nickname) && d.Nickname.Equals(newName, StringComparison.CurrentCultureIgnoreCase));
                        isInvalidName |= TabHeaderList[0].Items.Any(d => !string.IsNullOrEmpty(d.Nickname) && d.Nickname.Equals(newName, StringComparison.CurrentCultureIgnoreCase));
                        isInvalidName |= TabHeaderList[1].Items.Any(d => !string.IsNullOrEmpty(d.Nickname) && d.Nickname.Equals(newName, StringComparison.CurrentCultureIgnoreCase));
                        result = !isInvalidName;

                        if (isInvalidName)
                        {
                              MessageDialogViewModel messageVm = new()
                              {
                                    Title = Resources.GIDS_invalidEntry,
                                    Message = Resources.GIDS_alreadyContainsName + " '" + newName + "'",
                                    Button = LDMessageBoxButton.OK,
                                    Image = LDMessageBoxImage.Warning
                              };
                              // The method returns only after the dialog task completes.
                              await ShowMessageDialog(messageVm);
                        }
                  }
                  catch (Exception e)
                  {
                        _ = e.ToFullExceptionString();
                  }
                  return result;
            }

            public async Task RenameItem(TabViewModelBase vm, string newName)
            {
                  // Invalid characters are stripped before the uniqueness check, so the check and
                  // the rename both use the cleaned name.
                  newName = vm.RemoveInvalidCharactersAndNotifyUser(newName);
                  if (await IsNameUnique(newName))
                  {
                        // The panel-level rename runs only after the view model's own Rename
                        // succeeds. A view model that is neither a project nor a meter only gets
                        // vm.Rename.
                        if (await vm.Rename(newName))
                        {
                              if (vm is ProjectTabViewModel project)
                              {
                                    RenameProject(project, newName);
                              }
                              else if (vm is MeterViewModelBase meter)
                              {
                                    RenameDevice(meter.Id, newName);
                              }
                        }
                  }
            }

            /// <summary>
            /// Builds a model and view model for a connection, activates it and sets its icons. It
            /// is registered only when the model name and serial number are non-empty and the
            /// lowercased model name does not contain "unknown". Otherwise the activated view model
            /// is never added to ViewModelDictionary or the tabs by this method.
            /// </summary>
            private async Task ActivateMeter(ILDConnection conn, string nickname = null, ICollectionViewModel parent = null, int insertIndex = -1)
            {
                  try
                  {
                        IMeterModel model = await _modelFactory.GetMeterModelAsync(conn);
                        // Marked connected as ActivateConnection marks a known meter's new connection.
                        if (conn.ConnectionType != ConnectionType.DFU) conn.IsConnected = true;
                        IMeterViewModel mvm = await CreateNewMeter(model);
                        // Status polling follows the panel-wide flag at creation time.
                        mvm.DoStatusUpdate = _isStatusUpdateAllowed;
                        mvm.Model.StatusJson = conn.CachedStatusJsonObject;

                        mvm.Activator.Activate();
                        _ = await SetPanelIcons(mvm);
                        CreateKey(LDConstants.NewMeterString, mvm.Model.Connection.Host);

                        var modelName = mvm.Model.ModelName;
                        var serialNumber = mvm.Model.SerialNumber;
                        if (!string.IsNullOrEmpty(modelName) && !string.IsNullOrEmpty(serialNumber) && !modelName.ToLower().Contains("unknown"))
                        {
                              mvm.HeaderText = MeterKeyProvider.GetMeterKey(mvm.Model.ModelName, mvm.Model.SerialNumber);
                              // The parent defaults to the meters tab. The nickname argument
                              // replaces the current nickname whenever it is non-null, including
                              // when it is an empty string.
                              mvm.Parent = parent ?? TabHeaderList[0];
                              mvm.Nickname = nickname ?? mvm.Nickname;
                              // The connection's Id replaces any Id that CreateNewMeter copied
                              // from a known-meter entry, and it becomes the dictionary key.
                              mvm.Id = conn.Id;

                              // The offline load may have listed the meter during the awaits above:
                              // then that view model takes the connection.
                              IMeterViewModel known;
                              // The lookup and the insert happen while _lock is held, so two
                              // callers cannot both find the Id missing and both insert a view
                              // model for it.
                              using (await _lock.LockAsync(default(CancellationToken)))
                              {
                                    if (!ViewModelDictionary.TryGetValue(mvm.Id, out known))
                                    {
                                          ViewModelDictionary[mvm.Id] = mvm;
                                          CollectionTabViewModel baseTVM = GetMeterParent(mvm);
                                          await InsertIntoTabHeaderList(mvm, baseTVM.Items, insertIndex);
                                    }
                              }
                              // This handoff runs after the using block has released _lock.
                              // ActivateConnection acquires the same lock itself. The new
                              // duplicate is deactivated and the existing view model takes over
                              // the connection.
                              if (known != null)
                              {
                                    mvm.Activator.Deactivate();
                                    await ActivateConnection(known, conn);
                              }
                        }
                  }
                  catch (Exception e)
                  {
                        _ = e.ToFullExceptionString();
                  }
            }

            public async Task OnTriggerDfuScan()
            {
                  try
                  {
                        // Waits up to 30 seconds for a DFU meter. Only a non-empty serial number
                        // broadcasts "FoundDfuDevice"; an empty result or an exception ends
                        // silently.
                        var serialNumber = await _spartanConnectedDeviceHelper.SearchForDfuMeter(TimeSpan.FromSeconds(30));
                        if (!string.IsNullOrEmpty(serialNumber))
                              WeakReferenceMessenger.Default.Send(new MessagePayload("FoundDfuDevice"));
                  }
                  catch (Exception e)
                  {
                        _ = e.ToFullExceptionString();
                  }
            }

            public void SetDfuRecoveryPending(TimeSpan duration)
            {
                  // Stores an absolute UTC deadline of now plus duration. A later call replaces
                  // the deadline instead of extending it.
                  _dfuRecoveryPendingUntilUtc = DateTime.UtcNow.Add(duration);
            }

            #endregion

            protected IList<ITabViewModel> GetMeterCollectionById(int projectId)
            {
                  // Project Id 0 selects the meters tab's items. Any other Id looks the project up
                  // in the projects tab and yields null when no project has that Id.
                  IList<ITabViewModel> result = projectId != 0
                        ? TabHeaderList[1].FindItem(projectId)?.Items
                        : TabHeaderList[0].Items;
                  return result;
            }
            
            /// <summary>
            /// Forgets every known meter that is not online and removes it from the meter panel;
            /// online meters are unhidden.
            /// </summary>
            public async Task ForgetAllInactiveMeter()
            {
                  // The entries are copied into a list first because the loop removes items from
                  // DeviceSource while iterating.
                  List<KnownMeterEntry> list = DeviceSource.GetEntries().ToList();

                  foreach (var item in list)
                  {
                        // View models are matched by their Id property, not by dictionary key. An
                        // entry with no matching view model falls through to the branch that only
                        // drops the entry.
                        var viewModel = ViewModelDictionary.Select(kvp => kvp.Value).FirstOrDefault(m => m.Id == item.Id);
                        if (viewModel != null && !viewModel.IsOnline)
                        {
                              // An offline meter is removed from the tabs and the entry source,
                              // then forgotten by the connection service, then by ForgetMeter.
                              RemoveFromTabHeaderList(viewModel);
                              DeviceSource.Remove(item);
                              await _connectionService.Forget(id: item.Id);
                              await ForgetMeter(item.Id);
                        }
                        else if (viewModel == null)
                        {
                              DeviceSource.Remove(item);
                        }
                        else
                        {
                              item.Hidden = false;
                        }
                  }
            }

            public ITabViewModel GetViewModel(string headerText)
            {
                  ITabViewModel result = null;

                  if (!string.IsNullOrEmpty(headerText))
                  {
                        try
                        {
                              // The meters tab is searched before the projects tab, so on a shared
                              // header text the meter wins. A null or empty header, or an
                              // exception, returns null.
                              result = TabHeaderList[0].FindItem(headerText) ?? TabHeaderList[1].FindItem(headerText);
                        }
                        catch (Exception e)
                        {
                              _ = e.ToFullExceptionString();
                        }
                  }
                  return result;
            }

            public int GetIndexOfMeterInProject(ITabViewModel vm)
            {
                  // The value -99 marks a null vm or a failed lookup, such as a null Parent. A vm
                  // missing from its parent's Items gives IndexOf's -1 instead.
                  int result = -99;
                  if (vm != null)
                  {
                        try
                        {
                              result = vm.Parent.Items.IndexOf(vm);
                        }
                        catch (Exception e)
                        {
                              _ = e.ToFullExceptionString();
                        }
                  }
                  return result;
            }


            /// <summary>
            /// Throws ArgumentNullException both for a null model and when the factory returns no
            /// view model. The header starts as the model key with a lock icon. When no entry is
            /// passed, one is looked up by the connection Id. The entry's Id is always copied, but
            /// its nickname only when it is non-null.
            /// </summary>
            public async Task<IMeterViewModel> CreateNewMeter(IMeterModel model, bool offlineState = false, string nickName = "", KnownMeterEntry entry = null, IPlatformUtilities platformUtilities = null)
            {
                  string nullOrEmptyMessage = Resources.GIDS_CannotBeNullOrEmpty;
                  if (model == null)
                        throw new ArgumentNullException(nameof(model), nullOrEmptyMessage);

                  IMeterViewModel result = await ViewModelFactory.GetMeterViewModelAsync(model, _commonUtilities, this);

                  if (result != null)
                  {
                        string key = model.ModelKey;
                        result.TabType = TabType.Meter;
                        result.HeaderText = key;
                        result.SecurityIcon = ImageId.Lock;

                        entry ??= DeviceSource.GetEntry(model.Connection.Id);

                        if (null != entry)
                        {
                              result.Id = entry.Id;
                              if (entry.Nickname is not null)
                              {
                                    result.Nickname = entry.Nickname;
                              }
                        }
                  }
                  else
                  {
                        throw new ArgumentNullException("viewModel");
                  }

                  return result;
            }

            private async Task ActivateConnection(IMeterViewModel mvm, ILDConnection newConn)
            {
                  using (await _lock.LockAsync(default(CancellationToken)))
                  {
                        ILDConnection oldConn = mvm.Model.Connection;
                        // The connection is replaced when the current one is an offline
                        // placeholder or a different object. When the same live connection comes
                        // back, only the online flags, activation and icons below are reapplied.
                        if (oldConn is OfflineConnection || oldConn != newConn)
                        {
                              // The new connection must finish initializing before it is assigned,
                              // so its cached status and keys are read from a ready connection.
                              await newConn.Initialization;
                              mvm.Model.Connection = newConn;
                              mvm.Model.StatusJson = newConn.CachedStatusJsonObject;
                              await mvm.Model.Connection.RefreshAllKeys();
                              if (mvm.Model.Connection.ConnectionType != ConnectionType.DFU)
                              {
                                    mvm.Model.Connection.IsConnected = true;
                              }
                              // Only an offline placeholder is disposed after the swap; a replaced
                              // live connection is left to its owner.
                              if (oldConn is OfflineConnection)
                              {
                                    oldConn.Dispose();
                              }
                        }

                        // These steps run whether or not the connection changed, so a reconnect
                        // always re-enables activation and status updates.
                        mvm.IsOnline = true;
                        mvm.DoStatusUpdate = _isStatusUpdateAllowed;
                        mvm.Activator.Activate();
                        _ = await SetPanelIcons(mvm);
                  }
            }

            public async Task<IMeterViewModel> SetToOffline(IMeterViewModel mvm, bool force = false)
            {
                  IMeterViewModel result = mvm;
                  using (await _lock.LockAsync(default(CancellationToken)))
                  {
                        bool updating = mvm.IsUpdateInProgress;
                        // While an update is in progress the connection is kept unless force is
                        // true. The state resets after the HasGoneOffline check still run in every
                        // case.
                        if (!updating || force)
                        {
                              if (mvm.Model.Connection is not OfflineConnection)
                              {
                                    // The live connection is kept in SavedConnection, and an
                                    // OfflineConnection is built from its parameters. A null host
                                    // falls back to the IPv4 localhost constant, and a port of
                                    // zero or less falls back to the named DogShelter port.
                                    mvm.Model.SavedConnection = mvm.Model.Connection;
                                    ConnectionParams connParams = new ConnectionParams
                                    {
                                          connectionType = ConnectionType.Offline,
                                          deviceType = mvm.Model.Connection.DeviceType,
                                          meterType = mvm.Model.Connection.MeterType,
                                          serialNumber = mvm.Model.Connection.SerialNumber,
                                          host = mvm.Model.Connection.Host ?? LDConstants.IPv4Localhost,
                                          port = mvm.Model.Connection.Port > 0 ? mvm.Model.Connection.Port : _portProvider.GetNamedPort(PortName.DogShelter),
                                          useSecure = mvm.Model.Connection.UseSecureComm,
                                          useDefaultPort = mvm.Model.Connection.UseDefaultPort
                                    };
                                    mvm.Model.Connection = new OfflineConnection(connParams) { IsConnected = false };
                                    await mvm.Model.Connection.RefreshAllKeys();
                                    result = mvm;
                              }
                              // For an active Spartan meter, the connection service's Pause flag
                              // is cleared when it goes offline.
                              if (mvm.Model is ISpartanMeterModel model && model.IsActiveMeter)
                              {
                                    _connectionService.Pause = false;
                              }
                        }

                        // Spartan and CalSiren view models that were mid-update are flagged
                        // HasGoneOffline, even when force swapped the connection.
                        if (updating)
                        {
                              if (mvm is ISpartanMeterViewModel<ISpartanMeterModel> || mvm is ICalSirenMeterViewModel)
                              {
                                    mvm.HasGoneOffline = true;
                              }                             
                        }

                        // The cast stores -1 as the run state. Together with the flags below, this
                        // puts every view model passed in into the offline display state.
                        mvm.Model.MeterRunState = (RunState)(-1);
                        mvm.IsOnline = false;
                        mvm.IsInfoPanelVisible = false;
                        mvm.DoStatusUpdate = false;
                        _ = await SetPanelIcons(mvm, isOffline: true);
                  }
                  // The same view model instance is returned on every path.
                  return result;
            }

            public void BackupTabHeaderList()
            {
                  // Projects are written as JSON to ProjectSource first. Known meters are
                  // serialized only when a connection service exists.
                  _projectList.WriteAsJson(ProjectSource);
                  _connectionService?.SerializeKnownMeters();
            }

            public ProjectEntry GetProject(int projId)
            {
                  // Returns null when no project has the given Id.
                  ProjectEntry result = _projectList.FirstOrDefault(p => p.Id == projId);
                  return result;
            }

            public async Task RestoreTabHeaderList()
            {
                  // OrderBy is deferred, so sorting by each entry's SortPriority runs when the
                  // foreach starts, after RemoveAllFromTabHeaderList completes. Every view model's
                  // Id needs an entry in DeviceSource.
                  IOrderedEnumerable<IMeterViewModel> sortedList = ViewModelDictionary.Values.OrderBy(kvp => DeviceSource.GetEntry(kvp.Id).SortPriority);
                  await RemoveAllFromTabHeaderList();

                  foreach (var item in sortedList)
                  {
                        await InsertMeterIntoModelDictionaryAndViewCollection(item);
                  }
                  // Projects are restored after all meters have been reinserted.
                  await RestoreProjects();
            }


            /// <summary>
            /// Loads the offline meters into the meter panel, limited to recent ones when old offline meters are hidden.
            /// </summary>
            public async Task LoadRecentOfflineMeters()
            {
                  // LoadOfflineMeters receives false when ShouldHideOldOfflineMeters() returns
                  // true, and true otherwise.
                  bool isRecent = !ShouldHideOldOfflineMeters();
                  await LoadOfflineMeters(isRecent);
            }
      }
}
