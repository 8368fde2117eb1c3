/*
 * Decimal separator choice: 0 for Decimal, 1 for Comma.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum DecimalFormat
{
    Decimal = 0,
    Comma = 1,
}
