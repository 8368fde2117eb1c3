/*
 * Provides metric and display helpers for a record. It picks time-history headers from flag enums
 * through attributes and counts enabled time-history items. It chooses the headline metric by
 * device type, reading the X21 metric choice from persisted options. User fields and chart data
 * are stored in the meta-record, which is written at once when not on Windows. It also formats
 * numbers under a chosen culture and computes day, evening and night noise levels from the
 * DailyNoise accumulators, returning SlmConstants.InvalidVal when a result is not positive.
 */
using System.Globalization;
using System.Reflection;
using CommunityToolkit.Mvvm.DependencyInjection;
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Utilities;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LorvaDex.Legacy;

public partial class SpartanRecord : LDRecordBase<SpartanMetaRecord>, ISpartanRecord
{
	/// <summary>
	/// Stores and returns the list reference as given, with no copy and no null check.
	/// </summary>
	public IList<EditBandInfo> EditBandArray
	{
		get
		{
			return _editBandArray;
		}
		set
		{
			_editBandArray = value;
		}
	}

	/// <summary>
	/// Walks the enum's fields and, for each one that passes the filters, appends its localized
	/// display string to _thHeaders and records its edit-band flag and units under that same
	/// string. The order of headers follows the enum's field order.
	/// </summary>
	private void GetTimeHistHeaders<T>(T flags) where T : struct, Enum
	{
		var type = typeof(T);
		IncludeInLinearGraph attribute = type.GetCustomAttribute<IncludeInLinearGraph>();
		var includeClass = attribute?.Include ?? false;
		FieldInfo[] fields = type.GetFields();
		foreach (FieldInfo field in fields)
		{
			// A field-level IncludeInLinearGraph overrides the enum-level default. IsSpecialName
			// skips the enum's backing value__ field, which GetFields also returns.
			if (field.IsSpecialName || !(field.GetCustomAttribute<IncludeInLinearGraph>()?.Include ?? includeClass))
			{
				continue;
			}

			string displayString = field.GetLocalizedDisplayString();
			// HasFlag is true for a zero-valued member whatever flags holds, so such a member is
			// kept whenever it passes the attribute and display checks.
			if (string.IsNullOrEmpty(displayString) || !Enum.TryParse<T>(field.Name, out T metric) || !flags.HasFlag(metric))
			{
				continue;
			}

			_thHeaders.Add(displayString);
			_thEditBandAdjustable.Add(displayString, metric.GetIsIsEditBandAdjustable());
			var units = field.GetLocalizedUnits();
			if (!string.IsNullOrEmpty(units))
			{
				_thUnits.Add(displayString, units);
			}
		}
	}

	/// <summary>
	/// Counts enabled time-history channels. A MetricMetaMapping takes precedence; otherwise the
	/// set bits across the four 32-bit flag words are counted, or only the low 16 bits of the older
	/// TimeHistoryFlags. For example, TimeHistFlags1 = 0b1011 with the other words zero gives 3.
	/// </summary>
	public int NumThItems
	{
		get
		{
			var j = 0;

			if (MetricMetaMapping != null)
			{
				j = MetricMetaMapping.Count;
			}
			else if (MeasSettings.TimeHistFlags1 != 0)
			{
				for (var i = 0; i < sizeof(int) * 8; i++)
				{
					if (((int)MeasSettings.TimeHistFlags1 & (1 << i)) != 0)
					{
						j++;
					}
				}
				for (var i = 0; i < sizeof(int) * 8; i++)
				{
					if (((int)MeasSettings.TimeHistFlags2 & (1 << i)) != 0)
					{
						j++;
					}
				}
				for (var i = 0; i < sizeof(int) * 8; i++)
				{
					if (((int)MeasSettings.TimeHistFlags3 & (1 << i)) != 0)
					{
						j++;
					}
				}
				for (var i = 0; i < sizeof(int) * 8; i++)
				{
					if (((int)MeasSettings.TimeHistFlags4 & (1 << i)) != 0)
					{
						j++;
					}
				}
			}
			else
			{
				for (var i = 0; i < 16; i++)
				{
					if (((long)MeasSettings.TimeHistoryFlags & (1 << i)) > 0)
					{
						j++;
					}
				}
			}

			return j;
		}
	}

