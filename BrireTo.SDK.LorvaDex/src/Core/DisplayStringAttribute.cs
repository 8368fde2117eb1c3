/*
 * Attributes that attach display metadata to enum members and other code elements: a string-table
 * name with the part of a display-string group it supplies, scientific units, whether to include
 * the member in a linear graph, and whether it can be adjusted in edit bands. Each derived
 * display-string attribute only fixes the DisplayStringType it passes to the base constructor. A
 * reader can therefore collect every DisplayStringAttribute on a member and branch on Type.
 * HighestValue finds, by reflection, the largest enum value carrying a given attribute type, and
 * caches it.
 */
using System;
using System.Linq;
using System.Reflection;

namespace BrireTo.SDK.LorvaDex.Core
{
	/// <summary>
	/// Each closed generic pair (T, T2) gets its own static s_value, so the reflection runs at most
	/// once per pair after a value is found.
	/// </summary>
	public static class HighestValue<T, T2>
		where T : struct, Enum
		where T2 : Attribute
	{
		private static T? s_value;

		public static T Get()
		{
			s_value ??= FindHighest();

			return s_value ?? (T)(dynamic)0;
		}

		/// <summary>
		/// GetFields returns the enum's public static members plus the special-name instance field
		/// that holds the value, and the IsSpecialName test drops that field. Example: A = 1 [T2],
		/// B = 5 [T2], C = 9 gives 5.
		/// </summary>
		private static T FindHighest()
		{
			// Use reflection to get the enum values marked with the attribute.
			var bumpConfigFieldValues = typeof(T).GetFields()
				.Where(f => !f.IsSpecialName && f.GetCustomAttributes().Any(a => a is T2))
				.Select(f => f.GetValue(null)).Cast<T>().OrderBy(v => v).ToList();
			// No member carries T2: LastOrDefault returns default(T), the zero value.
			return bumpConfigFieldValues.LastOrDefault();
		}
	}

	/// <summary>
	/// AllowMultiple lets one member carry several display strings, one per Type.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Enum, AllowMultiple = true)]
	public class DisplayStringAttribute : Attribute
	{
		public DisplayStringType Type;
		public string Name = "";
		/// <summary>
		/// DisplayStringType to return. Name must equal the name of intended member from DisplayString.
		/// </summary>
		/// <param name="name">String table name.</param>
		/// <param name="type">Part of display string group to return.</param>
		public DisplayStringAttribute(string name = "",
			DisplayStringType type = DisplayStringType.DisplayString)
		{
			this.Name = name;
			this.Type = type;
		}
	}

	[AttributeUsage(AttributeTargets.Field)]
	public class DefaultValueStringAttribute : DisplayStringAttribute
	{
		public DefaultValueStringAttribute(string value = "") : base(value, DisplayStringType.Default)
		{
		}
	}

	[AttributeUsage(AttributeTargets.Field)]
	public class ShortDisplayStringAttribute : DisplayStringAttribute
	{
		public ShortDisplayStringAttribute(string value = "") : base(value, DisplayStringType.ShortDisplayString)
		{
		}
	}

	[AttributeUsage(AttributeTargets.Field)]
	public class LongDisplayStringAttribute : DisplayStringAttribute
	{
		public LongDisplayStringAttribute(string value = "") : base(value, DisplayStringType.LongDisplayString)
		{
		}
	}

	[AttributeUsage(AttributeTargets.Field)]
	public class ConnectionStringAttribute : DisplayStringAttribute
	{
		public ConnectionStringAttribute(string name = "") : base(name, DisplayStringType.ConnectionString)
		{
		}
	}

	[AttributeUsage(AttributeTargets.Enum|AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field)]
	public class DisplayUnitsAttribute : DisplayStringAttribute
	{
		public DisplayUnitsAttribute(string units = "") : base(units, DisplayStringType.ScientificUnits)
		{
		}
	}

	[AttributeUsage(AttributeTargets.Enum|AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field)]
	public class IncludeInLinearGraph : Attribute
	{
		/// <summary>
		/// Defaults to true, so a bare [IncludeInLinearGraph] means include.
		/// </summary>
		public bool Include = true;

		public IncludeInLinearGraph(bool include = true)
		{
			Include = include;
		}
	}

	[AttributeUsage(AttributeTargets.Enum | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field)]
	public class EditBandAdjustableAttribute : Attribute
	{
		public bool Adjustable = true;

		public EditBandAdjustableAttribute(bool adjustable = true)
		{
			Adjustable = adjustable;
		}
	}
}
