/************************************************************************
** DESCRIPTION: This library file has several smart data, IO, dytpe and structure conversion utilites.
*************************************************************************/

using BrireTo.SelmeVex.VelmeRa.Legacy;
using Microsoft.Win32;
using System;
using System.ComponentModel;

namespace BrireTo.SelmeVex.VelmeRa.Utilities
{
    /// <summary>
    /// Extension code neatly laid out at -- https://docs.microsoft.com/en-us/dotnet/csharp/programming-guide/classes-and-structs/extension-methods ,  This is a class of extension methods
    /// </summary>
    public static class ExtensionMethods
   {
      /// <summary>
      /// Follow this 'C' derived style structure from the the M20x Legacy Structure File. This properly represents the IntervalTimeEnum.
      /// use these for converting datatypes from the "magic" enum
      /// </summary>
      /// <param name="data"></param>
      /// <returns>Integer duration</returns>
      public static int GetHvmAverageTime(this IntervalTimeEnum data)
      {
         string unused1 = string.Empty;
         return GetHvmAveTime(data, out unused1);
      }
      /// <summary>
      /// The returnString value is ignored; it only selects this overload.
      /// </summary>
      public static string GetHvmAverageTime(this IntervalTimeEnum data, bool returnString)
      {
         string retVal = string.Empty;
         GetHvmAveTime(data, out retVal);
         return retVal;
      }
      /// <summary>
      /// We had only exposed the String output version of this method, but there internal calls that need the integer, which caused Err593 in M20x Server.
      ///  See commit "Refactor return values..." between Server 3.5.7929 and Server 3.5.7930
      /// </summary>
      /// <param name="data"></param>
      /// <param name="aveStr"></param>
      /// <returns></returns>
      private static int GetHvmAveTime(IntervalTimeEnum data, out string aveStr)
      {
         // HVMLIB API USER FUNCTION GetAverageTime

         // VARIABLE DECLERATIONS
         /**************************\
         Var    Type  Unit Description
         aveTime int   }   aveTime is the time in seconds reguired to complete measurement meeting the time average requested.
         \**************************/
         int aveTime = 0;

         aveStr = string.Empty;

         // CODE
         switch (data)
         {
            // Slow maps to 1 second, the same as A1Sec.
            case IntervalTimeEnum.Slow:
               aveTime = 1;
               break;
            case IntervalTimeEnum.A1Sec:
               aveTime = 1;
               break;
            case IntervalTimeEnum.A2Sec:
               aveTime = 2;
               break;
            case IntervalTimeEnum.A5Sec:
               aveTime = 5;
               break;
            case IntervalTimeEnum.A10Sec:
               aveTime = 10;
               break;
            case IntervalTimeEnum.A20Sec:
               aveTime = 20;
               break;
            case IntervalTimeEnum.A30Sec:
               aveTime = 30;
               break;
            case IntervalTimeEnum.A60Sec:
               aveTime = 60;
               break;
            case IntervalTimeEnum.A2Min:
               aveTime = 120;
               break;
            case IntervalTimeEnum.A5Min:
               aveTime = 300;
               break;
            case IntervalTimeEnum.A10Min:
               aveTime = 600;
               break;
            case IntervalTimeEnum.A20Min:
               aveTime = 1200;
               break;
            case IntervalTimeEnum.A30Min:
               aveTime = 1800;
               break;
            case IntervalTimeEnum.A60Min:
               aveTime = 3600;
               break;
            // Unlisted values give 0, which the text below formats as "0 minutes".
            default:  //average time is leave at 0 if undefinable
               break;
         } // switch

         // Text rules: 1 gives "1 second"; 2 to 119 give "N seconds" (60 gives "60 seconds");
         // everything else gives whole minutes (120 gives "2 minutes", 3600 gives "60 minutes").
         if (aveTime == 1)
         {
            aveStr = string.Format("{0} second", aveTime);
         }
         else if (aveTime > 1 && aveTime < 120)
         {
            aveStr = string.Format("{0} seconds", aveTime);
         }
         else
         {
            // Integer division. Every mapped value of 120 or more is a whole number of minutes.
            aveStr = string.Format("{0} minutes", aveTime / 60);
         }

         return aveTime;
      }