	/// <summary>
	/// Gives 0 when the file is no longer on disk.
	/// </summary>
	public override long FileSize // This returns the size of the *.ld file, if it still exists
	{
		get
		{
			if (File.Exists(FilePath))
			{
				FileInfo info = new FileInfo(FilePath);
				return (uint)info.Length;
			}

			return 0;
		}
	}

	/// <summary>
	/// Returns "Dose" or "LAeq" for a dosimeter, "dB (LAeq)"-style text for an X21, and an empty
	/// string for any other device type.
	/// </summary>
	public override string GetMetricType()
	{
		var metricType = string.Empty;

		switch (TaldeFen.GetDeviceTypeFromMeterType(MeterType))
		{
			case DeviceType.Dosimeter:
				metricType = MeasSettings.Dos1Mode == 0 ? "Dose" : "LAeq";
				break;
			case DeviceType.X21:
				metricType = "dB (" + GetDesiredMetricSetting() + ")";
				break;
		}

		return metricType;
	}

	public override float GetMetricValue()
	{
		var metric = 0f;

		// The result stays 0 when Model is null or empty, or when the device type is neither
		// dosimeter nor X21.
		if (!string.IsNullOrEmpty(Model))
		{
			switch (TaldeFen.GetDeviceTypeFromMeterType(MeterType))
			{
				case DeviceType.Dosimeter:
					metric = DoseCriteria[0].Mode == 0 ? GetDose() : GetDoseLeq();
					break;
				case DeviceType.X21:
					var desiredMetricSetting = GetDesiredMetricSetting();
					// Retrieve the Dictionary mapping measurement type lookup id ints to measurement setting strings to measurement retrieval functions
					// from the MetricLookup, using 0 as the key for X21 records
					if (MetricLookup.TryGetValue(0, out Dictionary<string, Func<ILDRecord, float>>? metricDict) &&
						// Ask the returned measurement type dictionary to retrieve the function that will return the desired measurement
						metricDict.TryGetValue(desiredMetricSetting, out Func<ILDRecord, float>? val))
					{
						// Call the approparite function and store the return value for returning
						metric = val.Invoke(this);
					}
					else
					{
						// For safety default to LAeq if for some reason the measurment type was not available in the mapping
						metric = LAeq;
					}
					break;
			}
		}

		return metric;
	}

	public override string GetDesiredMetricSetting()
	{
		var metricSetting = "LAeq"; // Retrieve the X21 metric last set on the phone

		// Falls back to "LAeq" when no IPersistenceManager is registered or when the key is
		// missing.
		if (Ioc.Default.TryGetInstance<IPersistenceManager>(out var pm))
		{
			metricSetting = pm.TryGet("Options/Metrics", "X21", out string? ms) ? ms : "LAeq";
		}

		return metricSetting;
	}

	/// <summary>
	/// No bounds check is made here, so entryNum must be a valid index into TimeHistory.
	/// </summary>
	public override long GetTimeHistoryTimestamp(int entryNum)
		=> TimeHistory[entryNum].Timestamp;

	#region User Information Methods
	/// <summary>
	/// Retrieves the meta-record user fields in an object
	/// </summary>
	/// <returns>A <see cref="JObject"/> containing the four meta-record user field </returns>
	public JObject GetUserFields()
		=> new()
		{
			[nameof(User)] = User ?? "",
			[nameof(JobDescription)] = JobDescription ?? "",
			[nameof(Location)] = Location ?? "",
			["Notes"] = GenInfoNote ?? "",
		};
	#endregion

