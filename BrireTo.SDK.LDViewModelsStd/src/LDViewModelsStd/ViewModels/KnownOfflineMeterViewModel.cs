/*
 * Wraps the inherited meter view model with a KnownMeterEntry given at construction and exposes it
 * read-only.
 */
using ReactiveUI;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LDViewModelsStd.Interface;
using System.Reactive.Disposables;
namespace BrireTo.SDK.LDViewModelsStd.ViewModels;
public class KnownOfflineMeterViewModel :NewMeterViewModel
{
	public KnownOfflineMeterViewModel(IMeterModel model, ICommonUtilities commonUtilities, IDevicePanelViewModel? container, KnownMeterEntry entry) : base(model, commonUtilities, container)
	{
		// Stored as given, with no null check.
		Entry = entry;
	}
	public KnownMeterEntry Entry { get; }
}
