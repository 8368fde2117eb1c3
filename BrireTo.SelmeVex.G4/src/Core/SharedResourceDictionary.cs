/*
 * Lets many XAML references to the same resource dictionary share one loaded instance. The first
 * instance given a Source URI loads it and registers itself in a static cache keyed by that URI.
 * Any later instance with an equal URI merges the cached instance instead of loading it again. In
 * design mode the cache is bypassed and the base Source is used directly.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;

namespace BrireTo.SelmeVex.G4.Core
{
    public class SharedResourceDictionary : ResourceDictionary
    {
        public static Dictionary<Uri, ResourceDictionary> _sharedDictionaries = new Dictionary<Uri, ResourceDictionary>();

        private static bool IsInDesignMode
        {
            get
            {
                DependencyPropertyDescriptor dpd = DependencyPropertyDescriptor.FromProperty(DesignerProperties.IsInDesignModeProperty, typeof(DependencyObject));
                return (bool)dpd.Metadata.DefaultValue;
            }
        }

        Uri _sourceUri;

        public new Uri Source
        {
            get
            {
                if (IsInDesignMode)
                    return base.Source;
                else
                    return _sourceUri;
            }
            set
            {
                if (IsInDesignMode)
                {
                    base.Source = value;
                }
                else
                {
                    // The getter returns this copy, so an instance that only merged the cached
                    // dictionary still reports its URI.
                    _sourceUri = new Uri(value.OriginalString, UriKind.RelativeOrAbsolute);
                    if (!_sharedDictionaries.ContainsKey(value))
                    {
                        base.Source = value;
                        _sharedDictionaries.Add(value, this);
                    }
                    else
                    {
                        this.MergedDictionaries.Add(_sharedDictionaries[value]);

                    }
                }

            }
        }
    }
}
