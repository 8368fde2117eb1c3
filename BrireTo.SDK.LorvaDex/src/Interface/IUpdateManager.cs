/*
 * Defines the update contracts. An update manager raises progress events and applies an update
 * file through either a meter model or a connection string, and a factory hands out one manager
 * per meter type. Consumers run updates with or without a supplied manager, optionally with a
 * cancellation token, and every update call returns a JsonResponse.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.SDK.LorvaDex.Interface;

public interface IUpdateManager : IDisposable
{
	event EventHandler<ProgressEventArgs> UpdateProgress;

	bool ShowDebug { get; set; }
	String ClassAndKey { get; set; }

	Task<JsonResponse> UpdateAsync(string fileName, UpdateFileType updateType, IMeterModel model);

	Task<JsonResponse> UpdateAsync(string fileName, UpdateFileType updateType, string connString);
}

public interface IUseUpdateManager
{
	event EventHandler<ProgressEventArgs> UpdateProgress;

	Task<JsonResponse> UpdateMeterAsync(string fileName, UpdateFileType updateType, IUpdateManager updater);
}
public interface IUpdateManagerFactory
{
	Task<IUpdateManager> GetUpdateManagerAsync(MeterType meterType);
}
public interface IUseUpdateMeter : IDisposable
{
	event EventHandler<ProgressEventArgs> UpdateProgress;
	Task<JsonResponse> UpdateMeterAsync(string fileName, UpdateFileType updateType);
	Task<JsonResponse> UpdateMeterAsync(string fileName, UpdateFileType updateType, CancellationToken token);
}
