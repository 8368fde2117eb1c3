/*
 * Groups two Metrics_t values, InternalTemp first and ExternalVolts second.
 */
using Newtonsoft.Json;
using System;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    //// system metrics

    [Serializable]
    public struct SystemMetrics_t : LorvaDex.Interface.ISupportByteArrayConversion
    {
        public Metrics_t InternalTemp;
        public Metrics_t ExternalVolts;
    }
}
