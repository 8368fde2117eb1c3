 using BrireTo.SDK.LDConnectionStd.Utilities;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDViewModelsStd;
using System.Reactive.Subjects;
using BrireTo.SDK.LDConnectionStd;
using CommunityToolkit.Mvvm.DependencyInjection;
using BrireTo.SDK.LorvaDex.Interface;
using Microsoft.Maui.Controls;
using ReactiveUI;

namespace DrariTec.ViewModels {
    /// <summary>
    /// Extends IDisposable, so whoever creates it must dispose it.
    /// </summary>
    public interface IDevicePanelViewModelMobile : IDevicePanelViewModel, System.IDisposable
    {
        BatchObservableCollection<ITabViewModel> FlatTabHeaderList { get; }
        INavigationService NavigationService { get; set;}
        /// <summary>
        /// Refreshes the meter lists between the two positions given.
        /// </summary>
        void UpdateMetersLists(int startPosition, int endPosition);
        void HideMeter(int index);
        /// <summary>
        /// Lists a meter the app cannot drive; returns its id, or null when it is listed already.
        /// </summary>
        System.Threading.Tasks.Task<int?> AddUnsupportedDevice(ILDConnection conn);


    }
}
