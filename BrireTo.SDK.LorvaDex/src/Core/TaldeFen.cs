/*
 * Static conversion and formatting helpers. They cover unit factors, curve-name to ordinal
 * lookups, marshaling between byte arrays and structs, strings and arrays, IPv4 addresses as uint,
 * time and duration text, spreadsheet column letters, and mapping between meter model strings,
 * MeterType and DeviceType. The only shared state is the four curve dictionaries. The type
 * initializer fills them before any member runs, and nothing writes to them after that.
 * Model-string lookups fall from GetMeterTypeFromHeaderString to GetMeterTypeFromModel to
 * GetMeterTypeFromFullModel. Every date overload ends in GetUnixTimeAsDateTime(double, uint), and
 * the duration overloads end in the TimeSpan version.
 */
using LDStrings = BrireTo.SDK.MimeMex;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.MimeMex.Properties;

namespace BrireTo.SDK.LorvaDex.Core
{
	/// <summary>
	/// Holds only static members and no instance state, so all calls are independent apart from the
	/// shared read-only curve dictionaries.
	/// </summary>
	public class TaldeFen
	{

		#region Unit Conversion

		/// <summary>
		/// 100 / 30.48 gives about 3.2808 feet per meter, because one foot is 30.48 cm.
		/// </summary>
		public static readonly float MetersToFeet = (float)100.0 / (float)30.48;
		public static readonly float MmToIn = 0.03936996f;
		/// <summary>
		/// One inch is 2.54 cm, so 1 / 6.4516 gives about 0.155 square inches per square
		/// centimeter.
		/// </summary>
		public static readonly float Cm2ToIn2 = (float)(1.0 / (2.54 * 2.54));
		/// <summary>
		/// One mile is 1.60934 km, so this gives about 0.6214.
		/// </summary>
		public static readonly float KphToMph = (float)1.0 / (float)1.60934;
		/// <summary>
		/// One m/s is 3.6 km/h, so this gives about 2.2369. It reads KphToMph, and static
		/// initializers run in text order, so this line must stay below KphToMph or it would read
		/// 0.
		/// </summary>
		public static readonly float MpsToMph = KphToMph * (float)3600.0 / (float)1000.0;

		#endregion


		#region Curve Name to Index Conversion

		/// <summary>
		/// Keys use the default string comparer, so lookups are case-sensitive and must match the
		/// display string exactly.
		/// </summary>
		private static readonly Dictionary<String, int> RcCurveIndex;
		private static readonly Dictionary<string, int> NcCurveIndex;
		private static readonly Dictionary<string, int> NcCurveBy5Index;
		private static readonly Dictionary<string, int> NrCurveIndex;
		/// <summary>
		/// Each dictionary maps a curve's display string to its enum ordinal, so an index lookup
		/// returns the same number as the cast. Dictionary.Add throws on a duplicate key, so
		/// display strings must be unique within each curve set, or the type initializer fails and
		/// every TaldeFen member becomes unusable.
		/// </summary>
		static TaldeFen()
		{
			RcCurveIndex = new Dictionary<String, int>();
			NcCurveIndex = new Dictionary<String, int>();
			NcCurveBy5Index = new Dictionary<String, int>();
			NrCurveIndex = new Dictionary<String, int>();

			// Assumes the enum values run from 0 up to the Count member, with no gaps. Count
			// itself is the bound and is not added.
			for (int i = 0; i < (int)RcCurve.Count; i++)
			{
				RcCurve curve = (RcCurve)i;
				RcCurveIndex.Add(curve.GetDisplayString(), i);
			}

			for (int i = 0; i < (int)NcCurve.Count; i++)
			{
				NcCurve curve = (NcCurve)i;
				NcCurveIndex.Add(curve.GetDisplayString(), i);
			}

			for (int i = 0; i < (int)NcCurveBy5.Count; i++)
			{
				NcCurveBy5 curve = (NcCurveBy5)i;
				NcCurveBy5Index.Add(curve.GetDisplayString(), i);
			}

			for (int i = 0; i < (int)NrCurve.Count; i++)
			{
				NrCurve curve = (NrCurve)i;
				NrCurveIndex.Add(curve.GetDisplayString(), i);
			}
		}

		/// <summary>
		/// Builds the lookup text from the number, for example 30 becomes "NC-30". The result is -1
		/// unless some NcCurve display string is exactly that text.
		/// </summary>
		public static int GetNcCurveIndex(int ncNum) => GetNcCurveIndex($"NC-{ncNum}");

