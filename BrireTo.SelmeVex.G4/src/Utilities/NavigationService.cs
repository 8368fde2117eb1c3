/*
 * Keeps a map from page keys to page types for the MvvmLight navigation interface; CurrentPageKey
 * is a plain settable property.
 */
using System;
using System.Collections.Generic;
using GalaSoft.MvvmLight.Views;

namespace BrireTo.SelmeVex.G4.Utilities
{
    public class NavigationService : INavigationService
    {
        private readonly Dictionary<string, Type> _pagesByKey = new Dictionary<string, Type>();

        public string CurrentPageKey { get; set; }

        public void GoBack()
        {
        }

        /// <summary>
        /// Forwards with a null parameter.
        /// </summary>
        public void NavigateTo(string pageKey)
        {
            NavigateTo(pageKey, null);
        }

        public void NavigateTo(string pageKey, object parameter)
        {
        }

        /// <summary>
        /// Registering an existing key replaces its type rather than throwing, as Dictionary.Add
        /// would; the lock serializes concurrent callers.
        /// </summary>
        public void Configure(string pageKey, Type pageType)
        {
            lock (_pagesByKey)
            {
                if (_pagesByKey.ContainsKey(pageKey))
                {
                    _pagesByKey[pageKey] = pageType;
                }
                else
                {
                    _pagesByKey.Add(pageKey, pageType);
                }
            }
        }

        public void Initialize()
        {
        }


    }
}
