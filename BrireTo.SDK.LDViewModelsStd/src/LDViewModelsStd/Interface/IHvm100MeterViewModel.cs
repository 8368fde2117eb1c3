/*
 * Declares the view-model contract for an Hvm100 meter tab by combining the shared meter, tab,
 * file, selection, browser, messaging, disposal, activation and update-dialog interfaces, and adds
 * typed access to the meter's model.
 */
using System;
using System.Reactive.Disposables;
using ReactiveUI;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.ObviRa.Interface;

namespace BrireTo.SDK.LDViewModelsStd.Interface
{
    public interface IHvm100MeterViewModel :
        IHvmMeterViewModel,
        IMeterViewModel,
        ITabViewModel,
        IAsyncInitialization,
        ITabInfoPanel,
        IHasFiles,
        ISupportMultiSelect,
        ISupportBrowser,
        IShowMessage,
        IDisposable,
        IActivatableViewModel,
        IUseUpdateMeterDialog
    {
        IHvm100MeterModel MyModel { get; }
    }
}
