/*
 * Holds a tree of child tabs, projects and meters, and is built through an async factory that
 * returns the instance only after its initialization task finishes. When the view activates,
 * reactive subscriptions recompute multi-select check visibility, push the checked state down to
 * the children, and react to expansion changes. On expansion changes it includes or excludes
 * meters on the device panel and saves the expanded state for the projects and meters headers.
 * Insertion and removal go to the nested project found by ParentId, placing projects before
 * meters, and sorting keeps that grouping. SuspendNotify gates notifications down the tree, and
 * Dispose disposes and drops the children.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LDViewModelsStd.Base;
using BrireTo.SDK.LDViewModelsStd.Interface;
using ReactiveUI;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

namespace BrireTo.SDK.LDViewModelsStd.ViewModels
{
    public class CollectionTabViewModel : TabViewModelBase, ICollectionViewModel
    {
        private BatchObservableCollection<ITabViewModel> _items;
        private bool _isExpanded;
        private bool _hideInactive;
        private string _folderPathOverride;
        private CompositeDisposable _disposables = new CompositeDisposable();
        private int _activatedCount = 0;
        private readonly IPersistenceManager _options;
        private bool _isDisposed;

        #region Create Methods

        /// <summary>
        /// The constructor has already started InitializeAsync, so awaiting Initialization here
        /// means callers never receive a half-initialized instance.
        /// </summary>
        public static Task<ICollectionViewModel> FactoryCreateAsync(DevicePanelViewModel devicePanelVM)
        {
            var vm = new CollectionTabViewModel(devicePanelVM);

            return vm.FactoryInitializeAsync();
        }

        private async Task<ICollectionViewModel> FactoryInitializeAsync()
        {
            await Initialization;

            return this;
        }

        /// <summary>
        /// Assigned in the constructor, so initialization starts at construction and first waits
        /// for the base class's own Initialization before setting defaults.
        /// </summary>
        private readonly Task _initialization;
        public override Task Initialization => _initialization;
        private async Task InitializeAsync()
        {
            await base.Initialization;
            Nickname = "";
            Items = [];
            MultiSelectWarningIcon = ImageId.None;
            MultiSelectCheckVisibility = VisibleState.Collapsed;
            MultiSelectWarningVisibility = VisibleState.Collapsed;
            MultiSelectWarningTooltip = string.Empty;
            IsMultiSelectChecked = true;
            TabType = TabType.Collection;

            // Subscriptions made in OnActivated are tied to the activation disposable, so they are
            // torn down on deactivation and rebuilt on each activation.
            this.WhenActivated(async d => await OnActivated(d));
        }

        /// <summary>
        /// Matches a space followed by one or more zeros; FindItem(string) uses it so "Meter 007"
        /// becomes "Meter 7" before comparing with the header.
        /// </summary>
        readonly Regex _pattern = new(@" [0]+");
        #endregion

        #region Constructors

        public CollectionTabViewModel(IDevicePanelViewModel container)
            : base(container, container?.LogProvider)
        {
            // Unlike the base call, container is dereferenced directly here, so a null container
            // throws at this point.
            _options = container.Options;
            _initialization = InitializeAsync();
        }
        #endregion

        #region Public Properties
        public override string InfoBlock1 { get; } = string.Empty;

        public override string InfoBlock2 { get; } = string.Empty;

        public override string InfoBlock3 { get; } = string.Empty;

        public override string InfoBlock4 { get; } = string.Empty;

        public BatchObservableCollection<ITabViewModel> Items
        {
            get { return _items; }
            set { this.RaiseAndSetIfChanged(ref _items, value); }
        }

        public bool IsExpanded
        {
            get { return _isExpanded; }
            set { this.RaiseAndSetIfChanged(ref _isExpanded, value); }
        }

        /// <summary>
        /// This property controls toggling between change in the hide inactive button state
        /// and those items affected when it changes.  NOTE - do not use this to disable a
        /// single, non-collection item.
        /// </summary>
        public bool HideInactive
        {
            get { return _hideInactive; }
            set { this.RaiseAndSetIfChanged(ref _hideInactive, value); }
        }

        public string FolderPathOverride
        {
            get { return _folderPathOverride; }
            set 
            { 
                this.RaiseAndSetIfChanged(ref _folderPathOverride, value);
                // FolderPath is derived from the override, so bindings on it must be told to
                // refresh whenever the override changes.
                this.RaisePropertyChanged(nameof(FolderPath)); 
            }
        }

        /// <summary>
        /// Only null falls back to the base path; an empty override string is returned as-is.
        /// </summary>
        public override string FolderPath => _folderPathOverride ?? base.FolderPath;
        #endregion

        #region Methods

        /// <summary>
        /// Gates this collection and, recursively, every nested collection present at call time;
        /// disposing the returned composite releases all gates together.
        /// </summary>
        public IDisposable SuspendNotify() 
        {
            var disposables = new CompositeDisposable();
            disposables.Add(Items.Gate());
            foreach (var item in Items)
            {
                if (item is ICollectionViewModel collectionItem)
                {
                    disposables.Add(collectionItem.SuspendNotify());
                }
            }
            return disposables;
        }

        Task OnActivated(CompositeDisposable d)
        {
            try
            {
                // Any change to these four values recomputes visibility; Concat runs each async
                // recomputation only after the previous one completes, so results apply in order.
                this.WhenAnyValue(x => x.Container.IsMultiSelectColumnVisible, x => x.IsParentExpanded, x => x.IsExpanded, x => x.Items.Count)
                    .Select(y => Observable.FromAsync(async () => await SetMultiSelectCheckVisibilityAsync()))
                    .Concat()
                    .Subscribe()
                    .DisposeWith(d);

                // Select is lazy; Count() forces it to run so every child's IsMultiSelectChecked
                // is actually assigned.
                this.WhenAnyValue(x => x.IsMultiSelectChecked)
                    .Select(y => y)
                    .Subscribe(y => Items.Select(item => item.IsMultiSelectChecked = y).Count())
                    .DisposeWith(d);

                // A parent expanding or collapsing only affects meters while this collection is
                // itself expanded.
                this.WhenAnyValue(x => x.IsParentExpanded)
                    .Select(expanded =>
                    {
                        if (IsExpanded)
                        {
                            OnExpandedChanged(expanded);
                        }
                        return expanded;
                    })
                    .Subscribe()
                    .DisposeWith(d);

                this.WhenAnyValue(x => x.IsExpanded)
                    .Select(expanded =>
                    {
                        OnExpandedChanged(expanded);
                        return expanded;
                    })
                    .Subscribe()
                    .DisposeWith(d);

                Disposable.Create(() =>
                {
                })
                .DisposeWith(d);
            }
            catch (System.Exception ex)
            {
                ex.ToFullExceptionString();
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// GetMeters flattens only through expanded nested collections, and the IMeterViewModel
        /// patterns put anything else, including collapsed collections, in neither list.
        /// </summary>
        private void OnExpandedChanged(bool expanded)
        {
            var excludeOnExpand = Items
                .SelectMany(GetMeters)
                .Where(m => m is IMeterViewModel { IsUpdateInProgress: false })
                .Select(m => m.Id)
                .ToList();
            var excludeOnUpdateComplete = Items
                .SelectMany(GetMeters)
                .Where(m => m is IMeterViewModel { IsUpdateInProgress: true })
                .Select(m => m.Id)
                .ToList();
            if (excludeOnExpand.Count > 0 || excludeOnUpdateComplete.Count > 0)
            {
                // Expanding re-includes idle meters, cancels pending exclusions for meters still
                // updating, and queries the panel; collapsing excludes idle meters now and busy
                // ones once their update completes.
                if (expanded)
                {
                    //Turn on excluded meters
                    DevPanelVM?.IncludeMeters(excludeOnExpand);
                    DevPanelVM?.RemoveExcludeOnUpdateComplete(excludeOnUpdateComplete);
                    DevPanelVM?.QueryUdp();
                }
                else
                {
                    DevPanelVM?.ExcludeMeter(excludeOnExpand);
                    DevPanelVM?.AddExcludeOnUpdateComplete(excludeOnUpdateComplete);
                }
            }
            // The expanded state is saved only for collections whose header text equals one of
            // these two resource strings.
            if (HeaderText == Resources.GIDS_projects)
            {
                _options.Set("DevicePanel", "ProjectsExpanded", expanded);
            }
            else if (HeaderText == Resources.GIDS_meters)
            {
                _options.Set("DevicePanel", "MetersExpanded", expanded);
            }
        }

        /// <summary>
        /// Example: an expanded collection holding meter M1 and a collapsed project P yields M1 and
        /// P; P's own children are not visited.
        /// </summary>
        private static IEnumerable<ITabViewModel> GetMeters(ITabViewModel tabVM)
        {
            if (tabVM is not ICollectionViewModel collectionVM || !collectionVM.IsExpanded)
            {
                return [tabVM];
            }
            return collectionVM.Items.SelectMany(GetMeters);
        }

        public virtual void InsertItem(ITabViewModel item, int index)
        {
            // FindItem(int) in this class only descends into nested collections and returns what
            // their FindItem returns, so any match comes from a derived collection.
            ProjectTabViewModel parent = FindItem(item.ParentId) as ProjectTabViewModel;
            if (parent != null && parent != this)
            {
                // The index is clamped against the target project's items before delegating, so
                // the project-before-meter grouping holds at the level that actually receives the
                // item.
                MeterProjBoundry(parent.Items, item, ref index);
                parent.InsertItem(item, index);
                return;
            }
            else
            {
                MeterProjBoundry(Items, item, ref index);
                // An index at or past the end appends, so callers may pass any large index to add
                // at the end.
                if (index >= Items.Count)
                {
                    Items.Add(item);
                    item.Parent = this;
                }
                else
                {
                    Items.Insert(index, item);
                    item.Parent = this;
                }
            }
        }

        /// <summary>
        /// Enforces meters and projects alternating with the order.  The first 
        /// group is hidden at the level where this function is called.
        /// </summary>
        /// <param name="items">The collection that already exists.</param>
        /// <param name="item">The item to be added to the collection.</param>
        /// <param name="index">Index passed into the insert function.</param>
        private void MeterProjBoundry(ICollection<ITabViewModel> items, ITabViewModel item, ref int index)
        {
            // Example: with items [P1, P2, M1], projectCount is 2; a project inserted at index 3
            // moves to 2, and a meter inserted at index 0 also moves to 2.
            var projectCount = items.Count(p => p is ProjectTabViewModel);
            if (item is ProjectTabViewModel && index > projectCount)
            {
                index = projectCount;
            }
            else if (item is MeterViewModelBase && index < projectCount)
            {
                index = projectCount;
            }
        }

        public virtual void RemoveItem(ITabViewModel item)
        {
            // As in InsertItem, the parent is searched for through nested projects, so an item
            // under a deeper project is removed from the project that actually holds it.
            ProjectTabViewModel parent = FindItem(item.ParentId) as ProjectTabViewModel;
            if (parent != null && parent != this)
            {
                parent.RemoveItem(item);
            }
            else
            {
                Items.Remove(item);
            }
        }

        /// <summary>
        /// Projects always come before meters in both directions; only the order inside each group
        /// is reversed.
        /// </summary>
        public virtual Task SortItems(bool ascending)
        {
            IEnumerable<ITabViewModel> projects = Items.Where(i => i is ProjectTabViewModel);
            IEnumerable<ITabViewModel> meters = Items.Where(i => i is MeterViewModelBase);
            // The lazy projects and meters queries read Items, so they are materialized into this
            // list before Clear; clearing first would leave them empty.
            List<ITabViewModel> items = new List<ITabViewModel>(ascending ?
                projects.OrderBy(m => m.Nickname)
                    .Concat(meters.OrderBy(m => m.Nickname)) :
                projects.OrderByDescending(m => m.Nickname)
                    .Concat(meters.OrderByDescending(m => m.Nickname)));
            Items.Clear();
            Items.AddRange(items);
            return Task.CompletedTask;
        }

        public virtual CollectionTabViewModel FindItem(int id)
        {
            CollectionTabViewModel item = null;
            foreach (var tab in Items)
            {
                if (tab is CollectionTabViewModel colTab)
                {
                    item = colTab.FindItem(id);
                }
                if (item != null)
                {
                    break;
                }
            }
            return item;
        }

        /// <summary>
        /// Returns the first match in Items order, searching each project's subtree before moving
        /// on to the next sibling.
        /// </summary>
        public virtual MeterViewModelBase FindItem(string header)
        {
            MeterViewModelBase item = null;
            foreach (var tab in Items)
            {
                if (tab is ProjectTabViewModel colTab)
                {
                    item = colTab.FindItem(header);
                }
                else if (tab is MeterViewModelBase meter)
                {
                    string title = meter.HeaderText;
                    string nickname = meter.Nickname;
                    // An exact match on HeaderText or Nickname is tried first; the zero-stripped
                    // title is compared only when neither matches.
                    if (title == header || nickname == header)
                    {
                        item = meter;
                    }
                    else
                    {
                        // A null title becomes empty because Regex.Replace throws on null input.
                        title = string.IsNullOrEmpty(title) ? "" : title;
                        title = _pattern.Replace(title, " ");
                        if (title == header)
                        {
                            item = meter;
                        }
                    }
                }
                if (item != null)
                {
                    break;
                }
            }
            return item;
        }

        public override async Task SetMultiSelectCheckVisibilityAsync()
        {
            // The check appears only when this collection and its parent are both expanded and a
            // device panel exists; otherwise it is Hidden rather than the Collapsed set at
            // initialization.
            if (IsExpanded && IsParentExpanded && DevPanelVM != null)
            {
                bool showCheck = await ShowMultiSelectCheckForEventAsync(DevPanelVM.MultiSelectEvent);
                MultiSelectCheckVisibility = showCheck ? VisibleState.Visible : VisibleState.Hidden;
            }
            else
            {
                MultiSelectCheckVisibility = VisibleState.Hidden;
            }
        }

        ///<summary>
        ///Default implementation - call this from your derived class as last step.
        ///If you need to override this please copy this function as your base implementation and modify as needed.
        ///</summary>
        public override Task<bool> ShowMultiSelectCheckForEventAsync(MultiSelectEvent eventType)
        {
            // The event type is ignored here; the check is shown whenever the collection has at
            // least one child.
            return Task.FromResult(Items.Count > 0);
        }
        #endregion

        #region Dispose
        public override bool IsDisposed 
        {
            get { return _isDisposed; }
            set { this.RaiseAndSetIfChanged(ref _isDisposed, value); }
        }

        /// <summary>
        /// The _isDisposed guard makes a second call skip the child cleanup, while the finally
        /// block still calls base.Dispose on every call.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!_isDisposed)
                {
                    if (disposing)
                    {
                        if (Items != null)
                        {
                            foreach(var item in Items)
                            {
                                item.Dispose();
                            }
                            Items.Clear();
                            // Setting Items to null raises a property change, so bindings let go
                            // of the cleared collection.
                            Items = null;
                        }
                        _disposables?.Dispose();
                        _disposables = null;
                    }
                    IsDisposed = true;
                }

            }
            finally
            {
                base.Dispose(disposing);
            }
        }
        #endregion

    }
}