		/// <summary>
		/// An undefined enum value returns -1 without any lookup.
		/// </summary>
		public static int GetNcCurveIndex(NcCurve curve) =>
			curve.IsDefined() ? GetNcCurveIndex(curve.GetDisplayString()) : -1;

		public static int GetNcCurveIndex(string curve)
		{
			// The blank check also keeps null away from TryGetValue, which throws on a null key.
			// Unknown names give -1, not an exception.
			return string.IsNullOrWhiteSpace(curve)
				? -1
				: NcCurveIndex.TryGetValue(curve, out int val)
					? val
					: -1;
		}

		/// <summary>
		/// Uses the same "NC-" prefix as GetNcCurveIndex but searches the separate NcCurveBy5
		/// table, so the same number can give a different ordinal.
		/// </summary>
		public static int GetNcCurveBy5Index(int ncNum) => GetNcCurveBy5Index($"NC-{ncNum}");

		public static int GetNcCurveBy5Index(NcCurveBy5 curve) =>
			curve.IsDefined() ? GetNcCurveBy5Index(curve.GetDisplayString()) : -1;

		public static int GetNcCurveBy5Index(string curve)
		{
			return string.IsNullOrWhiteSpace(curve)
				? -1
				: NcCurveBy5Index.TryGetValue(curve, out int val)
					? val
					: -1;
		}

		/// <summary>
		/// For example, 25 becomes "RC-25". The result is -1 unless an RcCurve display string
		/// matches it exactly.
		/// </summary>
		public static int GetRcCurveIndex(int rcNum) => GetRcCurveIndex($"RC-{rcNum}");

		public static int GetRcCurveIndex(RcCurve curve) =>
			curve.IsDefined() ? GetRcCurveIndex(curve.GetDisplayString()) : -1;

		public static int GetRcCurveIndex(string curve)
		{

			return string.IsNullOrWhiteSpace(curve)
				? -1
				: RcCurveIndex.TryGetValue(curve, out int val)
					? val
					: -1;
		}

		/// <summary>
		/// For example, 20 becomes "NR-20". The result is -1 unless an NrCurve display string
		/// matches it exactly.
		/// </summary>
		public static int GetNrCurveIndex(int nrNum) => GetNrCurveIndex($"NR-{nrNum}");

		public static int GetNrCurveIndex(NrCurve curve) =>
			curve.IsDefined() ? GetNrCurveIndex(curve.GetDisplayString()) : -1;

		public static int GetNrCurveIndex(string curve)
		{
			return string.IsNullOrWhiteSpace(curve)
				? -1
				: NrCurveIndex.TryGetValue(curve, out int val)
					? val
					: -1;
		}
		/// <summary>
		/// Converts the given byte array to a structure using the offset in the array as a starting point or interrim structure size. Marshall will
		/// throw an exception if the structure size is greater than the byte array size, so the data array in all these structures must be the minimum
		/// size supported by the controller.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="byteArray"></param>
		/// <param name="offset"></param>
		/// <returns></returns>
		public static T ByteArrayToStruct<T>(byte[] byteArray, int offset = 0) where T : struct, ISupportByteArrayConversion
		{
			T obj = new T();
			int sz = Marshal.SizeOf(typeof(T));
			IntPtr buff = Marshal.AllocHGlobal(sz);

			try
			{
				// diff is the number of input bytes left after offset.
				int diff = byteArray.Length - offset;
				// When the input is shorter than the struct, the tail of the buffer is zeroed so
				// PtrToStructure reads zeros for the missing fields. Example: a 16-byte struct, a
				// 10-byte array and offset 4 give diff 6, amt 10 and sz 6. Buffer bytes 6 to 15
				// are zeroed, and bytes 4 to 9 of the array are copied into buffer bytes 0 to 5.
				if ((diff > 0) && (sz > diff))
				{
					int amt = sz - diff;
					sz = Math.Min(sz, diff);
					Marshal.Copy(new byte[amt], 0, buff + sz, amt);
				}

				if (sz >= 0 && sz <= byteArray.Length)
				{
					Marshal.Copy(byteArray, offset, buff, sz);
				}
				// The struct is built from the unmanaged buffer, so its field layout follows the
				// marshaling layout of T.
				obj = Marshal.PtrToStructure<T>(buff);
			}
			catch (Exception Excep)
			{
				// The formatted text is discarded. The bare throw rethrows the original exception
				// with its stack trace, and the finally block still frees the buffer.
				_ = Excep.ToFullExceptionString();
				throw;
			}
			finally
			{
				// Runs on both success and failure, so the AllocHGlobal block is always released.
				Marshal.FreeHGlobal(buff);
			}

			return obj;
		}

