using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.ObviRa.Models;
using BrireTo.SDK.TelvoTec;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.Utilities;
using ReactiveUI;

namespace BrireTo.SDK.LDViewModelsStd.ViewModels;

public class ProjectTabViewModel : CollectionTabViewModel, IProjectViewModel
{
    private Task _initialization;
    private bool _isMultiSelectChecked;
    private readonly ObservableAsPropertyHelper<bool> _isMultiSelectCheckVisible;
    private ImageId _multiSelectWarningIcon;
    private CompositeDisposable? _disposables;
    private int _activatedCount;
    private bool _isDisposed;

    /// <summary>
    /// Factory creation of the view model
    /// </summary>
    /// <param name="dpvm">The parent device panel</param>
    /// <returns></returns>
    public static Task<IProjectViewModel> FactoryCreateAsync(DevicePanelViewModel dpvm)
    {
        // Construction only starts initialization; callers get the view model after the base and
        // local initialization chain has finished, so properties set in InitializeAsync are in
        // place.
        var tvm = new ProjectTabViewModel(dpvm);

        return tvm.FactoryInitializeAsync();
    }

    /// <summary>
    /// Completes the asycnchronous initialization of the view model.
    /// </summary>
    /// <returns></returns>
    private async Task<IProjectViewModel> FactoryInitializeAsync()
    {
        await Initialization;

        return this;
    }

    public override Task Initialization => _initialization;

    #region Initialization

    /// <summary>
    /// Performs the synchronous initialization tasks for this view model.
    /// </summary>
    /// <returns></returns>
    private async Task InitializeAsync()
    {
        // The base initialization must finish before the tab fields are set, otherwise base setup
        // could overwrite Nickname, TabType or the header flags.
        await base.Initialization;

        Nickname = ""; // Indicate no Nickname

        TabType = TabType.Project;

        // Context menu item icon properties
        ContextMenuIcon = ImageId.ProjectEdit;
        ContextMenuIconTall = ImageId.ProjectEditXTall;

        IsHeaderTextEditable = false;

        // Activation hooks are registered only after initialization, so OnActivated never runs
        // against a half-initialized tab.
        this.WhenActivated(async void (CompositeDisposable d) => await OnActivated(d));
    }

    public ProjectTabViewModel() : this(null) { }

    private VisibleState _isMultiSelectCheckVisibility = VisibleState.Hidden;
    private VisibleState _isMultiSelectWarningVisibility = VisibleState.Hidden;
    private string _multiSelectWarningTooltip = string.Empty;

    public ProjectTabViewModel(IDevicePanelViewModel container) : base(container)
    {
        _disposables = new CompositeDisposable();

        // IsMultiSelectCheckVisible is true only when MultiSelectCheckVisibility is Visible;
        // Hidden and any other state map to false. The helper is disposed with the view model, not
        // per activation.
        _isMultiSelectCheckVisible = this.WhenAnyValue(x => x.MultiSelectCheckVisibility, y => y == VisibleState.Visible)
            .ToProperty(this, x => x.IsMultiSelectCheckVisible)
            .DisposeWith(_disposables);

        // Perform synchronous initialization and asynchronous chained initialization.
        _initialization = InitializeAsync();
    }


        

    #endregion

    #region Activation

    private Task OnActivated(CompositeDisposable d)
    {
        // Processes the activation of the view model.
        try
        {
            // WhenAnyValue emits the current IsExpanded at once and then on each change, so the
            // parent's project entry is updated on every activation and on every expand or
            // collapse.
            this.WhenAnyValue(x => x.IsExpanded)
                .Select(y =>
                {
                    DevPanelVM?.UpdateProjectEntry(this);

                    return y;
                })
                .Subscribe()
                .DisposeWith(d);
                

            Disposable.Create(() => { })
                .DisposeWith(d);

        }
        catch (Exception ex)
        {
            var err = ex.Message;
        }

        return Task.CompletedTask;
    }

    #endregion Activation

    #region Properties

    /// <summary>
    /// Depth counts from the root: a project with no parent is at depth 1 and its child project is
    /// at depth 2.
    /// </summary>
    public override int Depth => (Parent?.Depth ?? 0) + 1;

    public override bool IsMultiSelectChecked
    {
        get => _isMultiSelectChecked;
        set => this.RaiseAndSetIfChanged(ref _isMultiSelectChecked, value);
    }

    public override bool IsMultiSelectCheckVisible => _isMultiSelectCheckVisible.Value;

