/*
 * Holds a measurement configuration as a flat value struct of public fields: general weightings,
 * four identically shaped dose blocks, two alarms, time-history, sound-recording triggers and
 * timer settings. Two explicit conversion operators build it from two other settings structs by
 * reflection. Each matches public fields by name and writes the values onto a boxed new instance,
 * which is unboxed at the end. The V1 conversion rounds float criterion times to int. The other
 * conversion carries enum fields of differing types across by their numeric value.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

// ReSharper disable InconsistentNaming

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// The struct declares no layout attribute, so it marshals sequentially in declaration order;
    /// moving, adding or retyping a field changes the marshalled byte layout, and the field names
    /// are what the reflection-based conversions below match on.
    /// </summary>
    [Serializable]
    public struct MeasSettingsSpartanV2_t : ISupportByteArrayConversion
    {
        public FreqWeighting_t FrequencyWeighting;
        public DetectorSelect_t TimeWeighting;
        public PeakWeighting_t PeakWeighting;
        /// <summary>
        /// Dos1 through Dos4 repeat the same sequence of fields, and the conversions copy each one
        /// only through a field of identical name in the source struct.
        /// </summary>
        public PropOnOff_t Dos1Enable;
        public int Dos1ConfigSelect;
        public DoseMode_t Dos1Mode;
           
        /// <summary>
        /// ByValTStr with SizeConst 16 gives an inline fixed buffer when marshalled; longer titles
        /// are truncated, and one character goes to the terminating null, so at most 15 characters
        /// survive.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] 
        public string Dos1Title;
           
        public FreqWeighting_t Dos1FrequencyWeighting;
        public DetectorSelect_t Dos1TimeWeighting;
        public PeakWeighting_t Dos1PeakWeighting;
        public ExchangeRateId_t Dos1ExchangeRate;
        public PropOnOff_t Dos1ThresholdEnable;
        public float Dos1ThresholdLevel;
        public float Dos1CriterionLevel;
        /// <summary>
        /// This is an int here while the V1 struct holds a float, which is why the V1 conversion
        /// handles CriterionTime separately.
        /// </summary>
        public int Dos1CriterionTime;
        public float Dos1ShiftTime;
        public PropOnOff_t Dos2Enable;
        public int Dos2ConfigSelect;
        public DoseMode_t Dos2Mode;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string Dos2Title;
           
        public FreqWeighting_t Dos2FrequencyWeighting;
        public DetectorSelect_t Dos2TimeWeighting;
        public PeakWeighting_t Dos2PeakWeighting;
        public ExchangeRateId_t Dos2ExchangeRate;
        public PropOnOff_t Dos2ThresholdEnable;
        public float Dos2ThresholdLevel;
        public float Dos2CriterionLevel;
        public int Dos2CriterionTime;
        public float Dos2ShiftTime;
        public PropOnOff_t Dos3Enable;
        public int Dos3ConfigSelect;
        public DoseMode_t Dos3Mode;
           
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] 
        public string Dos3Title;
           
        public FreqWeighting_t Dos3FrequencyWeighting;
        public DetectorSelect_t Dos3TimeWeighting;
        public PeakWeighting_t Dos3PeakWeighting;
        public ExchangeRateId_t Dos3ExchangeRate;
        public PropOnOff_t Dos3ThresholdEnable;
        public float Dos3ThresholdLevel;
        public float Dos3CriterionLevel;
        public int Dos3CriterionTime;
        public float Dos3ShiftTime;
        public PropOnOff_t Dos4Enable;
        public int Dos4ConfigSelect;
        public DoseMode_t Dos4Mode;
           
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] 
        public string Dos4Title;
           
        public FreqWeighting_t Dos4FrequencyWeighting;
        public DetectorSelect_t Dos4TimeWeighting;
        public PeakWeighting_t Dos4PeakWeighting;
        public ExchangeRateId_t Dos4ExchangeRate;
        public PropOnOff_t Dos4ThresholdEnable;
        public float Dos4ThresholdLevel;
        public float Dos4CriterionLevel;
        public int Dos4CriterionTime;
        public float Dos4ShiftTime;
           
        public PropOnOff_t                         Alarm1Enable;
        public PropOnOff_t                         Alarm1LEDIndicator;
        public DosAlarmSrc_t                       Alarm1Source;
        public float                               Alarm1ActionLevel;
        public float                               Alarm1LimitLevel;
        public PropOnOff_t                         Alarm2Enable;
        public PropOnOff_t                         Alarm2LEDIndicator;
        public DosAlarmSrc_t                       Alarm2Source;
        public float                               Alarm2ActionLevel;
        public float                               Alarm2_LimitLevel;
        public PropOnOff_t                         TimeHistoryEnable;
        public DosTimeHistPeriod_t                 TimeHistoryPeriod;
        public uint                                TimeHistoryFlags;                           // set storage bits
        public PropOnOff_t                         OBAEnable;
        public FreqWeighting_t                     OBAFreqWeight;
        public PropOnOff_t                         EventSoundRecEnable;
        public uint                                SoundRecTrigSrc;						// dose mask to decide sound trigger
        public float                               SoundRecTrigLvl;						// source dose value to decide sound trigger
        public uint                                SoundRecMinInterval;					// the minimum time interval between two sound recording events
        public uint                                SoundRecEventPeriod;					// the length of the trigger event saved to the sound file
        public uint                                SoundRecPreEventPeriod;					// the length of the pre-trigger event saved to sound file.
        public float                               SPL1;
        public float                               SPL2;
        public float                       			Peak1;
        public float                       			Peak2;
        public float                       			Peak3;
        public PropOnOff_t                         AutoCalEnable;
        public TimerMode_t                         TimerMode;
        public uint                                TimerStartDate;
        public uint                                TimerStopDate;
        public int                                 Timer1StartTime;
        public int                                 Timer1StopTime;	// in seconds since midnight
        public PropOnOff_t                         Timer2Enable;
        public int                                 Timer2StartTime;
        public int                                 Timer2StopTime;	// in seconds since midnight
        public PropOnOff_t                         Timer3Enable;
        public int                                 Timer3StartTime;
        public int                                 Timer3StopTime;	// in seconds since midnight
        public int                                 TimedStopDuration;
        public PropOnOff_t                         DailyTimerMerge;

        // conversion operators to match Spartan app behavior of transferring received structure onto the existing one
        public static explicit operator MeasSettingsSpartanV2_t( MeasSettingsSpartanV1_t v )
        {
            // Copies every public field of V1 onto the same-named field of V2; fields that exist
            // only in V2 keep their default values.
            var output = new MeasSettingsSpartanV2_t();

            object srcObj = v;
            // Both values are boxed so that FieldInfo.SetValue writes into the single heap copy
            // held by dstObj; calling SetValue on the unboxed local would change a temporary copy
            // and leave the result empty.
            object dstObj = output;

            Type srcType = typeof( MeasSettingsSpartanV1_t );
            Type dstType = typeof( MeasSettingsSpartanV2_t );

            FieldInfo[] fvs = srcType.GetFields();

            foreach ( FieldInfo fvo in fvs )
            {
                FieldInfo  fsx = dstType.GetField( fvo.Name );
                
                if ( fvo.Name.Contains( "CriterionTime" ) )
                {
                    // this one is really a float in V1, it's an int in V2
                    var fSeconds = (float) fvo.GetValue( srcObj );
                    // Convert.ToInt32 rounds to the nearest integer with ties to even, so 28800.4
                    // becomes 28800, 2.5 becomes 2 and 3.5 becomes 4, where a plain cast would
                    // truncate.
                    fsx.SetValue( dstObj, Convert.ToInt32( fSeconds ) );
                    continue;
                }
                // All other fields are copied unchanged, so each V1 field value must be assignable
                // to the V2 field of the same name.
                fsx.SetValue( dstObj, fvo.GetValue( srcObj ) );

            }
            // Unboxes the filled copy; the local output itself was never modified.
            return (MeasSettingsSpartanV2_t) dstObj;
        }
       
		 public static explicit operator MeasSettingsSpartanV2_t( MeasSettingsSpartan_t v )
        {
            // Despite the names, srcType is this V2 type and dstType is MeasSettingsSpartan_t: the
            // loop walks V2's public fields (fvo) and reads each value from the same-named field
            // (fsx) of the source, so data flows from MeasSettingsSpartan_t into V2.
            var output = new MeasSettingsSpartanV2_t();

            object srcObj = v;
            object dstObj = output;

            Type srcType = typeof( MeasSettingsSpartanV2_t );
            Type dstType = typeof( MeasSettingsSpartan_t );

            FieldInfo[] fvs = srcType.GetFields();

            foreach ( FieldInfo fvo in fvs )
            {
                FieldInfo fsx = dstType.GetField( fvo.Name );

                // When the two structs give a field different enum types, the value is carried by
                // number: a source value of 2 is written only if V2's enum defines a member with
                // value 2, otherwise the field keeps its default.
                if ( fvo.FieldType.IsEnum && fvo.FieldType != fsx.FieldType)
                {
                    var enumValue = fsx.GetValue( srcObj );
                    // The boxed source enum is unboxed as int, which works only when that enum's
                    // underlying type is int.
                    var name = Enum.GetName(fvo.FieldType, (int) enumValue);
                    if ( !string.IsNullOrEmpty( name ) )
                    {
                        // Parsing the name yields the V2 enum member holding the same numeric
                        // value as the source.
                        fvo.SetValue( dstObj, Enum.Parse( fvo.FieldType, name ) );
                    }
                }
                else
                {
                    // Non-enum fields and enums of the same type on both sides are copied
                    // directly.
                    fvo.SetValue( dstObj, fsx.GetValue( srcObj ) );
                }

            }
            // As above, the boxed copy is unboxed; output stays untouched.
            return (MeasSettingsSpartanV2_t) dstObj;
        }
        
    }
}
