/*
 * Provides an update manager whose update calls complete at once and report success without
 * reading the file, type or connection arguments. The constructor starts initialization, which
 * only waits for the base class's initialization. FactoryCreateAsync hands back the instance once
 * that has finished. Dispose releases the owned disposables once and then defers to the base
 * class.
 */
using System;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LDUpdateManager.Base;
using BrireTo.SDK.LDUpdateManager.Interface;
using BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.SDK.LDUpdateManager.Managers
{
    public class UpdateHvm100 : UpdateManagerBase, IUpdateHvm100
    {
        #region Construction and Initialization

        private Task _initialization;
        public override Task Initialization => _initialization;

        /// <summary>
        /// Callers that use this instead of the constructor receive the object only after base
        /// initialization has completed.
        /// </summary>
        public static Task<IUpdateHvm100> FactoryCreateAsync()
        {
            var ret = new UpdateHvm100();
            return ret.FactoryInitializeAsync();
        }

        private async Task<IUpdateHvm100> FactoryInitializeAsync()
        {
            await Initialization;
            return this;
        }

        CompositeDisposable _disposables = null;

        private async Task InitializeAsync()
        {
            await base.Initialization;

            return;
        }

        public UpdateHvm100()
        {
            _disposables = new CompositeDisposable();            
            // Started in the constructor, so Initialization is never null once an instance exists.
            _initialization = InitializeAsync();
        }

        public override event EventHandler<ProgressEventArgs> UpdateProgress;
        #endregion


        public override Task<JsonResponse> UpdateAsync(string fileName, UpdateFileType uft, IMeterModel meter)
        {
            // The meter is not used; the call forwards with an empty connection string.
            return UpdateAsync(fileName, uft, "");
        }

        public override Task<JsonResponse> UpdateAsync(string fileName, UpdateFileType uft, string connString)
        {
            var ret = new JsonResponse();
            ret.Success = true;
            return Task.FromResult(ret);
        }
                
        private void OnUpdateProgress()
        {
            UpdateProgress?.Invoke(this, new ProgressEventArgs(null, 0, 0, 0));
        }

        private bool _isDisposed;
        /// <summary>
        /// The _isDisposed flag means the disposables are released at most once, but base.Dispose
        /// still runs on every call.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    _disposables?.Dispose();
                }

                _isDisposed = true;
            }

            base.Dispose(disposing);
        }
    }
}