      /// <summary>
      /// Position was oq in legacy server code, but its a nice structure, worth keeping.
      /// From legacy HvmLib
      /// </summary>
      /// <param name="data"></param>
      /// <param name="units"></param>
      /// <param name="dbRef"></param>
      /// <param name="integration"></param>
      /// <returns></returns>
      public static float GetHvmExpRefVal(this ExposureRef data, HvmUnits units, ReferenceLevel dbRef, IntMethod integration)
      {

         // VARIABLE DECLERATIONS
         /*************************************************************\
         Variable Type   Description
            retVal double  retVal is a temporary storage variable used in some conversions.
            expRef double  expRef is a temporary storage variable and is the value of the defined exposure reference level.
         \*************************************************************/

         double expRef = 0.0;
         double retVal = 0.0;
         // Stays 1, so its log term is always zero.
         double Hz2kHz = 1.0;  //constant to convert Hertz to kiloHertz. Default set to Hertz.
         double pRef = 0.0;


         // The reference starts in m/s² and is then converted to the requested units. An unlisted
         // reference stays 0. For example, R2_8 becomes 280 in Cm_PerSecSq and about 0.2855 in g.
         switch (data)
         {
            case ExposureRef.R2_8: expRef = 2.8; break;
            case ExposureRef.R2_5: expRef = 2.5; break;
            case ExposureRef.R4_0: expRef = 4; break;
            case ExposureRef.R5_0: expRef = 5; break;
            default: break;
         }
         switch (units)
         {
            case HvmUnits.Cm_PerSecSq:
               expRef *= 100;
               break;
            case HvmUnits.Ft_PerSecSq:
               expRef *= 3.28084;  //ft/m
               break;
            case HvmUnits.Inch_PerSecSq:
               expRef *= 39.3701;  //in/m
               break;
            case HvmUnits.g:
               expRef /= 9.80665; //m/s2/g
               break;
            case HvmUnits.dB:
               // pRef is 1e-6 only for R10e_6, otherwise 1e-5. The result is 20 × (log10(expRef) −
               // log10(pRef)). R2_8 with 1e-6 gives 20 × (0.4472 + 6) ≈ 128.94 dB. Single
               // integration first multiplies by 1000, giving ≈ 188.94 dB.
               pRef = dbRef == ReferenceLevel.R10e_6 ? 0.000001 : 0.00001;
               /* Select however many times to devide by to convert our units into Pascals
                * Not too sure about this...But this is makes the most sense in how the BrireTo hardware works.
                * It sees (Pressure Squared)/seconds... i.e. Pascal Squared Seconds.
                * The equation begins to work in BrireTomettalurgy~ := P^2*s^1 which then in the log domain is
                * 2LOG(P) + 1LOG(s)~ -> Don't worry the log10(P^2) is just sloppy notation. This was done on purpose to show
                * how the term converted to LOG(P) + LOG(s) where P = Pascals.
               */
               if (integration != IntMethod.None)
                  expRef /= (integration == IntMethod.Single ? 0.001 : 0.000001);
               //Integrated exposure is given in units of Pascal squared per second (Pa^2*s).
               //Not integrated exposure is given in units of Pa^2. Don't ask me why.
               if (expRef > 0)
               {
                  //Using LOG10(Y/X) = LOG10(Y) - LOG(X)  :.  LOG10(((X^2)/Y)/(Z^2)) = LOG10((X^2)/Y) - LOG10((Z^2))
                  retVal = Math.Log10(expRef) - Math.Log10(pRef) - Math.Log10(Hz2kHz);
                  // Snaps near-zero results to exactly 0, for example when expRef equals pRef.
                  if (Math.Abs(retVal) < 0.000000002)
                  {
                     retVal = 0.0;
                  }
               }
               else
               {
                  // A zero reference uses only −log10(pRef) with the sign reversed. For example,
                  // pRef 1e-5 gives 20 × (−5) = −100.
                  retVal = Math.Log10(pRef) - Math.Log10(Hz2kHz);
               }
               retVal *= 20;
               expRef = retVal;
               break;
            case HvmUnits.M_PerSecSq:
               break; //do nothing. already in mps2
            default:
               break;
         }
         return (float)expRef;
      }