	/// <summary>
	/// This method is an attempt to centralize chart data storage and retrieval
	/// Uses a common <see cref="ChartInfo"/> object to store the chart information in
	/// the Meta-Record chart area.
	/// Warning: There is nothing to prevent other developers from misusing the chart
	/// info contained here to save stuff they thought would be cool.
	/// Make sure to null the ChartData property when finished.
	/// This is also mostly done under the assumption that most charts
	/// will each be represented by one <see cref="ChartInfo"/> object
	/// </summary>
	/// <param name="chartInfo"></param>
	public override void UpdateChartInfo(JObject chartInfo)
	{
		// Only the first chart slot is used: it is created on the first call and has its ChartData
		// replaced afterwards. When not on Windows, the meta-record is saved immediately and the
		// modified flag is cleared; on Windows it is left set.
		MetaRec.IsModified = true;
		if (MetaRec.ChartBlock.Charts.Count == 0)
		{
			MetaRec.ChartBlock.Charts.Add(new ChartInfo(chartInfo));
		}
		else
		{
			MetaRec.ChartBlock.Charts[0].ChartData = chartInfo;
		}

		if (!OSHelpers.IsWindows() && MetaRec != null)
		{
			MetaRec.WriteToFile();
			MetaRec.IsModified = false;
		}
	}

	public override JObject GetChartInfo()
	{
		// Callers get an empty JObject rather than null when no chart is stored.
		JObject chartInfo = new JObject();

		if (MetaRec.ChartBlock.Charts.Count > 0)
		{
			chartInfo = MetaRec.ChartBlock.Charts[0].ChartData;
		}

		return chartInfo;
	}
	/// <summary>
	/// IsModified is sticky: it stays true once set. The notes comparison uses newNotes before
	/// HandleLineFeeds is applied.
	/// </summary>
	public void UpdateUserFields(string newUser, string newJobDesc, string newLoc, string newNotes)
	{
		// Only mark as modified and update if something is different
		MetaRec.IsModified = MetaRec.IsModified || User != newUser ||
		       JobDescription != newJobDesc || Location != newLoc || GenInfoNote != newNotes;
		User = newUser;
		JobDescription = newJobDesc;
		Location = newLoc;
		GenInfoNote = HandleLineFeeds(newNotes);

		if (!OSHelpers.IsWindows())
			MetaRec?.WriteToFile();
	}

	/// <summary>
	/// Values above a positive limit show as "&gt;limit", values below -99 show as "---", and the
	/// rest use F-format. For example, 1234.5 gives "&gt;999", -120 gives "---" and 65.43 gives
	/// "65.4". A limit of 0 or less disables the cap. The F-format follows the current culture.
	/// </summary>
	public virtual string FormatValue(double value, int precision = 1, int limit = 999)
	{
		var precisionString = $"F{precision}";

		if (limit > 0 && value > limit)
		{
			return $">{limit:F0}";
		}

		if (value < -99.0)
		{
			return "---";
		}

		return value.ToString(precisionString);
	}

	public virtual string FormatValueLocalized(double value, int precision = 1, int limit = 999, string locale = "en-US")
	{
		// GetCultureInfo throws CultureNotFoundException for an unknown locale name.
		var culture = CultureInfo.GetCultureInfo(locale);
		return FormatValueLocalized(value, culture, precision, limit);
	}

	public virtual string FormatValueLocalized(double value, CultureInfo culture, int precision = 1, int limit = 999)
	{
		// The thread's culture is switched so FormatValue's ToString picks up the separators. The
		// finally block restores it even if formatting throws.
		var previousCulture = CultureInfo.CurrentCulture;
		try
		{
			CultureInfo.CurrentCulture = culture;
			return FormatValue(value, precision, limit);
		}
		finally
		{
			CultureInfo.CurrentCulture = previousCulture;
		}
	}