		public static unsafe byte[] StructToByteArray<T>(T obj, int offset = 0) where T : struct, ISupportByteArrayConversion
		{
			// The result is exactly the marshaled size of T.
			byte[] byteArray = new byte[Marshal.SizeOf(typeof(T))];

			// Pinning the array stops the garbage collector from moving it while StructureToPtr
			// writes through the raw pointer.
			fixed (byte* TempPtr = byteArray)
			{
				IntPtr ip = (IntPtr)TempPtr;
				try
				{
					// fDeleteOld is false because the target is a fresh zeroed array with nothing
					// to free.
					Marshal.StructureToPtr(obj, ip, false);
				}
				catch (Exception)
				{
					throw;
				}
			}

			return byteArray;
		}

		public static string ByteArrayToString(byte[] byteArray)
		{
			// Each byte becomes the char with the same code, from 0 to 255. Unlike
			// CharArrayToString it does not stop at a zero byte, so embedded NULs stay in the
			// string.
			return byteArray.Aggregate("",
				(current, byChar) => current + (char)byChar
			);
		}

		/// <summary>
		/// Converts the char array to a string, which is only converted up to the first NOT_SET/null encountered.
		/// </summary>
		/// <param name="chArray"></param>
		/// <returns></returns>
		public static string CharArrayToString(char[] chArray)
		{
			return chArray.TakeWhile(ch => ch != '\0').Aggregate("",
											(current, ch) => current + ch);
		}

		public static byte[] StringToByteArray(string str)
		{
			// Null or empty input returns null, not an empty array.
			if (string.IsNullOrEmpty(str)) { return null; }
			byte[] byteArray = new byte[str.Length];
			for (int i = 0; i < str.Length; ++i)
			{
				// The cast keeps only the low 8 bits of each UTF-16 char. For example, U+00E9
				// becomes 0xE9, but U+0141 becomes 0x41. Only chars up to U+00FF survive a round
				// trip through ByteArrayToString.
				byteArray[i] = (byte)str[i];
			}
			return byteArray;
		}

		public static byte[] ToByteArray(bool[] array)
		{
			if (array == null)
			{
				throw new ArgumentNullException("array");
			}

			// Maps true to 1 and false to 0, one byte per element.
			return array.Select((bool x) => (byte)(x ? 1 : 0)).ToArray();
		}

		public static bool[] FromByteArray(byte[] byteArray)
		{
			if (byteArray == null)
			{
				throw new ArgumentNullException("byteArray");
			}

			// Any nonzero byte counts as true, so 0x02 reads as true and comes back from
			// ToByteArray as 0x01.
			return byteArray.Select((byte x) => x != 0x00).ToArray();
		}

		public static byte[] ToByteArray<T>(T[] array) where T : struct
		{
			// Buffer.BlockCopy copies raw memory in the machine's byte order and accepts only
			// arrays of primitive element types. Example: int[3] gives 12 bytes.
			var iSize = array.Length * Marshal.SizeOf(typeof(T));
			var byteArray = new Byte[iSize];
			Buffer.BlockCopy(array, 0, byteArray, 0, iSize);
			return byteArray;
		}

		public static T[] FromByteArray<T>(byte[] byteArray, ref int dim) where T : struct
		{

			int szT = Marshal.SizeOf(typeof(T));
			if (byteArray == null) { throw new ArgumentNullException("byteArray"); }
			// The length must be a whole number of elements even when the caller supplies dim.
			if ((byteArray.Length % szT) != 0) { throw new ArgumentException($"byteArray.Length not compatible with {typeof(T)}"); }
			// A dim of zero or less means infer the count from the data. The count is written back
			// through ref, so 12 bytes read as int set dim to 3.
			if (dim <= 0)
			{
				dim = byteArray.Length / szT;
			}

			// If dim is larger than the data holds, the elements past the data keep their default
			// value of zero.
			T[] result = new T[dim];

			// If we have too many elements to fit the destination array then 
			// we MUST restrict the copy to avoid buffer overrun. Otherwise 
			// BlockCopy will copy the entire input array.
			int amtToCopy = Math.Min(result.Length * szT, byteArray.Length);
			Buffer.BlockCopy(byteArray, 0, result, 0, amtToCopy);

			return result;
		}