    public override VisibleState MultiSelectCheckVisibility 
    {
        get => _isMultiSelectCheckVisibility;
        set => this.RaiseAndSetIfChanged(ref _isMultiSelectCheckVisibility, value);
    }

    public override ImageId MultiSelectWarningIcon
    {
        get => _multiSelectWarningIcon;
        set => this.RaiseAndSetIfChanged(ref _multiSelectWarningIcon, value);
    }

    public override VisibleState MultiSelectWarningVisibility
    {
        get => _isMultiSelectWarningVisibility;
        set => this.RaiseAndSetIfChanged(ref _isMultiSelectWarningVisibility, value);
    }

    public override string MultiSelectWarningTooltip 
    { 
        get => _multiSelectWarningTooltip; 
        set => this.RaiseAndSetIfChanged(ref _multiSelectWarningTooltip, value); 
    }
    #endregion Properties

    #region FindItem

    /// <summary>
    /// Finds the view model associated with an item in the tree.
    /// </summary>
    /// <param name="id"></param>
    /// <returns>The matching view model, or null</returns>
    public override CollectionTabViewModel? FindItem(int id)
    {
        CollectionTabViewModel? item = null;

        // The search is depth-first and returns the first match; only nested ProjectTabViewModel
        // items are searched, so other item types are never matched by id.
        if (Id == id)
        {
            item = this;
        }
        else
        {
            foreach (ITabViewModel ivm in Items)
            {
                if (ivm is ProjectTabViewModel ptvm)
                {
                    item = ptvm.FindItem(id);
                }

                if (item is not null)
                    break;
            }
        }

        return item;
    }

    #endregion

    #region Rename

    /// <summary>
    /// Handles the renaming of this item. This includes renaming the project's folder
    /// and the containing files.
    /// </summary>
    /// <param name="newName"></param>
    /// <returns></returns>
    public override async Task<bool> Rename(string newName)
    {
        bool result;
        // FolderPath must be read before Nickname changes, because the new path is derived from
        // the new name.
        string oldPath = FolderPath;
        string original = Nickname;

        // Set the new name
        Nickname = newName;
        HeaderText = newName;

        // Get the new path
        string newPath = FolderPath;

        // Rename the project and files
        result = await MoveDirectoryTree(oldPath, newPath);

        // On failure the name and header go back to their old values, so the displayed name keeps
        // matching the folder on disk.
        if (!result)
        {
            // Something went wrong so use the original name
            Nickname = original;
            HeaderText = original;
        }

        return result;
    }

    /// <summary>
    /// Move the existing directory files to the new directory
    /// </summary>
    /// <param name="newPath"></param>
    public async Task<bool> MoveDirectoryTree(string oldPath, string newPath)
    {
        // The project-folder rename runs first; its caption and content are shown to the user
        // whenever content is present, on success and on failure.
        var (Result, Caption, Content) = await oldPath.RenameProjectFolder(newPath).ConfigureAwait(false);

        if (!string.IsNullOrEmpty(Content))
            await ShowInfoMessageAsync(Caption, Content, LDMessageBoxButton.OK);

        if (Result)
        {
            // The file manager's tracked paths are moved only after the rename succeeded, so a
            // failed rename leaves them pointing at the old folder.
            await FileMgr.MoveDirectory(oldPath, newPath);
            RefreshLocalFileList();
        }

        return Result;
    }

    /// <summary>
    /// Forces a refresh of the the local directory file list
    /// </summary>
    private void RefreshLocalFileList()
    {
        // Refresh recurses through nested projects; every non-project child is cast to IHasFiles,
        // so each such item must implement it or the cast throws.
        FileMgr.Refresh(false);

        foreach (ITabViewModel ivm in Items)
        {
            if (ivm is ProjectTabViewModel ptvm)
                ptvm.RefreshLocalFileList();

            else
                ivm.FileMgr.Refresh(false);
        }
    }

    #endregion Rename

    #region IDisposable

    public override bool IsDisposed { get => _isDisposed; set => this.RaiseAndSetIfChanged(ref _isDisposed, value); }

    protected override void Dispose(bool disposing)
    {
        try
        {
            // The guard makes repeated Dispose calls release the subscriptions only once, while
            // the base implementation is still reached on every call through the finally block.
            if (!_isDisposed)
            {
                if (disposing)
                {
                    // Dispose of free floating, managed objects
                    _disposables?.Dispose();
                    _disposables = null;
                }

                IsDisposed = true;
            }
        }
        finally
        {
            // Call the base class implementation.
            base.Dispose(disposing);
        }
    }
    #endregion IDisposable
}