      /**
       * Overload with a defaults if need be... Sort of obtuse setup...
       */
      public static double FromSpecifiedUnitsToMpS2(this double data, HvmUnits units, ReferenceLevel dbRef = ReferenceLevel.R10e_5, IntMethod integration = IntMethod.None)
      {
         // Converts a value in the given units to m/s². For example, 1 g gives 9.80665 and 100
         // cm/s² gives 1. M_PerSecSq and unlisted units return the input unchanged.
         double retVal = (double)data;

         // VARIABLE DECLERATIONS
         /**************************\
         Variable Type   Description
            retVal Real   Real variable used to convert to different units.
            Hz2kHz Real   kHz to Hz convertion, 1kHz = Hz2kHz*1Hz.
            pRef            Reference pressure in dB.
         \**************************/
         double Hz2kHz = 1;
         double pRef = 0;

         switch (units)
         {
            case HvmUnits.Cm_PerSecSq:  //cm/s/s
               retVal = data * 0.01;
               break;
            case HvmUnits.Ft_PerSecSq:
               retVal = data / 3.28084;       //convert ft/m
               break;
            case HvmUnits.Inch_PerSecSq:
               retVal = data / 39.3701;       //convert in/m
               break;
            case HvmUnits.g:
               retVal = data * 9.80665;       //convert m/s2/g
               break;
            case HvmUnits.dB:
               // dB becomes 10^(dB/20 + log10(pRef)). With 1e-6 and no integration, 128.94 dB
               // gives ≈ 2.8. Integration then divides by 1000 (Single) or 1,000,000 (any other
               // method).
               retVal = data / 20;
               pRef = dbRef == ReferenceLevel.R10e_6 ? 0.000001 : 0.00001;
               /* Select however many times to devide by to convert our units into Pascals
                * Not too sure about this...But this is makes the most sense in how the BrireTo hardware works.
                * It sees (Pressure Squared)/seconds... i.e. Pascal Squared Seconds.
                * The equation begins to work in BrireTomettalurgy~ := P^2*s^1 which then in the log domain is
                * 2LOG(P) + 1LOG(s)~ -> Don't worry the log10(P^2) is just sloppy notation. This was done on purpose to show
                * how the term converted to LOG(P) + LOG(s) where P = Pascals.
               */
               retVal = Math.Pow(10.0, retVal + Math.Log10(pRef) + Math.Log10(Hz2kHz));
               if (integration != IntMethod.None)
                  retVal *= (integration == IntMethod.Single ? 0.001 : 0.000001);
               break;
            default:         //if units==MPS2 do nothing
               break;
         } // switch
         return retVal;
      }
      /// <summary>
      /// Computed in double and narrowed to float at the end.
      /// </summary>
      public static float FromSpecifiedUnits(this float data, HvmUnits units, ReferenceLevel dbRef, IntMethod integration)
      {
         return (float)FromSpecifiedUnitsToMpS2(data, units, dbRef, integration);
      }
      #region ExtensionMethods

      /// <summary> 
      /// Copy an src SubKey to a destination SubKey 
      /// Requires reference:  using Microsoft.Win32;
      /// </summary> 
      /// <param name="src">A src SubKey</param>
      /// <param name="dest">A destination SubKey</param> 
      static public void CopySubKey(this RegistryKey src, RegistryKey dest)
      {
         // Copies values first, then recurses into subkeys. Each level catches its own exceptions,
         // so a failing subkey stops only its own branch and leaves dest partly written.
         try
         {
            foreach (string valueName in src.GetValueNames())
            {
               // Passing the value kind keeps types such as DWORD, expandable string and binary
               // intact.
               dest.SetValue(valueName, src.GetValue(valueName), src.GetValueKind(valueName));
            }

            foreach (string sourceSubKey in src.GetSubKeyNames())
            {
               using (var sourceSubSource = src.OpenSubKey(sourceSubKey, false))
               {
                  var destSub = dest.CreateSubKey(sourceSubKey);
                  CopySubKey(sourceSubSource, destSub);
               }
            }
         }
         catch
         {
            // if something goes wrong, nothing to do but let the application continue. 
         }
      } // public static void CopySubKey( this RegistryKey src, RegistryKey dest )
      #endregion ExtensionMethods
      #region StringHelperExtensions

      /// <summary>
      /// Casts an object to double.
      /// </summary>
      /// <param name="src">The source.</param>
      /// <returns></returns>
      public static double ToDouble(this object src)
      {
         // Null, unparsable strings and unlisted types give 0. Strings parse with the current
         // culture, so "1,5" can read as 1.5 or fail depending on locale. Large long or ulong
         // values lose precision.
         double retVal = 0.0;

         if (src != null)
         {
            switch (src)
            {
               case string v:
                  double.TryParse(v, out retVal);
                  break;
               case float f:
                  retVal = f;
                  break;
               case double d:
                  retVal = d;
                  break;
               case decimal d:
                  retVal = (double)d;
                  break;
               case sbyte sb:
                  retVal = sb;
                  break;
               case byte b:
                  retVal = b;
                  break;
               case short s:
                  retVal = s;
                  break;
               case ushort s:
                  retVal = s;
                  break;
               case int i:
                  retVal = i;
                  break;
               case uint i:
                  retVal = i;
                  break;
               case long l:
                  retVal = l;
                  break;
               case ulong u:
                  retVal = u;
                  break;
               default:
                  break;
            }
         }

         return retVal;
      }
      #endregion StringHelperExtensions
   } // public static class ExtensionMethods
}