		public static byte[] ToByteArray<T>(T[,] array) where T : struct
		{
			// array.Length counts every element across both dimensions. BlockCopy writes them row
			// by row, so a 2×3 int array gives 24 bytes: row 0 first, then row 1.
			var iSize = array.Length * Marshal.SizeOf(typeof(T));
			var byteArray = new Byte[iSize];
			Buffer.BlockCopy(array, 0, byteArray, 0, iSize);
			return byteArray;
		}

		/// <summary>
		/// Fills the result row by row. There is no check that the length is a multiple of the
		/// element size. Short data leaves the trailing elements at zero.
		/// </summary>
		public static T[,] FromByteArray<T>(byte[] byteArray, int dim1, int dim2) where T : struct
		{
			if (byteArray == null) { throw new ArgumentNullException("byteArray"); }
			if (dim1 <= 0) { throw new ArgumentOutOfRangeException("dim1", dim1, "array dimension must be > 0"); }
			if (dim2 <= 0) { throw new ArgumentOutOfRangeException("dim2", dim2, "array dimension must be > 0"); }

			int size = Marshal.SizeOf(typeof(T));

			T[,] result = new T[dim1, dim2];

			// If we have too many elements to fit the destination array then 
			// we MUST restrict the copy to avoid buffer overrun. Otherwise 
			// BlockCopy will copy the entire input array.
			int amtToCopy = Math.Min(result.GetLength(0) * result.GetLength(1) * size, byteArray.Length);
			Buffer.BlockCopy(byteArray, 0, result, 0, amtToCopy);
			return result;
		}

		//Conversion IP address to uint and vice versa
		public static uint IpAddressToNumber(IPAddress ipAddress)
		{
			// GetAddressBytes returns network order, with the most significant byte first. A null
			// address gives a null array, and the next calls then throw ArgumentNullException.
			var i = ipAddress?.GetAddressBytes();
			if (BitConverter.IsLittleEndian) { Array.Reverse(i); }
			return BitConverter.ToUInt32(i, 0);
		}

		public static uint IpAddressToNumber(string host)
		{
			uint num = 0;
			try
			{
				// A literal address is used directly. Anything else is treated as a host name and
				// resolved through DNS.
				if (!IPAddress.TryParse(host, out var ip))
				{
					// given name resolution another try
					IPHostEntry he = Dns.GetHostEntry(host);

					if (he.AddressList.Length > 0)
					{
						// Takes the first IPv4 entry. If there is none, ip stays null, the
						// conversion throws, and the catch returns 0.
						ip = Array.FindAll(he.AddressList, a => a.AddressFamily == AddressFamily.InterNetwork).FirstOrDefault();
					}
				}

				num = IpAddressToNumber(ip);
			}
			catch (Exception Ex)
			{
				_ = Ex.Message;
			}
			return num;
		}

		public static string NumberToDottedQuad(uint num)
		{
			return NumberToIpAddress(num).ToString();
		}

		public static IPAddress NumberToIpAddress(uint num)
		{
			IPAddress ipAddress = null;
			try
			{
				var b = BitConverter.GetBytes(num);
				if (BitConverter.IsLittleEndian) { Array.Reverse(b); }
				ipAddress = new IPAddress(b);
			}
			catch (Exception)
			{
				throw;
			}
			return ipAddress;
		}
		#endregion

		#region String Formatting

		/// <summary>
		/// Converts seconds to days, hours, minutes and seconds
		/// </summary>
		/// <param name="val"></param>
		/// <param name="days"></param>
		/// <param name="hours"></param>
		/// <param name="mins"></param>
		/// <param name="secs"></param>
		public static void SecondsToDDHHMMSS(float val, ref int days, ref int hours,
								ref int mins, ref float secs)
		{
			// A value of zero or less leaves all four ref arguments as the caller set them.
			if (val > 0)
			{
				// The cast binds before the division, so each step is an integer quotient of the
				// truncated remainder. Only secs keeps the fractional part of val.
				days = (int)val / SlmConstants.SecondsPerDay; val -= (days * SlmConstants.SecondsPerDay);
				hours = (int)val / SlmConstants.SecondsPerHour; val -= (hours * SlmConstants.SecondsPerHour);
				mins = (int)val / SlmConstants.SecondsPerMinute; val -= (mins * SlmConstants.SecondsPerMinute);
				secs = val;
			}
		}

