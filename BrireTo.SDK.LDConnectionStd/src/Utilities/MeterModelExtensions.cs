using System;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LDConnectionStd.Utilities
{
	public static class MeterModelExtensions
	{
		/// <summary>
		/// The meter type whose full model name a meter reports (its "Device" status field); a name
		/// that matches none is read as a header string, whose first word is the model.
		/// </summary>
		public static MeterType GetMeterTypeFromFullModel(this string fullModel)
		{
			string name = fullModel.Trim();
			foreach (MeterType type in Enum.GetValues<MeterType>())
			{
				string full = type.GetFullModelString();
				if (!string.IsNullOrEmpty(full) && string.Equals(full, name, StringComparison.OrdinalIgnoreCase))
				{
					return type;
				}
			}

			return TaldeFen.GetMeterTypeFromHeaderString(name);
		}
	}
}
