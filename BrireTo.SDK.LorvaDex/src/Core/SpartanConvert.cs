/*
 * Turns enum member names into localized display text for the min/max selection and time-history
 * period enums, and maps a time-history period to its length in seconds. Every method is static
 * and keeps no state, so calls can come in any order. The two string converters share one pattern.
 * Each parses the name and switches over the known members. On a failed parse or an unlisted
 * value, it writes the message to the console and throws ArgumentException.
 */
using System;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using Newtonsoft.Json;

namespace BrireTo.SDK.LorvaDex.Core
{
    public class SpartanConvert : TaldeFen
    {
        /// <summary>
        /// enumItemStr must not be null, because ToString() is called on it before parsing.
        /// Enum.TryParse also accepts numeric text, so "7" parses even if no member has that value;
        /// such a value reaches the default branch and throws. This overload matches names
        /// case-sensitively, so "min_only" is rejected.
        /// </summary>
        public static string StrToMinMaxSelect_t(string enumItemStr)
        {
            bool isException = false;
            string exceptionStr = "Invalid value received for 'StrToMinMaxSelect_t()'" + Environment.NewLine + enumItemStr;
            string resultStr = string.Empty;

            if (Enum.TryParse(enumItemStr.ToString(), out MinMaxSelect_t enumItem))
            {
                switch (enumItem)
                {
                    case MinMaxSelect_t.MIN_AND_MAX:
                        resultStr = MinMaxSelect_t.MIN_AND_MAX.GetLocalizedDisplayString();
                        break;
                    case MinMaxSelect_t.MIN_ONLY:
                        resultStr = MinMaxSelect_t.MIN_ONLY.GetLocalizedDisplayString();
                        break;
                    case MinMaxSelect_t.MAX_ONLY:
                        resultStr = MinMaxSelect_t.MAX_ONLY.GetLocalizedDisplayString();
                        break;
                    case MinMaxSelect_t.MIN_MAX_OFF:
                        resultStr = MinMaxSelect_t.MIN_MAX_OFF.GetLocalizedDisplayString();
                        break;
                    default:
                        isException = true;
                        break;
                }
            }
            else
            {
                isException = true;
            }
            // Both failure paths meet here: the message is written to the console and then the
            // exception is thrown, so bad input never produces a return value.
            if (isException)
            {
                resultStr = "---";
                Console.WriteLine(exceptionStr);
                throw new ArgumentException(exceptionStr, "StrToMinMaxSelect_t()");
            }
            else
            {
                return resultStr;
            }
        }

        /// <summary>
        /// A value outside the five listed periods keeps the 1.0 starting value instead of
        /// throwing. For example, DTH_PERIOD_30S gives 30.0, while an undefined value cast to the
        /// enum gives 1.0.
        /// </summary>
        public static float TimeHistPeriodEnumToSeconds(DosTimeHistPeriod_t periodEnum)
        {
            float resultSec = 1.0F;
            switch(periodEnum)
            {
                case DosTimeHistPeriod_t.DTH_PERIOD_1S:
                    resultSec = 1.0F;
                    break;
                case DosTimeHistPeriod_t.DTH_PERIOD_5S:
                    resultSec = 5.0F;
                    break;
                case DosTimeHistPeriod_t.DTH_PERIOD_15S:
                    resultSec = 15.0F;
                    break;
                case DosTimeHistPeriod_t.DTH_PERIOD_30S:
                    resultSec = 30.0F;
                    break;
                case DosTimeHistPeriod_t.DTH_PERIOD_60S:
                    resultSec = 60.0F;
                    break;
            }
            return resultSec;
        }


		/// <summary>
		/// Follows the same steps as StrToMinMaxSelect_t for the period enum. "DTH_PERIOD_5S"
		/// yields that member's localized text, while unparsable or unlisted input is logged and
		/// raises ArgumentException, with the method name as the parameter name.
		/// </summary>
		public static String StrToDosTimeHistPeriod_t(String enumItemStr)
		{
			bool isException = false;
            string exceptionStr = "Invalid value received for 'StrToDosTimeHistPeriod_t()'" + Environment.NewLine + enumItemStr;
            String rtnEnumItem = string.Empty;

            if (Enum.TryParse(enumItemStr.ToString(), out DosTimeHistPeriod_t enumItem))
            {
                switch (enumItem)
                {
                    case DosTimeHistPeriod_t.DTH_PERIOD_1S:
                        rtnEnumItem = DosTimeHistPeriod_t.DTH_PERIOD_1S.GetLocalizedDisplayString();
                        break;
                    case DosTimeHistPeriod_t.DTH_PERIOD_5S:
                        rtnEnumItem = DosTimeHistPeriod_t.DTH_PERIOD_5S.GetLocalizedDisplayString();
                        break;
                    case DosTimeHistPeriod_t.DTH_PERIOD_15S:
                        rtnEnumItem = DosTimeHistPeriod_t.DTH_PERIOD_15S.GetLocalizedDisplayString();
                        break;
                    case DosTimeHistPeriod_t.DTH_PERIOD_30S:
                        rtnEnumItem = DosTimeHistPeriod_t.DTH_PERIOD_30S.GetLocalizedDisplayString();
                        break;
                    case DosTimeHistPeriod_t.DTH_PERIOD_60S:
                        rtnEnumItem = DosTimeHistPeriod_t.DTH_PERIOD_60S.GetLocalizedDisplayString();
                        break;
                    // Here the console message is written inside each failure branch, before the
                    // single throw below.
                    default:
                        rtnEnumItem = "---";
                        Console.WriteLine(exceptionStr);
                        isException = true;
                        break;
                }
            }
            else
            {
                rtnEnumItem = "---";
                Console.WriteLine(exceptionStr);
                isException = true;
            }

            if (isException)
            {
                throw new ArgumentException(exceptionStr, "StrToDosTimeHistPeriod_t()");
            }
            else
            {
                return rtnEnumItem;
            }
		}
    }
}
