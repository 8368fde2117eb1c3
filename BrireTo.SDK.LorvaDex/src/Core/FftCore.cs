/*
 * Converts between transducer unit codes and builds unit labels for FFT data. A unit code packs a
 * type in its upper 16 bits (1 acceleration, 2 velocity, 3 displacement) and a unit index in its
 * lower 16 bits, so 65539 is acceleration index 3. ConvXducerUnits uses this split to pick a
 * factor from one of three 6×6 tables, and GenerateUnitsConversionFunc captures that factor in a
 * conversion delegate. The string methods map the same codes to labels, shifted by the FFT
 * integration count.
 */
using System;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Core
{
    public class FftCore
    {
        public FftCore()
        {
        }

        /// <summary>
        /// Returns 1 when the codes are equal, when their types differ or are not one of the three,
        /// or when either index is 6 or more. Otherwise it reads the table for the shared type at
        /// [from, to]. Example: 65539 (m/s², index 3) to 65536 (g, index 0) gives accel_conv[3, 0]
        /// = 0.10197162.
        /// </summary>
        public static float ConvXducerUnits(int UnitsFrom, int UnitsTo)
        {
            float fConv = 1;

            if (UnitsFrom != UnitsTo)
            {
                int eTypeFrom = (int)(UnitsFrom & XDUCER_TYPE_MASK);
                int eUnitsFrom = (int)(UnitsFrom & XDUCER_VALUE_MASK);

                int eTypeTo = (int)(UnitsTo & XDUCER_TYPE_MASK);
                int eUnitsTo = (int)(UnitsTo & XDUCER_VALUE_MASK);

                if (XDUCER_TYPE_ACCEL == eTypeFrom
                    && XDUCER_TYPE_ACCEL == eTypeTo
                    && eUnitsFrom < NUM_XDUCER_ACCELERATION
                    && eUnitsTo < NUM_XDUCER_ACCELERATION)
                {
                    fConv = accel_conv[eUnitsFrom, eUnitsTo];
                }
                else if (XDUCER_TYPE_VELOC == eTypeFrom
                    && XDUCER_TYPE_VELOC == eTypeTo
                    && eUnitsFrom < NUM_XDUCER_VELOCITY
                    && eUnitsTo < NUM_XDUCER_VELOCITY)
                {
                    fConv = velocity_conv[eUnitsFrom, eUnitsTo];
                }
                else if (XDUCER_TYPE_DISPL == eTypeFrom
                    && XDUCER_TYPE_DISPL == eTypeTo
                    && eUnitsFrom < NUM_XDUCER_DISPLACEMNT
                    && eUnitsTo < NUM_XDUCER_DISPLACEMNT)
                {
                    fConv = displacemnt_conv[eUnitsFrom, eUnitsTo];
                }
            }

            return fConv;
        }

        /// <summary>
        /// With the transducer disabled, values go through SlmConvert.ToDecibels. Otherwise each
        /// value's square root is scaled by a factor from the system transducer units to the chosen
        /// display units.
        /// </summary>
        public static Func<float, float> GenerateUnitsConversionFunc(ISlmRecord slmRecord, int displayUnitsOverride = -1)
        {
            Func<float, float> func;
            if (!slmRecord.XducerEnable)
            {
                func = (float f) => SlmConvert.ToDecibels(f, true);
            }
            else
            {
                // Only -1 selects the user FFT transducer units; any other value, including other
                // negatives, is used as given.
                if (displayUnitsOverride == -1)
                {
                    displayUnitsOverride = slmRecord.UserProperties.FftUserXducerUnits.data;
                }
                float unitConversionFactor = FftCore.ConvXducerUnits(slmRecord.SysProperties.XducerUnits.data, displayUnitsOverride);
                // The factor is computed once and captured, so later changes to the record's
                // settings do not reach an existing delegate.
                func = (float v) => (float)(Math.Sqrt((double)v) * unitConversionFactor);
            }
            return func;
        }

        /// <summary>
        /// Unit labels apply only with the transducer enabled and InstrumentMode 2; otherwise the
        /// result is "dB". Any negative override falls back to the record's user units or its FFT
        /// integration setting.
        /// </summary>
        public static string GetDisplayUnitsString(ISlmRecord slmRecord, int displayUnitsOverride = -1, int integrationOverride = -1)
        {
            bool xducerEnable = slmRecord.SysProperties.XducerEnable.data > 0;
            int displayUnits = displayUnitsOverride >= 0 ? displayUnitsOverride : slmRecord.UserProperties.FftUserXducerUnits.data;
            int integration = integrationOverride;
            if (integrationOverride < 0)
            {
                integration = slmRecord.MeasProperties.FftIntegration.data;
            }
            string units;
            if (xducerEnable && slmRecord.MeasProperties.InstrumentMode.data == 2)
            {
                // Integration 0 uses the plain labels, 1 the single-integration labels and any
                // other value the double-integration labels.
                if (integration == 0)
                {
                    units = FftCore.GetDisplayUnits(displayUnits, slmRecord);
                }
                else if (1 == integration)
                {
                    units = FftCore.GetSingleIntegrationUnits(displayUnits, slmRecord);
                }
                else
                {
                    units = FftCore.GetDoubleIntegrationUnits(displayUnits, slmRecord);
                }
            }
            else
            {
                units = "dB";
            }
            return units;
        }

        /// <summary>
        /// Unlike GetDisplayUnitsString, this ignores instrument mode and integration, and it falls
        /// back to the record's XducerUnits.
        /// </summary>
        public static string GetSensitivityUnitsString(ISlmRecord slmRecord, int displayUnitsOverride = -1)
        {
            string units;
            if (slmRecord.SysProperties.XducerEnable.data > 0)
            {
                units = FftCore.GetDisplayUnits(displayUnitsOverride >= 0 ? displayUnitsOverride : slmRecord.XducerUnits, slmRecord);
            }
            else
            {
                units = "dB";
            }
            return units;
        }

        /// <summary>
        /// Code 0 returns the custom unit text from the system settings. Any code not listed, such
        /// as index 6 and above, returns "m/s²".
        /// </summary>
        private static string GetDisplayUnits(int displayUnits, ISlmRecord slmRecord)
        {
            switch (displayUnits)
            {
                case 0:
                    {
                        SystemSettings_t sys = slmRecord.SysProperties;
                        return sys.XducerUnitsCustom.ToString();
                    }
                case 65536:
                    return "g";
                case 65537:
                    return "ft/s²";
                case 65538:
                    return "in/s²";
                case 65539:
                    return "m/s²";
                case 65540:
                    return "cm/s²";
                case 65541:
                    return "mm/s²";
                case 131072:
                    return "mil/s";
                case 131073:
                    return "ft/s";
                case 131074:
                    return "in/s";
                case 131075:
                    return "m/s";
                case 131076:
                    return "cm/s";
                case 131077:
                    return "mm/s";
                case 196608:
                    return "mils";
                case 196609:
                    return "ft";
                case 196610:
                    return "inches";
                case 196611:
                    return "m";
                case 196612:
                    return "cm";
                case 196613:
                    return "mm";
                default:
                    return "m/s²";
            }
        }

        /// <summary>
        /// Each label is one integration step down from the plain label of the same code, so
        /// acceleration codes yield velocity units and velocity codes yield displacement units.
        /// Displacement codes are not listed and fall to "m/s".
        /// </summary>
        private static string GetSingleIntegrationUnits(int displayUnits, ISlmRecord slmRecord)
        {
            switch (displayUnits)
            {
                case 0:
                    {
                        SystemSettings_t sys = slmRecord.SysProperties;
                        return sys.XducerUnitsCustom.ToString();
                    }
                case 65536:
                    return "g·s";
                case 65537:
                    return "ft/s";
                case 65538:
                    return "in/s";
                case 65539:
                    return "m/s";
                case 65540:
                    return "cm/s";
                case 65541:
                    return "mm/s";
                case 131072:
                    return "mil";
                case 131073:
                    return "ft";
                case 131074:
                    return "in";
                case 131075:
                    return "m";
                case 131076:
                    return "cm";
                case 131077:
                    return "mm";
                default:
                    return "m/s";
            }
        }

        /// <summary>
        /// Only acceleration codes get their own labels, two integration steps down; velocity and
        /// displacement codes fall to the default "m/s".
        /// </summary>
        private static string GetDoubleIntegrationUnits(int displayUnits, ISlmRecord slmRecord)
        {
            switch (displayUnits)
            {
                case 0:
                    {
                        SystemSettings_t sys = slmRecord.SysProperties;
                        return sys.XducerUnitsCustom.ToString();
                    }
                case 65536:
                    return "g·s²";
                case 65537:
                    return "ft";
                case 65538:
                    return "in";
                case 65539:
                    return "m";
                case 65540:
                    return "cm";
                case 65541:
                    return "mm";
                default:
                    return "m/s";
            }
        }

        /// <summary>
        /// Type bits start at bit 16: acceleration is 65536, velocity 131072 and displacement
        /// 196608, matching the case values of the label methods.
        /// </summary>
        private static readonly int XDUCER_TYPE_SHIFT = 16;
        private static readonly int XDUCER_TYPE_ACCEL = 1 << XDUCER_TYPE_SHIFT;
        private static readonly int XDUCER_TYPE_VELOC = 2 << XDUCER_TYPE_SHIFT;
        private static readonly int XDUCER_TYPE_DISPL = 3 << XDUCER_TYPE_SHIFT;

        /// <summary>
        /// These split a unit code into its type (upper half) and its unit index (lower half).
        /// </summary>
        private static readonly uint XDUCER_TYPE_MASK = 0xffff0000;
        private static readonly uint XDUCER_VALUE_MASK = 0x0000ffff;

        // Sensor Unit definitions
        private static readonly uint NUM_XDUCER_ACCELERATION = 6;
        /// <summary>
        /// Each type's table is 6×6, so indexes 0 to 5 are the only ones converted.
        /// </summary>
        private static readonly uint NUM_XDUCER_VELOCITY = 6;
        private static readonly uint NUM_XDUCER_DISPLACEMNT = 6;

        // conversions for acceleration units about the diagonal
        private static readonly float[,] accel_conv =
        {
            { 1.0f, 32.17405f, 386.0886f, 9.80665f, 980.665f, 9806.65f },
            { 0.03108095f, 1.0f, 12.0f, 0.3048f, 30.48f, 304.8f },
            { 0.002590079f, 0.083333336f, 1.0f, 0.0254f, 2.54f, 25.4f },
            { 0.10197162f, 3.28084f, 39.37008f, 1.0f, 100.0f, 1000.0f },
            { 0.0010197163f, 0.0328084f, 0.39370078f, 0.01f, 1.0f, 10.0f },
            { 0.000101971615f, 0.00328084f, 0.03937008f, 0.001f, 0.1f, 1.0f },
        };

        // conversions for velocity units about the diagonal
        private static readonly float[,] velocity_conv =
        {
            { 1.0f, 0.00008333333f, 0.001f, 0.0000254f, 0.00254f, 0.0254f },
            { 12000.0f, 1.0f, 12.0f, 0.3048f, 30.48f, 304.8f },
            { 1000.0f, 0.083333336f, 1.0f, 0.0254f, 2.54f, 25.4f },
            { 39370.08f, 3.28084f, 39.37008f, 1.0f, 100.0f, 1000.0f },
            { 393.7008f, 0.0328084f, 0.39370078f, 0.01f, 1.0f, 10.0f },
            { 39.37008f, 0.00328084f, 0.03937008f, 0.001f, 0.1f, 1.0f },
        };

        // conversions for displacement units about the diagonal
        private static readonly float[,] displacemnt_conv =
        {
            { 1.0f, 0.00008333333f, 0.001f, 0.0000254f, 0.00254f, 0.0254f },
            { 12000.0f, 1.0f, 12.0f, 0.3048f, 30.48f, 304.8f },
            { 1000.0f, 0.083333336f, 1.0f, 0.0254f, 2.54f, 25.4f },
            { 39370.08f, 3.28084f, 39.37008f, 1.0f, 100.0f, 1000.0f },
            { 393.7008f, 0.0328084f, 0.39370078f, 0.01f, 1.0f, 10.0f },
            { 39.37008f, 0.00328084f, 0.03937008f, 0.001f, 0.1f, 1.0f },
        };
    }
}