	#region LD ver2 newly ported and refactored algorithms
	/// <summary>
	/// Gives an energy average over a day. Each period's mean accumulated value is weighted by that
	/// period's nominal length, with night multiplied by the linear penalty. The sum is divided by
	/// the nominal seconds of the periods that have data, scaled by _invertSampleRate and converted
	/// to dB.
	/// </summary>
	public float GetLdn()
	{
		float ldnValue = SlmConstants.InvalidVal;
		float ldnSec = SlmConstants.InvalidVal;
		var totalSeconds = 0f;
		var ldnNumerator = 0f;
		var nightPenaltyLinear = 0.0f;
		var nightTimeSeconds = 0;
		// Converts the dB penalty to a power ratio: a NightPenalty of 10 gives a factor of 10.
		nightPenaltyLinear = (float)Math.Pow(10, (MeasSettings.NightPenalty / 10f));
		// For example, DayTime 25200 and NightTime 79200 give SecondsPerDay − 54000 night seconds.
		// The next check adds a day back when the difference exceeds a day.
		nightTimeSeconds = SlmConstants.SecondsPerDay - (MeasSettings.NightTime - MeasSettings.DayTime);

		if (nightTimeSeconds < 0)
		{
			nightTimeSeconds += SlmConstants.SecondsPerDay;
		}

		if (DailyNoise.T_Ldn_Day != 0)
		{
			totalSeconds = SlmConstants.SecondsPerDay - nightTimeSeconds;
			ldnNumerator = (DailyNoise.Ldn_Day / DailyNoise.T_Ldn_Day) * totalSeconds;
		}

		if (DailyNoise.T_Ldn_Night != 0)
		{
			totalSeconds += nightTimeSeconds;
			ldnNumerator += nightPenaltyLinear * DailyNoise.Ldn_Night / DailyNoise.T_Ldn_Night * nightTimeSeconds;
		}
		// With no day or night data, this is 0/0, which is NaN. That fails the > 0 test, so
		// InvalidVal is returned.
		ldnSec = ldnNumerator * _invertSampleRate / totalSeconds;
		if (ldnSec > 0)
		{
			ldnValue = SlmConvert.ToDecibels(ldnSec, true);
		}

		return ldnValue;
	}

	/// <summary>
	/// Gives the unpenalized mean of the day accumulator in dB, or InvalidVal when no day time was
	/// accumulated.
	/// </summary>
	public float GetLdnDay()
	{
		float ldnValue = SlmConstants.InvalidVal;
		float ldnSec = SlmConstants.InvalidVal;

		if (DailyNoise.T_Ldn_Day > 0)
		{
			ldnSec = (DailyNoise.Ldn_Day * _invertSampleRate / DailyNoise.T_Ldn_Day);
			ldnValue = SlmConvert.ToDecibels(ldnSec, true);
		}

		return ldnValue;
	}

	public float GetLdnNight()
	{
		float ldnValue = SlmConstants.InvalidVal;
		float ldnSec = SlmConstants.InvalidVal;

		if (DailyNoise.T_Ldn_Night > 0)
		{
			ldnSec = (DailyNoise.Ldn_Night * _invertSampleRate / DailyNoise.T_Ldn_Night);
			ldnValue = SlmConvert.ToDecibels(ldnSec, true);
		}

		return ldnValue;
	}

	/// <summary>
	/// Works like GetLdn but with three periods. Evening runs from EveningTime to NightTime, so
	/// 68400 to 79200 gives 10800 seconds, and an EveningPenalty of 5 weighs evening by about 3.16.
	/// </summary>
	public float GetLden()
	{
		float ldenValue = SlmConstants.InvalidVal;
		float ldenSec = SlmConstants.InvalidVal;
		var exposureTimeSeconds = 0f;
		var ldenNumerator = 0f;
		var nightPenaltyLinear = 0.0f;
		var eveningPenaltyLinear = 0.0f;
		var nightTimeSeconds = 0;
		var eveningTimeSeconds = 0;

		nightPenaltyLinear = (float)Math.Pow(10, (MeasSettings.NightPenalty / 10f));
		eveningPenaltyLinear = (float)Math.Pow(10, (MeasSettings.EveningPenalty / 10f));
		nightTimeSeconds = (int)(SlmConstants.SecondsPerDay - (MeasSettings.NightTime - MeasSettings.DayTime));
		eveningTimeSeconds = MeasSettings.NightTime - MeasSettings.EveningTime;

		if (nightTimeSeconds < 0)
		{
			nightTimeSeconds += SlmConstants.SecondsPerDay;
		}

		if (eveningTimeSeconds < 0)
		{
			eveningTimeSeconds += SlmConstants.SecondsPerDay;
		}
		// Evening is dropped when night plus evening would exceed a day, so the day period never
		// gets negative seconds.
		if ((nightTimeSeconds + eveningTimeSeconds) > SlmConstants.SecondsPerDay)
		{
			eveningTimeSeconds = 0;
		}

		if (DailyNoise.T_Lden_Day != 0)
		{
			exposureTimeSeconds = SlmConstants.SecondsPerDay - (nightTimeSeconds + eveningTimeSeconds);
			ldenNumerator = (DailyNoise.Lden_Day / DailyNoise.T_Lden_Day) * exposureTimeSeconds;
		}
		if (DailyNoise.T_Lden_Eve != 0)
		{
			exposureTimeSeconds += eveningTimeSeconds;
			ldenNumerator += (eveningPenaltyLinear * DailyNoise.Lden_Eve / DailyNoise.T_Lden_Eve) * eveningTimeSeconds;
		}
		if (DailyNoise.T_Lden_Night != 0)
		{
			exposureTimeSeconds += nightTimeSeconds;
			ldenNumerator += (nightPenaltyLinear * DailyNoise.Lden_Night / DailyNoise.T_Lden_Night) * nightTimeSeconds;
		}
		// If all three period times are zero, the result is NaN and InvalidVal is returned.
		ldenSec = ldenNumerator * _invertSampleRate / exposureTimeSeconds;
		if (ldenSec > 0)
		{
			ldenValue = SlmConvert.ToDecibels(ldenSec, true);
		}

		return ldenValue;
	}

