/*
 * Converts between spreadsheet column letters and zero-based column indexes. Both directions use
 * bijective base 26, in which the digits run from A to Z and there is no zero digit.
 */
using System.Text;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public static class SpreadsheetHelpers
    {
        /// <summary>
        /// Equals 26.
        /// </summary>
        private const int ColumnBase = 'Z' - 'A' + 1;
        /// <summary>
        /// Limits the built name to seven letters.
        /// </summary>
        private const int DigitMax = 7;
        private const string Digits = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";

        public static int ConvertColumnLetterToNumber(string colLetters)
        {
            int retVal = 0;
            colLetters = colLetters.ToUpper();
            foreach (var colLetter in colLetters)
            {
                // 1 is added to each value because A is 0, but there is no letter for 0
                int curr = colLetter - 'A' + 1;
                // For example, "AB" gives 1, then 26 × 1 + 2 = 28. An empty string gives 0, so the
                // method returns -1.
                retVal = ColumnBase * retVal + curr;
            }

            // The result is zero-based, so "A" maps to 0.
            return retVal - 1;
        }

        public static string ConvertColumnNumberToLetters(int colNumber)
        {
            var retVal = IndexToColumn(colNumber);
            return retVal;
        }

        private static string IndexToColumn(int index)
        {
            // Shifts to one-based. For example, -1 becomes 0 and throws.
            ++index;
            if (index <= 0)
                throw new System.IndexOutOfRangeException("IndexToColumn() only works with positive numbers.");

            if (index <= ColumnBase)
                return Digits[index - 1].ToString();

            StringBuilder sb = new StringBuilder().Append(' ', DigitMax);
            int current = index;
            int offset = DigitMax;
            while (current > 0)
            {
                // Decrementing before taking the remainder makes Z a full digit. For example, 27
                // gives 26 % 26 = 0 ("A"), then 1 gives 0 ("A"), so the result is "AA".
                sb[--offset] = Digits[--current % ColumnBase];
                current /= ColumnBase;
            }
            return sb.ToString(offset, DigitMax - offset);
        }
    }
}
