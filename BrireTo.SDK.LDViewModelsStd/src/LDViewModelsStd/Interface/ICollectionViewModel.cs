/*
 * A tab view model that holds child tabs, can be expanded and can hide inactive entries.
 */
using System;


using BrireTo.SDK.LorvaDex.Utilities;


namespace BrireTo.SDK.LDViewModelsStd.Interface
{
public interface ICollectionViewModel : ITabViewModel
    {
        bool IsExpanded { get; set; }
        BatchObservableCollection<ITabViewModel> Items { get; set; }
        bool HideInactive { get; set; }

        /// <summary>
        /// Dispose the returned object, ideally in a using block, so the suspension ends even when
        /// an exception is thrown.
        /// </summary>
        IDisposable SuspendNotify();
    }
}
