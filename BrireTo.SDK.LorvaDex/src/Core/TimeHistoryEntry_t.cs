/*
 * Decodes single time-history records from an instrument's binary data into TimeHistoryEntry_t
 * objects. It also builds the ordered X21MetricMeta list that says which metrics a record holds.
 * MapMetricData walks enum flag banks bit by bit, creates one meta per enabled flag from that
 * flag's attributes, sorts the list, expands multi-column items and renumbers the columns. The
 * Deserialize_v* methods read the flag word to spot stop and pause records, size the read buffer
 * to match, and hand it to a constructor. That constructor decodes each metric as a signed 16-bit
 * value divided by 100. The constructors write MetricListIndex back into the shared meta objects,
 * so the meta list always points into the lists of the most recently parsed entry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.MimeMex.Properties;

namespace BrireTo.SDK.LorvaDex.Core
{
	[Serializable]
	public class TimeHistoryEntry_t
	{
		/// <summary>
		/// Bytes per record read by Deserialize_v1, and the normal record size that Deserialize_v2
		/// passes on.
		/// </summary>
		private const int TIME_HISTORY_ENTRY_SIZE = 18;
		/// <summary>
		/// Deserialize_v3 reads this many bytes for a stop or pause record, which holds the flags
		/// and a 4-byte end time at offset 2; Deserialize_v4 reads half of it after the flags.
		/// </summary>
		private const int STOP_RECORD_SIZE = 8;
		public uint Timestamp { get; set; }
		/// <summary>
		/// Seconds times 1000, computed in ulong: 1,700,000,000 s × 1000 is 1.7e12, far beyond the
		/// uint range.
		/// </summary>
		public ulong TimestampMs { get; set; }
		public uint? Tms { get; set; } = 0;
		public TimeHistoryFlags Flags { get; set; }

		/// <summary>
		/// Metric values in meta-list order; a metric meta's MetricListIndex is its position here.
		/// </summary>
		public List<float> X21MetricsList = new List<float>();
		/// <summary>
		/// Only the BLE constructor fills this: the formatted time first, then power source,
		/// overload mark and invalid mark. A special meta's MetricListIndex is its position here.
		/// </summary>
		public ListWithDefault<string> X21SpecialList = new ListWithDefault<string>("");

		//metrics (based on metrics measurements)
		public float Laeq, Lceq;
		public float LasMax, LafMax, Lcpk, Lzpk, Twa3, Twa5;
		public float LasMin, LafMin, LaiMin, LaiMax, Lapk, LcsMin, LcsMax, LcfMin, LcfMax, LciMin, LciMax,
			Lzeq;

		public float IntTemp, GaugeTemp, BattVolt, BattPerc, PowerSource, AvgCurrent, EstimatedTime;

		public float LzsMin, LzsMax, LzfMin, LzfMax, LziMin, LziMax, ExternalVolts;
		/// <summary>
		/// SetThMetricValue fills these band arrays in order, using a counter that wraps back to 0.
		/// </summary>
		public float[] Oba11 = new float[12];
		public float[] Oba13 = new float[36];
		public float[] ObaOctaveMin = new float[12];
		public float[] ObaOctaveMax = new float[12];
		public float[] ObaThirdMin = new float[36];
		public float[] ObaThirdMax = new float[36];

		public bool exclude;
		public float offset;

		/// <summary>
		/// Used by Deserialize_v1. The flags sit at offset 0, and BuildVer3TimeHistory reads them
		/// again at the same index, so Flags is the same either way.
		/// </summary>
		public TimeHistoryEntry_t(uint recTimestamp, byte[] data, IList<X21MetricMeta> metaList)
		{
			var index = 0;
			Timestamp = recTimestamp;
			TimestampMs = (ulong)recTimestamp * 1000;
			Flags = (TimeHistoryFlags)BitConverter.ToUInt16(data, index);

			BuildVer3TimeHistory(recTimestamp, data, metaList, Flags.HasFlag(TimeHistoryFlags.STOP), index);

			exclude = false;
			offset = 0;
		}

		public TimeHistoryEntry_t()
		{

		}

		// This is here for the case where the entry was read from a
		// X21 instrument.
		public TimeHistoryEntry_t(uint recTimestamp, byte[] data, bool isStop, IList<X21MetricMeta> metaList, int index = 0)
		{
			// TimestampMs is set from the record timestamp; BuildVer3TimeHistory then sets
			// Timestamp and Flags, and for a stop record Timestamp can become the stored end time.
			TimestampMs = (ulong)recTimestamp * 1000;
			BuildVer3TimeHistory(recTimestamp, data, metaList, isStop, index);
		}

		//read time history sample from BLE serial device
		public TimeHistoryEntry_t(uint recTimestamp, byte[] data, IList<X21MetricMeta> metaList, TimeHistoryFlags thFlags,
			bool isStopOrPause, uint fileVersion, bool tmsEnabled = false, uint tmsVal = 0, int index = 2)
		{
			// Flags come from the caller instead of from data. index skips the leading flag bytes:
			// 2 by default, and Deserialize_v4 passes the flag width.
			Flags = thFlags;
			Timestamp = recTimestamp;
			Tms = tmsVal;
			// Example: Timestamp 100 and tmsVal 250 give 100250.
			TimestampMs = (ulong)Timestamp * 1000 + tmsVal;

			// The time string fills slot 0 of X21SpecialList, so the special metas added below get
			// indices from 1.
			var date = SlmConstants.Epoch.AddSeconds(recTimestamp);
			var formattedTime = date.ToString("yyyy-MM-dd  HH:mm:ss");
			X21SpecialList.Add(formattedTime);

			// TMS
			if (tmsEnabled && fileVersion > 3)
			{
				var metricMeta = metaList.FirstOrDefault(m => m.Id == MetricId.Tms);
				if (metricMeta != null)
				{
					metricMeta.MetricListIndex = X21MetricsList.Count;
					X21MetricsList.Add(tmsVal);
				}
			}

			// Stop and pause records carry no metric data, so the entry keeps only the time string
			// and, if present, TMS.
			if (!isStopOrPause)
			{
				uint obaCount = 0;
				foreach (var elem in metaList)
				{
					// Each metric meta takes the next two bytes. Metas built with areMetrics
					// false, such as Overload, take none. Example: a raw short of 6543 becomes
					// 65.43 and -150 becomes -1.5.
					if (elem.IsMetric && index < data.Length)
					{
						var val = BitConverter.ToInt16(data, index) / 100.0f;
						elem.MetricListIndex = X21MetricsList.Count;
						X21MetricsList.Add(val);
						// obaCount carries over between metas so that consecutive band values land
						// in consecutive array slots.
						obaCount = SetThMetricValue(obaCount, elem, val);
						index += sizeof(short);
					}
				}

				
				if (fileVersion > 3)
				{
					// The arms are tested in order, so USB wins when several power flags are set,
					// and internal is the fallback when none is.
					var powerStr = Flags switch
					{
						_ when Flags.HasFlag(TimeHistoryFlags.USB_POWERED) => "USB",
						_ when Flags.HasFlag(TimeHistoryFlags.QI_POWERED) => Resources.GIDS_wirelessQi,
						_ when Flags.HasFlag(TimeHistoryFlags.EXT_V_POWERED) => Resources.GIDS_external,
						_ => Resources.GIDS_internal
					};
					// special non-metric must be first
					var metricMeta = metaList.FirstOrDefault(m => m.Id == MetricId.PwrSource);
					if (metricMeta != null)
					{
						metricMeta.MetricListIndex = X21SpecialList.Count;
						X21SpecialList.Add(powerStr);
					}
				}

				// The cell shows a check mark when the flag is set and an empty string otherwise.
				var overloadStr = Flags.HasFlag(TimeHistoryFlags.OVERLOAD) ? "✓" : "";
				var overloadMetricMeta = metaList.FirstOrDefault(m => m.Id == MetricId.Overload);
				if (overloadMetricMeta != null)
				{
					overloadMetricMeta.MetricListIndex = X21SpecialList.Count;
					X21SpecialList.Add(overloadStr);
				}

				var invalidStr = Flags.HasFlag(TimeHistoryFlags.DATA_INVALID) ? "✓" : "";
				var invalidMetricMeta = metaList.FirstOrDefault(m => m.Id == MetricId.Invalid);
				if (invalidMetricMeta != null)
				{
					invalidMetricMeta.MetricListIndex = X21SpecialList.Count;
					X21SpecialList.Add(invalidStr);
				}
			}

			exclude = false;
			offset = 0;
		}

		/// <summary>
		/// Copies val into the named field for elem.Id and returns the band counter. Unknown ids
		/// change nothing. For band metrics it writes the current slot, advances, and wraps to 0
		/// after the last bin. The counter is shared by all band kinds, so each complete group of N
		/// values starts the next group at slot 0.
		/// </summary>
		private uint SetThMetricValue(uint obaCount, X21MetricMeta elem, float val)
		{
			switch (elem.Id)
			{
				case MetricId.LAeq:
					Laeq = val;
					break;
				case MetricId.LCeq:
					Lceq = val;
					break;
				case MetricId.LZeq:
					Lzeq = val;
					break;
				case MetricId.LApeak:
					Lapk = val;
					break;
				case MetricId.LCpeak:
					Lcpk = val;
					break;
				case MetricId.LZpeak:
					Lzpk = val;
					break;
				case MetricId.TWA3:
					Twa3 = val;
					break;
				case MetricId.TWA5:
					Twa5 = val;
					break;
				case MetricId.LASmin:
					LasMin = val;
					break;
				case MetricId.LASmax:
					LasMax = val;
					break;
				case MetricId.LAFmin:
					LafMin = val;
					break;
				case MetricId.LAFmax:
					LafMax = val;
					break;
				case MetricId.LAImin:
					LaiMin = val;
					break;
				case MetricId.LAImax:
					LaiMax = val;
					break;
				case MetricId.LCSmin:
					LcsMin = val;
					break;
				case MetricId.LCSmax:
					LcsMax = val;
					break;
				case MetricId.LCFmin:
					LcfMin = val;
					break;
				case MetricId.LCFmax:
					LcfMax = val;
					break;
				case MetricId.LCImin:
					LciMin = val;
					break;
				case MetricId.LCImax:
					LciMax = val;
					break;
				case MetricId.LZSmin:
					LzsMin = val;
					break;
				case MetricId.LZSmax:
					LzsMax = val;
					break;
				case MetricId.LZFmin:
					LzfMin = val;
					break;
				case MetricId.LZFmax:
					LzfMax = val;
					break;
				case MetricId.LZImin:
					LziMin = val;
					break;
				case MetricId.LZImax:
					LziMax = val;
					break;
				case MetricId.IntTemp:
					IntTemp = val;
					break;
				case MetricId.GaugeTemp:
					GaugeTemp = val;
					break;
				case MetricId.BattVolt:
					BattVolt = val;
					break;
				case MetricId.BattPercent:
					BattPerc = val;
					break;
				case MetricId.PwrSource:
					PowerSource = val;
					break;
				case MetricId.AvgCurrent:
					AvgCurrent = val;
					break;
				case MetricId.EstTime:
					EstimatedTime = val;
					break;
				case MetricId.ExtVolts:
					ExternalVolts = val;
					break;
				case MetricId.FullOba:
					Oba11[obaCount++] = val;
					if (obaCount >= SpartanConstants.Num821OctaveBins) obaCount = 0;

					break;
				case MetricId.FullObaMin:
					ObaOctaveMin[obaCount++] = val;
					if (obaCount >= SpartanConstants.Num821OctaveBins) obaCount = 0;

					break;
				case MetricId.FullObaMax:
					ObaOctaveMax[obaCount++] = val;
					if (obaCount >= SpartanConstants.Num821OctaveBins) obaCount = 0;

					break;
				case MetricId.ThirdOba:
					Oba13[obaCount++] = val;
					if (obaCount >= SpartanConstants.Num821ThirdBins) obaCount = 0;

					break;
				case MetricId.ThirdObaMin:
					ObaThirdMin[obaCount++] = val;
					if (obaCount >= SpartanConstants.Num821ThirdBins) obaCount = 0;

					break;
				case MetricId.ThirdObaMax:
					ObaThirdMax[obaCount++] = val;
					if (obaCount >= SpartanConstants.Num821ThirdBins) obaCount = 0;

					break;
			}

			return obaCount;
		}

		/// <summary>
		/// This method will throw <see cref="Exception"/> when compiled for DEBUG builds only.
		/// </summary>
		/// <param name="msg">Message to pass along to the exception.</param>
		/// <exception cref="Exception"></exception>
		[Conditional("DEBUG")]
		public static void ThrowIfBad(string msg)
		{
			throw new Exception(msg);
		}

		/// <summary>
		/// Orders metas by Id, then by Column; MapMetricData sorts with it.
		/// </summary>
		private class X21MetricMetaComparer : Comparer<X21MetricMeta>
		{
			public override int Compare(X21MetricMeta x, X21MetricMeta y)
			{
				int result = x.Id.CompareTo(y.Id);
				if (result == 0)
				{
					result = x.Column.CompareTo(y.Column);
				}

				return result;
			}
		}

		/// <summary>
		/// For stop records, index += 2 makes ToUInt32 read the end time at offset 2; a zero end
		/// time falls back to recTimestamp. For other records each metric is read from index + 2
		/// before index advances. The guard index + 4 &lt;= length keeps every read inside the
		/// buffer: with 18 bytes the values come from offsets 2, 4, … 16. The method returns the
		/// offset of the last value read.
		/// </summary>
		private int BuildVer3TimeHistory(uint recTimestamp, byte[] data, IList<X21MetricMeta> metaList, bool isStop, int index)
		{
			Flags = (TimeHistoryFlags)BitConverter.ToUInt16(data, index);

	

			if (isStop)
			{ // there are no metrics

				Timestamp = BitConverter.ToUInt32(data, index += 2);

				if (Timestamp == 0)
					Timestamp = recTimestamp;
			}
			else
			{
				uint obaCount = 0;

				Timestamp = recTimestamp;

				var dataLength = data.Length;

				foreach (var elem in metaList)
				{
					if (elem.IsMetric && index + 2 * sizeof(short) <= dataLength)
					{
						var val = BitConverter.ToInt16(data, index += 2) / 100.0f;

						elem.MetricListIndex = X21MetricsList.Count;

						X21MetricsList.Add(val);
						obaCount = SetThMetricValue(obaCount, elem, val);
					}
				}
			}

			exclude = false;
			offset = 0;

			return index;
		}

		/// <summary>
		/// Builds the column layout for a file. First it adds the enabled flags from four metric
		/// banks, then non-data specials chosen by version and TMS. It sorts by Id and Column,
		/// expands multi-column items, and finally renumbers all columns so they are consecutive.
		/// </summary>
		public static IList<X21MetricMeta> MapMetricData(
			TimeHistoryMetricFlags enabledFlags,
			TimeHistoryMetricFlags_B2 enabledFlags2 = TimeHistoryMetricFlags_B2.None,
			TimeHistoryMetricFlags_B3 enabledFlags3 = TimeHistoryMetricFlags_B3.None,
			TimeHistoryMetricFlags_B4 enabledFlags4 = TimeHistoryMetricFlags_B4.None,
			bool tmsEnabled = false,
			SpartanFileBlockVersion fileVersion = SpartanFileBlockVersion.Unknown)
		{
			List<X21MetricMeta> metricMetaMapping = new List<X21MetricMeta>();

			uint currentColumn = 0;

			// Overload is always present. TMS is added only when enabled, power source and invalid
			// from TimeHist4 on, and bump and motion only below TimeHist3.
			TimeHistoryMetricFlags_NoFlag enabledFlags5_NoFlag = TimeHistoryMetricFlags_NoFlag.Overload;

			if (tmsEnabled)
			{
				enabledFlags5_NoFlag |= TimeHistoryMetricFlags_NoFlag.Tms;
			}

			if (fileVersion >= SpartanFileBlockVersion.TimeHist4)
			{
				enabledFlags5_NoFlag |= TimeHistoryMetricFlags_NoFlag.PwrSrc
				                        | TimeHistoryMetricFlags_NoFlag.Invalid;
			}

			// NOTE: Bump and Motion are not currently supported by the UI. If we ever want to
			// start testing for those, then we will need to add support in the UI for them. 
			if (fileVersion < SpartanFileBlockVersion.TimeHist3)
			{
				enabledFlags5_NoFlag |= TimeHistoryMetricFlags_NoFlag.Bump | TimeHistoryMetricFlags_NoFlag.Motion;
			}

			// process all of the flags
			AddMetricsFromBank(enabledFlags, fileVersion, 32,
				metricMetaMapping);
			AddMetricsFromBank(enabledFlags2, fileVersion, 32,
				metricMetaMapping);
			AddMetricsFromBank(enabledFlags3, fileVersion, 32,
				metricMetaMapping);
			AddMetricsFromBank(enabledFlags4, fileVersion, 32,
				metricMetaMapping);
			// areMetrics false makes these special metas, so the record constructors consume no
			// data bytes for them.
			AddMetricsFromBank(enabledFlags5_NoFlag, fileVersion, 32,
				metricMetaMapping, false);

			metricMetaMapping.Sort(s_comparer);

			// Expand any items with a ColumnCount > 1
			foreach (var metric in metricMetaMapping.Where(m => m.ColumnCount > 1)
				         .OrderBy(m => m.Column).ToList())
			{
				// Each multi-column item is replaced at its own index by ColumnCount single
				// copies. currentColumn grows by ColumnCount − 1 per item. Example: an item at 10
				// with 3 columns gets 10, 11 and 12, and currentColumn becomes 2; a later item at
				// 20 with 2 columns then gets 22 and 23.
				var index_of_metric = metricMetaMapping.IndexOf(metric);
				metricMetaMapping.Remove(metric);

				for (uint i = 0; i < metric.ColumnCount; i++)
				{
					var metricMeta = new X21MetricMeta(
						2,
						metric.Column + currentColumn++,
						metric.Header,
						metric.Id,
						true,
						false,
						metric.Units,
						metric.Adjustable,
						metric.DataType,
						1
					);

					metricMetaMapping.Insert((int)(index_of_metric + i), metricMeta);
				}

				currentColumn -= 1; // reset the current column since for us an item with 1 column is the normal case.
				metric.ColumnCount = 1;
			}

			// Only Column values change here; the list keeps its Id order. OrderBy is stable, so
			// equal columns keep their list order.
			uint columnNumber = SpartanConstants.FirstMetricColumnOffset;
			foreach (var metricMeta in metricMetaMapping.OrderBy(m => m.Column).ToList())
			{
				metricMeta.Column = columnNumber++;
			}

			return metricMetaMapping;
		}

		/// <summary>
		/// Treats the flag enum as a 32-bit mask, skips it when it is zero, and otherwise tests
		/// each bit from 0 upward, so lower bits are added first.
		/// </summary>
		private static void AddMetricsFromBank<T>(T enabledFlags2, SpartanFileBlockVersion fileVersion, int bitsPerEnum,
			List<X21MetricMeta> metricMetaMapping, bool areMetrics = true) where T : struct, Enum
		{

			if ((uint)(dynamic)enabledFlags2 != 0)
			{
				for (int flagBit = 0; flagBit < bitsPerEnum; flagBit++)
				{
					AddMetaIfEnabled((T)(dynamic)(1 << flagBit), enabledFlags2, metricMetaMapping, fileVersion, areMetrics);
				}
			}
		}

		/// <summary>
		/// A flag becomes a meta only when it is set and has a non-empty localized display string.
		/// A missing ObaSize falls back to 1 column.
		/// </summary>
		private static void AddMetaIfEnabled<T>(T metricFlag, T enabledFlags, List<X21MetricMeta> metricMetaMapping, SpartanFileBlockVersion fileVersion, bool isMetric = true)
			where T : struct, Enum
		{
			if (enabledFlags.HasFlag(metricFlag))
			{
				var cleanName = metricFlag.GetLocalizedDisplayString(true);

				if (!string.IsNullOrEmpty(cleanName))
				{
					var column = metricFlag.GetColumnOrder((uint)fileVersion);
					var metricId = metricFlag.GetMetricId();
					var units = metricFlag.GetLocalizedUnits();
					var isLinear = metricFlag.GetIsInLinearGraph();
					var obaSize = metricFlag.GetObaSize().GetValueOrDefault(1);
					var dataType = metricFlag.GetDataType();
					var isAdjustable = metricFlag.GetIsIsEditBandAdjustable();

					var meta = new X21MetricMeta(2, column, cleanName, metricId,
						isMetric, isLinear, units, isAdjustable, dataType, obaSize);

					metricMetaMapping.Add(meta);
				}
			}
		}

		/// <summary>
		/// Reads a fixed-size record; the constructor then detects the STOP flag from the buffer
		/// itself.
		/// </summary>
		public static TimeHistoryEntry_t Deserialize_v1(uint recTimestamp, Stream source, IList<X21MetricMeta> metaList)
		{
			byte[] buffer = new byte[TIME_HISTORY_ENTRY_SIZE];
			source.Read(buffer, 0, buffer.Length);
			return new TimeHistoryEntry_t(recTimestamp, buffer, metaList);
		}

		public static TimeHistoryEntry_t Deserialize_v2(uint recTimestamp, Stream source, IList<X21MetricMeta> metaMapping, TimeHistoryMetricFlags enabledFlags)
		{
			return Deserialize_v3(recTimestamp, source, metaMapping, enabledFlags, TIME_HISTORY_ENTRY_SIZE);
		}

		/// <summary>
		/// Returns a <see cref="TimeHistoryEntry_t"/>. The format of the deserialization changed from version 2 to version 3.
		/// </summary>
		/// <param name="recTimestamp">Timestamp from the file block.</param>
		/// <param name="source">File stream for reading the data.</param>
		/// <param name="metaMapping">Describes how to interpret binary stream.</param>
		/// <param name="enabledFlagsInFile">Flags defining which metrics are enabled.</param>
		/// <param name="normalRecordSize">Size of a record that is neither a stop nor a pause.</param>
		/// <returns>The TimeHistoryEntry_t read from the stream.</returns>
		public static TimeHistoryEntry_t Deserialize_v3(uint recTimestamp, Stream source, IList<X21MetricMeta> metaMapping, TimeHistoryMetricFlags enabledFlagsInFile, int normalRecordSize)
		{
			TimeHistoryEntry_t timeHistoryEntry;
			byte[] flagBuffer = new byte[sizeof(ushort)];
			// Peeks the flag word and seeks back, so the buffer below starts with the flags. This
			// needs a seekable stream.
			long position = source.Position;
			source.Read(flagBuffer, 0, sizeof(ushort));
			source.Seek(position, SeekOrigin.Begin);

			TimeHistoryFlags flag = (TimeHistoryFlags)BitConverter.ToUInt16(flagBuffer, 0);
			var isStopPause = flag.HasFlag(TimeHistoryFlags.STOP) || flag.HasFlag(TimeHistoryFlags.PAUSED);

			byte[] buffer = new byte[isStopPause ? STOP_RECORD_SIZE : normalRecordSize];

			source.Read(buffer, 0, buffer.Length);

			// Set the time to the STOP timestamp (if there is one)
			if (isStopPause)
			{
				// The end time sits at offset 2, right after the flags; zero keeps the block
				// timestamp.
				uint endTime = BitConverter.ToUInt32(buffer, sizeof(ushort));

				if (endTime != 0)
				{
					recTimestamp = endTime;
				}
			}

			// Without a mapping it uses the X21 constructor. Otherwise it uses the BLE constructor
			// with version 3, which adds no TMS or power-source entry and skips the 2 flag bytes.
			if (metaMapping == null)
			{
				timeHistoryEntry = new TimeHistoryEntry_t(recTimestamp, buffer, isStopPause, metaMapping);
			}
			else
			{
				timeHistoryEntry = new(recTimestamp, buffer, metaMapping, flag, isStopPause, 3);
			}

			return timeHistoryEntry;
		}
		
		/// <summary>
		/// The marshalled size of T (2 or 4 bytes) sets the flag width and, from it, version 4 or
		/// 5. Example: a 4-byte T with normalRecordSize 30 gives a 30-byte buffer; a normal record
		/// reads 26 more bytes, and a stop record reads a 4-byte end time at offset 4. Unlike v3,
		/// that end time replaces recTimestamp even when it is zero.
		/// </summary>
		public static TimeHistoryEntry_t Deserialize_v4<T>(uint recTimestamp, Stream source, IList<X21MetricMeta> metaMapping, int normalRecordSize, bool tmsEnabled, uint tmsVal) where T : struct, IConvertible
		{
			var flagByteCount = Marshal.SizeOf<T>();
			byte[] buffer = new byte[Math.Max(flagByteCount + STOP_RECORD_SIZE / 2, normalRecordSize)];

			source.Read(buffer, 0, flagByteCount);

			TimeHistoryFlags flag =
				(TimeHistoryFlags)(4 == flagByteCount
					? BitConverter.ToUInt32(buffer, 0)
					: BitConverter.ToUInt16(buffer, 0));
			var isStopPause = flag.HasFlag(TimeHistoryFlags.STOP) || flag.HasFlag(TimeHistoryFlags.PAUSED);

			int remainingBytes = isStopPause ? STOP_RECORD_SIZE / 2 : buffer.Length - flagByteCount;
			source.Read(buffer, flagByteCount, remainingBytes);

			recTimestamp = isStopPause ? BitConverter.ToUInt32(buffer, flagByteCount) : recTimestamp;

			uint fileVersion = flagByteCount == 4 ? 5u : 4u;

			return new(recTimestamp, buffer, metaMapping, flag, isStopPause, fileVersion, tmsEnabled, tmsVal,
				flagByteCount);
		}

		/// <summary>
		/// Fills a buffer the size of T and marshals it into T through a pinned pointer; bytes not
		/// returned by the read stay zero.
		/// </summary>
		public static unsafe T ReadBytesTo<T>(Stream source) where T : struct, IConvertible
		{
			byte[] buffer = new byte[Marshal.SizeOf<T>()];
			source.Read(buffer, 0, buffer.Length);

			fixed (byte* ptr = buffer)
				return Marshal.PtrToStructure<T>((nint)(ptr));
		}

		/// <summary>
		/// One comparer instance shared by every MapMetricData call.
		/// </summary>
		private static X21MetricMetaComparer s_comparer = new();
	}

	/// <summary>
	/// Process-wide settings held in static properties, shared by every caller.
	/// </summary>
	public static class SpartanG4Options
	{
		public static int NoMotionWarningPeriod { get; set; }
		public static bool ExcludeBumpedData { get; set; }
	}
}
