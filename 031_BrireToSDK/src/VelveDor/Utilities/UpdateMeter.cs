using System.Reactive;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MVVM;
using BrireTo.SDK.LDViewModelsStd.Interface;
using ReactiveUI;

namespace BrireTo.SDK.LDViewModelsStd.Utilities;

/// <summary>
/// Snapshot of a meter being updated, taking model and connection details from its view model.
/// </summary>
public class UpdateMeter : ReactiveObservableBase
{
	/// <summary>
	/// Callers await this so the snapshot fields are filled before use.
	/// </summary>
	public static Task<UpdateMeter> FactoryCreateAsync(IMeterViewModel mvm, UpdateType utype)
	{
		var result = new UpdateMeter(mvm, utype);
		return result.FactoryInitializeAsync();
	}

	private async Task<UpdateMeter> FactoryInitializeAsync()
	{
		await Initialization;
		return this;
	}

	private readonly Task _initialization;
	public virtual Task Initialization => _initialization;

	/// <summary>
	/// Runs synchronously from the constructor; any missing model or connection leaves these null,
	/// MeterType default and Port 0.
	/// </summary>
	private Task InitializeAsync()
	{
		ModelKey = UpdateViewModel?.Model?.ModelKey;
		MeterType = UpdateViewModel?.Model?.MeterType ?? default;
		SerialNumber = UpdateViewModel?.Model?.SerialNumber;
		Host = UpdateViewModel?.Model?.Connection?.Host;
		Port = UpdateViewModel?.Model?.Connection?.Port ?? 0;

		return Task.CompletedTask;
	}

	public UpdateMeter(IMeterViewModel mvm, UpdateType utype)
	{
		UpdateViewModel = mvm;
		UpdateType = utype;
		_initialization = InitializeAsync();
	}

	public IMeterViewModel? UpdateViewModel { get; set; }
	public UpdateProgressStage UpdateStage { get; set; }
	public UpdateKind UpdateKind { get; set; }
	public UpdateType UpdateType { get; set; }
	public string? ModelKey { get; set; }
	public MeterType MeterType { get; set; }
	public string? SerialNumber { get; set; }
	public string? Host { get; set; }
	public int Port { get; set; }
	public string? OldVersion { get; set; }
	public string? NewVersion { get; set; }


	private bool _isDisposed;
	public bool IsDisposed
	{
		get => _isDisposed;
		set => this.RaiseAndSetIfChanged(ref _isDisposed, value);
	}

	protected override void Dispose(bool disposing)
	{
		try
		{
			// Sets the flag once so subscribers see a single change notification; the base dispose
			// always runs.
			if (!_isDisposed)
			{
				IsDisposed = true;
			}
		}
		finally
		{
			base.Dispose(disposing);
		}
	}

}
