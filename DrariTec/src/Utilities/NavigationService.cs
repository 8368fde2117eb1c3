/*
 * Maps string page keys to page types and pushes new pages onto a MAUI NavigationPage by key.
 * Configure fills the map, and Initialize(NavigationPage) must run before NavigateTo, GoBack or
 * CurrentPageKey, because they all use the stored page. NavigateTo picks a constructor by
 * reflection that matches the given arguments. A handler on the page's Popped event raises
 * PoppedToRoot whenever the page left on top is MainPage. Access to the map is serialised by
 * locking the dictionary itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using DrariTec.Views;
using Microsoft.Maui.Controls;

namespace DrariTec.Utilities
{
    public class NavigationService : INavigationService
    {
        /// <summary>
        /// Each key maps to one type, but the same type may be registered under several keys.
        /// </summary>
        private readonly Dictionary<string, Type> _pagesByKey = new Dictionary<string, Type>();
        private NavigationPage _navigation;

        public event EventHandler<NavigationEventArgs> PoppedToRoot;

        /// <summary>
        /// Reverse lookup by exact runtime type: returns the first key registered for that type, or
        /// null when there is no current page or its type is not registered; subclasses do not
        /// match.
        /// </summary>
        public string CurrentPageKey
        {
            get
            {
                lock (_pagesByKey)
                {
                    if (_navigation.CurrentPage == null)
                        return null;

                    var pageType = _navigation.CurrentPage.GetType();

                    return _pagesByKey.ContainsValue(pageType)
                        ? _pagesByKey.First(p => p.Value == pageType).Key
                        : null;
                }
            }
        }

        /// <summary>
        /// Pops the navigation stack of Application.Current.MainPage rather than _navigation; the
        /// task is not awaited.
        /// </summary>
        public void GoHome()
        {
            Application.Current.MainPage.Navigation.PopToRootAsync();
        }

        /// <summary>
        /// The task is not awaited, so the method returns before the pop finishes.
        /// </summary>
        public void GoBack()
        {
            _navigation.PopAsync();
        }

        public void NavigateTo(string pageKey, params object[] parameters)
        {
            lock (_pagesByKey)
            {
                if (!_pagesByKey.ContainsKey(pageKey))
                    throw new ArgumentException("No such page: " + pageKey + ". Did you forget to call NavigationService.Configure?", nameof(pageKey));

                var pageType = _pagesByKey[pageKey];
                ConstructorInfo constructor;

                // With null or no arguments, the declared parameterless constructor is used.
                if ((parameters?.Length ?? 0) == 0)
                {
                    constructor = pageType.GetTypeInfo().DeclaredConstructors
                        .FirstOrDefault(c => !c.GetParameters().Any());
                }
                else
                {
                    // Otherwise the first declared constructor is taken whose parameter count
                    // matches and whose parameter types each accept the argument's runtime type.
                    // For example, ("abc", 5) matches (string, int). A null argument never
                    // matches, because IsAssignableFrom(null) is false.
                    constructor = pageType.GetTypeInfo().DeclaredConstructors
                        .FirstOrDefault(c =>
                        {
                            var ctorParams = c.GetParameters();
                            return ctorParams.Length == parameters.Length
                                && ctorParams.Zip(parameters).All(p => p.First.ParameterType.IsAssignableFrom(p.Second?.GetType()));
                        });
                }

                // Thrown outside the try below, so the caller receives it.
                if (constructor == null)
                    throw new InvalidOperationException("No suitable constructor found for page " + pageKey);

                try
                {
                    // If the type is not a Page, `as` yields null, and that null is what gets
                    // pushed.
                    var page = constructor.Invoke(parameters) as Page;

                    // Tells a MeterPage it is about to be covered by a sub-page before the push
                    // happens.
                    if (_navigation.CurrentPage is MeterPage meterPage)
                        meterPage.PushingSubPage();

                    // Not awaited; only failures raised before the call returns land in the catch,
                    // which logs them and swallows them.
                    _navigation.PushAsync(page);
                }
                catch (Exception ex)
                {
                    LogFileStd.WriteLog($"{DateTime.Now}  NavigationService.cs; NavigateTo(); EXCEPTION: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Registering an existing key again replaces its type.
        /// </summary>
        public void Configure(string pageKey, Type pageType)
        {
            lock (_pagesByKey)
            {
                if (_pagesByKey.ContainsKey(pageKey))
                    _pagesByKey[pageKey] = pageType;
                else
                    _pagesByKey.Add(pageKey, pageType);
            }
        }

        /// <summary>
        /// Each call adds another Popped handler to the given page, and handlers on a previous page
        /// are left attached.
        /// </summary>
        public void Initialize(NavigationPage navigation)
        {
            _navigation = navigation;
            _navigation.Popped += _navigation_Popped;
        }

        /// <summary>
        /// Any exception here, for example from a null current page, is logged and does not reach
        /// the navigation stack.
        /// </summary>
        private void _navigation_Popped(object sender, NavigationEventArgs e)
        {
            try
            {
                Console.WriteLine("Navigation popped " + _navigation.CurrentPage.Title);

                if (_navigation.CurrentPage is DrariTec.Maui.MainPage)
                    PoppedToRoot?.Invoke(sender, e);
            }
            catch (Exception ex)
            {
                LogFileStd.WriteLog($"{DateTime.Now}  NavigationService.cs; _navigation_Popped(); EXCEPTION: {ex.Message}");
            }
        }

        /// <summary>
        /// Does nothing; navigation still needs the overload that takes a NavigationPage.
        /// </summary>
        public void Initialize()
        {
        }
    }
}
