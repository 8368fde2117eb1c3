/*
 * Builds a meter model whose construction is asynchronous: the constructor starts initialization,
 * and the static factory awaits it before returning the instance. Initialization first waits for
 * the base model's own initialization, then registers activation handling. Status polling and JSON
 * property handling pass through to the base class. Disposal releases this model's disposables
 * once, then defers to the base.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.ObviRa.Interface;
using Newtonsoft.Json.Linq;
using ReactiveUI;

namespace BrireTo.SDK.ObviRa.Models
{
    public class Hvm100MeterModel : HvmMeterModelBase, IHvm100MeterModel
    {
        /// <summary>
        /// Started by the constructor and exposed through Initialization, so awaiting it covers
        /// both the base initialization and the activation registration.
        /// </summary>
        private readonly Task _initialization;
        private CompositeDisposable _disposables;
        private int _activatedCount;
        private bool isDisposed;

        /// <summary>
        /// The returned task completes only after Initialization does, so callers get a ready
        /// model, and an initialization exception surfaces when they await it.
        /// </summary>
        public static Task<Hvm100MeterModel> FactoryCreateAsync(ILDConnection conn)
        {
            var item = new Hvm100MeterModel(conn);
            return item.FactoryInitializeAsync();
        }

        private async Task<Hvm100MeterModel> FactoryInitializeAsync()
        {
            await Initialization;
            return this;
        }

        public override Task Initialization => _initialization;

        private async Task InitializeAsync()
        {
            await base.Initialization;

            // ReactiveUI runs this on each activation and disposes whatever is added to d when the
            // model is deactivated.
            this.WhenActivated(async (CompositeDisposable d) =>
            {
                await OnActivated(d);
            });
        }

        public Hvm100MeterModel(ILDConnection conn) : base(conn)
        {
            _disposables = new CompositeDisposable();
            _initialization = InitializeAsync();
        }

        private Task OnActivated(CompositeDisposable d)
        {
            var showDebug = ShowDebug;
            try
            {
                Disposable.Create(() => { }).DisposeWith(d);
            }
            catch (System.Exception ex)
            {
                var msg = ex.Message;
            }

            return Task.CompletedTask;
        }
        /// <summary>
        /// Passing CancellationToken.None means polling started through this overload cannot be
        /// cancelled by a token.
        /// </summary>
        public override Task StartStatusUpdate(int interval = 2000)
        {
            return StartStatusUpdate(interval, CancellationToken.None);
        }

        public override Task StartStatusUpdate(int interval, CancellationToken token)
        {
            return base.StartStatusUpdate(interval, token);
        }

        public override Task ExtractJsonProperty(KeyValuePair<string, JToken> pair)
        {
            var name = pair.Key.ToLower();
            base.ExtractJsonProperty(pair);
            return Task.CompletedTask;
        }

        protected override void Dispose(bool disposing)
        {
            // The flag keeps _disposables from being disposed twice, while base.Dispose is still
            // called on every call.
            if (!isDisposed)
            {
                if (disposing)
                {
                    _disposables?.Dispose();
                }

                isDisposed = true;
            }

            base.Dispose(disposing);
        }
    }
}
