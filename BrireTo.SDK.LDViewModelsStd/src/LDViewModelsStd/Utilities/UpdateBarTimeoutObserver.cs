/*
 * Observer that acts as a stall watchdog for a meter's update progress bar. Each notification,
 * whatever its value, compares the view model's UpdateBar with the value seen last time. If
 * progress advanced or reached 100, the ticker is reset; otherwise it counts down. A ticker at or
 * below zero with no progress sets TimeoutResult. Errors and completion zero the ticker.
 */
using System;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LDViewModelsStd.Interface;

namespace BrireTo.SDK.LDViewModelsStd.Utilities;

public class UpdateBarTimeoutObserver<T> : IObserver<T>
{
	private readonly IMeterViewModel _mvm;
	private readonly string _name;
	private int _current;
	private readonly int _startingTicker;

	public bool ShowDebug { get; }
	public string ClassAndKey { get; }

	public UpdateBarTimeoutObserver(IMeterViewModel mvm, string name = "")
	{
		_mvm = mvm;
		_name = name;
		// Snapshot taken at construction; _startingTicker is the countdown restored on each
		// advance.
		_current = mvm.UpdateBar;
		_startingTicker = mvm.UpdateBarTicker;
		ShowDebug = mvm.ShowDebug;
		ClassAndKey = mvm.ClassAndKey;

		_mvm.TimeoutResult = string.Empty;
	}

	public void OnNext(T? value)
	{
		if (_mvm.UpdateBar == 0 && _current >= 97)
		{
			// If we end up with a UPDATEBAR command quickly, assure we at least set it to 100
			_mvm.UpdateBar = 100;
		}

		// Example: _current 40 and UpdateBar 40 is not progressing, so the ticker drops; from 1 it
		// reaches 0 and the timeout message is set. _current 100 counts as progressing and sets
		// the ticker to 0.
		var isProgressing = _current < _mvm.UpdateBar || !(_current < 100);
		_mvm.UpdateBarTicker = isProgressing ? (_current >= 100 ? 0 : _startingTicker) : --_mvm.UpdateBarTicker;
		if (!isProgressing && _mvm.UpdateBarTicker <= 0)
		{
			const string resultLocalized = "Communication with the meter has been interrupted. Unable to determine update status.";
			_mvm.TimeoutResult = resultLocalized;
		}
		_current = _mvm.UpdateBar;
	}

	public void OnError(Exception ex)
	{
		var eMessage = ex.ToFullExceptionString() ?? "";
		_mvm.TimeoutResult = eMessage;
		_mvm.UpdateBarTicker = 0;
	}

	public void OnCompleted()
	{
		_mvm.UpdateBarTicker = 0;
	}


}
