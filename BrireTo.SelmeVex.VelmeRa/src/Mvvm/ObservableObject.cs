using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Linq.Expressions;
using System.Diagnostics;
using System.Collections.Generic;

namespace BrireTo.SelmeVex.VelmeRa.Mvvm
{
    /// <summary>
    /// Base for view models: setters go through Set, so PropertyChanged fires only when the stored
    /// value really changes.
    /// </summary>
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        // Properties

        protected PropertyChangedEventHandler PropertyChangedHandler => PropertyChanged;


        /// <summary>
        /// Read only by VerifyPropertyName. The setter is private, so it stays false unless a
        /// derived class overrides it.
        /// </summary>
        protected virtual bool ThrowOnInvalidPropertyName { get; private set; }


        // Public Methods

        /// <summary>
        /// Checks if a property value already matches the desired value.
        /// Sets the property value if not and raises the PropertyChanged event.
        /// </summary>
        /// <typeparam name="T">The type of the property that changed.</typeparam>
        /// <param name="oldValue">The current backing field value.</param>
        /// <param name="newValue">The new property value.</param>
        /// <param name="propertyName">The name of the property that changed.</param>
        /// <returns>True if the value was changed; otherwise, False.</returns>
        public bool Set<T>(ref T oldValue, T newValue, [CallerMemberName] string propertyName = null) => Set(propertyName, ref oldValue, newValue);

        /// <summary>
        /// The caller names the property as () =&gt; Prop, so renaming the property is checked by
        /// the compiler.
        /// </summary>
        public bool Set<T>(Expression<Func<T>> propertyNameExpression, ref T oldValue, T newValue) => Set(GetPropertyName(propertyNameExpression), ref oldValue, newValue);

        /// <summary>
        /// Uses the default equality comparer for T, so an equal value raises no event and returns
        /// false. The field is assigned before the event, so handlers read the new value.
        /// </summary>
        public virtual bool Set<T>(string propertyName, ref T oldValue, T newValue)
        {
            bool changed = false;

            if (!EqualityComparer<T>.Default.Equals(oldValue, newValue))
            {
                oldValue = newValue;
                RaisePropertyChanged(propertyName);
                changed = true;
            }

            return changed;
        }

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null) => RaisePropertyChanged(new PropertyChangedEventArgs(propertyName));

        protected void RaisePropertyChanged<T>(Expression<Func<T>> expression) => RaisePropertyChanged(GetPropertyName(expression));

        protected virtual void RaisePropertyChanged(PropertyChangedEventArgs args) => PropertyChanged?.Invoke(this, args);

        /// <summary>
        /// An empty property name tells WPF bindings that every property on this object may have
        /// changed.
        /// </summary>
        public void RaiseAllPropertiesChanged() => RaisePropertyChanged(new PropertyChangedEventArgs(string.Empty));

        protected void OnPropertyChanged<T>(Expression<Func<T>> action) => RaisePropertyChanged(GetPropertyName(action));

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null) => RaisePropertyChanged(new PropertyChangedEventArgs(propertyName));

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs args) => PropertyChanged?.Invoke(this, args);

        /// <summary>
        /// Accepts only a member access, optionally wrapped in a conversion. Any other body throws
        /// InvalidCastException.
        /// </summary>
        private static string GetPropertyName<T>(Expression<Func<T>> action)
        {
            string propertyName = string.Empty;
            if (action.Body is UnaryExpression)
                propertyName = ((MemberExpression)((UnaryExpression)action.Body).Operand).Member.Name;
            else
                propertyName = ((MemberExpression)action.Body).Member.Name;

            return propertyName;
        }

        /// <summary>
        /// Compiled away outside DEBUG builds. Null or empty names pass, since they mean all
        /// properties.
        /// </summary>
        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public void VerifyPropertyName(string propertyName)
        {
            // Verify that the property name matches a real,  
            // public, instance property on this object.
            if (string.IsNullOrEmpty(propertyName))
            {
                // Quietly return if the property name is null or empty.
                return;
            }
            if (TypeDescriptor.GetProperties(this)[propertyName] == null)
            {
                string msg = "Invalid property name: " + propertyName;

                if (ThrowOnInvalidPropertyName)
                {
                    throw new ArgumentException(msg);
                }
            }
        }
    }
}
