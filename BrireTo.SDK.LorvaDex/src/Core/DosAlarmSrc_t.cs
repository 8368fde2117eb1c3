/*
 * Dose alarm sources numbered 0 to 9. The first six are paired, with each projected value placed
 * before its measured one.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
    public enum DosAlarmSrc_t
    {
        ALARM_SRC_PROJ_DOSE = 0,
        ALARM_SRC_DOSE,
        ALARM_SRC_PROJ_TWA,
        ALARM_SRC_TWA,
        ALARM_SRC_PROJ_LEPD,
        ALARM_SRC_LEPD,
        ALARM_SRC_LAEQ,
        ALARM_SRC_LAVG,
        ALARM_SRC_LCPEAK,
        ALARM_SRC_LZPEAK,
    }
}
