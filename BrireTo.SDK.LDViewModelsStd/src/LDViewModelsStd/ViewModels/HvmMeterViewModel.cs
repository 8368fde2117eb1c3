/*
 * Abstract meter view model that turns a status JSON object into view-model properties and maps
 * run-state requests onto the model's run, stop and pause calls. ParseJson looks for a nested
 * "status" or "Status" object, falling back to the root, then walks each property. It sends the
 * seconds timestamp, together with its microseconds partner, to SetTimeProperties, and hands every
 * other property except the microseconds key to ExtractJsonProperty. The constructor starts
 * InitializeAsync, which awaits the base class before clearing Nickname and registering an
 * activation handler.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.ObviRa.Models;
using BrireTo.SDK.LDViewModelsStd.Base;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.Utilities;
using Newtonsoft.Json.Linq;
using NodaTime.Extensions;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace BrireTo.SDK.LDViewModelsStd.ViewModels
{
   public abstract class HvmMeterViewModel : MeterViewModelBase, IHvmMeterViewModel
   {
      #region --- public Member Variables ---

      public override Task Initialization
      {
         get { return _initialization; }
      }


      private readonly Task _initialization;

      private async Task InitializeAsync()
      {
         // Waiting here ensures the base class setup finishes before Nickname is cleared and
         // activation is wired.
         await base.Initialization;

         Nickname = $"";


         // Runs on each activation; the only thing registered with d is an empty disposable.
         this.WhenActivated(async d =>
         {
            await OnActivated(d);
         });
      }

      #endregion

      #region --- Construction ---

      public HvmMeterViewModel(IMeterModel model)
         : this(model, null)
      {
      }

      public HvmMeterViewModel(IMeterModel model, IDeviceContainer container)
         : base(model, container)
      {
         _disposables = new CompositeDisposable();

         // Assigned after _disposables is created, because InitializeAsync runs synchronously up
         // to its first incomplete await.
         _initialization = InitializeAsync();
      }


      private CompositeDisposable _disposables;


      private int _activatedCount;

      private Task OnActivated(CompositeDisposable d)
      {
         var debug = ShowDebug;

         try
         {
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



      #region --- interface methods ---

      /// <summary>
      /// A null json does nothing. For example, {"status":{"tv_sec":100,"tv_usec":5,"x":1}} sets
      /// the time from 100 and 5, skips tv_usec, and passes x to ExtractJsonProperty.
      /// </summary>
      public override async Task ParseJson(JObject json)
      {
         if (json != null)
         {

            // Re-parsing the serialized text yields a separate JObject, so the walk below reads a
            // copy rather than the caller's object.
            var statusNode = JObject.Parse(json.ToString());
            // If neither key exists, the root itself is treated as the status; if "status" holds
            // something other than an object, the loop below is skipped.
            var statusToken = statusNode?["status"] ?? statusNode?["Status"] ?? statusNode;

            if (statusToken is JObject status)
            {
               var props = status.GetEnumerator();

               while (props.MoveNext())
               {
                  var pair = props.Current;
                  // Lower-casing lets tvSec, TV_SEC and tv_sec all match the checks below.
                  string key = pair.Key.ToLower();

                  // Special cases we need to handle
                  if (key == "tvsec" ||
                     key == "tv_sec")                    // time of PC
                  {
                     uint seconds = (uint)pair.Value;

                     // I've made the decision to carry the two times around in this component
                     // since the status comes from the PC, but it has no idea when the response
                     // will reach the front end UI.
                     var usecs = status.GetValue("tvUsec", StringComparison.OrdinalIgnoreCase) ?? status.GetValue("tv_usec", StringComparison.OrdinalIgnoreCase);
                     // The microseconds are fetched directly from the status object, so key order
                     // in the JSON does not matter, and a missing value becomes 0.
                     await SetTimeProperties(seconds, usecs != null ? unchecked((uint)usecs) : 0u);
                  }
                  else if (key == "tvusec" ||
                           key == "tv_usec")
                  {

                  }
                  else
                  {
                     await ExtractJsonProperty(pair);
                  }
               }
            }
         }
      }

      /// <summary>
      /// MeterEpoch keeps the raw seconds, while the two formatted strings come from
      /// GetPcMeterStatusDateTime.
      /// </summary>
      private async Task SetTimeProperties(uint seconds, uint microseconds)
      {
         // FORMAT THE METER TIME USING THE DEVICE TIME ZONE
         (string pcStatusDateTime, string meterStatusDateTime) = await GetPcMeterStatusDateTime(seconds, microseconds);

            FormattedPcTime = pcStatusDateTime;
            FormattedMeterTime = meterStatusDateTime;
            MeterEpoch = seconds;
      }

      public override async Task ExtractJsonProperty(KeyValuePair<string, JToken> pair)
      {
         string key = pair.Key.ToLower();

         await base.ExtractJsonProperty(pair);
      }

      /// <summary>
      /// The default returns two empty strings, so both formatted times stay blank unless a
      /// subclass overrides this.
      /// </summary>
      public override Task<Tuple<string, string>> GetPcMeterStatusDateTime(uint secs, uint usecs)
      {
         return Task.FromResult(new Tuple<string, string>(string.Empty, string.Empty));
      }


      public override async Task<JObject> SetRunState(int runState)
      {
         // Casts the integer to RunState and returns only the Json part of the resulting response.
         var state = (RunState)runState;

         var response = await SetRunStateAsync(state);

         return response.Json;
      }
      public override async Task<JsonResponse> SetRunStateAsync(RunState state)
      {
         // Starts as a successful response, so requests that need no model call still report
         // success.
         var response = new JsonResponse() { Success = true };

         // Handle the cases depending on the state of the meter and the command
         var curState = Model.MeterRunState;

         switch (state)
         {
            case RunState.Running:
               // For example, requesting Running while already Running returns the default success
               // response without calling RunAsync.
               if (RunState.Running != curState)
               {
                  response = await Model.RunAsync();
               }

               break;

            case RunState.Stopped:
               if (RunState.Stopped != curState)
               {
                  response = await Model.StopAsync();
               }

               break;

            case RunState.Paused:
               // A pause is forwarded only from Running; from any other state nothing is sent and
               // success is reported.
               if (RunState.Running == curState)
               {
                  response = await Model.PauseAsync();
               }

               break;
         }
         // Any state not handled by the switch also returns the default success response.
         return response;
      }
      #endregion


      #region IDisposable Support
      private bool isDisposed = false; // To detect redundant calls

      protected override void Dispose(bool disposing)
      {
         // The flag stops _disposables from being disposed twice, yet base.Dispose is called on
         // every call.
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