		public static string SecondsToFormattedString(float val)
		{
			string newStr = "  ---  ";
			// Values at or below -0.9, or at int.MaxValue and above, show the placeholder. The
			// upper bound keeps the (int) casts in range. Inputs between -0.9 and 0 pass the check
			// but produce "00:00:00.0", because SecondsToDDHHMMSS leaves the zeros set here.
			if (val > -0.9f && val < 2147483647)
			{
				int days = 0, hours = 0, mins = 0;
				float secs = 0.0f;
				SecondsToDDHHMMSS(val, ref days, ref hours, ref mins, ref secs);

				if (days > 0)
				{
					// "Day" is used only for exactly one day. The day prefix appears only when
					// days is positive.
					string dayStr = days == 1 ? "Day" : "Days";
					newStr = $"{days} {dayStr} {hours:D2}:{mins:D2}:{secs.ToString("00.0")}";
				}
				else
				{
					newStr = $"{hours:D2}:{mins:D2}:{secs.ToString("00.0")}";
				}
			}

			return newStr;
		}

		public static string GetUnixTimeAsString(uint time, uint micro = 0, string format = "yyyy-MM-dd  HH:mm:ss")
		{
			return GetUnixTimeAsDateTime(time, micro).ToString(format);
		}

		public static DateTime GetUnixTimeAsDateTime(uint time, uint micro = 0)
		{
			// Widening uint to double is exact, so all 32-bit timestamps keep full precision.
			return GetUnixTimeAsDateTime((double)time, micro);
		}

		public static DateTime GetUnixTimeAsDateTime(double time, uint micro = 0)
		{
			// Microseconds add a fractional millisecond to the whole-second offset from
			// SlmConstants.Epoch.
			double ms = (time * SlmConstants.MilliPerSecond) + (micro > 0 ? (float)micro / SlmConstants.MicroPerMilli : 0);
			// AddMilliseconds throws ArgumentOutOfRangeException if the result falls outside the
			// DateTime range.
			return SlmConstants.Epoch.AddMilliseconds(ms);
		}

		public static string GetFormattedDateTime(uint timestamp, string format = "yyyy-MM-dd  HH:mm:ss")
		{
			// Only this overload turns timestamp 0 into an empty string. The micro overloads, and
			// the date and time helpers that pass 0 for micro, format 0 as SlmConstants.Epoch
			// itself.
			return timestamp != 0 ? GetFormattedDateTime(timestamp, 0, format) : "";
		}

		public static string GetFormattedDateTime(uint timestamp, uint micro, string format = "yyyy-MM-dd  HH:mm:ss")
		{
			return GetUnixTimeAsDateTime(timestamp, micro).ToString(format);
		}

		public static string GetFormattedDate(uint timestamp, string format = "yyyy-MM-dd")
		{
			return GetFormattedDate(timestamp, 0, format);
		}

		public static string GetFormattedDate(uint timestamp, uint micro, string format = "yyyy-MM-dd")
		{
			return GetFormattedDateTime(timestamp, micro, format);
		}

		/// <summary>
		/// In a DateTime custom format, a run of H longer than two still prints the two-digit hour
		/// of the day, so this does not count hours past 24.
		/// </summary>
		public static string GetFormattedTime(uint timestamp, string format = "HHH:mm:ss")
		{
			return GetFormattedDateTime(timestamp, 0, format);
		}

		public static string GetFormattedTime(uint timestamp, uint micro, string format = "HHH:mm:ss")
		{
			return GetFormattedDateTime(timestamp, micro, format);
		}

		public static string GetFormattedTimeMs(uint timestamp, string format = "HHH:mm:ss.f")
		{
			return GetFormattedDateTime(timestamp, 0, format);
		}

		public static string GetFormattedTimeMs(uint timestamp, uint micro = 0, string format = "HHH:mm:ss.f")
		{
			return GetFormattedDateTime(timestamp, micro, format);
		}

		/// <summary>
		/// A double timestamp carries fractional seconds straight into GetUnixTimeAsDateTime
		/// without going through the uint path.
		/// </summary>
		public static string GetFormattedTimeMs(double timestamp, uint micro = 0, string format = "HHH:mm:ss.f")
		{
			return GetUnixTimeAsDateTime(timestamp, micro).ToString(format);
		}

		/// <summary>
		/// The duration is in seconds, widened to double before conversion.
		/// </summary>
		public static string GetFormattedDuration(uint duration, bool showMilli = false, bool showDay = false, bool longDays = false) => GetFormattedDuration((double)duration, showMilli, showDay, longDays);

		/// <summary>
		/// Formats an elapsed time
		/// </summary>
		/// <param name="duration"></param>
		/// <param name="showMilli"></param>
		/// <param name="showDay"></param>
		/// <param name="longDays"></param>
		/// <returns></returns>
		public static string GetFormattedDuration(double duration, bool showMilli = false, bool showDay = false, bool longDays = false)
		{
			// Seconds are scaled by MilliPerSecond because TimeSpan is built from milliseconds.
			return GetFormattedDuration(TimeSpan.FromMilliseconds(duration * SlmConstants.MilliPerSecond), showMilli, showDay, longDays);
		}

