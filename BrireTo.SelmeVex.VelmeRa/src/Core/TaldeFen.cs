/*
 * Provides shared helpers for converting between byte buffers and structs, arrays, strings and
 * serialized objects, plus IPv4 number conversion, elapsed-time and Unix-time formatting,
 * spreadsheet cell references and meter model names. The TaldeFen helpers are stateless statics,
 * and most are independent, but several come in inverse pairs: struct and array packing, IP number
 * and address, column letters and numbers, model string and meter type. LDDeviceNode is an
 * abstract base that holds a meter's identity and a short display name for its type. LDException
 * carries an LDError code whose enum name becomes the message. SingleAccessResource wraps a named
 * machine-wide mutex: acquire it in the constructor and release it through Dispose inside a using
 * block.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace BrireTo.SelmeVex.VelmeRa.Core
{
    //==================================================================================================
    #region  TaldeFen
    //==================================================================================================

    public class TaldeFen
    {
        /// <summary>
        /// Multiplicative unit factors: multiply a value in the first unit by the factor to get the
        /// second unit, for example metres times MetersToFeet gives feet.
        /// </summary>
        public static readonly float MetersToFeet = 3.28084f;
        public static readonly float MmToIn = 0.03936996f;
        public static readonly float Cm2ToIn2 = 0.1550003f;
        public static readonly float KphToMph = 0.6213712f;
        public static readonly float MpsToMph = 2.236936f;
        //--------------------------------------------------------------------
        public static T ByteArrayToStruct<T>(byte[] byteArray, int offset = 0) where T : struct
        {
            // Unpacks a marshalled struct from byteArray starting at offset. It uses a temporary
            // unmanaged block because PtrToStructure only reads from a pointer.
            T theStruct;
            int structSize = Marshal.SizeOf(typeof(T));

            IntPtr ptr = Marshal.AllocHGlobal(structSize);
            try
            {
                // If fewer bytes remain than the struct needs, the missing tail of the unmanaged
                // block is zero-filled first and structSize shrinks to the bytes available. For
                // example, a 16-byte struct with 10 bytes left gets 6 zero bytes at ptr+10, then
                // 10 data bytes at ptr.
                if (structSize > (byteArray.Length - offset))
                {
                    int remainder = structSize - (byteArray.Length - offset);
                    structSize = Math.Min(structSize, (byteArray.Length - offset));
                    byte[] temp = new byte[remainder];
                    Marshal.Copy(temp, 0, ptr + structSize, remainder);
                }
                Marshal.Copy(byteArray, offset, ptr, structSize);
                theStruct = (T)Marshal.PtrToStructure(ptr, typeof(T));
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
            return theStruct;
        }
        //--------------------------------------------------------------------
        public static byte[] StructToByteArray<T>(T obj, int offset = 0) where T : struct
        {
            // The offset here applies to the output array. The first size-offset bytes of the
            // marshalled struct land at byteArray[offset..], and the leading offset bytes stay
            // zero.
            int size = Marshal.SizeOf(typeof(T));
            byte[] byteArray = new byte[size];

            IntPtr ptr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(obj, ptr, false);
                Marshal.Copy(ptr, byteArray, offset, size - offset);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
            return byteArray;
        }
        //--------------------------------------------------------------------
        public static string ByteArrayToString(byte[] byteArray)
        {
            // Each byte becomes the char with the same code (0–255). No text encoding is applied,
            // so this is the inverse of StringToByteArray only for chars below 256.
            return byteArray.Aggregate((string)"", (current, byChar) => (current + ((char)byChar)));
        }
        //--------------------------------------------------------------------
        public static string CharArrayToString(char[] chArray)
        {
            // Stops at the first NUL char, as with a C string. An array with no NUL is converted
            // whole, and an empty array gives "".
            return chArray.TakeWhile<char>(ch => ch != (char)0).Aggregate((string)"", (current, ch) => (current + ch));
        }
        //--------------------------------------------------------------------
        public static byte[] StringToByteArray(string str)
        {
            // Null or empty input gives null rather than an empty array. Each char is cast to
            // byte, so only its low 8 bits are kept.
            if (string.IsNullOrEmpty(str))
                return null;
            byte[] bytes = new byte[str.Length];
            for (int i = 0; i < str.Length; ++i)
            {
                bytes[i] = (byte)str[i];
            }

            return bytes;
        }
        //--------------------------------------------------------------------
        public static byte[] ToByteArray(bool[] array)
        {
            if (array == null)
            {
                throw new ArgumentNullException("array");
            }

            // Maps true to 1 and false to 0, one byte per element.
            return array.Select<bool, byte>(x => (byte)(!x ? 0 : 1)).ToArray();
        }
        //--------------------------------------------------------------------
        public static bool[] FromByteArray(byte[] byteArray)
        {
            if (byteArray == null)
            {
                throw new ArgumentNullException("byteArray");
            }

            // Any non-zero byte becomes true, so 2 or 255 also read as true.
            return byteArray.Select<byte, bool>(x => (bool)(x == 0 ? false : true)).ToArray();
        }
        //--------------------------------------------------------------------
        public static byte[] ToByteArray<T>(T[] array) where T : struct
        {
            // Copies raw element memory with Buffer.BlockCopy, which accepts only arrays of
            // primitive types and throws ArgumentException for others. The byte count uses
            // Marshal.SizeOf for the element size.
            int byteLength = array.Length * Marshal.SizeOf(typeof(T));
            byte[] byteArray = new byte[byteLength];
            Buffer.BlockCopy(array, 0, byteArray, 0, byteLength);
            return byteArray;
        }
        //--------------------------------------------------------------------
        public static T[] FromByteArray<T>(byte[] byteArray, ref int dim) where T : struct
        {
            // The buffer must hold a whole number of T elements. For example, 10 bytes for an int
            // array throws.
            int tSize = Marshal.SizeOf(typeof(T));
            if (byteArray == null)
            {
                throw new ArgumentNullException("byteArray");
            }
            if ((byteArray.Length % tSize) != 0)
            {
                throw new ArgumentException(string.Format("byteArray.Length not compatible with {0}", typeof(T)));
            }

            // A dim of zero or less asks for the size to be derived, and the result is written
            // back through the ref. For example, 12 bytes of int with dim 0 sets dim to 3.
            if (dim <= 0)
            {
                dim = (byteArray.Length / tSize);
            }

            T[] array = new T[dim];
            // The copy is limited to the smaller of the target and source sizes. With 12 bytes of
            // int and dim 5, elements 0–2 are filled and 3–4 stay 0; with dim 2, only the first 8
            // bytes are used.
            int byteLength = Math.Min((array.Length * tSize), byteArray.Length);
            Buffer.BlockCopy(byteArray, 0, array, 0, byteLength);
            return array;
        }
        //--------------------------------------------------------------------
        public static byte[] ToByteArray<T>(T[,] array) where T : struct
        {
            // A 2-D array is copied as one contiguous row-major block, with row 0's elements
            // first.
            int byteLength = array.Length * Marshal.SizeOf(typeof(T));
            byte[] byteArray = new byte[byteLength];
            Buffer.BlockCopy(array, 0, byteArray, 0, byteLength);
            return byteArray;
        }
        //--------------------------------------------------------------------
        public static T[,] FromByteArray<T>(byte[] byteArray, int dim1, int dim2) where T : struct
        {

            if (byteArray == null)
            {
                throw new ArgumentNullException("byteArray");
            }
            if (dim1 <= 0)
            {
                throw new ArgumentOutOfRangeException("dim1", dim1, "array dimension must be > 0");
            }
            if (dim2 <= 0)
            {
                throw new ArgumentOutOfRangeException("dim2", dim2, "array dimension must be > 0");
            }

            T[,] array = new T[dim1, dim2];
            // Like the 1-D version, the copy is capped at whichever is smaller, the array or the
            // buffer. Any elements not covered keep their default value, and extra bytes are
            // ignored.
            int byteLength = Math.Min((array.GetLength(0) * array.GetLength(1) * Marshal.SizeOf(typeof(T))), byteArray.Length);
            Buffer.BlockCopy(byteArray, 0, array, 0, byteLength);
            return array;
        }
        //--------------------------------------------------------------------
        public static T ByteArrayToObject<T>(byte[] byteArray) where T : class
        {
            // Returns null on any failure: null input, a corrupt stream, or an object that is not
            // a T (the as cast). Callers must check for null.
            T retVal = null;
            try
            {
                // Convert a binary array to an Object
                using (MemoryStream memStream = new MemoryStream(byteArray))
                {
                    memStream.Position = 0;
                    BinaryFormatter binaryFormmater = new BinaryFormatter();
                    retVal = binaryFormmater.Deserialize(memStream) as T;
                }
            }
            catch (Exception)
            {
                // Silently fail, let the caller decide what to do;
            }
            return retVal;
        }
        //--------------------------------------------------------------------
        public static byte[] ObjectToByteArray(System.Object obj)
        {
            // Returns null when serialization throws, for example when obj's type is not marked
            // serializable.
            byte[] retVal = null;
            try
            {
                // Convert an Object to an array of bytes
                using (MemoryStream memStream = new MemoryStream())
                {
                    BinaryFormatter binaryFormmater = new BinaryFormatter();
                    binaryFormmater.Serialize(memStream, obj);
                    retVal = memStream.ToArray();
                }
            }
            catch (Exception)
            {
                // Silently fail, let the caller decide what to do;
            }
            return retVal;
        }
        //--------------------------------------------------------------------
        public static uint IpAddressToNumber(System.Net.IPAddress address)
        {
            // Formats the address as text and passes it to the string overload, so it goes through
            // the same Dns.GetHostEntry lookup.
            return IpAddressToNumber(address.ToString());
        }
        //--------------------------------------------------------------------
        public static uint IpAddressToNumber(string address)
        {
            // Accepts a host name or an address string and resolves it with Dns.GetHostEntry.
            // Resolution errors are rethrown to the caller, and an empty address list returns 0.
            uint ipNum = 0;
            try
            {
                System.Net.IPHostEntry host = System.Net.Dns.GetHostEntry(address);
                if (host.AddressList.Length > 0)
                {
                    // Get the first IPv4 address
                    System.Net.IPAddress ip = Array.FindAll(host.AddressList,
                        a => (a.AddressFamily == AddressFamily.InterNetwork))[0];

                    byte[] ipBytes = ip.GetAddressBytes();
                    // GetAddressBytes gives network order, first octet first. Reversing on
                    // little-endian hosts makes the first octet the most significant byte of the
                    // uint, matching NumberToIpAddress.
                    if (BitConverter.IsLittleEndian)
                        Array.Reverse(ipBytes);

                    ipNum = BitConverter.ToUInt32(ipBytes, 0);
                }
            }
            catch (Exception)
            {
                // Let the caller decide how to handle errors
                throw;
            }
            return ipNum;
        }
        //--------------------------------------------------------------------
        public static string NumberToDottedQuad(uint num)
        {

            return NumberToIpAddress(num).ToString();
        }
        //--------------------------------------------------------------------
        public static System.Net.IPAddress NumberToIpAddress(uint num)
        {
            System.Net.IPAddress ipAddr = null;
            try
            {
                // The inverse of IpAddressToNumber: the uint's most significant byte becomes the
                // first octet. GetBytes yields the low byte first on little-endian hosts, hence
                // the reverse.
                byte[] ipBytes = BitConverter.GetBytes(num);
                if (BitConverter.IsLittleEndian)
                    Array.Reverse(ipBytes);

                ipAddr = new IPAddress(ipBytes);
            }
            catch (Exception)
            {
                // Let the caller decide how to handle errors
                throw;
            }
            return ipAddr;

        }
        //--------------------------------------------------------------------
        public static void SecondsToDDHHMMSS(float val, ref int days, ref int hours, ref int mins, ref float secs)
        {
            // Splits a seconds count into days, hours, minutes and leftover seconds using the
            // SlmConstants unit sizes. For zero or negative input the ref outputs are left as the
            // caller set them.
            if (val > 0)
            {
                // The cast applies to val before the division, so this is integer division.
                // Subtracting the whole units keeps the fractional part of val for secs.
                days = (int)val / SlmConstants.SecondsPerDay;
                val -= (days * SlmConstants.SecondsPerDay);

                hours = (int)val / SlmConstants.SecondsPerHour;
                val -= (hours * SlmConstants.SecondsPerHour);

                mins = (int)val / SlmConstants.SecondsPerMinute;
                val -= (mins * SlmConstants.SecondsPerMinute);

                secs = val; // don't convert to int, so remaining fraction of seconds will get left
            }
        }
        //--------------------------------------------------------------------
        public static string SecondsToFormatedString(float val)
        {
            // Values at or below -0.9 produce the placeholder. Values between -0.9 and 0 pass the
            // check but are not split, so they show as 00:00:00.0.
            string retVal = "  ---  ";
            if (val > -0.9f)
            {
                int days = 0;
                int hours = 0;
                int mins = 0;
                float secs = 0;
                SecondsToDDHHMMSS(val, ref days, ref hours, ref mins, ref secs);
                // The day prefix appears only when days is at least 1, singular for exactly 1. For
                // example, days 1, hours 2, mins 3 and secs 7.5 gives "1 Day 02:03:07.5".
                if (days > 0)
                {
                    string dayStr = days == 1 ? "Day" : "Days";
                    retVal = string.Format("{0} {1} {2:D2}:{3:D2}:{4}", days, dayStr, hours, mins, secs.ToString("00.0"));
                }
                else
                {
                    retVal = string.Format("{0:D2}:{1:D2}:{2}", hours, mins, secs.ToString("00.0"));
                }
            }

            return retVal;

        }
        //--------------------------------------------------------------------
        public static System.DateTime GetUnixTimeAsDateTime(uint time, uint usecs = 0)
        {
            // time is whole seconds added to SlmConstants.Epoch. Microseconds are truncated to
            // whole milliseconds: 1500 usecs adds 1 ms, and 999 adds nothing.
            DateTime retVal = SlmConstants.Epoch.AddSeconds(time);
            if (usecs > 0)
            {
                int msecs = (int)(usecs / 1000);
                TimeSpan ts = new TimeSpan(0, 0, 0, 0, msecs);
                retVal += ts;
            }
            return retVal;

        }
        //--------------------------------------------------------------------
        public static string GetUnixTimeAsString(uint time, uint usecs = 0, string format = "yyyy-MM-dd  HH:mm:ss")
        {
            // The default format puts two spaces between the date and the time.
            string retVal = GetUnixTimeAsDateTime(time, usecs).ToString(format);
            return retVal;
        }
        //--------------------------------------------------------------------
        public static string GetCellReference(int row, int col)
        {
            string colAlpha = GetColumnAlpha(col);
            string retVal = GetCellReference(row, colAlpha);

            return retVal;
        }

        //--------------------------------------------------------------------
        public static string GetCellReference(int row, string col)
        {
            // Produces column letters followed by the row number, for example row 3 and column
            // "AB" gives "AB3". Neither value is checked.
            string retVal = string.Format("{0}{1}", col, row);
            return retVal;
        }

        //--------------------------------------------------------------------
        /// <summary>
        /// Converts a 1-based column number to alpha-numeric representation
        /// </summary>
        /// <param name="col">1-based column number</param>
        /// <returns>AlphaNumeric reference for the column</returns>
        /// 
        public static string GetColumnAlpha(int col)
        {
            // Converts to bijective base 26, which has no zero digit. Tracing col 28: remainder 1
            // gives 'B' and col becomes 1; then remainder 0 gives 'A' and col becomes 0, giving
            // "AB". Col 26 gives "Z", and 0 or negative gives "".
            string retVal = string.Empty;
            while (col > 0)
            {
                int reminder = (col - 1) % 26;
                retVal = Convert.ToChar('A' + reminder).ToString() + retVal;
                col = (col - reminder) / 26;
            }
            return retVal;
        }

        //--------------------------------------------------------------------
        public static int GetColumnNumber(string col)
        {
            // The inverse of GetColumnAlpha, case-insensitive: "ab" gives 1, then 1*26+2 = 28.
            // Characters outside A–Z are not rejected and add their raw offset from 'A'.
            if (string.IsNullOrEmpty(col))
                throw new ArgumentNullException("col");

            int retVal = 0;
            col = col.ToUpperInvariant();

            // Loop from left to right. Base26 (65='A')
            for (int i = 0; i < col.Length; i++)
            {
                retVal *= 26;
                retVal += (col[i] - 'A' + 1);
            }
            return retVal;
        }

        //--------------------------------------------------------------------
        public static BrireTo.SelmeVex.VelmeRa.Legacy.MeterType GetMeterTypeFromModel(string val)
        {
            BrireTo.SelmeVex.VelmeRa.Legacy.MeterType retVal = BrireTo.SelmeVex.VelmeRa.Legacy.MeterType.Unknown;
            // The replacements are case-sensitive and apply anywhere in the string, not only at
            // the start. They run before the prefix tests, so "M831C" and "831C" match the same
            // branch.
            val = val.Replace("M831", "831"); // Removed leading "M"
            val = val.Replace("M730", "730"); // Removed leading "M"

            // Longer prefixes are tested before their shorter forms ("831C" before "831", "LxT se"
            // before "LxT"), because the shorter test would also match. Strings matching no
            // branch, including those starting with "730", return Unknown.
            if (val.StartsWith("831C", StringComparison.OrdinalIgnoreCase))
            {
                retVal = BrireTo.SelmeVex.VelmeRa.Legacy.MeterType.M831C;
            }
            else if (val.StartsWith("831", StringComparison.OrdinalIgnoreCase))
            {
                retVal = BrireTo.SelmeVex.VelmeRa.Legacy.MeterType.M831;
            }
            else if (val.StartsWith("LxT se", StringComparison.OrdinalIgnoreCase))
            {
                retVal = BrireTo.SelmeVex.VelmeRa.Legacy.MeterType.LxTse;
            }
            else if (val.StartsWith("LxT", StringComparison.OrdinalIgnoreCase))
            {
                retVal = BrireTo.SelmeVex.VelmeRa.Legacy.MeterType.LxT;
            }
            else if (val.StartsWith("HVM100", StringComparison.OrdinalIgnoreCase))
            {
                retVal = BrireTo.SelmeVex.VelmeRa.Legacy.MeterType.HVM100;
            }
            else if (val.StartsWith("HVM200", StringComparison.OrdinalIgnoreCase) ||
                val.StartsWith("HVM 200", StringComparison.OrdinalIgnoreCase))
            {
                retVal = BrireTo.SelmeVex.VelmeRa.Legacy.MeterType.HVM200;
            }
            return retVal;
        }

        //--------------------------------------------------------------------
        public static string GetModelFromMeterType(BrireTo.SelmeVex.VelmeRa.Legacy.MeterType val)
        {
            // Uses the enum member name with the leading M dropped for 831 and 730 types, so M831C
            // gives "831C". Any name containing "unknown" in any case gives an empty string.
            string retVal = val.ToString().Replace("M831", "831"); // Removed leading "M"
            retVal = retVal.Replace("M730", "730"); // Removed leading "M" 
            if (retVal.ToLower().Contains("unknown"))
                retVal = string.Empty;
            return retVal;
        }
    }
    #endregion //TaldeFen

    //==================================================================================================
    #region  LDDeviceNode
    public abstract class LDDeviceNode
    {
        #region DataMembers
        public string SerialNumber { get; set; }
        public string MeterName { get; set; }
        public BrireTo.SelmeVex.VelmeRa.Legacy.MeterType MeterType { get; set; }
        public DateTime LastConnected { get; set; }
        #endregion //DataMembers

        // Constructors 
        public LDDeviceNode(string sn, BrireTo.SelmeVex.VelmeRa.Legacy.MeterType type)
        {
            // MeterName and LastConnected are not set here and keep their defaults until assigned.
            SerialNumber = sn;
            MeterType = type;
        }

        public string MeterTypeString()
        {
            string retVal = string.Empty;
            // Gives a coarser display name than GetModelFromMeterType: both 831 variants give
            // "831", and both LxT variants give "LxT". Any type not listed, such as Unknown, gives
            // an empty string.
            switch (MeterType)
            {
                case BrireTo.SelmeVex.VelmeRa.Legacy.MeterType.M831:
                case BrireTo.SelmeVex.VelmeRa.Legacy.MeterType.M831C:
                    retVal = "831"; break;
                case BrireTo.SelmeVex.VelmeRa.Legacy.MeterType.LxT:
                case BrireTo.SelmeVex.VelmeRa.Legacy.MeterType.LxTse:
                    retVal = "LxT"; break;
                case BrireTo.SelmeVex.VelmeRa.Legacy.MeterType.HVM200:
                    retVal = "HVM200"; break;
                case BrireTo.SelmeVex.VelmeRa.Legacy.MeterType.HVM100:
                    retVal = "HVM100"; break;
                case BrireTo.SelmeVex.VelmeRa.Legacy.MeterType.M730:
                    retVal = "Dosi 730"; break;
            }
            return retVal;
        }

    }

    #endregion // LDDeviceNode

    #region LDException 
    //==================================================================================================
    [Serializable]
    public class LDException : Exception
    {
        //==================================================================================================
        public LDException(LDError error)
            : base(ErrorString(error))
        {
            this.Error = error;
        }

        /// <summary>
        /// Any int is accepted and cast to LDError even if the enum defines no such value. The
        /// message then comes from the int overload of ErrorString.
        /// </summary>
        public LDException(int errNum)
            : base(ErrorString(errNum))
        {
            this.Error = (LDError)errNum;
        }

        /// <summary>
        /// With an explicit message, Message is that text, but ToString still returns only the
        /// error's enum name.
        /// </summary>
        public LDException(LDError error, string message)
            : base(message)
        {
            this.Error = error;
        }

        public LDException(int error, string message)
            : base(message)
        {
            this.Error = (LDError)error;
        }

        public LDError Error { get; private set; }

        public static string ErrorString(LDError error)
        {
            return Enum.GetName(typeof(LDError), error);
        }

        public static string ErrorString(int errNum)
        {
            // Undefined codes fall back to a readable form that includes the number. For example,
            // an undefined 42 gives "LD ERROR [42]".
            if (Enum.IsDefined(typeof(LDError), errNum))
                return Enum.GetName(typeof(LDError), errNum);

            return "LD ERROR [" + errNum + "]";
        }

        public override string ToString()
        {
            return ErrorString(this.Error);
        }

    }
    #endregion LDException 
    //==================================================================================================


    public class SingleAccessResource : IDisposable
    {
        //==================================================================================================
        // Class that enforces single-instance, global across process/AppDomain access.
        // This class encapsilates System.Threading.Mutex object with some sensible defaults and guarantees 
        // that an exception won't get raised when it's disposed of if it didn't get constructed/acquired successfully.
        // It should be used via a using() statement, similar to the following
        // using(new SingleAccessResource()){}
        //==================================================================================================
        static string DefaultResourceId = ((System.Runtime.InteropServices.GuidAttribute)
            System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(System.Runtime.InteropServices.GuidAttribute), false).GetValue(0)).Value.ToString();

        /// <summary>
        /// Only set to true once WaitOne succeeds or an abandoned mutex is taken over. Dispose uses
        /// it so that it only releases ownership this instance actually holds.
        /// </summary>
        Mutex _mutex;
        bool _hasHandle = false;
        bool isDisposed;

        //--------------------------------------------------------------------
        public SingleAccessResource() : this(0)
        {
        }
        //--------------------------------------------------------------------
        public SingleAccessResource(int timeOut) : this(timeOut, DefaultResourceId)
        {
        }
        //--------------------------------------------------------------------
        public SingleAccessResource(int timeOut, string resourceId)
        {
            if (string.IsNullOrEmpty(resourceId))
            {
                throw new ArgumentNullException("resourceId cannot be null or empty!");
            }

            bool newMutex;
            // The doubled braces in the format string are literal, giving Global\{id}. The Global
            // prefix makes the name visible across sessions on the machine.
            string mutex = string.Format(@"Global\{{{0}}}", resourceId);
            // initiallyOwned is false, so ownership comes only from the WaitOne below. newMutex is
            // not used afterwards.
            _mutex = new System.Threading.Mutex(false, mutex, out newMutex);

            try
            {
                // A timeout of 0, the default, tries once without waiting, so a second holder
                // causes an immediate TimeoutException. A negative value waits indefinitely.
                timeOut = timeOut < 0 ? Timeout.Infinite : timeOut; // negative timeOut means infinity
                _hasHandle = _mutex.WaitOne(timeOut, false);

                if (!_hasHandle)
                {
                    throw new TimeoutException("Timeout waiting for exclusive access on SingleAccessResource");
                }
            }
            catch (AbandonedMutexException)
            {
                // AbandonedMutex is existent, but was newly opened during this session.
                _hasHandle = true;
            }
        }

        //--------------------------------------------------------------------
        protected void Dispose(Boolean disposing)
        {
            // isDisposed makes repeated Dispose calls do nothing. A Mutex must be released on the
            // thread that acquired it, so dispose from the same thread that constructed the
            // instance.
            if (!isDisposed)
            {
                if (disposing)
                {
                    if (_mutex != null)
                    {
                        if (_hasHandle)
                            _mutex.ReleaseMutex();
                        // Close runs whether or not ownership was obtained, so the named mutex
                        // handle is freed either way.
                        _mutex.Close();
                    }
                }

                isDisposed = true;
            }
        }

        //--------------------------------------------------------------------
        public void Dispose()
        {
            Dispose(true);
        }
    }


}
