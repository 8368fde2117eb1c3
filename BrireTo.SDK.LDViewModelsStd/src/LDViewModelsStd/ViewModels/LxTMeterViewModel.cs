/*
 * Builds a ReactiveUI view model for an LxT meter. Construction starts asynchronous
 * initialization, and FactoryCreateAsync returns the instance only after that finishes.
 * Initialization waits for the base class, then resets the nickname and update state and registers
 * an activation handler. Each activation activates the model when it is activatable and recreates
 * both update commands, which are then disposed with that activation. Dispose clears this class's
 * own disposables once and always hands off to the base class.
 */
using System;
using Humanizer;
using Humanizer.Localisation;
using System.Reactive.Linq;
using System.Reactive;
using ReactiveUI;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using System.Reactive.Subjects;
using DynamicData;


using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.LDConnectionStd;
using BrireTo.SDK.LDViewModelsStd.Base;
using BrireTo.SDK.SyleTo;
namespace BrireTo.SDK.LDViewModelsStd.ViewModels;
public class LxTMeterViewModel : SlmMeterViewModelBase, ILxTMeterViewModel
{
	private readonly Task _initialization;
	private CompositeDisposable _disposables;

	private int _activatedCount = 0;

	ReactiveCommand<Unit, Unit> _updateFirmwareCommand;
	ReactiveCommand<Unit, Unit> _updateOptionsCommand;
	public static Task<ILxTMeterViewModel> FactoryCreateAsync(IMeterModel model, ICommonUtilities commonUtilities) => FactoryCreateAsync(model, commonUtilities, null);

	public static Task<ILxTMeterViewModel> FactoryCreateAsync(IMeterModel model, ICommonUtilities commonUtilities, IDevicePanelViewModel? container)
	{
		var vm = new LxTMeterViewModel(model, commonUtilities, container);
		// Resolves only after InitializeAsync completes, so an exception there surfaces to the
		// caller here.
		return vm.FactoryInitializeAsync();
	}
	private async Task<ILxTMeterViewModel> FactoryInitializeAsync()
	{
		await Initialization;
		return this;
	}
	public override Task Initialization => _initialization;

	private async Task InitializeAsync()
	{
		// ConfigureAwait(true) resumes on the captured context, so the property sets and the
		// WhenActivated registration below run there.
		await base.Initialization.ConfigureAwait(true);
		this.Nickname = string.Empty;
		ContextViewModel = this;

		IsUpdateInProgress = false;
		UpdateView = UpdateProgressView.Update;

		// Runs on every activation; because the lambda is async, WhenActivated does not wait for
		// OnActivated.
		this.WhenActivated(async (CompositeDisposable d) => await OnActivated(d));
	}
	public LxTMeterViewModel(IMeterModel model, ICommonUtilities commonUtilities) : this(model, commonUtilities, null) { }
	public LxTMeterViewModel(IMeterModel model, ICommonUtilities commonUtilities, IDevicePanelViewModel? container)
		: base(model, commonUtilities, container)
	{
		_disposables = [];
		// Runs after the base constructor, so base.Initialization already exists when
		// InitializeAsync awaits it.
		_initialization = InitializeAsync();
	}
	private Task OnActivated(CompositeDisposable d)
	{
		try
		{
			(Model as IActivatableReactiveObject)?.Activator.Activate();

			// Disposed with d on deactivation and rebuilt on the next activation; the raised
			// notifications let bindings pick up the new instances.
			_updateFirmwareCommand = ReactiveCommand.CreateFromObservable(() => OnFirmwareUpdate(), this.CanUpdateFirmware).DisposeWith(d);
			_updateOptionsCommand = ReactiveCommand.CreateFromObservable(() => OnOptionsUpdate(), this.CanUpdateOptions).DisposeWith(d);
			this.RaisePropertyChanged(nameof(UpdateFirmwareCommand));
			this.RaisePropertyChanged(nameof(UpdateOptionsCommand));
			Disposable.Create(() =>
			{
			}).DisposeWith(d);

		}
		catch (Exception eek) { var _ = eek.Message; }
		return Task.CompletedTask;
	}

	public ILxTMeterModel? MyModel => Model as ILxTMeterModel;

	/// <summary>
	/// Null until the first activation assigns it.
	/// </summary>
	public override ReactiveCommand<Unit, Unit> UpdateFirmwareCommand => _updateFirmwareCommand;

	public override ReactiveCommand<Unit, Unit> UpdateOptionsCommand => _updateOptionsCommand;

	public override string GetLatestFirmwareUpdateFilePath()
	{
		string pattern = $"LxT*.rom";
		string file = GetPathProgData.Firmware(pattern);
		return file;
	}

	private bool _isDisposed;
	public override bool IsDisposed
	{
		get => _isDisposed;
		set => this.RaiseAndSetIfChanged(ref this._isDisposed, value);
	}

	protected override void Dispose(bool disposing)
	{
		try
		{
			// Repeated calls skip this block, but the finally still calls base.Dispose every time.
			if (!_isDisposed)
			{
				if (disposing)
				{
					_disposables?.Dispose(); _disposables = null;
				}

				IsDisposed = true;
			}
		}
		finally
		{
			base.Dispose(disposing);
		}
	}
}