		public static string GetFormattedDuration(TimeSpan span, bool showMilli = false, bool showDay = false, bool longDays = false)
		{
			// Each flag stays on only when there is something to show, so a span with zero
			// milliseconds or zero days drops that part even if it was asked for.
			showMilli = showMilli && span.Milliseconds > 0;
			showDay = showDay && span.Days > 0;

			// The resource text is chosen only by Days being greater than 1. It is used only in
			// the long-day branches, which need Days of at least 1.
			string daystr = span.Days > 1 ? Resources.GIDS_DAYS : Resources.GIDS_Day;

			if (showMilli && showDay)
			{
				return longDays ? $"{span.Days} {daystr} {span.Hours:00}:{span.Minutes:00}:{span.Seconds:00}.{span.Milliseconds:0}"
					: span.ToString(@"d\.hh\:mm\:ss.f");
			}
			else
			{
				// Example for 1 day, 2 h, 3 m, 4 s: showDay alone gives "1.02:03:04". Adding
				// longDays gives "1", then the GIDS_Day text, then "02:03:04". Without showDay the
				// days are folded into the hours as "26:03:04".
				return showDay
					? (longDays ? $"{span.Days} {daystr} {span.Hours:00}:{span.Minutes:00}:{span.Seconds:00}"
									: span.ToString(@"d\.hh\:mm\:ss"))
					: showMilli
					? $"{span.Hours + (span.Days * 24):##00}:{span.Minutes:00}:{span.Seconds:00}.{span.Milliseconds:0}"
					: $"{span.Hours + (span.Days * 24):##00}:{span.Minutes:00}:{span.Seconds:00}";
			}
		}

		public static string GetCellReference(int row, int col)
		{
			// Converts the column number to letters, then appends the row. With 26 letters
			// starting at 'A', row 3 and column 28 give "AB3".
			string cell = GetColumnAlpha(col);
			cell = GetCellReference(row, cell);
			return cell;
		}

		public static string GetCellReference(int row, string col)
		{
			// The text is joined as given, with no check of either part.
			return $"{col}{row}";
		}

		/// <summary>
		/// Uses bijective base-26, where there is no zero digit. A column of zero or less returns
		/// an empty string.
		/// </summary>
		public static string GetColumnAlpha(int col)
		{
			string retVal = string.Empty;
			while (col > 0)
			{
				// Example with 26 letters starting at 'A': 28 gives index 1, which is 'B'. The
				// next column is (28 − 1) / 26 = 1, giving index 0, which is 'A', and then 0, so
				// the result is "AB". For 26, index 25 is 'Z' and the next column is 0, so the
				// result is "Z".
				int letterIdx = (col - 1) % SlmConstants.LettersInAlphabet;
				retVal = $"{Convert.ToChar(SlmConstants.CapitalLetterOffset + letterIdx)}{retVal}";
				col = (col - letterIdx) / SlmConstants.LettersInAlphabet;
			}

			return retVal;
		}

		public static int GetColumnNumber(string col)
		{
			// An empty string throws ArgumentNullException, the same as null.
			if (string.IsNullOrEmpty(col))
				throw new ArgumentNullException("col");

			var val = 0;
			// Upper-casing makes "ab" and "AB" both give 28.
			col = col.ToUpperInvariant();

			for (int i = 0; i < col.Length; i++)
			{
				val *= SlmConstants.LettersInAlphabet;
				// Adding 1 makes 'A' worth 1, which mirrors the bijective scheme in
				// GetColumnAlpha.
				val += col[i] - 'A' + 1;
			}

			return val;
		}

		#endregion

		#region Conversion

		/// <summary>
		/// Gets the device type from meter type.
		/// </summary>
		/// <param name="type">The type.</param>
		/// <returns></returns>
		public static DeviceType GetDeviceTypeFromMeterType(MeterType type)
		{
			// Any type not matched below, including values not listed, stays SoundLevelMeter.
			DeviceType retVal = DeviceType.SoundLevelMeter;

			switch (type)
			{

				case MeterType.DirectIo:
				case MeterType.Unknown:
				case MeterType.LxT:
				case MeterType.LxTse:
				case MeterType.M831:
				case MeterType.M831C:
					retVal = DeviceType.SoundLevelMeter;
					break;

				case MeterType.HVM100:
				case MeterType.HVM200:
					retVal = DeviceType.HumanVibrationMeter;
					break;

				case MeterType.M730:
				case MeterType.M730IS:
				case MeterType.MWD730:
					retVal = DeviceType.Dosimeter;
					break;

				case MeterType.M821:
				case MeterType.M721:
				case MeterType.M821SE:
				case MeterType.M721SE:
				case MeterType.Pro616:
					retVal = DeviceType.X21;
					break;

				case MeterType.MCAL1150:
				case MeterType.MCAL1200:
				case MeterType.MCAL1250:
					retVal = DeviceType.Cal;
					break;
			}

			return retVal;
		}

