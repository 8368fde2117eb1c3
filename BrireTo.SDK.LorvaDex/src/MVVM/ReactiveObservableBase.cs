/*
 * Base view model that joins ReactiveUI property-change support and activation with a
 * CommunityToolkit messenger. Broadcast wraps an old and a new value in a PropertyChangedMessage
 * and sends it through the messenger. Cleanup unregisters all of this object's registrations from
 * that messenger. Dispose runs Cleanup once, while the finalizer only marks the object disposed.
 */
using System;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.Serialization;

using BrireTo.SDK.LorvaDex.Reactive;

using ReactiveUI;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using BrireTo.SDK.LorvaDex.Interface;


namespace BrireTo.SDK.LorvaDex.MVVM
{
    [DataContract]
    public abstract class ReactiveObservableBase : ReactiveObject, IActivatableReactiveObject, IDisposable
    {
        [IgnoreDataMember]
        private IMessenger _messengerInstance;
        private bool _isDisposed;
        [IgnoreDataMember]
        public ViewModelActivator Activator { get; }

        protected ReactiveObservableBase() :
            this(WeakReferenceMessenger.Default)
        {
            // Nothing more to do here beyond what is called above
        }


        protected ReactiveObservableBase(IMessenger messenger)
        {
            Activator = new ViewModelActivator();
            MessengerInstance = messenger;
        }

        [IgnoreDataMember]
        protected IMessenger MessengerInstance
        {
            // A null messenger, whether passed to a constructor or assigned through the setter, is
            // replaced by WeakReferenceMessenger.Default when the property is read.
            get { return _messengerInstance ?? WeakReferenceMessenger.Default; }
            set { _messengerInstance = value; }
        }



        public virtual void Cleanup() 
        {
            MessengerInstance?.UnregisterAll(this);
        }


        protected virtual void Broadcast<T>(T oldValue, T newValue, string propertyName)
        {
            PropertyChangedMessage<T> propertyChanged = new PropertyChangedMessage<T>(this, propertyName, oldValue, newValue);
            MessengerInstance?.Send(propertyChanged);
        }


        protected virtual void Dispose(bool disposing)
        {
            // The flag turns every Dispose call after the first into a no-op. The finalizer path
            // passes false and so skips Cleanup, leaving messenger unregistering to explicit
            // disposal.
            if(!_isDisposed)
            {
                if (disposing) { Cleanup(); }
                _isDisposed = true;
            }
        }


        ~ReactiveObservableBase()
        {
            Dispose(disposing: false);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
