/*
 * Helpers for spreadsheet column addressing and for formatting a workbook after it is saved.
 * OpenAndHideColumns reopens a saved workbook and hides each header column on the time-history
 * sheet whose text starts with a dot, then saves the file again. It reports failure through its
 * return value and console text rather than by throwing. ConvertColumnLetterToNumber and
 * IndexToColumn convert in opposite directions between letter names and zero-based column indexes.
 */
namespace BrireTo.SelmeVex.DrasaVex.Utilities
{
    using SpreadsheetGear;
    using BrireTo.SDK.MimeMex.Properties;
    using System;
    using System.Text;
    using System.Windows;

    public static class DrasaVexUtilities
    {
        private const int ColumnBase = 26;
        /// <summary>
        /// Limits the length of the names IndexToColumn can build; it fills a buffer of this many
        /// characters from the right.
        /// </summary>
        private const int DigitMax = 7;
        private const string Digits = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";

        /// <summary>
        /// Open the saved file and hide columns that start with "."
        /// </summary>
        public static bool OpenAndHideColumns(string pathAndFileName)
        {
            var result = true;

            try
            {
                var workBook = SpreadsheetGear.Factory.GetWorkbookSet().Workbooks.Open(pathAndFileName);
                var workSheet = workBook.Worksheets[Resources.GIDS_TIME_HISTORY];

                if (workSheet != null)
                {
                    var header = workSheet.UsedRange;
                    var columns = header.ColumnCount;

                    // Scans row 0 of the used range, which is taken as the header row; hiding a
                    // matching cell hides its whole column.
                    foreach (IRange cell in header[0, 0, 0, columns])
                    {
                        var value = cell.Value;

                        if (value != null && ((string)value).StartsWith("."))
                        {
                            cell.Columns.Hidden = true;
                        }
                    }

                    // The workbook is saved only when the sheet was found, so a missing sheet
                    // leaves the file unchanged.
                    workBook.Save();
                }
                else
                {
                    result = false;
                    Console.WriteLine("OpenAnHideColumns(): No 'Time History' worksheet found in the document:"
                        + Environment.NewLine + pathAndFileName);
                }
            }
            catch (Exception On_e)
            {
                result = false;
                Console.WriteLine("OpenAnHideColumns() threw exception:"
                    + Environment.NewLine + On_e.Message + Environment.NewLine + On_e.StackTrace);
            }

            return result;
        }

        /// <summary>
        /// Convert a column letter value to its numeric equivalent.
        /// </summary>
        public static int ConvertColumnLetterToNumber(string colLetters)
        {
            var result = 0;

            colLetters = colLetters.ToUpper();

            // Reads the letters as a bijective base-26 number (A=1 to Z=26) and subtracts one to
            // get a zero-based index: for "AB", A gives 1, then B gives 26*1+2=28, and the method
            // returns 27.
            for (var i = 0; i < colLetters.Length; i++)
            {
                var digit = colLetters[i] - 'A' + 1;
                result = (ColumnBase * result) + digit;
            }

            return (result - 1);
        }

        /// <summary>
        /// Convert a numeric column number to its letter equivalent.
        /// </summary>
        public static string ConvertColumnNumberToLetters(int colNumber)
        {
            return IndexToColumn(colNumber);
        }



        public static string IndexToColumn(int index)
        {
            // Turns the zero-based input into a one-based value, so any negative input fails the
            // check below.
            ++index;

            if (index <= 0)
            {
                throw new IndexOutOfRangeException("IndexToColumn() only works with positive numbers.");
            }

            if (index <= ColumnBase)
            {
                return Digits[index - 1].ToString();
            }

            var sb = new StringBuilder().Append(' ', DigitMax);
            var num_digits = DigitMax;
            var i = index;

            // Each pass takes one letter from the right, decrementing first so that Z maps
            // correctly: input 27 becomes 28, 27%26 gives B and 27/26 leaves 1, then 0%26 gives A,
            // which produces "AB".
            while (i > 0)
            {
                sb[--num_digits] = Digits[(--i) % 26];
                i /= 26;
            }
            return sb.ToString(num_digits, DigitMax - num_digits);
        }
    }
}