		public static MeterType GetMeterTypeFromHeaderString(string headerStr)
		{
			MeterType meterType = MeterType.Unknown;

			string[] words;

			try
			{
				// Only the first space-separated word is used. Multi-word names such as "lxt se"
				// or "Spartan 730" therefore cannot match here. A null header throws inside the
				// try and is treated as Unknown.
				words = headerStr.Split(' ');
				meterType = GetMeterTypeFromModel(words[0]);
			}
			catch { }

			return meterType;
		}

		public static MeterType GetMeterTypeFromModel(string val)
		{
			MeterType mType = MeterType.Unknown;
			if (!string.IsNullOrWhiteSpace(val))
			{
				// Strips a leading uppercase M so "M831" and "831" map alike. A lowercase m is
				// kept.
				if (val.StartsWith("M"))
				{
					val = val.Substring(1);
				}

				var lVal = val.ToLower();
				switch (lVal)
				{
					// An exact "831c" in any case must be checked first, because the prefix test
					// below would otherwise take it as M831.
					case "831c":
						mType = MeterType.M831C;
						break;

					default:
						// This test uses the original-case value. Any other value starting with
						// "831", such as "831-2", becomes M831.
						if (val.StartsWith("831"))
						{
							mType = MeterType.M831;
						}
						else
						{
							switch (lVal)
							{
								case "lxt se":
								case "lxtse":
									mType = MeterType.LxTse;
									break;

								case "lxt":
								case "lxt1":
								case "lxt2":
									mType = MeterType.LxT;
									break;

								case "hvm200":
								case "hvm 200":
									mType = MeterType.HVM200;
									break;

								case "hvm100":
									mType = MeterType.HVM100;
									break;

								case "730":
									mType = MeterType.M730;
									break;

								case "730is":
									mType = MeterType.M730IS;
									break;

								case "wd-730":
								case "wd730":
									mType = MeterType.MWD730;
									break;

								case "821":
									mType = MeterType.M821;
									break;

								case "721":
									mType = MeterType.M721;
									break;

								case "821se":
									mType = MeterType.M821SE;
									break;

								case "pro616":
								case "pro 616":
									mType = MeterType.Pro616;
									break;

								case "721se":
									mType = MeterType.M721SE;
									break;

								case "cal1150":
									mType = MeterType.MCAL1150;
									break;

								case "cal1200":
									mType = MeterType.MCAL1200;
									break;

								case "cal1250":
									mType = MeterType.MCAL1250;
									break;

								default:
									// Falls back to prefix matching on the case-preserved value,
									// after the M has been stripped.
									mType = GetMeterTypeFromFullModel(val);
									break;
							}
						}

						break;
				}
			}

			return mType;
		}

		/// <summary>
		/// Gets the meter type from full model.
		/// </summary>
		/// <param name="val">The full model string.</param>
		/// <returns></returns>
		public static MeterType GetMeterTypeFromFullModel(string val)
		{
			MeterType mType = MeterType.Unknown;

			if (!string.IsNullOrWhiteSpace(val))
			{
				// Prefix checks are case-sensitive, and the order matters wherever one prefix
				// begins another.
				if (val.StartsWith("SoundAdvisor"))
				{
					mType = MeterType.M831C;
				}
				else if (val.StartsWith("Model 831"))
				{
					mType = MeterType.M831;
				}
				else if (val.StartsWith("Sonitus Sonisens") || val == "Pro 616")
				{
					mType = MeterType.Pro616;
				}
				else
				{
					if (val.StartsWith("SoundExpert") || val.StartsWith("BrireTo SoundExpert"))
					{
						// "821" is checked before "721". A SoundExpert string containing neither
						// becomes LxTse.
						if (val.Contains("821")) mType = MeterType.M821SE;
						else if (val.Contains("721")) mType = MeterType.M721SE;
						else mType = MeterType.LxTse;
					}
					else if (val.StartsWith("SoundTrack"))
					{
						mType = MeterType.LxT;
					}
					else if (val.StartsWith("HVM200"))
					{
						mType = MeterType.HVM200;
					}
					else if (val.StartsWith("HVM100"))
					{
						mType = MeterType.HVM100;
					}
					else if (val.StartsWith("Spartan 730IS"))
					{
						mType = MeterType.M730IS;
					}
					else if (val.StartsWith("Spartan 730"))
					{
						mType = MeterType.M730;
					}
					else if (val.StartsWith("SOLVAVEX") || val == "WD730" || val == "WD-730")
					{
						mType = MeterType.MWD730;
					}
					else if (val.StartsWith("Model 821") || val.StartsWith("Spartan 821") || val.StartsWith("BrireTo Spartan 821"))
					{
						mType = MeterType.M821;
					}
					else if (val.StartsWith("Model 721") || val.StartsWith("Spartan 721") || val.StartsWith("BrireTo Spartan 721"))
					{
						mType = MeterType.M721;
					}
				}
			}

			return mType;
		}

