/*
 * Wraps a meter model in a ReactiveUI view model whose creation is asynchronous. The constructor
 * starts InitializeAsync, which waits for the base class initialization, clears Nickname and
 * registers an activation handler, and FactoryCreateAsync returns the instance only after that
 * task finishes. Each activation activates the model's own activator when the model is an
 * Hvm100MeterModel and rebuilds the firmware update command, tying both to that activation's
 * disposables. Firmware update and update-success evaluation complete at once without doing any
 * work.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.ObviRa.Models;
using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.LDViewModelsStd.Base;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.Utilities;
using Newtonsoft.Json.Linq;
using NodaTime.Extensions;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BrireTo.SDK.LDViewModelsStd.ViewModels
{
   public class Hvm100MeterViewModel : HvmMeterViewModelBase, IHvm100MeterViewModel
   {
      #region --- public Member Variables ---

      /// <summary>
      /// Passes a null container so both factory overloads share one creation path.
      /// </summary>
      public static Task<Hvm100MeterViewModel> FactoryCreateAsync(IMeterModel model, ICommonUtilities commonUtilities)
      {
         return FactoryCreateAsync(model, commonUtilities, null);
      }

      public static Task<Hvm100MeterViewModel> FactoryCreateAsync(IMeterModel model, ICommonUtilities commonUtilities, IDevicePanelViewModel container)
      {
         // Going through the factory, rather than the constructor alone, means callers receive the
         // instance only once Initialization has completed.
         var myself = new Hvm100MeterViewModel(model, commonUtilities, container);
         return myself.FactoryInitializeAsync();
      }

      private async Task<Hvm100MeterViewModel> FactoryInitializeAsync()
      {
         // A fault raised in InitializeAsync surfaces here, so the factory task fails instead of
         // returning a partly initialized instance.
         await Initialization;
         return this;
      }

      public override Task Initialization
      {
         get { return _initialization; }
      }


      private readonly Task _initialization;

      private async Task InitializeAsync()
      {
         // Waiting for the base class first ensures its setup is done before Nickname is set and
         // activation is wired.
         await base.Initialization;

         Nickname = $"";


         // The handler runs on every activation, not once, and whatever it ties to d is disposed
         // when the view deactivates.
         this.WhenActivated(async d =>
         {
            await OnActivated(d);
         });
      }

      #endregion

      #region --- Construction ---

      public Hvm100MeterViewModel(IMeterModel model, ICommonUtilities commonUtilities)
         : this(model, commonUtilities, null)
      {
      }

      public Hvm100MeterViewModel(IMeterModel model, ICommonUtilities commonUtilities, IDevicePanelViewModel container)
         : base(model, commonUtilities, container)
      {
         _disposables = new CompositeDisposable();

         // Assigned after _disposables exists, because InitializeAsync runs synchronously up to
         // its first incomplete await.
         _initialization = InitializeAsync();
      }


      private CompositeDisposable _disposables;


      private int _activatedCount;

      private Task OnActivated(CompositeDisposable d)
      {
         var debug = ShowDebug;

         try
         {
            if (Model is Hvm100MeterModel meter)
            {
               // DisposeWith(d) ends the model's activation when this view model deactivates.
               meter.Activator.Activate().DisposeWith(d);
            }

            // A new command is built on each activation because the previous one was disposed with
            // the earlier activation's d, and the property-changed notification lets bindings pick
            // up the new instance.
            this._updateFirmwareCommand = ReactiveCommand.CreateFromObservable(() => OnFirmwareUpdate(), canExecute: CanUpdateFirmware).DisposeWith(d);
            this.RaisePropertyChanged(nameof(UpdateFirmwareCommand));


            // Return this to track actions that happen after deactivation.
            Disposable.Create(() =>
            {
            })
            .DisposeWith(d);
         }
         catch (Exception ex)
         {
            var msg = ex.Message;
         }

         return Task.CompletedTask;
      }

      #endregion

      #region --- Properties ---

      /// <summary>
      /// Null when Model does not implement IHvm100MeterModel.
      /// </summary>
      public IHvm100MeterModel MyModel => Model as IHvm100MeterModel;

      // Commands 
      private ReactiveCommand<Unit, Unit> _updateFirmwareCommand;
      public override ReactiveCommand<Unit, Unit> UpdateFirmwareCommand => _updateFirmwareCommand;

      #endregion

      #region --- interface methods ---
      public override async Task ExtractJsonProperty(KeyValuePair<string, JToken> pair)
      {
         string key = pair.Key.ToLower();

         await base.ExtractJsonProperty(pair);
      }


      /// <summary>
      /// Completes immediately without reading the file or observing the token.
      /// </summary>
      public override Task UpdateMeterAsync(string filePath, UpdateFileType uft, CancellationToken token)
      {
         return Task.CompletedTask;
      }

      /// <summary>
      /// Reports success with an empty message whatever update is passed in.
      /// </summary>
      public override Task<(bool, string)> EvaluateUpdateSuccess(UpdateMeter updated)
      {
         return Task.FromResult((true, string.Empty));
      }
      #endregion


      #region IDisposable Support
      private bool isDisposed = false; // To detect redundant calls

      /// <summary>
      /// The isDisposed flag keeps _disposables from being disposed twice, while base.Dispose still
      /// runs on every call.
      /// </summary>
      protected override void Dispose(bool disposing)
      {
         if( !isDisposed )
         {
            if( disposing )
            {
               _disposables?.Dispose();
            }

            isDisposed = true;
         }

         base.Dispose(disposing);
      }
      #endregion
   }
}
