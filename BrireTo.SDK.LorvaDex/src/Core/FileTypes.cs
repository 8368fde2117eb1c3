/*
 * Maps a meter model and update kind to the update file type it accepts, and that file type to a
 * file-dialog filter. GetUpdateType maps a file type back to its update kind. GetFilter is a
 * separate string extension that turns a data-file extension into a dialog filter. Every lookup
 * falls back to a default instead of throwing on unknown input: Unknown, ("", ""), Firmware or an
 * empty string.
 */
using System;
using System.Collections.Generic;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Core
{
    public static class FileTypes
    {
        /// <summary>
        /// The kind a Spartan DFU image written over USB is sent as: the Spartan models write
        /// BleFw files through DFU mode.
        /// </summary>
        public const UpdateFileType UsbDfuFile2 = UpdateFileType.BleFw;

        /// <summary>
        /// Keyed by (meter model, update kind), and several models share one file type, e.g. M730,
        /// M730IS and MWD730 all take M730Firmware. Only M831C and M831 have an IntEt entry, and
        /// HVM100 and the three MCAL models have no Options entry, so GetFileType gives Unknown for
        /// those pairs.
        /// </summary>
        static Dictionary<(MeterType,UpdateType), UpdateFileType> _updateFileType = new ()
        {
            {(MeterType.M831C, UpdateType.Firmware), UpdateFileType.M831CFirmware},
            {(MeterType.M730, UpdateType.Firmware), UpdateFileType.M730Firmware},
            {(MeterType.M730IS, UpdateType.Firmware), UpdateFileType.M730Firmware},
            {(MeterType.MWD730, UpdateType.Firmware), UpdateFileType.M730Firmware},
            {(MeterType.M821, UpdateType.Firmware), UpdateFileType.Mx21Firmware},
            {(MeterType.M721, UpdateType.Firmware), UpdateFileType.Mx21Firmware},
            {(MeterType.M821SE, UpdateType.Firmware), UpdateFileType.Mx21Firmware},
            {(MeterType.Pro616, UpdateType.Firmware), UpdateFileType.Mx21Firmware},
            {(MeterType.M721SE, UpdateType.Firmware), UpdateFileType.Mx21Firmware},
            {(MeterType.M831, UpdateType.Firmware), UpdateFileType.M831Firmware},
            {(MeterType.MCAL1150, UpdateType.Firmware), UpdateFileType.CalSirenFirmware},
            {(MeterType.MCAL1200, UpdateType.Firmware), UpdateFileType.CalSirenFirmware},
            {(MeterType.MCAL1250, UpdateType.Firmware), UpdateFileType.CalSirenFirmware },
            {(MeterType.LxT, UpdateType.Firmware), UpdateFileType.LxTFirmware},
            {(MeterType.LxTse, UpdateType.Firmware), UpdateFileType.LxTFirmware},
            {(MeterType.HVM200, UpdateType.Firmware), UpdateFileType.Hvm200Firmware },
            {(MeterType.HVM100, UpdateType.Firmware), UpdateFileType.Hvm100Firmware },
            {(MeterType.M831C, UpdateType.Options), UpdateFileType.M831COptions},
            {(MeterType.M730, UpdateType.Options), UpdateFileType.M730Options},
            {(MeterType.M730IS, UpdateType.Options), UpdateFileType.M730Options},
            {(MeterType.MWD730, UpdateType.Options), UpdateFileType.M730Options},
            {(MeterType.M831, UpdateType.Options), UpdateFileType.M831Options},
            {(MeterType.M821, UpdateType.Options), UpdateFileType.Mx21Options},
            {(MeterType.M721, UpdateType.Options), UpdateFileType.Mx21Options},
            {(MeterType.M821SE, UpdateType.Options), UpdateFileType.Mx21Options},
            {(MeterType.Pro616, UpdateType.Options), UpdateFileType.Mx21Options},
            {(MeterType.M721SE, UpdateType.Options), UpdateFileType.Mx21Options},
            {(MeterType.LxT, UpdateType.Options), UpdateFileType.LxTOptions},
            {(MeterType.LxTse, UpdateType.Options), UpdateFileType.LxTOptions},
            {(MeterType.HVM200, UpdateType.Options), UpdateFileType.Hvm200Options },
            {(MeterType.M831C, UpdateType.IntEt), UpdateFileType.IntEtFirmware },
            {(MeterType.M831, UpdateType.IntEt), UpdateFileType.IntEtFirmware },
        };

        /// <summary>
        /// Each value is (search pattern, dialog filter text in "label | pattern" form).
        /// M831Options and LxTOptions share the pattern "*.opt", so the pattern alone cannot tell
        /// those two apart. Unknown and BleFw, the type UsbDfuFile2 names, have no entry here.
        /// </summary>
        static Dictionary<UpdateFileType, (string, string)> _filter = new ()
        {
            {UpdateFileType.M831CFirmware, ("*.fw831c", "831C Firmware (*.fw831c) | *.fw831c") },
            {UpdateFileType.M730Firmware, ("*.fw730", "Spartan Firmware (*.fw730) | *.fw730") },
            {UpdateFileType.Mx21Firmware, ("*.fwx21", "Poseidon Firmware (*.fwx21) | *.fwx21") },
            {UpdateFileType.M831Firmware, ("831*.rom", "831 Firmware (*.rom) | 831*.rom") },
            {UpdateFileType.LxTFirmware, ("LxT*.rom", "LxT Firmware (*.rom) | LxT*.rom") },
            {UpdateFileType.Hvm200Firmware, ("*.fwhvm2", "HVM200 Firmware (*.fwhvm2) | *.fwhvm2") },
            {UpdateFileType.Hvm100Firmware, ("*.fwhvm1", "HVM100 Firmware (*.fwhvm1) | *.fwhvm1") },
            {UpdateFileType.IntEtFirmware, ("831-INT-ET*", "INT-ET Firmware (831-INT-ET*)| 831-INT-ET*") },
            {UpdateFileType.CalSirenFirmware, ("*.fwcal", "Calibrator Firmware (*.fwcal) | *.fwcal") },
            {UpdateFileType.M831COptions, ("*.op831c", "831C Options (*.op831c) | *.op831c") },
            {UpdateFileType.M730Options, ("*.op730", "Spartan Options (*.op730) | *.op730") },
            {UpdateFileType.Mx21Options, ("*.opx21", "Poseidon options (*.opx21) | *.opx21") },
            {UpdateFileType.M831Options, ("*.opt", "831 Options (*.opt) | *.opt") },
            {UpdateFileType.LxTOptions, ("*.opt", "LxT Options (*.opt) | *.opt") },
            {UpdateFileType.Hvm200Options, ("*.opHvm2", "HVM200 Options (*.opHvm2) | *.opHvm2") }
        };

        /// <summary>
        /// Looks the pair up in _updateFileType and returns Unknown for any pair the table lacks,
        /// e.g. (HVM100, Options) or any model paired with IntEt other than M831C and M831.
        /// </summary>
        public static UpdateFileType GetFileType(MeterType meterType, UpdateType updateType)
        {
            UpdateFileType ret = UpdateFileType.Unknown;

            if (_updateFileType.TryGetValue((meterType, updateType), out UpdateFileType type))
            {
                ret = type;
            }

            return ret;
        }

        /// <summary>
        /// Extension on the extension string itself: each extension matches with or without its
        /// leading dot, and case is folded by ToLower, so ".LD7", "ld7" and ".ld7" give the same
        /// filter. Extensions not listed give an empty string, and a null ext throws on the ToLower
        /// call.
        /// </summary>
        public static string GetFilter(this string ext) {
            string ret = ""; ;

            switch (ext.ToLower()) {
                case ".slmdl":
                case "slmdl":
                    ret = "SLM Data File|*.slmdl";
                    break;

                case ".ldbin":
                case "ldbin":
                    ret = "LDbin File|*.ldbin";
                    break;

                case ".hvm1":
                case "hvm1":
                    ret = "HVM Data File|*.hvm1";
                    break;

                case ".hvm2":
                case "hvm2":
                    ret = "HVM Data File|*.hvm2";
                    break;

                case ".ld7":
                case "ld7":
                    ret = "Spartan Data File|*.ld7";
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Gets the file filter pair (pattern, display name) for a given firmware/option
        /// </summary>
        /// <param name="key">The file type to retrieve</param>
        /// <returns>(string,string) with pattern, display name</returns>
        public static (string, string) GetFileFilter(UpdateFileType key)
        {
            (string, string) ret = ("", "");

            // A missing key such as Unknown or BleFw leaves the ("", "") default, so callers get
            // an empty pattern and name rather than an exception.
            if (_filter.TryGetValue(key, out (string, string) val))
            {
                ret = val;
            }

            return ret;
        }

        public static UpdateType GetUpdateType(UpdateFileType uft)
        {
            // Firmware is also the fallback, so any file type not listed below, including Unknown
            // and BleFw, reports Firmware.
            UpdateType ret = UpdateType.Firmware;

            switch (uft)
            {
                case UpdateFileType.M831CFirmware:
                case UpdateFileType.M831Firmware:
                case UpdateFileType.Mx21Firmware:
                case UpdateFileType.M730Firmware:
                case UpdateFileType.LxTFirmware:
                case UpdateFileType.Hvm200Firmware:
                case UpdateFileType.Hvm100Firmware:
                case UpdateFileType.CalSirenFirmware:
                    ret = UpdateType.Firmware;
                    break;
                case UpdateFileType.M831COptions:
                case UpdateFileType.M831Options:
                case UpdateFileType.Mx21Options:
                case UpdateFileType.M730Options:
                case UpdateFileType.LxTOptions:
                case UpdateFileType.Hvm200Options:
                    ret = UpdateType.Options;
                    break;
                // IntEt is the one update kind whose file type is not named by model: M831C and
                // M831 both map to this single IntEtFirmware type.
                case UpdateFileType.IntEtFirmware:
                    ret = UpdateType.IntEt;
                    break;
            }

            return ret;

        }
    }
}
