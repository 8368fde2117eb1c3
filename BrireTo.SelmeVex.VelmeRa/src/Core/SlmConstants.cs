/*
 * Holds fixed tables for acoustic measurement data: octave and third-octave band labels and
 * frequencies, filter centres and widths, reverberation-time column layouts, grade definitions and
 * FFT setting lookups, plus scalar limits. The band helpers turn a band index into a position in
 * the 36-entry third-octave tables, mapping full-octave index n to 1 + 3n. They return an empty
 * string or 0 when that position falls outside 0–35. The generic helpers scan GenericLookup_t or
 * GenericLookupFloat_t arrays by their id field, and the string variants can swap "." for the
 * current culture's decimal separator. All state is static and shared by every caller, assigned
 * once during type initialization.
 */
using System;
using System.Globalization;
using System.Windows;
using BrireTo.SelmeVex.VelmeRa.Legacy;

namespace BrireTo.SelmeVex.VelmeRa.Core {
	/// <summary>
	/// Every member is reached through the type name. The tables near the top are read by position
	/// or searched by id, and the scalar limits further down are exposed through expression-bodied
	/// properties over private static readonly fields.
	/// </summary>
	public static class SlmConstants {
			/// <summary>
			/// Get an Oba Frequency lable.
			/// Able to handle the full octave and third octave variants and returns an empty label for any other bandwidth.
			/// </summary>
		public static string GetObaFrequencyLabel(ObaBandwidth octave, int ndx, LabelFormat label = LabelFormat.NoHz, bool localize = true ) {
			// Stays empty unless the computed position passes the 0–35 range check further down,
			// so an unsupported bandwidth or out-of-range index yields "" instead of an exception.
			string text = "";
			// Every branch of the label switch below assigns list, including its default branch,
			// so the value assigned here is always replaced.
			string[] list = SlmConstants.ObaFrequency;
			// -1 means "no position". It survives only when octave matches neither case, and the
			// range check then rejects it.
			int num = -1;
			switch (octave) {
				case ObaBandwidth.FullOctave:
					// Full-octave bands sit at every third third-octave position starting at 1.
					// ndx 0 gives 1 ("8.0"), ndx 3 gives 10 ("63.0") and ndx 11 gives 34
					// ("16000"), while ndx 12 would give 37 and be rejected.
					num = 1 + ndx * 3;
					break;
				case ObaBandwidth.ThirdOctaveVar2:
				case ObaBandwidth.ThirdOctaveVar4:
					// Both third-octave variants use ndx directly as the position, so ndx 7 gives
					// "31.5" and ndx 35 gives "20000".
					num = ndx;
					break;
			}
			// Selects one of three parallel 36-entry label arrays. All three share the same band
			// order, so the position computed above picks the same band in each.
			switch (label) {
				case LabelFormat.NoHz:
					list = SlmConstants.ObaFrequency;
					break;
				case LabelFormat.WithHz:
					list = SlmConstants.ObaFrequencyHz;
					break;
				case LabelFormat.Abreviated:
					list = SlmConstants.ObaFrequencyAbreviated;
					break;
				// Any LabelFormat value not listed above falls back to the plain numeric labels.
				default:
					list = SlmConstants.ObaFrequency;
					break;
			}
			var nfiInvariant = CultureInfo.InvariantCulture.NumberFormat;
			var nfiCurrent = CultureInfo.CurrentCulture.NumberFormat;
			// Localizing happens only when requested and when the current culture's decimal
			// separator differs from the invariant "." separator. In a culture using "," this
			// becomes true; in one using "." it becomes false and labels are returned as stored.
			localize = localize && nfiInvariant.NumberDecimalSeparator!=nfiCurrent.NumberDecimalSeparator;
			// ThirdOctaveBins is 36, the length of each label array, so this check alone keeps
			// list[num] in range. A negative ndx with FullOctave gives 1 + 3 × (-1) = -2 and is
			// rejected here as well.
			if (num >= 0 && num < ThirdOctaveBins) {
				// Replace swaps every "." in the label. With "," as separator, "31.5" becomes
				// "31,5" and the abbreviated "1.25k" becomes "1,25k", while labels without a dot,
				// such as "1000", come back unchanged.
				text = localize ? list[num].Replace(".", nfiCurrent.NumberDecimalSeparator) : list[num]; 

			}
			return text;
		}

