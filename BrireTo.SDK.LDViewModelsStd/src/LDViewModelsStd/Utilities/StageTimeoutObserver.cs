/*
 * Watches an observable sequence and, on each notification, compares the view model's UpdateStage
 * with the stage captured at construction. If the stage has advanced, StageTicker is set to zero;
 * otherwise StageTicker is decremented, and once it reaches zero or below an interruption message
 * is written to TimeoutResult. Errors store the exception text and zero the ticker, and completion
 * zeroes it.
 */
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LDViewModelsStd.Interface;
using System;

namespace BrireTo.SDK.LDViewModelsStd.Utilities
{
    public class StageTimeoutObserver<T> : IObserver<T>
    {
        private readonly IMeterViewModel _mvm;

        private readonly string _name;

        private BrireTo.SDK.LorvaDex.Core.UpdateProgressStage _current;

        public bool ShowDebug { get; }

        public string ClassAndKey { get; }

        public StageTimeoutObserver(IMeterViewModel mvm, string name = "")
        {
            _mvm = mvm;
            _name = name;
            _current = mvm.UpdateStage;
            ShowDebug = mvm.ShowDebug;
            ClassAndKey = mvm.ClassAndKey;
            // Clears any timeout message left from an earlier run, so a stale result is not
            // reported.
            _mvm.TimeoutResult = string.Empty;
        }

        public void OnNext(T value)
        {
            var valueChanged = _current < _mvm.UpdateStage;
            // With an unchanged stage and StageTicker at 3, the next three calls leave it at 2, 1
            // and then 0, and the third call sets TimeoutResult.
            _mvm.StageTicker = valueChanged ? 0 : --_mvm.StageTicker;
            if (!valueChanged && _mvm.StageTicker <= 0)
            {
                var result = $"Communication with the meter has been interrupted. Unable to determine update status.";
                _mvm.TimeoutResult = result;
            }
        }

        public void OnError(Exception ex)
        {
            var retVal = ex.ToFullExceptionString();
            _mvm.TimeoutResult = retVal ?? "";
            _mvm.StageTicker = 0;
        }

        public void OnCompleted()
        {
            _mvm.StageTicker = 0;
        }
    }
}
