// Stand-in for Microsoft.Xaml.Behaviors.Wpf (not served by any registry here): Behavior<T>,
// TriggerAction<T>, TargetedTriggerAction<T> and Interaction.GetBehaviors, working as the package does
// (attach/detach with the associated object), with only the members the suite calls.
using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Media.Animation;

namespace Microsoft.Xaml.Behaviors
{
    public interface IAttachedObject
    {
        DependencyObject AssociatedObject { get; }
        void Attach(DependencyObject dependencyObject);
        void Detach();
    }

    public abstract class Behavior : Animatable, IAttachedObject
    {
        private readonly Type _associatedType;
        private DependencyObject _associatedObject;

        internal Behavior(Type associatedType) => _associatedType = associatedType;

        protected DependencyObject AssociatedObject => _associatedObject;
        DependencyObject IAttachedObject.AssociatedObject => _associatedObject;

        protected virtual void OnAttached() { }
        protected virtual void OnDetaching() { }

        public void Attach(DependencyObject dependencyObject)
        {
            if (dependencyObject == _associatedObject)
                return;
            if (_associatedObject != null)
                throw new InvalidOperationException("Behavior is already attached to another object.");
            if (dependencyObject != null && !_associatedType.IsInstanceOfType(dependencyObject))
                throw new InvalidOperationException($"Behavior type constraint violated: {_associatedType.Name} expected.");
            _associatedObject = dependencyObject;
            OnAttached();
        }

        public void Detach()
        {
            OnDetaching();
            _associatedObject = null;
        }

        protected override Freezable CreateInstanceCore() => (Freezable)Activator.CreateInstance(GetType());
    }

    public abstract class Behavior<T> : Behavior where T : DependencyObject
    {
        protected Behavior() : base(typeof(T)) { }
        protected new T AssociatedObject => (T)base.AssociatedObject;
    }

    public sealed class BehaviorCollection : FreezableCollection<Behavior>
    {
        private DependencyObject _owner;

        internal BehaviorCollection() => ((INotifyCollectionChanged)this).CollectionChanged += OnChanged;

        internal void Attach(DependencyObject owner)
        {
            _owner = owner;
            foreach (var behavior in this)
                behavior.Attach(owner);
        }

        /// <summary>
        /// Only the added and removed items of each change are handled here. A Clear raises Reset
        /// with no old items, so its behaviors stay attached, while the package detaches them. A
        /// behavior added twice also passes here, since Attach returns early for the same object,
        /// where the package throws.
        /// </summary>
        private void OnChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (_owner == null)
                return;
            if (e.OldItems != null)
                foreach (Behavior b in e.OldItems)
                    b.Detach();
            if (e.NewItems != null)
                foreach (Behavior b in e.NewItems)
                    b.Attach(_owner);
        }

        protected override Freezable CreateInstanceCore() => new BehaviorCollection();
    }

    public static class Interaction
    {
        private static readonly DependencyProperty BehaviorsProperty =
            DependencyProperty.RegisterAttached("ShadowBehaviors", typeof(BehaviorCollection), typeof(Interaction));

        public static BehaviorCollection GetBehaviors(DependencyObject obj)
        {
            var behaviors = (BehaviorCollection)obj.GetValue(BehaviorsProperty);
            if (behaviors == null)
            {
                behaviors = new BehaviorCollection();
                obj.SetValue(BehaviorsProperty, behaviors);
                behaviors.Attach(obj);
            }
            return behaviors;
        }
    }

    public abstract class TriggerAction : Animatable, IAttachedObject
    {
        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.Register(nameof(IsEnabled), typeof(bool), typeof(TriggerAction), new PropertyMetadata(true));

        private readonly Type _associatedType;
        private DependencyObject _associatedObject;

        internal TriggerAction(Type associatedType) => _associatedType = associatedType;

        public bool IsEnabled
        {
            get => (bool)GetValue(IsEnabledProperty);
            set => SetValue(IsEnabledProperty, value);
        }

        protected DependencyObject AssociatedObject => _associatedObject;
        DependencyObject IAttachedObject.AssociatedObject => _associatedObject;

        protected abstract void Invoke(object parameter);

        internal void CallInvoke(object parameter)
        {
            if (IsEnabled)
                Invoke(parameter);
        }

        protected virtual void OnAttached() { }
        protected virtual void OnDetaching() { }

        public void Attach(DependencyObject dependencyObject)
        {
            if (dependencyObject == _associatedObject)
                return;
            if (_associatedObject != null)
                throw new InvalidOperationException("TriggerAction is already attached to another object.");
            if (dependencyObject != null && !_associatedType.IsInstanceOfType(dependencyObject))
                throw new InvalidOperationException($"TriggerAction type constraint violated: {_associatedType.Name} expected.");
            _associatedObject = dependencyObject;
            OnAttached();
        }

        public void Detach()
        {
            OnDetaching();
            _associatedObject = null;
        }

        protected override Freezable CreateInstanceCore() => (Freezable)Activator.CreateInstance(GetType());
    }

    public abstract class TriggerAction<T> : TriggerAction where T : DependencyObject
    {
        protected TriggerAction() : base(typeof(T)) { }
        protected new T AssociatedObject => (T)base.AssociatedObject;
    }

    public abstract class TargetedTriggerAction<T> : TriggerAction<DependencyObject> where T : class
    {
        public static readonly DependencyProperty TargetObjectProperty =
            DependencyProperty.Register(nameof(TargetObject), typeof(object), typeof(TargetedTriggerAction<T>));

        /// <summary>The explicit target; when unset the action targets its associated object.</summary>
        public object TargetObject
        {
            get => GetValue(TargetObjectProperty);
            set => SetValue(TargetObjectProperty, value);
        }

        /// <summary>
        /// Target is TargetObject or else the associated object, cast with as, so an object that is
        /// not a T gives null; the package's TargetName lookup does not exist in this stub.
        /// </summary>
        protected T Target => (TargetObject ?? AssociatedObject) as T;
    }
}
