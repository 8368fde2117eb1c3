/*
 * Maps a bound value to an image file name, choosing the branch by the string converter parameter.
 * "Run" maps run states, "FileCount" maps a count, and "RSSI" and "BattPerc" bucket float
 * readings. "ModelToIcon" and "TypeToIcon" map model strings or meter types to gray device icons,
 * and "Bluetooth" always gives one icon. Any other parameter treats the value itself as an ImageId
 * key. Every branch reads ImageMapping through its indexer, so a key missing from the table throws
 * KeyNotFoundException; ConvertBack always throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;

namespace DrariTec.Utilities
{
	public class ImagePathConverter : IValueConverter
	{
		/// <summary>
		/// Per-instance table from image ids to file names. Every ImageId that Convert looks up
		/// must appear here, or the indexer throws.
		/// </summary>
		Dictionary<ImageId, string> ImageMapping = new Dictionary<ImageId, string>()
		{
			{ImageId.None, "space.png"},
			{ImageId.Stop, "stop_icon.png"},
			{ImageId.Download, "download_icon.png"},
			{ImageId.DataFiles, "data_files.png"},
			{ImageId.NoDataFiles, "no_data_files.png"},
			{ImageId.Pause, "pause_icon.png"},
			{ImageId.Run, "run_icon.png"},
			{ImageId.Reset, "stop_reset.png"},
			{ImageId.ConnUSB, "conn_usb.png"},
			{ImageId.ConnEthernet, "conn_ethernet.png"},
			{ImageId.ConnUDP, "icon_lan.png"},
			{ImageId.HVM, "icon_hvm.png"},
			{ImageId.HVM_Gray, "icon_hvm_gray.png" },
			{ImageId.Spartan, "icon_dosi.png"},
			{ImageId.Spartan_Yellow, "icon_dosi_yellow.png"},
			{ImageId.Spartan_Red, "icon_dosi_red.png" },
			{ImageId.Spartan_Gray, "icon_dosi_gray.png" },
			{ImageId.M821, "icon821s.png" },
			{ImageId.M821_Gray, "icon821_gray.png" },
			{ImageId.Cal, "icon_Cal.png" },
			{ImageId.Cal_Gray, "icon_Cal_Gray.png" },
			{ImageId.SLM, "icon_slm.png" },
			{ImageId.SLM_Gray, "icon_slm_gray.png" },
			{ImageId.About, "About.png" },
			{ImageId.ShowMenu, "ShowMenu.png" },
			{ImageId.ShowMenuTall, "ShowMenuTall.png" },
			{ImageId.AddNew, "add_new.png" },
			{ImageId.Bluetooth, "bluetooth.png"},
			{ImageId.RSSINoCon, "wifi_No_Con.png"},
			{ImageId.RSSI0, "wifi_icon0.png"},
			{ImageId.RSSI1, "wifi_icon1.png"},
			{ImageId.RSSI2, "wifi_icon2.png"},
			{ImageId.RSSI3, "wifi_icon3.png"},
			{ImageId.Batt0, "batt0.png"},
			{ImageId.Batt1, "batt1.png"},
			{ImageId.Batt2, "batt2.png"},
			{ImageId.Batt3, "batt3.png"},
			{ImageId.Batt4, "batt4.png"},
			{ImageId.Batt5, "batt5.png"},
			{ImageId.Batt6, "batt6.png"},
			{ImageId.Batt7, "batt7.png"},
			{ImageId.Batt8, "batt8.png"},
			{ImageId.Batt9, "batt9.png"},
			{ImageId.RunPending, "run_pending_icon.png"},
			{ImageId.LetterA, "LetterA.png"},
			{ImageId.LetterF, "LetterF.png"},
			{ImageId.LetterR, "LetterR.png"},
			{ImageId.LetterS, "LetterS.png"},
			{ImageId.AuthReqd, "shield_icon.png"}
		};
		/// <summary>
		/// Each branch unboxes value to the exact type it expects: RunState, int, float, string or
		/// ImageId. A boxed value of another type throws InvalidCastException, for example a double
		/// passed to the RSSI or battery branch.
		/// </summary>
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			String result = "";

			// A parameter that is not a string makes this cast throw. A null parameter matches
			// none of the names and falls through to the final branch.
			if ((String)parameter == "Run")
			{
				// Any RunState not listed below shows the blank space image.
				switch ((RunState)value)
				{
					case RunState.Starting:
						result = ImageMapping[ImageId.Run];
						break;
					case RunState.Ending:
						result = ImageMapping[ImageId.Pause];
						break;
					case RunState.Running:
						result = ImageMapping[ImageId.Stop];
						break;
					case RunState.StopReset:
						result = ImageMapping[ImageId.Reset];
						break;
					case RunState.Waiting:
						result = ImageMapping[ImageId.RunPending];
						break;
					default:
						result = ImageMapping[ImageId.None];
						break;
				}
			}
			else if ((String)parameter == "FileCount")
			{
				// Any nonzero count, including a negative one, shows the download icon; only zero
				// gives the blank image.
				if ((int)value == 0)
					result = ImageMapping[ImageId.None];
				else
					result = ImageMapping[ImageId.Download];
			}
			else if ((String)parameter == "RSSI")
			{
				// Higher readings are stronger, so RSSI3 is the strongest. Thresholds are
				// exclusive: -77 exactly gives RSSI2, and -107 or below gives the no-connection
				// icon.
				if ((float)value > -77.0)
					result = ImageMapping[ImageId.RSSI3];
				else if ((float)value > -86.0)
					result = ImageMapping[ImageId.RSSI2];
				else if ((float)value > -97.0)
					result = ImageMapping[ImageId.RSSI1];
				else if ((float)value > -107.0)
					result = ImageMapping[ImageId.RSSI0];
				else
					result = ImageMapping[ImageId.RSSINoCon];
			}
			else if ((String)parameter == "Bluetooth")
			{
				// The value is ignored here, so it may be of any type, including null.
				result = ImageMapping[ImageId.Bluetooth];
			}
			else if ((String)parameter == "BattPerc")
			{
				// Ten-point buckets with exclusive lower bounds. For example, 95 gives batt9.png,
				// exactly 90 gives batt8.png, and 10 or below, including negative values, gives
				// batt0.png.
				if ((float)value > 90.0)
					result = ImageMapping[ImageId.Batt9];
				else if ((float)value > 80.0)
					result = ImageMapping[ImageId.Batt8];
				else if ((float)value > 70.0)
					result = ImageMapping[ImageId.Batt7];
				else if ((float)value > 60.0)
					result = ImageMapping[ImageId.Batt6];
				else if ((float)value > 50.0)
					result = ImageMapping[ImageId.Batt5];
				else if ((float)value > 40.0)
					result = ImageMapping[ImageId.Batt4];
				else if ((float)value > 30.0)
					result = ImageMapping[ImageId.Batt3];
				else if ((float)value > 20.0)
					result = ImageMapping[ImageId.Batt2];
				else if ((float)value > 10.0)
					result = ImageMapping[ImageId.Batt1];
				else
					result = ImageMapping[ImageId.Batt0];
			}
			else if ((String)parameter == "ModelToIcon")
			{
				// Matching is exact and case-sensitive. Any other model string, and a null value,
				// falls to the default SLM icon.
				switch ((String)value)
				{
					case "M730":
					case "730":
						// GEMINI
						result = ImageMapping[ImageId.Spartan_Gray];
						break;
					case "821":
					case "M821":
						// SARGENT
						result = ImageMapping[ImageId.M821_Gray];
						break;
					case "HVM200":
						// SQ Scouts and BLA
						result = ImageMapping[ImageId.HVM_Gray];
						break;
					case "CAL1150":
					case "CAL1200":
#pragma warning disable CS0618 // Type or member is obsolete
					case "CAL1250":
#pragma warning restore CS0618 // Type or member is obsolete
						// CAL and BTX's
						result = ImageMapping[ImageId.Cal_Gray];
						break;
					default:
						// SLM
						result = ImageMapping[ImageId.SLM_Gray];
						break;
				}
			}
			else if ((String)parameter == "TypeToIcon")
			{
				// Gives the same icons as ModelToIcon but is keyed by the MeterType enum; every
				// MeterType not listed maps to the SLM icon.
				switch ((MeterType)value)
				{
					case MeterType.M730:
						// GEMINI
						result = ImageMapping[ImageId.Spartan_Gray];
						break;
					case MeterType.M821:
						// SARGENT
						result = ImageMapping[ImageId.M821_Gray];
						break;
					case MeterType.HVM200:
						// SQ Scouts and BLA
						result = ImageMapping[ImageId.HVM_Gray];
						break;
					case MeterType.MCAL1150:
					case MeterType.MCAL1200:
					case MeterType.MCAL1250:
						// CAL
						result = ImageMapping[ImageId.Cal_Gray];
						break;
					default:
						// SLM
						result = ImageMapping[ImageId.SLM_Gray];
						break;
				}
			}
			else
			{
				// The value must be a boxed ImageId that is present in ImageMapping. A null value
				// here throws when unboxed.
				result = ImageMapping[(ImageId)value];

			}
			return result;
		}


        /// <summary>
        /// Any write-back through a two-way binding that uses this converter throws here.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
