/*
 * Keeps a static, name-keyed registry of weak references to objects so XAML can look them up by
 * name. Setting the attached Key property on a bindable object registers it under that key, and
 * the markup extension returns the object registered under Source, or the first registered object
 * when Source is null. Lookups give null once the object has been collected or when no entry
 * exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace DrariTec.Utilities
{
    public class NamedSourceExtension : IMarkupExtension
    {
        /// <summary>
        /// Only a change of the value calls NamedSourceKeyChanged, so objects that never set Key
        /// are not registered.
        /// </summary>
        public static readonly BindableProperty KeyProperty = BindableProperty.CreateAttached("Key", typeof(string), typeof(NamedSourceExtension), "",
          propertyChanged: NamedSourceKeyChanged);
        public static string GetKey(BindableObject obj)
        {
            return (string)obj.GetValue(KeyProperty);
        }

        public static void SetKey(BindableObject obj, string value)
        {
            obj.SetValue(KeyProperty, value);
        }
        private static void NamedSourceKeyChanged(BindableObject obj, object oldValue, object newValue)
        {
            Add((string)newValue, obj);
        }
        /// <summary>
        /// Replaces an entry whose object was collected or differs from target; when the same live
        /// object is registered again, Add throws on the duplicate key and the empty catch keeps
        /// the existing entry.
        /// </summary>
        public static void Add(string key, object target)
        {
            WeakReference<object> prevTargetRef;
            if (_sources.TryGetValue(key, out prevTargetRef))
            {
                object prevTarget;
                if (!prevTargetRef.TryGetTarget(out prevTarget) || prevTarget != target)
                    _sources.Remove(key);
            }

            try
            {
                _sources.Add(key, new WeakReference<object>(target));
            }
            catch { }
        }
        /// <summary>
        /// Holds weak references, so registration alone does not keep an object alive; entries of
        /// collected objects stay until their key is reused.
        /// </summary>
        static Dictionary<string, WeakReference<object>> _sources = new Dictionary<string, WeakReference<object>>();

        public string Source { get; set; }

        public NamedSourceExtension() { }

        public NamedSourceExtension(string source)
        {
            this.Source = source;
        }

        /// <summary>
        /// The fallback looks only at the dictionary's first entry; if that object was collected,
        /// null is returned even when other entries are alive.
        /// </summary>
        public object ProvideValue(IServiceProvider serviceProvider)
        {
            object target = null;
            if (Source != null)
            {
                WeakReference<object> targetRef;
                object targ;
                if (_sources.TryGetValue(Source, out targetRef) && targetRef.TryGetTarget(out targ))
                {
                    target = targ;
                }
            }
            // if no object was provided but there is at least one entry.
            else if (_sources.Count > 0)
            {
                object targ;
                if (_sources.FirstOrDefault().Value.TryGetTarget(out targ))
                {
                    target = targ;
                }
            }
            return target;
        }
    }
}