	public float GetLdenDay()
	{
		float ldenValue = SlmConstants.InvalidVal;
		float ldenSec = SlmConstants.InvalidVal;

		if (DailyNoise.T_Lden_Day > 0)
		{
			ldenSec = (DailyNoise.Lden_Day * _invertSampleRate / DailyNoise.T_Lden_Day);
			ldenValue = SlmConvert.ToDecibels(ldenSec, true);
		}

		return ldenValue;
	}

	/// <summary>
	/// Gives the evening mean in dB without the evening penalty, or InvalidVal when no evening time
	/// was accumulated.
	/// </summary>
	public float GetLdenEve()
	{
		float ldenValue = SlmConstants.InvalidVal;
		float ldenSec = SlmConstants.InvalidVal;

		if (DailyNoise.T_Lden_Eve > 0)
		{
			ldenSec = (DailyNoise.Lden_Eve * _invertSampleRate / DailyNoise.T_Lden_Eve);
			ldenValue = SlmConvert.ToDecibels(ldenSec, true);
		}
		return ldenValue;
	}

	/// <summary>
	/// Gives the night mean in dB without the night penalty, or InvalidVal when no night time was
	/// accumulated.
	/// </summary>
	public float GetLdenNight()
	{
		float ldenValue = SlmConstants.InvalidVal;
		float ldenSec = SlmConstants.InvalidVal;

		if (DailyNoise.T_Lden_Night > 0)
		{
			ldenSec = (DailyNoise.Lden_Night * _invertSampleRate / DailyNoise.T_Lden_Night);
			ldenValue = SlmConvert.ToDecibels(ldenSec, true);
		}

		return ldenValue;
	}

	/// <summary>
	/// Copies the six configured percentiles, rounded to one decimal place (10.04 becomes 10.0), so
	/// SpartanConstants.NumLn must be at least 6. An existing array is reused rather than replaced.
	/// </summary>
	public void SetLnPercentiles()
	{
		if (LnPercentiles == null)
		{
			LnPercentiles = new float[SpartanConstants.NumLn];
		}
		LnPercentiles[0] = (float)Math.Round(MeasSettings.LNPerc1, 1);
		LnPercentiles[1] = (float)Math.Round(MeasSettings.LNPerc2, 1);
		LnPercentiles[2] = (float)Math.Round(MeasSettings.LNPerc3, 1);
		LnPercentiles[3] = (float)Math.Round(MeasSettings.LNPerc4, 1);
		LnPercentiles[4] = (float)Math.Round(MeasSettings.LNPerc5, 1);
		LnPercentiles[5] = (float)Math.Round(MeasSettings.LNPerc6, 1);
	}
	#endregion
}
