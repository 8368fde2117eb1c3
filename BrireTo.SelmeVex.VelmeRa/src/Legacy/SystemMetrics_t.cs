/*
 * Two Metrics_t entries, InternalTemp and ExternalVolts.
 */
using System;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	[Serializable]
	public struct SystemMetrics_t
	{
		public Metrics_t InternalTemp;
		public Metrics_t ExternalVolts;
	}
}
