using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.MVVM;
using BrireTo.SDK.LDDialogServiceStd.Interface;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LDViewModelsStd.Interface;

using Newtonsoft.Json.Linq;
using ReactiveUI;
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;

namespace BrireTo.SDK.LDViewModelsStd.ViewModels.Dialogs
{
    /// <summary>
    /// Dialog: SD card error
    /// </summary>
    public class SdCardErrorDialogViewModel : ReactiveObservableBase, IAsyncInitialization, ICustomDialogViewModel
    {
        private readonly Task _initialization;
        private Boolean _isDisposed;

        #region reactive commands

        /// <summary>
        /// Close
        /// </summary>
        public ReactiveCommand<Unit, Unit> CloseCommand;

        /// <summary>
        /// Cancel command
        /// </summary>
        public ReactiveCommand<Unit, Unit> CancelCommand;

        /// <summary>
        /// Format SD Card
        /// </summary>
        public ReactiveCommand<Unit, Unit> FormatCommand;

        /// <summary>
        /// Reboot
        /// </summary>
        public ReactiveCommand<Unit, Unit> RebootCommand;
        #endregion

        #region private fields

        IMeterViewModel _meterVm;
        String? _title;
        String? _sdCardError;
        String? _rebootOption;
        String? _formatOption;

        /// <summary>
        /// CompositeDisposable container
        /// </summary>
        private CompositeDisposable? _disposables;

        private Int32 _activatedCount;
        #endregion

        #region public properties

        /// <inheritdoc/>
        public virtual Task Initialization
        {
            get
            {
                return _initialization;
            }
        }

        private async Task InitializeAsync()
        {
            Title = "SD Card Error";

            // Registered here, not in the constructor body, so the commands exist only after the
            // first activation; before that, binding sees null commands.
            this.WhenActivated(d => { OnActivated(d); });

            await Task.CompletedTask;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public SdCardErrorDialogViewModel(IMeterViewModel mvm)
        {
            MeterVm = mvm;

            IsModal = true;

            _disposables = [];

            _initialization = InitializeAsync();
        }

        #endregion

        #region activated handling logic        

        private Task OnActivated(CompositeDisposable d)
        {
            try
            {
                // Commands are rebuilt on every activation, replacing those from any earlier
                // activation.
                CancelCommand = ReactiveCommand.CreateFromObservable(OnCancel);
                CloseCommand = ReactiveCommand.CreateFromObservable(OnClose);
                FormatCommand = ReactiveCommand.CreateFromObservable(OnFormat);
                RebootCommand = ReactiveCommand.CreateFromObservable(OnReboot);

                // A message set beforehand is kept; otherwise the default text names the meter's
                // model key, which is empty if the meter or model is null.
                SdCardError = String.IsNullOrEmpty(SdCardError) ? Resources.GIDS_SdCardError + ": " + MeterVm?.Model?.ModelKey : SdCardError;
                RebootOption = Resources.GIDS_Step1_RebootOption ?? "";
                FormatOption = Resources.GIDS_Step2_FormatOption ?? "";

                Disposable.Create(() =>
                    {
                    })
                    .DisposeWith(d);

            }
            catch (Exception ex)
            {
                // The formatted text is discarded, so a failure here leaves some commands or text
                // unset without any report.
                ex.ToFullExceptionString();
            }

            return Task.CompletedTask;
        }
        #endregion

        #region disposal logic

        /// <summary>
        /// Whether or not this instance has been disposed
        /// </summary>
        public Boolean IsDisposed
        {
            get => _isDisposed;
            set => this.RaiseAndSetIfChanged(ref _isDisposed, value);
        }

        #endregion

        #region public properties

        /// <summary>
        /// The meter as the source of the SD Card error
        /// </summary>
        public IMeterViewModel MeterVm
        {
            get => _meterVm;
            set => this.RaiseAndSetIfChanged(ref _meterVm, value);
        }

        /// <summary>
        /// The title
        /// </summary>
        public String? Title
        {
            get => _title;
            set => this.RaiseAndSetIfChanged(ref _title, value);
        }

        /// <summary>
        /// Sd card error description
        /// </summary>
        public String? SdCardError
        {
            get => _sdCardError;
            set => this.RaiseAndSetIfChanged(ref _sdCardError, value);
        }

        /// <summary>
        /// reboot option fir error recovery
        /// </summary>
        public String? RebootOption
        {
            get => _rebootOption;
            set => this.RaiseAndSetIfChanged(ref _rebootOption, value);
        }

        /// <summary>
        /// Format option for error recovery
        /// </summary>
        public String? FormatOption
        {
            get => _formatOption;
            set => this.RaiseAndSetIfChanged(ref _formatOption, value);
        }

        /// <summary>
        /// The dialog result, if true then taking action, caller should examine
        /// </summary>
        public Boolean? Result { get; set; }

        /// <summary>
        /// Whether or not the dialog is modal or not
        /// </summary>
        public Boolean IsModal { get; set; }

        /// <summary>
        /// Action to close the dialog
        /// </summary>
        public Action? RequestClose { get; set; }
        #endregion

        #region public methods

        /// <summary>
        /// Called when close is requested
        /// </summary>
        public IObservable<Unit> OnClose()
        {
            Result = false;

            RequestClose?.Invoke();

            return Observable.Empty<Unit>();
        }

        /// <summary>
        /// Called when cancel is requested
        /// </summary>
        public IObservable<Unit> OnCancel()
        {
            // Sets Result before delegating, and OnClose sets it to false again, so cancel and
            // close behave identically.
            Result = false;

            return OnClose();
        }
        /// <summary>
        /// Called when Format Sd Card is selected
        /// </summary>
        public IObservable<Unit> OnFormat()
        {
            Result = true;

            // The format is started without being awaited or subscribed, and the dialog closes
            // straight away; a meter that does not implement the command interface only closes the
            // dialog.
            if ((Object)MeterVm is ICommonMeterCommand cmd)
                cmd.MeterFormatRestoreAsync().ToObservable();

            RequestClose?.Invoke();

            return Observable.Return(Unit.Default);
        }

        /// <summary>
        /// Called when reboot is requested
        /// </summary>
        public IObservable<Unit> OnReboot()
        {
            Result = true;

            // The reboot is fire-and-forget as well, and Result is true even when no command could
            // be sent.
            if ((Object)MeterVm is ICommonMeterCommand cmd)
                cmd.MeterRebootAsync().ToObservable();

            RequestClose?.Invoke();

            return Observable.Return(Unit.Default);
        }

        #endregion

        #region dispose logic

        /// <inheritdoc/>
        protected override void Dispose(Boolean disposing)
        {
            try
            {
                if (!_isDisposed)
                {
                    if (disposing)
                    {
                        // Only the container built in the constructor is disposed here;
                        // activation-scoped disposables belong to the WhenActivated scope.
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
