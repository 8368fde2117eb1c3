/*
 * Attributes that attach metric metadata to enum members and other members: column position tied
 * to a file version, metric id, band count, data type, flag bank and a property name. Each value
 * is fixed in its constructor and, except for the bank and property name, exposed read-only.
 */
using System;
using Newtonsoft.Json;
using ReactiveUI;

namespace BrireTo.SDK.LorvaDex.Core
{
	/// <summary>
	/// AllowMultiple lets one member carry a different column for each FileVersion; version
	/// defaults to 0.
	/// </summary>
	[AttributeUsage(AttributeTargets.Enum | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
	public class ColumnOrderAttribute : Attribute
	{
		public readonly uint Column;
		public readonly uint FileVersion;

		public ColumnOrderAttribute(uint column, uint version = 0u)
		{
			Column = column;
			FileVersion = version;
		}
	}

	[AttributeUsage(AttributeTargets.Enum | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
	public class MetricIdAttribute : Attribute
	{
		public readonly MetricId MetricId;
		public MetricIdAttribute(MetricId metricId)
		{
			MetricId = metricId;
		}
	}

	/// <summary>
	/// AllowMultiple is set, so one member can carry several band counts.
	/// </summary>
	[AttributeUsage(AttributeTargets.Enum | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
	public class ObaSizeAttribute : Attribute
	{
		public readonly uint ObaSize;
		public ObaSizeAttribute(uint obaSize)
		{
			ObaSize = obaSize;
		}
	}

	[AttributeUsage(AttributeTargets.Enum | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
	public class DataTypeAttribute : Attribute
	{
		public readonly Type DataType;
		public DataTypeAttribute(Type dataType)
		{
			DataType = dataType;
		}
	}
	

	[AttributeUsage(AttributeTargets.Enum | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field)]
	public class TimeHistoryFlagsBank : Attribute
	{
		/// <summary>
		/// Defaults to 1 whether the attribute is built with no argument or read before the
		/// constructor sets it.
		/// </summary>
		public uint Bank = 1;
		public TimeHistoryFlagsBank(uint bank = 1)
		{
			Bank = bank;
		}
	}

	[AttributeUsage(AttributeTargets.Enum | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field)]
	public class TimeHistDataItem : Attribute
	{
		public string PropertyName = "";
		public TimeHistDataItem(string propertyName)
		{
			this.PropertyName = propertyName;
		}
	}
}
