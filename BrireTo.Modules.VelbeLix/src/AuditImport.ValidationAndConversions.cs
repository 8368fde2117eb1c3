/*
 * Checks imported equipment records for blank identity strings, builds identifiers and timestamps,
 * and reshapes flat legacy arrays into two-dimensional result and FFT tables. The converters catch
 * their own exceptions and return partly filled output instead of failing. Identifiers combine a
 * key token with the shared KeyBase counter, which advances on each call. Disposal releases the
 * data source first, then the database connection.
 */
using System;
using System.Data.OleDb;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using BrireTo.Modules.VelbeLix.DataAccess;
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.Modules.VelbeLix
{
   public partial class AuditImport : IDisposable
   {
      /// <summary>
      /// Returns true as soon as any value exceeds baseLimit. An empty array, or one with every
      /// value at or below the limit, gives false. For example, {0, 0, 3} with baseLimit 0 stops at
      /// index 2 and returns true.
      /// </summary>
      private bool ValidateIntValues(int[] values, int baseLimit = 0)
      {
         bool result = false;

         for (int i = 0; i < values.Length && result == false; i++)
            result = values[i] > baseLimit;

         return result;
      }

      /// <summary>
      /// A meter is complete only when manufacturer, model and serial number are all non-blank, and
      /// the single-serial validators below use the same rule.
      /// </summary>
      private bool ValidateMeter(SlmInfo equip)
      {
         return (!string.IsNullOrWhiteSpace(equip.Manufacturer) &&
                 !string.IsNullOrWhiteSpace(equip.Model) &&
                 !string.IsNullOrWhiteSpace(equip.SerialNumber));
      }

      private bool ValidatePreamp(PreampInfo equip)
      {
         return (!string.IsNullOrWhiteSpace(equip.Manufacturer) &&
                 !string.IsNullOrWhiteSpace(equip.Model) &&
                 !string.IsNullOrWhiteSpace(equip.SerialNumber));
      }

      private bool ValidateMastoid(MastoidInfo equip)
      {
         return (!string.IsNullOrWhiteSpace(equip.Manufacturer) &&
                 !string.IsNullOrWhiteSpace(equip.Model) &&
                 !string.IsNullOrWhiteSpace(equip.SerialNumber));
      }

      /// <summary>
      /// A microphone must also pass IsValidResponseArray for its response data.
      /// </summary>
      private bool ValidateMicrophone(MicrophoneInfo equip)
      {
         return (!string.IsNullOrWhiteSpace(equip.Manufacturer) &&
                 !string.IsNullOrWhiteSpace(equip.Model) &&
                 !string.IsNullOrWhiteSpace(equip.SerialNumber) &&
                 IsValidResponseArray(equip.Response));
      }

      private bool ValidateCalibrator(CalibratorInfo equip)
      {
         return (!string.IsNullOrWhiteSpace(equip.Manufacturer) &&
                 !string.IsNullOrWhiteSpace(equip.Model) && 
                 !string.IsNullOrWhiteSpace(equip.SerialNumber));
      }

      private bool ValidateAudiometer(AudiometerInfo equip)
      {
         return (!string.IsNullOrWhiteSpace(equip.Manufacturer) &&
                 !string.IsNullOrWhiteSpace(equip.Model) &&
                 !string.IsNullOrWhiteSpace(equip.SerialNumber));
      }

      /// <summary>
      /// Earphones carry separate left and right serial numbers, and both must be non-blank.
      /// </summary>
      private bool ValidateEarphone(EarphoneInfo equip)
      {
         return (!string.IsNullOrWhiteSpace(equip.Manufacturer) &&
                 !string.IsNullOrWhiteSpace(equip.Model) &&
                 !string.IsNullOrWhiteSpace(equip.SerialNumberL) &&
                 !string.IsNullOrWhiteSpace(equip.SerialNumberR));
      }

      private bool ValidateVibrator(VibratorInfo equip)
      {
         return (!string.IsNullOrWhiteSpace(equip.Manufacturer) &&
                 !string.IsNullOrWhiteSpace(equip.Model) &&
                 !string.IsNullOrWhiteSpace(equip.SerialNumber));
      }

      private bool ValidateSpeaker(SpeakerInfo equip)
      {
         return (!string.IsNullOrWhiteSpace(equip.Manufacturer) &&
                 !string.IsNullOrWhiteSpace(equip.Model) &&
                 !string.IsNullOrWhiteSpace(equip.SerialNumber));
      }

      private enum ReceiverSet
      {
         Invalid,
         MastCoupMic,
         MastCoup,
         CoupMic,
         CoupOnly,
         MicOnly
      }

      private long GetNewId()
      {
         return GetNewId(KeyToken);
      }

      /// <summary>
      /// KeyBase is incremented before it is used, so each call consumes the next base value.
      /// </summary>
      private long GetNewId(long keyToken)
      {
         return GetNewId(keyToken, (KeyBase += 1));
      }

      // See Firebird documentation for discussion of Universal KeyTokens and Serialized KeyBase properties
      private long GetNewId(long keyToken, long keyBase)
      {
         long result = 0;
         long mask = 0xFFFF;

         Debug.WriteLine($"keyToken: 0x{keyToken:X16}");
         Debug.WriteLine($"keyBase: 0x{keyBase:X16}");
         Debug.WriteLine($"mask: 0x{mask:X16}");
         // Keeps only the low 48 bits of keyBase, then puts the low 16 bits of keyToken above
         // them. For example, keyToken 0x2 with keyBase 0x5 gives 0x0002000000000005.
         keyBase &= ~(mask << 48);
         Debug.WriteLine($"keyBase: 0x{keyBase:X16}");
         result = keyBase | (keyToken << 48);
         Debug.WriteLine($"result: 0x{result:X16}, keyBase: 0x{keyBase:X16}, keyToken: 0x{keyToken:X16}");
         return result;
      }

      private long GetUnixTimestamp()
      {
         return GetUnixTimestamp(DateTime.UtcNow);
      }

      /// <summary>
      /// Whole seconds since SlmConstants.Epoch, truncated. A DateTime of unspecified kind is
      /// treated as local time.
      /// </summary>
      private long GetUnixTimestamp(DateTime dt)
      {
         return (dt.ToUniversalTime() - SlmConstants.Epoch).Ticks / TimeSpan.TicksPerSecond;
      }

      private string GetRandomSerialNumber()
      {
         return (Rand.Next(10000, 100000)).ToString();
      }

      /// <summary>
      /// Reads the date as year, month and day separated by '-' or '/', as in "2023/7/15". With
      /// fewer than three parts, the current time is returned.
      /// </summary>
      private long ConvertLegacyAuditDate(string calDueDate)
      {
         long result = GetUnixTimestamp();
         DateTime calDate = DateTime.Now;
         string[] dateParts = calDueDate.Split('-', '/');

         if (dateParts.Length >= 3)
         {
            // A part that fails to parse is left at 0, and the clamping turns it into year 1970,
            // month 1 or day 1. So "x-13-40" becomes 1970-01-01.
            int.TryParse(dateParts[0], out int year);
            int.TryParse(dateParts[1], out int month);
            int.TryParse(dateParts[2], out int day);

            year = year >= 1970 ? year : 1970;
            month = month > 0 && month <= 12 ? month : 1;
            day = day > 0 && day < 32 ? day : 1;

            // A day that fits 1 to 31 but not the month, such as 2021-02-30, makes the constructor
            // throw. The exception is caught and calDate stays the current local time.
            try
            {
               calDate = new DateTime(year, month, day);
            }
            catch (Exception ex)
            {
               string msg = ex.Message;
            }
            result = GetUnixTimestamp(calDate);
         }
         return result;
      }

      /// <summary>
      /// Reads legacyResults as a row-major block of dim1 by dim2 and writes each cell at the row
      /// and column given by _testTypeMap and _transTypeMap.
      /// </summary>
      private int[,] ConvertLegacyTestResults(int[] legacyResults, int dim1, int dim2)
      {
         int[,] results = new int[dim1, dim2];

         // A short input array or a mapped index outside the result bounds throws and ends the
         // loop. Cells already written are returned and the rest stay 0.
         try
         {
            for (int i = 0; i < dim1; i++)
            {
               for (int j = 0; j < dim2; j++)
               {
                  // For example, with dim2 = 4, i = 1 and j = 2, this reads index 6.
                  int index = (i * dim2) + j;
                  int testTypeId = _testTypeMap[i];
                  int transTypeId = _transTypeMap[j];

                  // A code of -1 becomes LimitsViolated and 1 becomes Normal. A code of 0, 99 or
                  // any other value becomes NotTested.
                  switch (legacyResults[index])
                  {
                     case -1:
                        results[testTypeId, transTypeId] = (int)TestStatus.LimitsViolated;
                        break;
                     case 1:
                        results[testTypeId, transTypeId] = (int)TestStatus.Normal;
                        break;
                     case 0:
                     case 99:
                     default:
                        results[testTypeId, transTypeId] = (int)TestStatus.NotTested;
                        break;
                  }
               }
            }
         }
         catch (Exception ex)
         {
            string msg = ex.Message;
         }

         return results;
      }

      /// <summary>
      /// Uses the same row-major reshape as the test results, without remapping. If the input is
      /// too short, the remaining cells stay 0.
      /// </summary>
      private float[,] ConvertLegacyFftData(float[] legacyFftData, int dim1, int dim2)
      {
         float[,] result = new float[dim1, dim2];
         try
         {
            for (int i = 0; i < dim1; i++)
            {
               for (int j = 0; j < dim2; j++)
               {
                  int index = (i * dim2) + j;
                  result[i, j] = legacyFftData[index];
               }
            }
         }
         catch (Exception ex)
         {
            string msg = ex.Message;
         }
         return result;
      }

      #region IDisposable Interface
      protected virtual void Dispose(bool disposing)
      {
         // Repeated calls, including the finalizer, do nothing after the first.
         if (!isDisposed)
         {
            if (AUDitDS != null)
            {
               AUDitDS.Dispose();
               AUDitDS = null;
            }

            if (AUDitDB != null)
            {
               AUDitDB.Close();
               AUDitDB.Dispose();
               AUDitDB = null;
            }

            isDisposed = true;
         }
      }

      ~AuditImport()
      {
         Dispose(false);
      }

      public void Dispose()
      {
         Dispose(true);
         // Prevents the destructor from running Dispose(false) again.
         GC.SuppressFinalize(this);
      }
      #endregion
   }
}
