/*
 * Keeps a process-wide registry from string keys to objects, and lets XAML look those objects up
 * by key. Setting the attached Key property on an element registers it through Add. A
 * NamedSourceExtension whose Source names that key then returns the element from ProvideValue.
 * Entries are weak references, so the registry does not keep elements alive. A lookup returns null
 * if the key was never registered or its object has been collected, so the registering element
 * must get its Key before the consumer resolves.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Markup;

namespace BrireTo.SelmeVex.G4.Utilities
{
    public class NamedSourceExtension : MarkupExtension
    {
        public string Source { get; set; }

        public static string GetKey(DependencyObject obj)
        {
            return (string)obj.GetValue(KeyProperty);
        }

        public static void SetKey(DependencyObject obj, string value)
        {
            obj.SetValue(KeyProperty, value);
        }

        private static void NamedSourceKeyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            // Runs on every change of Key. The old key's entry is left in place.
            Add((string)args.NewValue, obj);
        }

        public static readonly DependencyProperty KeyProperty =
            DependencyProperty.RegisterAttached("Key", typeof(string), typeof(NamedSourceExtension),
                new PropertyMetadata(NamedSourceKeyChanged));

        private static Dictionary<string, WeakReference<object>> _sources = new Dictionary<string, WeakReference<object>>();

        /// <summary>
        /// An entry is replaced when its target has been collected or differs from target. When the
        /// same live target is already registered, Dictionary.Add throws on the duplicate key, and
        /// the empty catch keeps the existing entry.
        /// </summary>
        public static void Add(string key, object target)
        {
            if (_sources.TryGetValue(key, out var existing))
            {
                if (!existing.TryGetTarget(out var outTarget) || outTarget != target)
                {
                    _sources.Remove(key);
                }
            }

            try
            {
                _sources.Add(key, new WeakReference<object>(target));
            }
            catch
            {
            }
            
        }

        public NamedSourceExtension()
        { }

        public NamedSourceExtension(string source)
        {
            Source = source;
        }

        /// <summary>
        /// Runs once, when XAML resolves the extension, so a later registration under the same key
        /// does not update the value already provided.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            object retVal = null;
            if (_sources.TryGetValue(Source, out var weakRef) &&
                weakRef.TryGetTarget(out var target))
            {
                retVal = target;
            }

            return retVal;
        }
    }
}
