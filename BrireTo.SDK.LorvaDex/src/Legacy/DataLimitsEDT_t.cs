/*
 * Two signed point indexes; DataLimitsEdt_t, cased differently, holds the same pair unsigned.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public struct DataLimitsEDT_t
{
    public int peak_point;
    public int ten_db_point;
}
