/*
 * Implements a meter view model whose async setup starts in the constructor and is exposed through
 * Initialization. Setup awaits the base initialization, sets IsOnline and DoStatusUpdate to false,
 * then registers an activation handler that activates the model together with this view model when
 * the model is activatable. The factory methods hand back the instance only after that setup task
 * completes. Run state requests are forwarded to the model only when a transition is needed, while
 * time setting and meter updates complete without doing anything.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.ObviRa;
using BrireTo.SDK.LDViewModelsStd.Base;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.Utilities;
using BrireTo.SDK.LDViewModelsStd.ViewModels;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using System;
using System.Globalization;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using LDConstants = BrireTo.SDK.LorvaDex.Core.SlmConstants;

namespace BrireTo.SDK.LDViewModelsStd.ViewModels
{
    public class NewMeterViewModel
    : MeterViewModelBase,
    INewMeterViewModel
    ,IActivatableViewModel
    {
        #region Fields

        /// <summary>
        /// Started once by the constructor and shared by every await of Initialization, so setup
        /// runs a single time.
        /// </summary>
        private readonly Task _initialization;
        private CompositeDisposable? _disposables;
        private Int32 _activatedCount;
        private bool _isDisposed = false;

        #endregion Fields

        #region Factory
        /// <summary>
        /// Same as the three-argument overload with a null container.
        /// </summary>
        public static Task<INewMeterViewModel> FactoryCreateAsync(
            IMeterModel model,
            ICommonUtilities commonUtilities
        ) => FactoryCreateAsync(model, commonUtilities, null);

        public static Task<INewMeterViewModel> FactoryCreateAsync(
            IMeterModel model,
            ICommonUtilities commonUtilities,
            IDevicePanelViewModel container
        ){
            var meterViewModelBase = new NewMeterViewModel(
                model,
                commonUtilities,
                container
            );
            // The returned task completes with this instance only after Initialization finishes,
            // so callers never receive a view model whose setup is still running.
            return meterViewModelBase.FactoryInitializeAsync();
        }

        private async Task<INewMeterViewModel> FactoryInitializeAsync(){
            await Initialization;
            return this;
        }

        public override Task Initialization
        {
            get { return _initialization; }
        }

        private async Task InitializeAsync()
        {
            // Base setup must finish first so the offline and status values set below are not
            // overwritten by it.
            await base.Initialization;
            IsOnline = false;
            DoStatusUpdate = false;

            // OnActivated returns a completed task, so the async lambda adds no real waiting.
            this.WhenActivated(async (d) => await OnActivated(d));
        }

        #endregion Factory

        #region Constructor(s)

        public NewMeterViewModel (
            IMeterModel model,
            ICommonUtilities commonUtilities
        ) : this(model, commonUtilities, null) { }

        public NewMeterViewModel (
            IMeterModel model,
            ICommonUtilities commonUtilities,
            IDevicePanelViewModel container
        ) : base (model, commonUtilities, container)
        {
            _disposables        = new CompositeDisposable();
            // InitializeAsync runs synchronously up to its first incomplete await, so part of
            // setup may already have run when the constructor returns.
            _initialization     = InitializeAsync();
        }

        /// <summary>
        /// Ties the model's activation to this view model's activation scope, so disposing d on
        /// deactivation also deactivates the model. Exceptions are caught here and not rethrown.
        /// </summary>
        private Task OnActivated(CompositeDisposable d){
            try {
                if (Model is IActivatableReactiveObject a){
                    a.Activator.Activate().DisposeWith(d);
                }
                Disposable.Create(() =>
                { 
                }).DisposeWith(d);
            }
            catch (Exception x){
                var msg = x.Message;
            }
            return Task.CompletedTask;
        }


        #endregion

        #region Properties
        public bool HasNickName { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Completes at once without changing any value.
        /// </summary>
        public override Task SetTimeProperties(uint seconds, uint microseconds)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// secs and usecs are ignored: both strings are the current local time in the default
        /// status format with invariant culture.
        /// </summary>
        public override Task<Tuple<string, string>> GetPcMeterStatusDateTime(uint secs, uint usecs)
        {
            var pcDateTime = DateTime.Now.ToString(
                LDConstants.DefaultStatusDateTimeFormat,
                CultureInfo.InvariantCulture
            );
            var meterDateTime = DateTime.Now.ToString(
                LDConstants.DefaultStatusDateTimeFormat,
                CultureInfo.InvariantCulture
            );

            return Task.FromResult(new Tuple<string, string>(pcDateTime, meterDateTime));
        }

        public override async Task<JObject> SetRunState(Int32 runState)
        {
            // Stays an empty object when the response is null or not successful; a successful
            // response whose Json is not a JObject yields null.
            JObject result = new JObject();

            // The integer is cast without range checking; a value matching no case in
            // SetRunStateAsync returns the default success response.
            using var jsonResponse = await SetRunStateAsync((RunState)runState);
            if(jsonResponse?.Success == true){
                result = jsonResponse.Json as JObject;
            }

            return result;
        }

        public override async Task<JsonResponse> SetRunStateAsync(RunState state)
        {
            // Returned unchanged when no model call is needed, for example Running requested while
            // already Running.
            JsonResponse response               = new JsonResponse{ Success = true };
            RunState currentMeterState          = Model.MeterRunState;
            RunState requestedState             = state;

            switch(requestedState){
                case RunState.Running:
                    if(RunState.Running != currentMeterState){
                        response = await Model.RunAsync();
                    }
                    break;
                case RunState.Stopped:
                    if(RunState.Stopped != currentMeterState){
                        response = await Model.StopAsync();
                    }
                    break;
                case RunState.Paused:
                    // Pausing is only attempted from Running; from Stopped or Paused the default
                    // success is returned without a call.
                    if(RunState.Running == currentMeterState){
                        response = await Model.PauseAsync();
                    }
                    break;
            }

            return response;
        }


        /// <summary>
        /// Completes at once; no file is read and the token is not observed.
        /// </summary>
        public override Task UpdateMeterAsync(string filePath, UpdateFileType uft, CancellationToken token)
        {
            return Task.CompletedTask;
        }

        public override bool IsDisposed
        {
            get => _isDisposed;
            // Raises a change notification only when the value actually differs.
            set => this.RaiseAndSetIfChanged(ref _isDisposed, value);
        }

        protected override void Dispose(bool disposing)
        {
            try {
                // Guards against repeated disposal; the disposables are released only on explicit
                // disposal, and the finally block still runs the base disposal each time.
                if (!_isDisposed){
                    if (disposing){
                        _disposables?.Dispose();
                        _disposables = null;
                    }
                    IsDisposed = true;
                }
            }
            finally{
                base.Dispose(disposing);
            }
        }

        #endregion Methods

    }
}
