/*
 * Describes one meter update: which meter it concerns, its update type and versions, and its
 * outcome. It can be built from a meter view model, from a model plus a DefaultUpdateTask, or
 * empty as a result-only value. The identifying fields are copied synchronously by
 * InitializeAsync, so Initialization is already complete when a constructor returns.
 * BackgroundUpdateAsync performs the upload through the model and reports every stage through
 * ProgressChanged.
 */
using System;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MVVM;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDViewModelsStd.Interface;
using ReactiveUI;

namespace BrireTo.SDK.LDViewModelsStd.Utilities;

public class UpdateMeter : ReactiveObservableBase
{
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

	private Task InitializeAsync()
	{
		// The view model's Model takes precedence over the model passed to the task constructor;
		// with neither, the fields stay null or default and Port is 0.
		var model = UpdateViewModel?.Model ?? _model;
		ModelKey = model?.ModelKey;
		MeterType = model?.MeterType ?? default;
		SerialNumber = model?.SerialNumber;
		Host = model?.Connection?.Host;
		Port = model?.Connection?.Port ?? 0;

		return Task.CompletedTask;
	}

	public UpdateMeter(IMeterViewModel mvm, UpdateType utype)
	{
		UpdateViewModel = mvm;
		UpdateType = utype;
		_initialization = InitializeAsync();
	}

	/// <summary>
	/// A result-only snapshot (no meter behind it), e.g. for an update that returned nothing.
	/// </summary>
	public UpdateMeter()
	{
		_initialization = Task.CompletedTask;
	}

	/// <summary>
	/// A meter about to run one update step; BackgroundUpdateAsync runs it.
	/// </summary>
	public UpdateMeter(IMeterModel model, DefaultUpdateTask task)
	{
		_model = model;
		UpdateTask = task;
		// The update type is derived from the task's file type rather than passed in.
		UpdateType = FileTypes.GetUpdateType(task.FileType);
		_initialization = InitializeAsync();
	}

	private readonly IMeterModel? _model;
	public DefaultUpdateTask? UpdateTask { get; }
	public bool Success { get; set; }
	public string? Message { get; set; }
	public UpdateUiResult UpdateUiResult { get; set; }

	public event EventHandler<UpdateProgressChangedEventArgs>? ProgressChanged;

	private void Report(UpdateStatus status, string? result, UpdateResultType type = UpdateResultType.None)
		=> ProgressChanged?.Invoke(this, new UpdateProgressChangedEventArgs(new UpdateProgress { UpdateStatus = status, UpdateResult = result, UpdateResultType = type }));

	/// <summary>
	/// Sends the task's file through the model's upload: reports Begin, each uploaded block as
	/// SubTransferFile, then SubSuccessTransferFile and Success; a failed upload first reports its
	/// error, and ends with Fail. Success, Message and UpdateUiResult hold the outcome.
	/// </summary>
	public async Task BackgroundUpdateAsync(CancellationToken token)
	{
		Report(UpdateStatus.Begin, SerialNumber);
		// Without an IUseUpdateMeter model or a task, nothing is uploaded and Success keeps its
		// current value, false by default, so the failure reports follow.
		if (_model is IUseUpdateMeter updater && UpdateTask != null)
		{
			// Kept in a local so the same delegate can be detached in finally, even if the upload
			// throws.
			EventHandler<ProgressEventArgs> onProgress = (s, e) => Report(UpdateStatus.SubTransferFile, e.Message);
			updater.UpdateProgress += onProgress;
			try
			{
				// After this await, the remaining Report calls may run on a thread-pool thread, so
				// handlers must not assume the caller's context.
				var result = await updater.UpdateMeterAsync(UpdateTask.FilePath, UpdateTask.FileType, token).ConfigureAwait(false);
				// A null result is treated as failure with no message.
				Success = result?.Success ?? false;
				Message = result?.ErrorMsg;
			}
			finally
			{
				updater.UpdateProgress -= onProgress;
			}
		}
		// If UpdateMeterAsync throws, execution never reaches here and no final status is
		// reported.
		UpdateUiResult = Success ? UpdateUiResult.Success : UpdateUiResult.Fail;
		if (!Success)
		{
			// Failure order is: error on SubTransferFile, then SubSuccessTransferFile, then Fail.
			Message ??= Resources.GIDS_firmwareUpdateFailed;
			Report(UpdateStatus.SubTransferFile, Message, UpdateResultType.Error);
		}
		Report(UpdateStatus.SubSuccessTransferFile, Message);
		Report(Success ? UpdateStatus.Success : UpdateStatus.Fail, Message, Success ? UpdateResultType.None : UpdateResultType.Error);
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
		// Raises a property-change notification only when the value actually changes.
		set => this.RaiseAndSetIfChanged(ref _isDisposed, value);
	}

	protected override void Dispose(bool disposing)
	{
		try
		{
			// The flag is set only once, while base.Dispose still runs on every call through
			// finally.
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