		/// <summary>
		/// Gets the meter type as the model name.
		/// </summary>
		/// <param name="val"></param>
		/// <returns></returns>
		public static string GetModelFromMeterType(MeterType val)
		{
			// Returns the enum's display string, not the longer SlmConstants name used by
			// GetFullModelString.
			return val.GetDisplayString();
		}

		public static string GetFullModelString(MeterType meterType)
		{
			string retStr = string.Empty;

			switch (meterType)
			{
				case MeterType.M831C: retStr = SlmConstants.ModelName831C; break;
				case MeterType.M831: retStr = SlmConstants.ModelName831; break;
				case MeterType.LxT: retStr = SlmConstants.ModelNameLxT; break;
				case MeterType.LxTse: retStr = SlmConstants.ModelNameLxTse; break;
				case MeterType.HVM200: retStr = SlmConstants.ModelNameHVM200; break;
				case MeterType.HVM100: retStr = SlmConstants.ModelNameHVM100; break;
				case MeterType.M730: retStr = SlmConstants.ModelName730; break;
				case MeterType.M730IS: retStr = SlmConstants.ModelName730IS; break;
				case MeterType.MWD730: retStr = SlmConstants.ModelNameWD730; break;
				case MeterType.M821: retStr = SlmConstants.ModelName821; break;
				case MeterType.M721: retStr = SlmConstants.ModelName721; break;
				case MeterType.M821SE: retStr = SlmConstants.ModelName821se; break;
				case MeterType.Pro616: retStr = SlmConstants.ModelNamePro616; break;
				case MeterType.M721SE: retStr = SlmConstants.ModelName721se; break;
				// The calibrator types, DirectIo and Unknown all fall through and return an empty
				// string.
				case MeterType.Unknown:
				default: break;
			}

			return retStr;
		}

		#region Unit Conversion

		/// <summary>
		/// Converts the hours to seconds.
		/// </summary>
		/// <param name="hours">The hours.</param>
		/// <returns></returns>
		public static int ConvertHoursToSeconds(int hours)
		{
			// Integer multiplication. In an unchecked context, very large hour counts wrap instead
			// of throwing.
			return hours * SlmConstants.SecondsPerHour;
		}

		/// <summary>
		/// Converts the seconds to milli.
		/// </summary>
		/// <param name="seconds">The seconds.</param>
		/// <returns></returns>
		public static uint ConvertSecondsToMilliSeconds(int seconds)
		{
			return (uint)(seconds * SlmConstants.MilliPerSecond);
		}

		/// <summary>
		/// Converts the milli to micro secondss.
		/// </summary>
		/// <param name="milli">The milli.</param>
		/// <returns></returns>
		public static uint ConvertMilliToMicroSeconds(uint milli)
		{
			return milli * SlmConstants.MicroPerMilli;
		}

		/// <summary>
		/// Converts the micro to milli seconds.
		/// </summary>
		/// <param name="micro">The micro.</param>
		/// <returns></returns>
		public static uint ConvertMicroToMilliSeconds(uint micro)
		{
			// Integer division truncates, so any part below one whole millisecond is dropped
			// rather than rounded.
			return micro / SlmConstants.MicroPerMilli;
		}

		/// <summary>
		/// Converts the milli to seconds.
		/// </summary>
		/// <param name="milli">The milli.</param>
		/// <returns></returns>
		public static uint ConvertMilliToSeconds(uint milli)
		{
			// Integer division truncates partial seconds.
			return milli / SlmConstants.MilliPerSecond;
		}

		#endregion

		#endregion
	}
}
