using BrireTo.SDK.LorvaDex.MVVM;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDDialogServiceStd.Interface;
using BrireTo.SDK.LDDialogServiceStd.Utilities;
using BrireTo.SDK.ObviRa.Utilities;
using BrireTo.SDK.LDViewModelsStd.Interface;
using ReactiveUI;
using System;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Linq;
using BrireTo.SDK.MimeMex.Properties;


namespace BrireTo.SDK.LDViewModelsStd.ViewModels.Dialogs
{
  public class UpdateLegacySlmDialogViewModel :
    ReactiveObservableBase, ICustomDialogViewModel
  {
    #region constructor
    /// \brief Factory that creates the view model and awaits its 
    ///  initialization
    /// 
    /// 
    /// \param model - Meter view model for the dialog
    public static async Task<UpdateLegacySlmDialogViewModel>
        FactoryCreateAsync(IMeterViewModel model)
    {
      // Callers get the instance only after Initialization has completed.
      var c = new UpdateLegacySlmDialogViewModel(model);
      return await c.FactoryInitializeAsync();
    }

    private async Task<UpdateLegacySlmDialogViewModel>
      FactoryInitializeAsync()
    {
      await Initialization;
      return this;
    }

    private readonly Task _initialization;   // \brief Task returned from an async method for await threading

    /// \brief Initialization task
    public virtual Task Initialization => _initialization;

    /// \brief Async initialization for properties that need this treatement
    private async Task InitializeAsync()
    {
      // Task.Delay(0) returns an already completed task, so the rest of this method runs
      // synchronously inside the constructor and Title and WarningText are set before the
      // constructor returns.
      await Task.Delay(0);   // \brief This is to get the async flow worked out
      Title = Resources.GIDS_WARNING;
      // Environment.NewLine is passed as the format argument, so the resource string decides where
      // the line breaks go.
      WarningText = string.Format(Resources.GIDS_StopResetFormatWarning,
        Environment.NewLine);
      // The commands are built only when the view activates, so CancelCommand, CloseCommand and
      // OkayCommand stay null until then.
      this.WhenActivated(async (CompositeDisposable d) => 
        { await OnActivated(d); });
    }
    #endregion

    /// \brief Default constructor. Not to be used... here to avoid WPF Designer 
    ///  errors
    public UpdateLegacySlmDialogViewModel() : this(null) { }


    #region properties
    /// \brief Meter model view for this view and related processing
    private IMeterViewModel _meterVM;

    private string _title = Resources.GIDS_WARNING; // \brief Constr. default
    private string _warningLabel = Resources.GIDS_WARNING;
    private string _warningCheck = Resources.GIDS_StopResetWarningCheck;
    private string _warningText;   // \brief Text message part of warning
    private bool _isWarningChecked;  // \brief Note is checked.

    /// \brief Meter model view for this view and related processing
    public IMeterViewModel MeterVM
    {
      get => 
        _meterVM;
      set => 
        this.RaiseAndSetIfChanged(ref _meterVM, value);
    }
    /// \brief Dialog's title
    public string Title
    {
      get => this._title;
      set
      {
        _ = this.RaiseAndSetIfChanged(ref this._title, value);
      }
    }
    /// \brief Label for display
    public string WarningLabel 
    {
      get => _warningLabel;
      set { _ = this.RaiseAndSetIfChanged(ref _warningLabel, value); }
    }

    /// \brief Text message part of warning
    public string WarningText
    {
      get => _warningText;
      set => this.RaiseAndSetIfChanged(ref _warningText, value);
    }
    /// \brief Text for the warning check box
    public string WarningCheck
    {
      get => _warningCheck;
      set { _ = this.RaiseAndSetIfChanged(ref _warningCheck , value);
      }
    }
    /// \brief Checked
    public bool IsWarningChecked
    {
      get => _isWarningChecked;
      set { _ = this.RaiseAndSetIfChanged(ref _isWarningChecked, value); }
    }
    /// \brief Tracks whether the Okay button is enabled.
    private readonly ObservableAsPropertyHelper<IObservable<bool>>
      _okayEnabled;   // \brief Values: true/false
    /// \brief property generated to implement the above private variable
    public IObservable<bool> OkayEnabled => _okayEnabled.Value;
    /// \brief Disposable for message queue
    private CompositeDisposable? _disposables;
    /// \brief Count of trigger for OnActivated
    private int _activatedCount;
    #endregion


    #region Constructor with setup
    /// \brief Constructor explicitly used in calls.  The default constructor
    ///  is used for the WPF Design surface and should not be used elsewhere.
    /// 
    /// \param mvm - Meter view model for the dialog
    public UpdateLegacySlmDialogViewModel(IMeterViewModel mvm)
    {
      MeterVM = mvm;   // \brief Properties surfaced for this class
      _disposables = new CompositeDisposable();
      // Each IsWarningChecked value is wrapped in a one-value observable, and OkayEnabled holds
      // the latest wrapper. The true argument defers the subscription until OkayEnabled is first
      // read.
      _okayEnabled =
        this.WhenAnyValue(x => x.IsWarningChecked)
        .Do(_ => { })
        .Select(y => Observable.Return(y))
        .ObserveOn(RxApp.MainThreadScheduler)
        .ToProperty(this, x => x.OkayEnabled, true)
        .DisposeWith(_disposables);

      // Started last so that MeterVM and _okayEnabled are already assigned when initialization
      // runs.
      _initialization = InitializeAsync();
    }
    #endregion


    #region Reactive
    /// \brief Sets up the dialog commands when the view is activated.
    /// 
    /// \param d - Disposables of the activation
    private Task OnActivated(CompositeDisposable d)
    {
      _ = MeterVM?.Model?.ModelKey == "831 0001065";

      try
      {
        // \brief Setup the binding events
        _cancelCommand = ReactiveCommand.CreateFromObservable(OnCancel)
          .DisposeWith(d);
        _closeCommand = ReactiveCommand.CreateFromObservable(OnClose)
          .DisposeWith(d);
        // The can-execute source of the Okay command follows IsWarningChecked.
        _okayCommand = ReactiveCommand.CreateFromObservable
            (OnOkay, this.WhenAnyValue(x => x.IsWarningChecked))
          .DisposeWith(d);

        // \brief Setup exception watcher
        _okayCommand.ThrownExceptions.SelectMany(ex =>
            SharedInteractions.UnhandledException.Handle(ex)).Subscribe();

        // \brief Register an empty disposable with the activation
        Disposable.Create(() => { })
          .DisposeWith(d);
      }
      catch (Exception ex)
      {
        var _  = ex.Message;
      }

      return Task.CompletedTask;
    }

    /// <summary>
    /// These stay null until OnActivated runs.
    /// </summary>
    private ReactiveCommand<Unit, Unit>? _cancelCommand;
    private ReactiveCommand<Unit, Unit>? _closeCommand;
    private ReactiveCommand<Unit, Unit>? _okayCommand;

    /// \brief Command for the Cancel button
    public ReactiveCommand<Unit, Unit>? CancelCommand => _cancelCommand;
    /// \brief Command for the Close button
    public ReactiveCommand<Unit, Unit>? CloseCommand => _closeCommand;
    /// \brief Command for the Okay button
    public ReactiveCommand<Unit, Unit>? OkayCommand => _okayCommand;

    private IObservable<Unit> OnCancel()
    {
      Result = false;
      // Only Cancel clears the upgrading flag. Close and Okay leave it as it is.
      LDStateFlags.IsAnyMeterUpgrading = false;
      // OnClose sets Result to false again and raises RequestClose. Its returned observable is
      // dropped.
      OnClose();

      // Observable.Empty completes without emitting anything, so executing the command yields no
      // Unit values.
      return Observable.Empty<Unit>(Unit.Default);
    }

    private IObservable<Unit> OnClose()
    {
      Result = false;
      RequestClose?.Invoke();

      return Observable.Empty<Unit>(Unit.Default);
    }

    private IObservable<Unit> OnOkay()
    {
      // Result is set before RequestClose so that whatever handles the close request already sees
      // true.
      Result = true;
      RequestClose?.Invoke();

      return Observable.Empty<Unit>(Unit.Default);  
    }
    #endregion


    #region Implementation of ICustomDialog
    /// \brief Result of the dialog: true for Okay, false for Cancel or Close
    /// 
    /// \param None
    public bool? Result { get; set; }
    /// \brief Gets or sets whether the dialog window is modal.
    public bool IsModal { get; set; }
    /// \brief This action method requests that the binding to close it.
    public Action? RequestClose { get; set; }
    #endregion


    #region Implementation of IDisposable
    /// \brief Standard Dispose flag method
    private bool _isDisposed;
    /// \brief Proprerty to update the display for disposed or note
    public bool IsDisposed
    {
      get => _isDisposed;
      set => this.RaiseAndSetIfChanged(ref _isDisposed, value);
    }
    /// \brief Disposable method
    /// \param disposing = True when Dispose is called from the application
    ///  and false when called from the Garbage Collector
    protected override void Dispose(bool disposing)
    {
      try
      {
        // This guard lets Dispose be called more than once, while the finally block still calls
        // the base Dispose every time.
        if (!_isDisposed)
        {
          if (disposing)
          {
            // Dispose the disposables
            _disposables?.Dispose();
            // Setting the field to null means a later call cannot dispose the bag twice.
            _disposables = null;
          }
          // This goes through the property setter so that the change is raised to bindings.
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
