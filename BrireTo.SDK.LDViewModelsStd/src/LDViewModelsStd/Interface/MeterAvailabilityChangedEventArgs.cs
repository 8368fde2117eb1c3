/*
 * Event data that pairs a meter view model with the ConnectionAggregationType describing its
 * availability change.
 */
using System;
using BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.SDK.LDViewModelsStd.Interface;

public class MeterAvailabilityChangedEventArgs : EventArgs
{
    public MeterAvailabilityChangedEventArgs(IMeterViewModel mvm, ConnectionAggregationType type)
    {
        MeterViewModel = mvm;
        Type = type;
    }

    public IMeterViewModel MeterViewModel { get; }
    public ConnectionAggregationType Type { get; }
}
