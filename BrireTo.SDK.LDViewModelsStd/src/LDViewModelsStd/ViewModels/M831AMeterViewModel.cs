/*
 * A view model for a meter, built through an async factory that hands out the instance only after
 * its own and its base class's initialization have finished. Initialization sets starting values
 * and registers an activation handler. Each activation turns on the model's activator if it has
 * one, builds the firmware, options and IntEt update commands from the base class's handlers and
 * can-execute observables, and ties them to that activation's disposables. Disposal tears down the
 * view model's own composite before the base class's cleanup runs.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Threading.Tasks;

using ReactiveUI;

using BrireTo.SDK.ObviRa.Interface;

using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;

using BrireTo.SDK.LDViewModelsStd.Base;
using BrireTo.SDK.LDViewModelsStd.Interface;

namespace BrireTo.SDK.LDViewModelsStd.ViewModels
{
    public class M831AMeterViewModel : SlmMeterViewModelBase, 
        I831AMeterViewModel
    {
        /// <summary>
        /// Started by the constructor and exposed through Initialization, so every caller awaits
        /// the same single run.
        /// </summary>
        private readonly Task _initialization;
        private CompositeDisposable? _disposables;

        private int _activatedCount = 0;

        private ReactiveCommand<Unit, Unit> _updateFirmwareCommand;
        private ReactiveCommand<Unit, Unit> _updateOptionsCommand;
        private ReactiveCommand<Unit, Unit> _updateIntEtCommand;

        #region FACTORY

        public static Task<I831AMeterViewModel> FactoryCreateAsync(
            IMeterModel model,
            ICommonUtilities commonUtilities
        )
        {
            // The null is cast so that the call resolves to the overload taking a container.
            return FactoryCreateAsync(model, commonUtilities, (IDevicePanelViewModel)null);
        }

        public static Task<I831AMeterViewModel> FactoryCreateAsync(
            IMeterModel model,
            ICommonUtilities commonUtilities,
            IDevicePanelViewModel container
        )
        {
            M831AMeterViewModel viewModel = new M831AMeterViewModel(
                model,
                commonUtilities,
                container
            );
            // The returned task finishes only after Initialization does, so awaiting it yields a
            // fully set-up view model.
            return viewModel.FactoryInitializeAsync();
        }

        private async Task<I831AMeterViewModel> FactoryInitializeAsync()
        {
            await this.Initialization;
            return this;
        }

        public override Task Initialization => _initialization;

        private async Task InitializeAsync()
        {
            // The base class's setup must finish before the fields below are set, because they may
            // rely on state the base prepares.
            await base.Initialization;

            // Needed to get rid of null warnings
            Nickname = "";
            ContextViewModel = this;

            IsUpdateInProgress = false;
            UpdateView = UpdateProgressView.ProgressOnly;

            // ReactiveUI gives each activation a fresh CompositeDisposable and disposes it on
            // deactivation, which releases everything added with DisposeWith(d).
            this.WhenActivated(
                async (CompositeDisposable d) =>
                {
                    await OnActivated(d);
                }
            );
        }

        #endregion

        #region CONSTRUCTORS

        public M831AMeterViewModel(
            IMeterModel model,
            ICommonUtilities commonUtilities
        ) : this(model, commonUtilities, (IDevicePanelViewModel)null) { }
        
        public M831AMeterViewModel(
            IMeterModel model,
            ICommonUtilities commonUtilities,
            IDevicePanelViewModel container
        ) : base(
            model, commonUtilities, container
        )
        {
            _disposables = new CompositeDisposable();

            // InitializeAsync runs synchronously until its first await. Any exception it throws
            // surfaces only when Initialization is awaited.
            _initialization = InitializeAsync();
        }

        #endregion

        #region ACTIVATION/DECTIVATION

        private Task OnActivated(CompositeDisposable d)
        {
            try
            {
                // Models that are not IActivatableReactiveObject are skipped, so their activation
                // is left to whoever owns them.
                if (Model is IActivatableReactiveObject deviceModel)
                {
                    deviceModel.Activator.Activate();
                }

                // New commands are built on every activation, and the previous ones were already
                // disposed along with the earlier d.
                _updateFirmwareCommand = ReactiveCommand
                    .CreateFromObservable(
                        () => OnFirmwareUpdate(),
                        CanUpdateFirmware
                    )
                    .DisposeWith(d);

                _updateOptionsCommand = ReactiveCommand
                    .CreateFromObservable(
                        () => OnOptionsUpdate(),
                        CanUpdateOptions
                    )
                    .DisposeWith(d);

                _updateIntEtCommand = ReactiveCommand
                    .CreateFromObservable(
                        () => OnIntEtUpdate(),
                        CanUpdateIntEt
                    )
                    .DisposeWith(d);
                // The command properties are plain getters with no change notification, so
                // bindings learn of the new instances only through these calls.
                this.RaisePropertyChanged(nameof(UpdateFirmwareCommand));
                this.RaisePropertyChanged(nameof(UpdateOptionsCommand));
                this.RaisePropertyChanged(nameof(UpdateIntEtCommand));

                Disposable
                    .Create(() =>
                    {

                    })
                    .DisposeWith(d);
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
            }
            return Task.CompletedTask;
        }
        #endregion 

        #region Various Getters, Setters, and Properties

        /// <summary>
        /// This is null whenever Model is not an I831AMeterModel.
        /// </summary>
        public I831AMeterModel? MyModel => Model as I831AMeterModel;

        #endregion

        /// <summary>
        /// This returns whichever command the most recent activation created.
        /// </summary>
        public override ReactiveCommand<Unit, Unit> UpdateFirmwareCommand
            => _updateFirmwareCommand;

        public override ReactiveCommand<Unit, Unit> UpdateOptionsCommand
            => _updateOptionsCommand;

        public override ReactiveCommand<Unit, Unit> UpdateIntEtCommand
            => _updateIntEtCommand;


        public override string GetLatestFirmwareUpdateFilePath()
        {
            // The wildcard pattern is passed to the firmware path lookup as it stands.
            return GetPathProgData.Firmware("831*.rom");
        }

        

        private bool _isDisposed = false;
        public override bool IsDisposed
        {
            get => _isDisposed;
            set => this.RaiseAndSetIfChanged(ref _isDisposed, value);
        }
        /// <summary>
        /// The _isDisposed check makes repeat calls do nothing here. Managed cleanup runs only when
        /// disposing is true, and base.Dispose runs in the finally even if local cleanup throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!_isDisposed)
                {
                    if (disposing)
                    {
                        _disposables?.Dispose();
                        _disposables = null;
                    }
                    // The property setter is used instead of the field so that bindings are told
                    // of the change.
                    IsDisposed = true;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }            
        }
    }
}
