using System;
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Attribute for Meter Properties that shouldn't be visible
    /// using certain modes of operation, or Users, etc.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Method)]
    public class DisplayableMetricAttribute : Attribute
    {
		/// <summary>
		/// Holds whichever mode enum array was given, or null for all modes.
		/// </summary>
		private System.Collections.IEnumerable modes;

		public DisplayableMetricAttribute(params OperatingMode[] modes)
		{
			this.modes = modes;
		}
		public DisplayableMetricAttribute(params InstrumentMode[] modes)
		{
			this.modes = modes;
		}

		public DisplayableMetricAttribute(params DoseMode_t[] modes)
		{
			this.modes = modes;
		}

		public DisplayableMetricAttribute()
		{
			this.modes = null;
		}

		/// <summary>
		/// Returns null when T does not match the enum type passed to the constructor, or when no
		/// modes were given.
		/// </summary>
		public System.Collections.Generic.IEnumerable<T> GetModes<T>()
		{
			return this.modes as System.Collections.Generic.IEnumerable<T>;
		}
    }
}
