/*
 * Info-panel contract with start and stop commands, observable OnStartPanelUpdate and
 * OnStopPanelUpdate methods, and TransformMetric overloads that turn int, float or string metrics
 * into display strings for a tag. PanelSub is an Rx SerialDisposable, which disposes its previous
 * subscription whenever a new one is assigned.
 */
using BrireTo.SDK.ObviRa.Interface;
using ReactiveUI;
using System.Reactive;
using System.Reactive.Disposables;

namespace BrireTo.SDK.LDViewModelsStd.Interface;

public interface ISupportInfoPanel
{
    #region Properties

    ReactiveCommand<Unit, Unit> StartPanelUpdateCommand { get; }
    ReactiveCommand<Unit, Unit> StopPanelUpdateCommand { get; }

    SerialDisposable PanelSub { get; set; }

    #endregion Properties

    #region Methods

    string TransformMetric(string tag, int metric);

    string TransformMetric(string tag, float metric);

    string TransformMetric(string tag, string metric);

    IObservable<Unit> OnStartPanelUpdate();

    IObservable<Unit> OnStopPanelUpdate();

    #endregion Methods
}