		/// <summary>
		/// Numeric counterpart of GetObaFrequencyLabel, using the same index mapping and range
		/// check but reading ObaFrequencyValues. It returns 0 when the bandwidth is unsupported or
		/// the position is outside 0–35. Full-octave ndx 4 maps to position 13 and returns 125.
		/// </summary>
		public static float GetObaFrequencyValue(ObaBandwidth octave, int ndx) {
			float text = 0;
			float[] list = SlmConstants.ObaFrequencyValues;
			int num = -1;
			switch (octave) {
				case ObaBandwidth.FullOctave:
					num = 1 + ndx * 3;
					break;
				case ObaBandwidth.ThirdOctaveVar2:
				case ObaBandwidth.ThirdOctaveVar4:
					num = ndx;
					break;
			}
			// No entry in ObaFrequencyValues is 0, so a returned 0 always means the lookup missed.
			if (num >= 0 && num < ThirdOctaveBins) {
				text = list[num];
			}
			return text;
		}
		/// <summary>
		/// Linear search over Rt60Columns by id. If no entry has that id, the result is
		/// default(Rt60ColInfo_t). Every Rt60RecType listed in Rt60SumAll, Rt60SumT20 and
		/// Rt60SumT30 has an entry, so ids taken from those tables resolve.
		/// </summary>
		public static Rt60ColInfo_t GetRt60ColumnInfo(Rt60RecType id) {
			Rt60ColInfo_t result = default(Rt60ColInfo_t);
			for (int i = 0; i < SlmConstants.Rt60Columns.Length; i++) {
				if (id == SlmConstants.Rt60Columns[i].id) {
					result = SlmConstants.Rt60Columns[i];
					// break keeps the first match. The 17 ids in Rt60Columns are all distinct, so
					// table order does not change the result.
					break;
				}
			}
			return result;
		}
		/// <summary>
		/// Returns the val of the entry whose id equals id, or 0 if none matches. The id must also
		/// be below stLookup.Length, which bounds the table size and not the ids, so a table with
		/// gaps in its ids cannot reach its higher ids. A null table throws on the Length access.
		/// </summary>
		public static int GetGenericIntValue(GenericLookup_t[] stLookup, int id) {
			int result = 0;
			// FftFreqSpanLookup has 8 entries, so ids 0–7 pass. Id 3 returns 2000, while id 8
			// returns 0 without scanning.
			if (id >= 0 && id < stLookup.Length) {
				// No break: if two entries share an id, the last one wins. A 0 result is ambiguous
				// for tables that store val 0, as FftRunModeLookup does for every entry.
				for (int i = 0; i < stLookup.Length; i++) {
					if (stLookup[i].id == id) {
						result = stLookup[i].val;
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Float form of GetGenericIntValue, with the same id-below-Length bound, last-match-wins
		/// scan and 0 on a miss. Rt60PeriodLookup id 2 returns 0.01 and FftWindowLookup id 1
		/// returns 3.8.
		/// </summary>
		public static float GetGenericFloatValue(GenericLookupFloat_t[] stLookup, int id) {
			float result = 0;
			if (id >= 0 && id < stLookup.Length) {
				for (int i = 0; i < stLookup.Length; i++) {
					if (stLookup[i].id == id) {
						result = stLookup[i].val;
					}
				}
			}
			return result;
		}
		/// <summary>
		/// Finds the str of the entry with the given id, optionally localizing its decimal point.
		/// Unlike the value lookups and the float-table overload, it rejects only negative ids, so
		/// any id stored in the table is found whatever the table length. Returns string.Empty on a
		/// miss or a negative id.
		/// </summary>
		public static string GetGenericStringValue(GenericLookup_t[] stLookup, int id, bool localize = true) {
			string result = string.Empty;
			var nfiInvariant = CultureInfo.InvariantCulture.NumberFormat;
			var nfiCurrent = CultureInfo.CurrentCulture.NumberFormat;
			// Same culture rule as the band labels: localizing applies only when the current
			// decimal separator is not ".".
			localize = localize && nfiInvariant.NumberDecimalSeparator!=nfiCurrent.NumberDecimalSeparator;
			if (id >= 0) {
				// Full scan without break, so the last entry with a matching id supplies the text.
				for (int i = 0; i < stLookup.Length; i++) {
					if (stLookup[i].id == id) {
						// With "," as separator, MaxRunTimeLookup id 0 "2.5 ms" becomes "2,5 ms"
						// and FftFreqSpanLookup id 0 "20.0kHz" becomes "20,0kHz". A string without
						// a dot, such as "ISO 1996-2", comes back unchanged.
						result = localize ? stLookup[i].str.Replace(".", nfiCurrent.NumberDecimalSeparator) : stLookup[i].str;
					}
				}
			}
			return result;
		}
		/// <summary>
		/// Overload for float tables; unlike the int table version, it also bounds id by the table length.
		/// </summary>
		public static string GetGenericStringValue(GenericLookupFloat_t[] stLookup, int id, bool localize = true) {
			string result = string.Empty;
			var nfiInvariant = CultureInfo.InvariantCulture.NumberFormat;
			var nfiCurrent = CultureInfo.CurrentCulture.NumberFormat;
			localize = localize && nfiInvariant.NumberDecimalSeparator!=nfiCurrent.NumberDecimalSeparator;
			// FftRegressionRangeLookup has 5 entries, so id 4 passes and yields "2.0 x BCrit"
			// ("2,0 x BCrit" when localized), while id 5 returns string.Empty.
			if (id >= 0 && id < stLookup.Length) {
				for (int i = 0; i < stLookup.Length; i++) {
					if (stLookup[i].id == id) {
						result = localize ? stLookup[i].str.Replace(".", nfiCurrent.NumberDecimalSeparator) : stLookup[i].str;
					}
				}
			}
			return result;
		}
        /// <summary>
        /// Plain labels for the 36 third-octave bands from 6.3 Hz to 20000 Hz, read at the position
        /// GetObaFrequencyLabel computes. Values below 100 keep one decimal place and so contain a
        /// "." that localization rewrites.
        /// </summary>
        public static readonly string[] ObaFrequency = new string[]
	{
		"6.3",
		"8.0",
		"10.0",
		"12.5",
		"16.0",
		"20.0",
		"25.0",
		"31.5",
		"40.0",
		"50.0",
		"63.0",
		"80.0",
		"100",
		"125",
		"160",
		"200",
		"250",
		"315",
		"400",
		"500",
		"630",
		"800",
		"1000",
		"1250",
		"1600",
		"2000",
		"2500",
		"3150",
		"4000",
		"5000",
		"6300",
		"8000",
		"10000",
		"12500",
		"16000",
		"20000"
	};

        /// <summary>
        /// Same 36 bands in the same order as ObaFrequency, each with an " Hz" suffix; selected by
        /// LabelFormat.WithHz.
        /// </summary>
        public static readonly string[] ObaFrequencyHz = new string[]
	{
		"6.3 Hz",
		"8.0 Hz",
		"10.0 Hz",
		"12.5 Hz",
		"16.0 Hz",
		"20.0 Hz",
		"25.0 Hz",
		"31.5 Hz",
		"40.0 Hz",
		"50.0 Hz",
		"63.0 Hz",
		"80.0 Hz",
		"100 Hz",
		"125 Hz",
		"160 Hz",
		"200 Hz",
		"250 Hz",
		"315 Hz",
		"400 Hz",
		"500 Hz",
		"630 Hz",
		"800 Hz",
		"1000 Hz",
		"1250 Hz",
		"1600 Hz",
		"2000 Hz",
		"2500 Hz",
		"3150 Hz",
		"4000 Hz",
		"5000 Hz",
		"6300 Hz",
		"8000 Hz",
		"10000 Hz",
		"12500 Hz",
		"16000 Hz",
		"20000 Hz"
	};
        /// <summary>
        /// Same order again, but from 1000 upward the labels switch to a k suffix. Several of these
        /// ("1.25k", "2.0k", "2.5k", "3.15k", "6.3k", "12.5k") contain a "." and are localized too.
        /// </summary>
        public static readonly string[] ObaFrequencyAbreviated = new string[]
	{
		"6.3",
		"8.0",
		"10.0",
		"12.5",
		"16.0",
		"20.0",
		"25.0",
		"31.5",
		"40.0",
		"50.0",
		"63.0",
		"80.0",
		"100",
		"125",
		"160",
		"200",
		"250",
		"315",
		"400",
		"500",
		"630",
		"800",
		"1k",
		"1.25k",
		"1.6k",
		"2.0k",
		"2.5k",
		"3.15k",
		"4k",
		"5k",
		"6.3k",
		"8k",
		"10k",
		"12.5k",
		"16k",
		"20k"
	};
        /// <summary>
        /// The 12 full-octave labels. They equal ObaFrequency at positions 1, 4, 7 … 34, the
        /// positions the 1 + 3n mapping reaches. No method in this class reads this array.
        /// </summary>
        public static readonly string[] ObaFullOctaveNoHz = new string[]
	{
		"8.0",
		"16.0",
		"31.5",
		"63.0",
		"125",
		"250",
		"500",
		"1000",
		"2000",
		"4000",
		"8000",
		"16000"
	};
        /// <summary>
        /// Holds the same 36 strings in the same order as ObaFrequency. GetObaFrequencyLabel reads
        /// ObaFrequency, not this array.
        /// </summary>
        public static readonly string[] ObaThirdOctaveNoHz = new string[]
	{
		"6.3",
		"8.0",
		"10.0",
		"12.5",
		"16.0",
		"20.0",
		"25.0",
		"31.5",
		"40.0",
		"50.0",
		"63.0",
		"80.0",
		"100",
		"125",
		"160",
		"200",
		"250",
		"315",
		"400",
		"500",
		"630",
		"800",
		"1000",
		"1250",
		"1600",
		"2000",
		"2500",
		"3150",
		"4000",
		"5000",
		"6300",
		"8000",
		"10000",
		"12500",
		"16000",
		"20000"
	};

		/// <summary>
		/// Band frequencies in Hz in the same order as the label arrays, so ObaFrequencyValues[i]
		/// matches ObaFrequency[i]. GetObaFrequencyValue reads it.
		/// </summary>
		public static readonly float[] ObaFrequencyValues = new float[] {
			6.3f,
			8,
			10,
			12.5f,
			16,
			20,
			25,
			31.5f,
			40,
			50,
			63,
			80,
			100,
			125,
			160,
			200,
			250,
			315,
			400,
			500,
			630,
			800,
			1000,
			1250,
			1600,
			2000,
			2500,
			3150,
			4000,
			5000,
			6300,
			8000,
			10000,
			12500,
			16000,
			20000
		};

		/// <summary>
		/// Three weighting letters, a count equal to NumWeights_ and NumWeights.
		/// </summary>
		public static readonly string[] Weights = new string[]
	{
		"A",
		"C",
		"Z"
	};
        /// <summary>
        /// Parallel to DetectorsLong: each short code is the first letter of the long name at the
        /// same index.
        /// </summary>
        public static readonly string[] Detectors = new string[]
	{
		"I",
		"F",
		"S"
	};
        public static readonly string[] DetectorsLong = new string[]
	{
		"Impulse",
		"Fast",
		"Slow"
	};
        /// <summary>
        /// 16 compass points in clockwise order starting at north, each 22.5 degrees apart, so
        /// index i stands for i × 22.5°; index 4, "E", is 90°.
        /// </summary>
        public static readonly string[] WindDirs = new string[]
	{
		"N",
		"NNE",
		"NE",
		"ENE",
		"E",
		"ESE",
		"SE",
		"SSE",
		"S",
		"SSW",
		"SW",
		"WSW",
		"W",
		"WNW",
		"NW",
		"NNW"
	};
        /// <summary>
        /// Four unit labels. The first is the compass form used by WindDirs; each of the other
        /// three starts with its unit symbol.
        /// </summary>
        public static readonly string[] WindDirUnits = new string[]
	{
		"Compass",
		"° Degrees",
		"% Percent",
		"V Volts"
	};
        /// <summary>
        /// Nine correction labels with "Off" at index 0. Several share a prefix and differ only in
        /// the trailing suffix, so the index, not a text prefix, identifies a choice.
        /// </summary>
        public static readonly string[] RICorrections = new string[]
	{
		"Off",
		"RI:FF",
		"FF:RI",
		"FF:RI 2106/8",
		"FF:FF 2106/8",
		"FF:90 2106/8",
		"FF:RI 2116",
		"FF:FF 2116",
		"FF:90 2116"
	};
        /// <summary>
        /// One entry per full-octave band, 12 in all. filterFreq is the exact base-10 centre 1000 ×
        /// 10^(k/10), e.g. 501.1872 for the nominal 500 Hz band (k = -3). filterBand is the octave
        /// width fc × (10^0.15 − 10^-0.15) ≈ fc × 0.7046, which gives 704.59 at 1 kHz.
        /// </summary>
        public static readonly FilterFreqInfo_t[] FullOctaveFilters = new FilterFreqInfo_t[]
	{
		new FilterFreqInfo_t
		{
			// 7.9433 × 0.7046 ≈ 5.6, so the rounded width of the lowest band follows the same
			// rule.
			id = Frequency.Freq_8,
			str = "8.0 Hz",
			filterFreq = 7.9433f,
			filterBand = 5.6f
		},
		new FilterFreqInfo_t
		{
			id = Frequency.Freq_16,
			str = "16.0 Hz",
			filterFreq = 15.8489f,
			filterBand = 11.17f
		},
		new FilterFreqInfo_t
		{
			id = Frequency.Freq_31_5,
			str = "31.5 Hz",
			filterFreq = 31.6228f,
			filterBand = 22.28f
		},
		new FilterFreqInfo_t
		{
			id = Frequency.Freq_63,
			str = "63.0 Hz",
			filterFreq = 63.0957f,
			filterBand = 44.46f
		},
		new FilterFreqInfo_t
		{
			id = Frequency.Freq_125,
			str = "125 Hz",
			filterFreq = 125.8925f,
			filterBand = 88.7f
		},
		new FilterFreqInfo_t
		{
			id = Frequency.Freq_250,
			str = "250 Hz",
			filterFreq = 251.1886f,
			filterBand = 176.99f
		},
		new FilterFreqInfo_t
		{
			id = Frequency.Freq_500,
			str = "500 Hz",
			filterFreq = 501.1872f,
			filterBand = 353.13f
		},
		new FilterFreqInfo_t
		{
			id = Frequency.Freq_1000,
			str = "1000 Hz",
			filterFreq = 1000f,
			filterBand = 704.59f
		},
		new FilterFreqInfo_t
		{
			id = Frequency.Freq_2000,
			str = "2000 Hz",
			filterFreq = 1995.2623f,
			filterBand = 1405.85f
		},
		new FilterFreqInfo_t
		{
			id = Frequency.Freq_4000,
			str = "4000 Hz",
			filterFreq = 3981.0718f,
			filterBand = 2805.03f
		},
		new FilterFreqInfo_t
		{
			id = Frequency.Freq_8000,
			str = "8000 Hz",
			filterFreq = 7943.282f,
			filterBand = 5596.77f
		},
		new FilterFreqInfo_t
		{
			id = Frequency.Freq_16000,
			str = "16000 Hz",
			filterFreq = 15848.932f,
			filterBand = 11167.03f
		}
	};
        /// <summary>
        /// One entry per third-octave band, 36 in all, in the same order as ObaFrequency. Centres
        /// follow 1000 × 10^(k/10) and widths fc × (10^0.05 − 10^-0.05) ≈ fc × 0.2308, giving
        /// 230.77 at 1 kHz and 2307.68 at 10 kHz.
        /// </summary>
        public static readonly FilterFreqInfo_t[] ThirdOctaveFilters = new FilterFreqInfo_t[]
	{
		new FilterFreqInfo_t
		{
			// 6.3096 is 10^0.8, the exact centre behind the nominal 6.3 label; str carries the
			// nominal value and filterFreq the exact one.
			id = Frequency.Freq_6_3,
			str = "6.3 Hz",
			filterFreq = 6.3096f,
			filterBand = 1.46f
		},
		new FilterFreqInfo_t
		{
			id = Frequency.Freq_8,
			str = "8.0 Hz",
			filterFreq = 7.9433f,
			filterBand = 1.83f
		},
		new FilterFreqInfo_t
		{
			id = Frequency.Freq_10,
			str = "10.0 Hz",
			filterFreq = 10f,
			filterBand = 2.31f
		},
		new FilterFreqInfo_t
		{
			id = Frequency.Freq_12_5,
			str = "12.5 Hz",
			filterFreq = 12.5893f,
			filterBand = 2.91f
		},
		new FilterFreqInfo_t
		{
			id = Frequency.Freq_16,
			str = "16.0 Hz",
			filterFreq = 15.8489f,
			filterBand = 3.66f
		},
		new FilterFreqInfo_t
		{
			id = Frequency.Freq_20,
			str = "20.0 Hz",
			filterFreq = 19.9526f,
			filterBand = 4.6f
		},
		new FilterFreqInfo_t
		{
			id = Frequency.Freq_25,
			str = "25.0 Hz",
			filterFreq = 25.1189f,
			filterBand = 5.8f
		},
		new FilterFreqInfo_t
		{
			id = Frequency.Freq_31_5,
			str = "31.5 Hz",
			filterFreq = 31.6228f,
			filterBand = 7.3f
		},
		new FilterFreqInfo_t
		{
			id = Frequency.Freq_40,
			str = "40.0 Hz",
			filterFreq = 39.8107f,
			filterBand = 9.19f
		},
		new FilterFreqInfo_t
		{
			id = Frequency.Freq_50,
			str = "50.0 Hz",
			filterFreq = 50.1187f,
			filterBand = 11.57f
		},
		new FilterFreqInfo_t
		{
			id = Frequency.Freq_63,
			str = "63.0 Hz",
			filterFreq = 63.0957f,
			filterBand = 14.56f
		},
		new FilterFreqInfo_t
		{
			id = Frequency.Freq_80,
			str = "80.0 Hz",
			filterFreq = 79.4328f,
			filterBand = 18.33f
		},
		new FilterFreqInfo_t
		{
			id = Frequency.Freq_100,
			str = "100 Hz",
			filterFreq = 100f,
			filterBand = 23.08f
		},
		new FilterFreqInfo_t
		{
			id = Frequency.Freq_125,
			str = "125 Hz",
			filterFreq = 125.8925f,
			filterBand = 29.05f
		},
		new FilterFreqInfo_t
		{
			id = Frequency.Freq_160,
			str = "160 Hz",
			filterFreq = 158.4893f,
			filterBand = 36.57f
		},
		new FilterFreqInfo_t
		{
			id = Frequency.Freq_200,
			str = "200 Hz",
			filterFreq = 199.5262f,
			filterBand = 46.04f
		},
		new FilterFreqInfo_t
		{
			id = Frequency.Freq_250,
			str = "250 Hz",
			filterFreq = 251.1886f,
			filterBand = 57.97f
		},
		new FilterFreqInfo_t
		{
			id = Frequency.Freq_315,
			str = "315 Hz",
			filterFreq = 316.2278f,
			filterBand = 72.98f
		},
		new FilterFreqInfo_t
		{
			id = Frequency.Freq_400,
			str = "400 Hz",
			filterFreq = 398.1072f,
			filterBand = 91.87f
		},
		new FilterFreqInfo_t
		{
			id = Frequency.Freq_500,
			str = "500 Hz",
			filterFreq = 501.1872f,
			filterBand = 115.66f
		},
		new FilterFreqInfo_t
		{
			id = Frequency.Freq_630,
			str = "630 Hz",
			filterFreq = 630.9573f,
			filterBand = 145.6f
		},
		new FilterFreqInfo_t
		{
			id = Frequency.Freq_800,
			str = "800 Hz",
			filterFreq = 794.3282f,
			filterBand = 183.31f
		},
		new FilterFreqInfo_t
		{
			id = Frequency.Freq_1000,
			str = "1000 Hz",
			filterFreq = 1000f,
			filterBand = 230.77f
		},
		new FilterFreqInfo_t
		{
			id = Frequency.Freq_1250,
			str = "1250 Hz",
			filterFreq = 1258.9254f,
			filterBand = 290.52f
		},
		new FilterFreqInfo_t
		{
			id = Frequency.Freq_1600,
			str = "1600 Hz",
			filterFreq = 1584.8932f,
			filterBand = 365.74f
		},
		new FilterFreqInfo_t
		{
			id = Frequency.Freq_2000,
			str = "2000 Hz",
			filterFreq = 1995.2623f,
			filterBand = 460.44f
		},
		new FilterFreqInfo_t
		{
			id = Frequency.Freq_2500,
			str = "2500 Hz",
			filterFreq = 2511.8865f,
			filterBand = 579.66f
		},
		new FilterFreqInfo_t
		{
			id = Frequency.Freq_3150,
			str = "3150 Hz",
			filterFreq = 3162.2776f,
			filterBand = 729.75f
		},
		new FilterFreqInfo_t
		{
			id = Frequency.Freq_4000,
			str = "4000 Hz",
			filterFreq = 3981.0718f,
			filterBand = 918.7f
		},
		new FilterFreqInfo_t
		{
			id = Frequency.Freq_5000,
			str = "5000 Hz",
			filterFreq = 5011.872f,
			filterBand = 1156.58f
		},
		new FilterFreqInfo_t
		{
			id = Frequency.Freq_6300,
			str = "6300 Hz",
			filterFreq = 6309.573f,
			filterBand = 1456.04f
		},
		new FilterFreqInfo_t
		{
			id = Frequency.Freq_8000,
			str = "8000 Hz",
			filterFreq = 7943.282f,
			filterBand = 1833.05f
		},
		new FilterFreqInfo_t
		{
			id = Frequency.Freq_10000,
			str = "10000 Hz",
			filterFreq = 10000f,
			filterBand = 2307.68f
		},
		new FilterFreqInfo_t
		{
			id = Frequency.Freq_12500,
			str = "12500 Hz",
			filterFreq = 12589.254f,
			filterBand = 2905.19f
		},
		new FilterFreqInfo_t
		{
			id = Frequency.Freq_16000,
			str = "16000 Hz",
			filterFreq = 15848.932f,
			filterBand = 3657.42f
		},
		new FilterFreqInfo_t
		{
			id = Frequency.Freq_20000,
			str = "20000 Hz",
			filterFreq = 19952.623f,
			filterBand = 4604.42f
		}
	};
        /// <summary>
        /// Column descriptors keyed by Rt60RecType, 17 entries with distinct ids. str is not
        /// unique, because the T20 and T30 groups both reuse "BT", "BK", "NL", "Cu" and "Sd".
        /// Columns must therefore be found by id, as GetRt60ColumnInfo does.
        /// </summary>
        public static readonly Rt60ColInfo_t[] Rt60Columns = new Rt60ColInfo_t[]
	{
		new Rt60ColInfo_t
		{
			id = Rt60RecType.Freq,
			str = "Frequency",
			units = "Hz",
			fmtId = FormatType.dB
		},
		new Rt60ColInfo_t
		{
			id = Rt60RecType.Leq,
			str = "Leq",
			units = "dB",
			fmtId = FormatType.dB
		},
		new Rt60ColInfo_t
		{
			id = Rt60RecType.Lmax,
			str = "Lmax",
			units = "dB",
			fmtId = FormatType.dB
		},
		new Rt60ColInfo_t
		{
			id = Rt60RecType.Lbk,
			str = "Lbk",
			units = "dB",
			fmtId = FormatType.dB
		},
		new Rt60ColInfo_t
		{
			id = Rt60RecType.T20,
			str = "T20",
			units = "ms",
			fmtId = FormatType.Fms
		},
		new Rt60ColInfo_t
		{
			id = Rt60RecType.BtT20,
			str = "BT",
			units = "",
			fmtId = FormatType.F00
		},
		new Rt60ColInfo_t
		{
			id = Rt60RecType.BkT20,
			str = "BK",
			units = "dB SNR",
			fmtId = FormatType.dB
		},
		new Rt60ColInfo_t
		{
			id = Rt60RecType.CoT20,
			str = "NL",
			units = "‰",
			fmtId = FormatType.Permil
		},
		new Rt60ColInfo_t
		{
			id = Rt60RecType.CuT20,
			str = "Cu",
			units = "%",
			fmtId = FormatType.Percent
		},
		new Rt60ColInfo_t
		{
			id = Rt60RecType.SdT20,
			str = "Sd",
			units = "%",
			fmtId = FormatType.Percent
		},
		new Rt60ColInfo_t
		{
			id = Rt60RecType.T30,
			str = "T30",
			units = "ms",
			fmtId = FormatType.Fms
		},
		new Rt60ColInfo_t
		{
			id = Rt60RecType.BtT30,
			str = "BT",
			units = "",
			fmtId = FormatType.F00
		},
		new Rt60ColInfo_t
		{
			id = Rt60RecType.BkT30,
			str = "BK",
			units = "dB SNR",
			fmtId = FormatType.dB
		},
		new Rt60ColInfo_t
		{
			id = Rt60RecType.CoT30,
			str = "NL",
			units = "‰",
			fmtId = FormatType.Permil
		},
		new Rt60ColInfo_t
		{
			id = Rt60RecType.CuT30,
			str = "Cu",
			units = "%",
			fmtId = FormatType.Percent
		},
		new Rt60ColInfo_t
		{
			id = Rt60RecType.SdT30,
			str = "Sd",
			units = "%",
			fmtId = FormatType.Percent
		},
		new Rt60ColInfo_t
		{
			id = Rt60RecType.Edt,
			str = "EDT",
			units = "ms",
			fmtId = FormatType.Fms
		}
	};
        /// <summary>
        /// Column order for the combined summary: 16 ids, covering every Rt60Columns entry except
        /// Edt, with both alignment fields 0 throughout.
        /// </summary>
        public static readonly Rt60ColOrder_t[] Rt60SumAll = new Rt60ColOrder_t[]
	{
		new Rt60ColOrder_t
		{
			id = Rt60RecType.Freq,
			headerAlign = 0u,
			dataAlign = 0u
		},
		new Rt60ColOrder_t
		{
			id = Rt60RecType.Leq,
			headerAlign = 0u,
			dataAlign = 0u
		},
		new Rt60ColOrder_t
		{
			id = Rt60RecType.Lmax,
			headerAlign = 0u,
			dataAlign = 0u
		},
		new Rt60ColOrder_t
		{
			id = Rt60RecType.Lbk,
			headerAlign = 0u,
			dataAlign = 0u
		},
		new Rt60ColOrder_t
		{
			id = Rt60RecType.T20,
			headerAlign = 0u,
			dataAlign = 0u
		},
		new Rt60ColOrder_t
		{
			id = Rt60RecType.BtT20,
			headerAlign = 0u,
			dataAlign = 0u
		},
		new Rt60ColOrder_t
		{
			id = Rt60RecType.BkT20,
			headerAlign = 0u,
			dataAlign = 0u
		},
		new Rt60ColOrder_t
		{
			id = Rt60RecType.CoT20,
			headerAlign = 0u,
			dataAlign = 0u
		},
		new Rt60ColOrder_t
		{
			id = Rt60RecType.CuT20,
			headerAlign = 0u,
			dataAlign = 0u
		},
		new Rt60ColOrder_t
		{
			id = Rt60RecType.SdT20,
			headerAlign = 0u,
			dataAlign = 0u
		},
		new Rt60ColOrder_t
		{
			id = Rt60RecType.T30,
			headerAlign = 0u,
			dataAlign = 0u
		},
		new Rt60ColOrder_t
		{
			id = Rt60RecType.BtT30,
			headerAlign = 0u,
			dataAlign = 0u
		},
		new Rt60ColOrder_t
		{
			id = Rt60RecType.BkT30,
			headerAlign = 0u,
			dataAlign = 0u
		},
		new Rt60ColOrder_t
		{
			id = Rt60RecType.CoT30,
			headerAlign = 0u,
			dataAlign = 0u
		},
		new Rt60ColOrder_t
		{
			id = Rt60RecType.CuT30,
			headerAlign = 0u,
			dataAlign = 0u
		},
		new Rt60ColOrder_t
		{
			id = Rt60RecType.SdT30,
			headerAlign = 0u,
			dataAlign = 0u
		}
	};
        /// <summary>
        /// T20-only order: the four level columns followed by the six T20 columns, 10 entries.
        /// </summary>
        public static readonly Rt60ColOrder_t[] Rt60SumT20 = new Rt60ColOrder_t[]
	{
		new Rt60ColOrder_t
		{
			id = Rt60RecType.Freq,
			headerAlign = 0u,
			dataAlign = 0u
		},
		new Rt60ColOrder_t
		{
			id = Rt60RecType.Leq,
			headerAlign = 0u,
			dataAlign = 0u
		},
		new Rt60ColOrder_t
		{
			id = Rt60RecType.Lmax,
			headerAlign = 0u,
			dataAlign = 0u
		},
		new Rt60ColOrder_t
		{
			id = Rt60RecType.Lbk,
			headerAlign = 0u,
			dataAlign = 0u
		},
		new Rt60ColOrder_t
		{
			id = Rt60RecType.T20,
			headerAlign = 0u,
			dataAlign = 0u
		},
		new Rt60ColOrder_t
		{
			id = Rt60RecType.BtT20,
			headerAlign = 0u,
			dataAlign = 0u
		},
		new Rt60ColOrder_t
		{
			id = Rt60RecType.BkT20,
			headerAlign = 0u,
			dataAlign = 0u
		},
		new Rt60ColOrder_t
		{
			id = Rt60RecType.CoT20,
			headerAlign = 0u,
			dataAlign = 0u
		},
		new Rt60ColOrder_t
		{
			id = Rt60RecType.CuT20,
			headerAlign = 0u,
			dataAlign = 0u
		},
		new Rt60ColOrder_t
		{
			id = Rt60RecType.SdT20,
			headerAlign = 0u,
			dataAlign = 0u
		}
	};
        /// <summary>
        /// T30-only order, mirroring Rt60SumT20 with the T30 ids; both begin with the same four
        /// level columns.
        /// </summary>
        public static readonly Rt60ColOrder_t[] Rt60SumT30 = new Rt60ColOrder_t[]
	{
		new Rt60ColOrder_t
		{
			id = Rt60RecType.Freq,
			headerAlign = 0u,
			dataAlign = 0u
		},
		new Rt60ColOrder_t
		{
			id = Rt60RecType.Leq,
			headerAlign = 0u,
			dataAlign = 0u
		},
		new Rt60ColOrder_t
		{
			id = Rt60RecType.Lmax,
			headerAlign = 0u,
			dataAlign = 0u
		},
		new Rt60ColOrder_t
		{
			id = Rt60RecType.Lbk,
			headerAlign = 0u,
			dataAlign = 0u
		},
		new Rt60ColOrder_t
		{
			id = Rt60RecType.T30,
			headerAlign = 0u,
			dataAlign = 0u
		},
		new Rt60ColOrder_t
		{
			id = Rt60RecType.BtT30,
			headerAlign = 0u,
			dataAlign = 0u
		},
		new Rt60ColOrder_t
		{
			id = Rt60RecType.BkT30,
			headerAlign = 0u,
			dataAlign = 0u
		},
		new Rt60ColOrder_t
		{
			id = Rt60RecType.CoT30,
			headerAlign = 0u,
			dataAlign = 0u
		},
		new Rt60ColOrder_t
		{
			id = Rt60RecType.CuT30,
			headerAlign = 0u,
			dataAlign = 0u
		},
		new Rt60ColOrder_t
		{
			id = Rt60RecType.SdT30,
			headerAlign = 0u,
			dataAlign = 0u
		}
	};
        /// <summary>
        /// Grade definitions keyed by Rt60MeasurementGrade, 12 entries. Both Precision rows give
        /// srcMicPos × decays = 36 (12 × 3 and 36 × 1), and both Engineering rows give 12 (6 × 2
        /// and 12 × 1). str repeats, with "Settings Conflict" appearing five times, so only id
        /// identifies a row.
        /// </summary>
        public static readonly IsoGrades_t[] IsoGrades = new IsoGrades_t[]
	{
		new IsoGrades_t
		{
			// The 125–4000 octave limits here are shared by the Engineering rows and the four
			// 3rdOctave rows. Survey, Unqualified, InvalBand and InvalFreq narrow them to
			// 250–2000. Survey and InvalBand are the only rows with Freq_Invalid as their
			// third-octave limits.
			id = Rt60MeasurementGrade.Precision12x3,
			str = "Precision",
			srcMicPos = 12,
			srcPos = 2,
			micPos = 3,
			decays = 3,
			loOctave = Frequency.Freq_125,
			hiOctave = Frequency.Freq_4000,
			loThird = Frequency.Freq_100,
			hiThird = Frequency.Freq_5000
		},
		new IsoGrades_t
		{
			id = Rt60MeasurementGrade.Precision36x1,
			str = "Precision",
			srcMicPos = 36,
			srcPos = 2,
			micPos = 3,
			decays = 1,
			loOctave = Frequency.Freq_125,
			hiOctave = Frequency.Freq_4000,
			loThird = Frequency.Freq_100,
			hiThird = Frequency.Freq_5000
		},
		new IsoGrades_t
		{
			id = Rt60MeasurementGrade.Engineering6x2,
			str = "Engineering",
			srcMicPos = 6,
			srcPos = 2,
			micPos = 2,
			decays = 2,
			loOctave = Frequency.Freq_125,
			hiOctave = Frequency.Freq_4000,
			loThird = Frequency.Freq_100,
			hiThird = Frequency.Freq_5000
		},
		new IsoGrades_t
		{
			id = Rt60MeasurementGrade.Engineering12x1,
			str = "Engineering",
			srcMicPos = 12,
			srcPos = 2,
			micPos = 2,
			decays = 1,
			loOctave = Frequency.Freq_125,
			hiOctave = Frequency.Freq_4000,
			loThird = Frequency.Freq_100,
			hiThird = Frequency.Freq_5000
		},
		new IsoGrades_t
		{
			id = Rt60MeasurementGrade.Survey,
			str = "Survey",
			srcMicPos = 2,
			srcPos = 1,
			micPos = 2,
			decays = 1,
			loOctave = Frequency.Freq_250,
			hiOctave = Frequency.Freq_2000,
			loThird = Frequency.Freq_Invalid,
			hiThird = Frequency.Freq_Invalid
		},
		new IsoGrades_t
		{
			id = Rt60MeasurementGrade.Unqualified,
			str = "Unqualified",
			srcMicPos = 2,
			srcPos = 1,
			micPos = 2,
			decays = 1,
			loOctave = Frequency.Freq_250,
			hiOctave = Frequency.Freq_2000,
			loThird = Frequency.Freq_100,
			hiThird = Frequency.Freq_5000
		},
		new IsoGrades_t
		{
			id = Rt60MeasurementGrade.InvalBand,
			str = "Not Applicable",
			srcMicPos = 2,
			srcPos = 1,
			micPos = 1,
			decays = 1,
			loOctave = Frequency.Freq_250,
			hiOctave = Frequency.Freq_2000,
			loThird = Frequency.Freq_Invalid,
			hiThird = Frequency.Freq_Invalid
		},
		new IsoGrades_t
		{
			id = Rt60MeasurementGrade.InvalFreq,
			str = "Settings Conflict",
			srcMicPos = 2,
			srcPos = 1,
			micPos = 1,
			decays = 1,
			loOctave = Frequency.Freq_250,
			hiOctave = Frequency.Freq_2000,
			loThird = Frequency.Freq_100,
			hiThird = Frequency.Freq_5000
		},
		new IsoGrades_t
		{
			id = Rt60MeasurementGrade.Unqualified3rdOctave12x1,
			str = "Settings Conflict",
			srcMicPos = 12,
			srcPos = 2,
			micPos = 2,
			decays = 1,
			loOctave = Frequency.Freq_125,
			hiOctave = Frequency.Freq_4000,
			loThird = Frequency.Freq_100,
			hiThird = Frequency.Freq_5000
		},
		new IsoGrades_t
		{
			id = Rt60MeasurementGrade.Unqualified3rdOctave6x2,
			str = "Settings Conflict",
			srcMicPos = 6,
			srcPos = 2,
			micPos = 2,
			decays = 2,
			loOctave = Frequency.Freq_125,
			hiOctave = Frequency.Freq_4000,
			loThird = Frequency.Freq_100,
			hiThird = Frequency.Freq_5000
		},
		new IsoGrades_t
		{
			id = Rt60MeasurementGrade.InvalFreq3rdOctave12x1,
			str = "Settings Conflict",
			srcMicPos = 12,
			srcPos = 2,
			micPos = 2,
			decays = 1,
			loOctave = Frequency.Freq_125,
			hiOctave = Frequency.Freq_4000,
			loThird = Frequency.Freq_100,
			hiThird = Frequency.Freq_5000
		},
		new IsoGrades_t
		{
			id = Rt60MeasurementGrade.InvalFreq3rdOctave6x2,
			str = "Settings Conflict",
			srcMicPos = 6,
			srcPos = 2,
			micPos = 2,
			decays = 2,
			loOctave = Frequency.Freq_125,
			hiOctave = Frequency.Freq_4000,
			loThird = Frequency.Freq_100,
			hiThird = Frequency.Freq_5000
		}
	};
        /// <summary>
        /// Four entries with contiguous ids 0–3, so both the value and string lookups reach every
        /// entry. GetGenericIntValue(MaxRunTimeLookup, 2) returns 18, and the string lookup returns
        /// "10 ms".
        /// </summary>
        public static readonly GenericLookup_t[] MaxRunTimeLookup = new GenericLookup_t[]
	{
		new GenericLookup_t
		{
			id = 0,
			str = "2.5 ms",
			val = 4
		},
		new GenericLookup_t
		{
			id = 1,
			str = "5 ms",
			val = 9
		},
		new GenericLookup_t
		{
			id = 2,
			str = "10 ms",
			val = 18
		},
		new GenericLookup_t
		{
			id = 3,
			str = "20 ms",
			val = 19
		}
	};
        /// <summary>
        /// str is the period in milliseconds and val the same period in seconds: "2.5" pairs with
        /// 0.0025, which is 2.5 / 1000.
        /// </summary>
        public static readonly GenericLookupFloat_t[] Rt60PeriodLookup = new GenericLookupFloat_t[]
	{
		new GenericLookupFloat_t
		{
			id = 0,
			str = "2.5",
			val = 0.0025f
		},
		new GenericLookupFloat_t
		{
			id = 1,
			str = "5",
			val = 0.005f
		},
		new GenericLookupFloat_t
		{
			id = 2,
			str = "10",
			val = 0.01f
		},
		new GenericLookupFloat_t
		{
			id = 3,
			str = "20",
			val = 0.02f
		}
	};
        /// <summary>
        /// Three windows with ids 0–2, matching the table length, so every entry is reachable
        /// through GetGenericFloatValue.
        /// </summary>
        public static readonly GenericLookupFloat_t[] FftWindowLookup = new GenericLookupFloat_t[]
	{
		new GenericLookupFloat_t
		{
			id = 0,
			str = "Hanning",
			val = 1.5f
		},
		new GenericLookupFloat_t
		{
			id = 1,
			str = "Flat Top",
			val = 3.8f
		},
		new GenericLookupFloat_t
		{
			id = 2,
			str = "Rectangular",
			val = 1f
		}
	};
        /// <summary>
        /// val repeats the dB figure in str, e.g. id 2 gives 3. With "," as separator, the string
        /// lookup returns "3,0 dB".
        /// </summary>
        public static readonly GenericLookupFloat_t[] FftToneSeekDeltaLookup = new GenericLookupFloat_t[]
	{
		new GenericLookupFloat_t
		{
			id = 0,
			str = "1.0 dB",
			val = 1f
		},
		new GenericLookupFloat_t
		{
			id = 1,
			str = "2.0 dB",
			val = 2f
		},
		new GenericLookupFloat_t
		{
			id = 2,
			str = "3.0 dB",
			val = 3f
		},
		new GenericLookupFloat_t
		{
			id = 3,
			str = "4.0 dB",
			val = 4f
		}
	};
        /// <summary>
        /// val is the multiplier written in str. The table has 5 entries with ids 0–4, so all pass
        /// the length bound.
        /// </summary>
        public static readonly GenericLookupFloat_t[] FftRegressionRangeLookup = new GenericLookupFloat_t[]
	{
		new GenericLookupFloat_t
		{
			id = 0,
			str = "0.5 x BCrit",
			val = 0.5f
		},
		new GenericLookupFloat_t
		{
			id = 1,
			str = "0.75 x BCrit",
			val = 0.75f
		},
		new GenericLookupFloat_t
		{
			id = 2,
			str = "1.0 x BCrit",
			val = 1f
		},
		new GenericLookupFloat_t
		{
			id = 3,
			str = "1.5 x BCrit",
			val = 1.5f
		},
		new GenericLookupFloat_t
		{
			id = 4,
			str = "2.0 x BCrit",
			val = 2f
		}
	};
        /// <summary>
        /// Spans in Hz, descending from 20000 to 100 as id rises, 8 entries with ids 0–7. The "kHz"
        /// strings contain a "." and are localized; the "Hz" ones are not.
        /// </summary>
        public static readonly GenericLookup_t[] FftFreqSpanLookup = new GenericLookup_t[]
	{
		new GenericLookup_t
		{
			id = 0,
			str = "20.0kHz",
			val = 20000
		},
		new GenericLookup_t
		{
			id = 1,
			str = "10.0kHz",
			val = 10000
		},
		new GenericLookup_t
		{
			id = 2,
			str = "5.0kHz",
			val = 5000
		},
		new GenericLookup_t
		{
			id = 3,
			str = "2.0kHz",
			val = 2000
		},
		new GenericLookup_t
		{
			id = 4,
			str = "1.0kHz",
			val = 1000
		},
		new GenericLookup_t
		{
			id = 5,
			str = "500Hz",
			val = 500
		},
		new GenericLookup_t
		{
			id = 6,
			str = "200Hz",
			val = 200
		},
		new GenericLookup_t
		{
			id = 7,
			str = "100Hz",
			val = 100
		}
	};
        /// <summary>
        /// Line counts halve at each step from 6400 down to 400. The largest, 6400, is one less
        /// than MaxFftLines_ (6401).
        /// </summary>
        public static readonly GenericLookup_t[] FftLinesLookup = new GenericLookup_t[]
	{
		new GenericLookup_t
		{
			id = 0,
			str = "6400",
			val = 6400
		},
		new GenericLookup_t
		{
			id = 1,
			str = "3200",
			val = 3200
		},
		new GenericLookup_t
		{
			id = 2,
			str = "1600",
			val = 1600
		},
		new GenericLookup_t
		{
			id = 3,
			str = "800",
			val = 800
		},
		new GenericLookup_t
		{
			id = 4,
			str = "400",
			val = 400
		}
	};
        /// <summary>
        /// The ids are not contiguous (0, 1, 3). Because of the length bound in the generic value
        /// lookups, "Timed Stop" cannot be reached through them; the int table string lookup finds it.
        /// </summary>
        public static readonly GenericLookup_t[] FftRunModeLookup = new GenericLookup_t[]
	{
		new GenericLookup_t
		{
			// Every val in this table is 0, so GetGenericIntValue returns 0 whether or not an id
			// matches.
			id = 0,
			str = "Manual Stop",
			val = 0
		},
		new GenericLookup_t
		{
			id = 1,
			str = "Count Stop",
			val = 0
		},
		new GenericLookup_t
		{
			id = 3,
			str = "Timed Stop",
			val = 0
		}
	};
        /// <summary>
        /// Eight entries whose ids 0–7 coincide with those of FftFreqSpanLookup. val runs 20, 10,
        /// 5, 2, then 1 for ids 4–7. Every str is the same message with embedded newlines and a {0}
        /// composite-format placeholder.
        /// </summary>
        public static readonly GenericLookup_t[] MinFftCountLookup = new GenericLookup_t[]
	{
		new GenericLookup_t
		{
			id = 0,
			str = "Settings conflict!\nCount must be a minimum of {0} for this Frequency Span.\nFix automatically?",
			val = 20
		},
		new GenericLookup_t
		{
			id = 1,
			str = "Settings conflict!\nCount must be a minimum of {0} for this Frequency Span.\nFix automatically?",
			val = 10
		},
		new GenericLookup_t
		{
			id = 2,
			str = "Settings conflict!\nCount must be a minimum of {0} for this Frequency Span.\nFix automatically?",
			val = 5
		},
		new GenericLookup_t
		{
			id = 3,
			str = "Settings conflict!\nCount must be a minimum of {0} for this Frequency Span.\nFix automatically?",
			val = 2
		},
		new GenericLookup_t
		{
			id = 4,
			str = "Settings conflict!\nCount must be a minimum of {0} for this Frequency Span.\nFix automatically?",
			val = 1
		},
		new GenericLookup_t
		{
			id = 5,
			str = "Settings conflict!\nCount must be a minimum of {0} for this Frequency Span.\nFix automatically?",
			val = 1
		},
		new GenericLookup_t
		{
			id = 6,
			str = "Settings conflict!\nCount must be a minimum of {0} for this Frequency Span.\nFix automatically?",
			val = 1
		},
		new GenericLookup_t
		{
			id = 7,
			str = "Settings conflict!\nCount must be a minimum of {0} for this Frequency Span.\nFix automatically?",
			val = 1
		}
	};
        /// <summary>
        /// This table has one entry with id 1, so the generic value lookups always miss it: id 1 is not
        /// below Length 1.
        /// </summary>
        public static readonly GenericLookup_t[] FftTonalityLookup = new GenericLookup_t[]
	{
		new GenericLookup_t
		{
			// The int-table string lookup has no upper id bound, so it returns "ISO 1996-2" for id
			// 1.
			id = 1,
			str = "ISO 1996-2",
			val = 0
		}
	};
        /// <summary>
        /// 39 entries with ids 0–38, each val equal to its id except the final "Invalid" entry,
        /// whose val is 0 like the "Z" entry. Ids 2–37 hold the ObaFrequencyHz labels shifted by
        /// two, so id 9 gives "31.5 Hz", which is ObaFrequencyHz[7].
        /// </summary>
        public static readonly GenericLookup_t[] SourceFrequency = new GenericLookup_t[]
	{
		new GenericLookup_t
		{
			id = 0,
			str = "Z",
			val = 0
		},
		new GenericLookup_t
		{
			id = 1,
			str = "Mid Band",
			val = 1
		},
		new GenericLookup_t
		{
			id = 2,
			str = "6.3 Hz",
			val = 2
		},
		new GenericLookup_t
		{
			id = 3,
			str = "8.0 Hz",
			val = 3
		},
		new GenericLookup_t
		{
			id = 4,
			str = "10.0 Hz",
			val = 4
		},
		new GenericLookup_t
		{
			id = 5,
			str = "12.5 Hz",
			val = 5
		},
		new GenericLookup_t
		{
			id = 6,
			str = "16.0 Hz",
			val = 6
		},
		new GenericLookup_t
		{
			id = 7,
			str = "20.0 Hz",
			val = 7
		},
		new GenericLookup_t
		{
			id = 8,
			str = "25.0 Hz",
			val = 8
		},
		new GenericLookup_t
		{
			id = 9,
			str = "31.5 Hz",
			val = 9
		},
		new GenericLookup_t
		{
			id = 10,
			str = "40.0 Hz",
			val = 10
		},
		new GenericLookup_t
		{
			id = 11,
			str = "50.0 Hz",
			val = 11
		},
		new GenericLookup_t
		{
			id = 12,
			str = "63.0 Hz",
			val = 12
		},
		new GenericLookup_t
		{
			id = 13,
			str = "80.0 Hz",
			val = 13
		},
		new GenericLookup_t
		{
			id = 14,
			str = "100 Hz",
			val = 14
		},
		new GenericLookup_t
		{
			id = 15,
			str = "125 Hz",
			val = 15
		},
		new GenericLookup_t
		{
			id = 16,
			str = "160 Hz",
			val = 16
		},
		new GenericLookup_t
		{
			id = 17,
			str = "200 Hz",
			val = 17
		},
		new GenericLookup_t
		{
			id = 18,
			str = "250 Hz",
			val = 18
		},
		new GenericLookup_t
		{
			id = 19,
			str = "315 Hz",
			val = 19
		},
		new GenericLookup_t
		{
			id = 20,
			str = "400 Hz",
			val = 20
		},
		new GenericLookup_t
		{
			id = 21,
			str = "500 Hz",
			val = 21
		},
		new GenericLookup_t
		{
			id = 22,
			str = "630 Hz",
			val = 22
		},
		new GenericLookup_t
		{
			id = 23,
			str = "800 Hz",
			val = 23
		},
		new GenericLookup_t
		{
			id = 24,
			str = "1000 Hz",
			val = 24
		},
		new GenericLookup_t
		{
			id = 25,
			str = "1250 Hz",
			val = 25
		},
		new GenericLookup_t
		{
			id = 26,
			str = "1600 Hz",
			val = 26
		},
		new GenericLookup_t
		{
			id = 27,
			str = "2000 Hz",
			val = 27
		},
		new GenericLookup_t
		{
			id = 28,
			str = "2500 Hz",
			val = 28
		},
		new GenericLookup_t
		{
			id = 29,
			str = "3150 Hz",
			val = 29
		},
		new GenericLookup_t
		{
			id = 30,
			str = "4000 Hz",
			val = 30
		},
		new GenericLookup_t
		{
			id = 31,
			str = "5000 Hz",
			val = 31
		},
		new GenericLookup_t
		{
			id = 32,
			str = "6300 Hz",
			val = 32
		},
		new GenericLookup_t
		{
			id = 33,
			str = "8000 Hz",
			val = 33
		},
		new GenericLookup_t
		{
			id = 34,
			str = "10000 Hz",
			val = 34
		},
		new GenericLookup_t
		{
			id = 35,
			str = "12500 Hz",
			val = 35
		},
		new GenericLookup_t
		{
			id = 36,
			str = "16000 Hz",
			val = 36
		},
		new GenericLookup_t
		{
			id = 37,
			str = "20000 Hz",
			val = 37
		},
		new GenericLookup_t
		{
			id = 38,
			str = "Invalid",
			val = 0
		}
	};

		/// <summary>
		/// Compile-time constants, usable wherever C# requires a constant expression, such as
		/// another const or a switch case. Their values are copied into code compiled against them.
		/// </summary>
		internal const int DoseChannels_ = 2;
		internal const int SmsOutCount_ = 3;
		internal const int NtpServerCount_ = 4;
		internal const int NumWeights_ = 3;
		internal const int NumEventCounters_ = 5;
		internal const int NumCalibrators_ = 5;
		internal const int NumPreampTypes_ = 5;
		internal const int NumLns_ = 6;
		internal const int NumMarkers_ = 10;
		internal const int FullOctaveBins_ = 12;
		/// <summary>
		/// 36 = 3 × FullOctaveBins_, the size the 1 + 3n band mapping relies on: its largest
		/// result, 34, stays below it.
		/// </summary>
		internal const int ThirdOctaveBins_ = 36;
		internal const int CalTypes_ = 5;
		internal const int CalHists_ = 11;
		internal const int WindDirStatsBins_ = 8;
		internal const int ProfileSize_ = 120;
		/// <summary>
		/// 255 here, while the private _maxStringSize behind the MaxStringSize property is 256, so
		/// this const and that property return different numbers.
		/// </summary>
		internal const int MaxStringSize_ = 255;
		internal const int Sz16_ = 16;
		internal const int NumStatBins_ = 2000;
		/// <summary>
		/// 2000 + 2 = 2002, evaluated at compile time and equal to the readonly _numLnStatBins.
		/// </summary>
		internal const int NumLnStatBins_ = NumStatBins_ + 2;
		internal const int HoursPerDay_ = 24;
		internal const int MaxFileNameLength_ = 13;
		/// <summary>
		/// The only public const here. Its value 16 matches the literal behind MaxUserFileLength,
		/// while MaxFileNameLength_ is 13.
		/// </summary>
		public const int MaxUserFileNameLength_ = 16;
		internal const int FileOverallTitleLength_ = 30;
		internal const int MaxFftLines_ = 6401;
		internal const int MaxDecaysPerPosition_ = 100;
		/// <summary>
		/// 1995 equals NumStatBins_ − 5, the same value _numRt60TimeSamples computes at run time.
		/// </summary>
		internal const int NumRt60TimeSamples_ = 1995;


		/// <summary>
		/// Private backing fields for the public properties below, initialized in textual order
		/// during type initialization.
		/// </summary>
		private static readonly float _invalidVal = -99.94f;
		private static readonly int _fullOctave = 0;
		private static readonly int _thirdOctave = 1;
		private static readonly int _doseChannels = 2;
		private static readonly int _smsOutCount = 3;
		private static readonly int _numWeights = 3;
		private static readonly int _magnitude4 = 4;
		private static readonly int _magnitude5 = 5;
		private static readonly int _numEventCounters = 5;
		private static readonly int _numCalibrators = 5;
		private static readonly int _numPreampTypes = 5;
		private static readonly int _numLns = 6;
		private static readonly int _numCommunityNoise = 7;
		/// <summary>
		/// Fields copied from consts stay in step with them. Fields written as literals, such as
		/// _maxStringSize or _maxUserFileLength, do not follow any const.
		/// </summary>
		private static readonly int _numMarkers = NumMarkers_;
		private static readonly int _numUserFields = 3;
		private static readonly int _fullOctaveBins = FullOctaveBins_;
		private static readonly int _thirdOctaveBins = ThirdOctaveBins_;
		private static readonly int _calTypes = 5;
		private static readonly int _calHists = CalHists_;
		private static readonly int _calDefs = 4;
		private static readonly int _windDirStatsBins = 8;
		private static readonly int _profileSize = ProfileSize_;
		private static readonly int _maxStringSize = 256;
		private static readonly int _sz8 = 8;
		private static readonly int _sz16 = 16;
		private static readonly int _sz32 = 32;
		private static readonly int _sz64 = 64;
		private static readonly int _sz128 = 128;
		private static readonly int _sz256 = 256;
		private static readonly int _sz512 = 512;
		private static readonly int _numStatBins = NumStatBins_;
		/// <summary>
		/// Reads _numStatBins, so it must stay below that field: static readonly initializers run
		/// top to bottom, and if moved above it this one would read 0 and give 2 instead of 2002.
		/// </summary>
		private static readonly int _numLnStatBins = _numStatBins+2;
		private static readonly int _hoursPerDay = HoursPerDay_;
		private static readonly int _secondsPerMinute = 60;
		/// <summary>
		/// 3600 = 60 × 60; the next field, 86400, is 24 × 3600.
		/// </summary>
		private static readonly int _secondsPerHour = 3600;
		private static readonly int _secondsPerDay = 86400;
		private static readonly uint _milliPerSecond = 1000;
		private static readonly uint _microPerMilli = 1000;
		/// <summary>
		/// 1000000 = _milliPerSecond × _microPerMilli. These three time factors are uint, while the
		/// other counts are int.
		/// </summary>
		private static readonly uint _microPerSecond = 1000000;
		private static readonly int _maxFileLength = MaxFileNameLength_;
		private static readonly int _maxUserFileLength = 16;
		private static readonly int _fileOverallTitleLength = FileOverallTitleLength_;
		private static readonly int _maxStructVersion = 50;
		private static readonly int _maxFftLines = MaxFftLines_;
		private static readonly int _maxDecaysPerPosition = MaxDecaysPerPosition_;
		/// <summary>
		/// Depends on _numStatBins being initialized first, like _numLnStatBins: 2000 − 5 = 1995.
		/// </summary>
		private static readonly int _numRt60TimeSamples = _numStatBins - 5;
		/// <summary>
		/// Percentages are stored as fractions: 0.05 is 5 % and 1 is 100 %.
		/// </summary>
		private static readonly float _percent05 = 0.05f;
		private static readonly float _percent10 = 0.1f;
		private static readonly float _percent90 = 0.9f;
		private static readonly float _percent95 = 0.95f;
		private static readonly float _percent100 = 1f;
		/// <summary>
		/// Permil pairs: the plain value is in permil units and the Raw value is the same quantity
		/// as a fraction, so 5 ‰ = 0.005 and 10 ‰ = 0.01.
		/// </summary>
		private static readonly float _permil05 = 5f;
		private static readonly float _permil10 = 10f;
		private static readonly float _permil05Raw = 0.005f;
		private static readonly float _permil10Raw = 0.01f;
		private static readonly float _btLowLimit = 16f;
		private static readonly float _T20BkLowLimitdB = 35f;
		/// <summary>
		/// The T30 limit is 10 dB above the 35 dB T20 limit.
		/// </summary>
		private static readonly float _T30BkLowLimitdB = 45f;
		private static readonly float _coFairThreshold = 0.99f;
		/// <summary>
		/// The good threshold, 0.995, sits above the fair threshold, 0.99.
		/// </summary>
		private static readonly float _coGoodThreshold = 0.995f;
		private static readonly int _chunkSize = 5000;
		/// <summary>
		/// The Unix epoch with DateTimeKind.Utc, so differences taken against UTC DateTime values
		/// need no time-zone conversion.
		/// </summary>
		private static readonly DateTime _epoch = new DateTime(1970,1,1,0,0,0, DateTimeKind.Utc);
		private static readonly int _maxExcelRows = 1048570;
		private static readonly float _maxdB = 150f;
		private static readonly float _maxCalScale = 10000000f;
		private static readonly uint _validPTBSeal = 66;

		/// <summary>
		/// Read-only accessors over the private fields. Callers cannot assign through them, and the
		/// values are fixed once type initialization finishes.
		/// </summary>
		public static float InvalidVal => _invalidVal;
		public static int FullOctave => _fullOctave;
		public static int ThirdOctave => _thirdOctave;
		public static int DoseChannels => _doseChannels;
		public static int SmsOutCount => _smsOutCount;
		public static int NumWeights => _numWeights;
		public static int Magnitude4 => _magnitude4;
		public static int Magnitude5 => _magnitude5;
		public static int NumEventCounters => _numEventCounters;
		public static int NumCalibrators => _numCalibrators;
		public static int NumPreampTypes => _numPreampTypes;
		public static int NumLns => _numLns;
		public static int NumCommunityNoise => _numCommunityNoise;
		public static int NumMarkers => _numMarkers;
		public static int NumUserFields => _numUserFields;
		public static int FullOctaveBins => _fullOctaveBins;
		public static int ThirdOctaveBins => _thirdOctaveBins;
		public static int CalTypes => _calTypes;
		public static int CalHists => _calHists;
		public static int CalDefs => _calDefs;
		public static int WindDirStatsBins => _windDirStatsBins;
		public static int ProfileSize => _profileSize;
		public static int MaxStringSize => _maxStringSize;
		public static int Sz8 => _sz8;
		public static int Sz16 => _sz16;
		public static int Sz32 => _sz32;
		public static int Sz64 => _sz64;
		public static int Sz128 => _sz128;
		public static int Sz256 => _sz256;
		public static int Sz512 => _sz512;
		public static int NumStatBins => _numStatBins;
		public static int NumLnStatBins => _numLnStatBins;
		public static int HoursPerDay => _hoursPerDay;
		public static int SecondsPerMinute => _secondsPerMinute;
		public static int SecondsPerHour => _secondsPerHour;
		public static int SecondsPerDay => _secondsPerDay;
		public static uint MilliPerSecond => _milliPerSecond;
		public static uint MicroPerMilli => _microPerMilli;
		public static uint MicroPerSecond => _microPerSecond;
		public static int MaxFileLength => _maxFileLength;
		public static int MaxUserFileLength => _maxUserFileLength;
		public static int FileOverallTitleLength => _fileOverallTitleLength;
		public static int MaxStructVersion => _maxStructVersion;
		public static int MaxFftLines => _maxFftLines;
		public static int MaxDecaysPerPosition => _maxDecaysPerPosition;
		public static int NumRt60TimeSamples => _numRt60TimeSamples;
		public static float Percent05 => _percent05;
		public static float Percent10 => _percent10;
		public static float Percent90 => _percent90;
		public static float Percent95 => _percent95;
		public static float Percent100 => _percent100;
		public static float Permil05 => _permil05;
		public static float Permil10 => _permil10;
		public static float Permil05Raw => _permil05Raw;
		public static float Permil10Raw => _permil10Raw;
		public static float BtLowLimit => _btLowLimit;
		public static float T20BkLowLimitdB => _T20BkLowLimitdB;
		public static float T30BkLowLimitdB => _T30BkLowLimitdB;
		public static float CoFairThreshold => _coFairThreshold;
		public static float CoGoodThreshold => _coGoodThreshold;
		public static int ChunkSize => _chunkSize;
		public static DateTime Epoch => _epoch;
		public static int MaxExcelRows => _maxExcelRows;
		public static float MaxdB => _maxdB;
		public static float MaxCalScale => _maxCalScale;
		/// <summary>
		/// The backing field is uint; the property casts it, so callers receive 66 as a float.
		/// </summary>
		public static float ValidPTBSeal => (float) _validPTBSeal;

	}
}
