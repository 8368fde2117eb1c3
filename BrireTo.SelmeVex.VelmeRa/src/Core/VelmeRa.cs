/*
 * Converts spreadsheet column references between letter names and 1-based numbers, holds a plain
 * conditional-format range with two thresholds, and turns a raw level into a float by raising two
 * to the value over 512, then scaling or capping it.
 */
using System;
using System.Windows;
using BrireTo.SelmeVex.VelmeRa;
using BrireTo.SelmeVex.VelmeRa.Legacy;

namespace BrireTo.SelmeVex.VelmeRa.Core
{
	/// <summary>
	/// Keeps the letter and number forms of the column in step: each column setter recomputes the
	/// other form, so either constructor yields both.
	/// </summary>
	public class CellReference
	{

        string _alphaColumn;     //column may be represented by name (excel) or number
        int _numColumn;      //internal number (1 based)
        int _numRow;         //integer row reference

        public CellReference(string col, int row)
		{
			AlphaColumn = col;
			NumRow = row;
		}

		public CellReference(int col, int row)
		{
			NumColumn = col;
			NumRow = row;
		}

		public string AlphaColumn
		{
			get {	return _alphaColumn;			}
			set
			{
				_alphaColumn = value;
				_numColumn = ExcelColumnNameToNumber(_alphaColumn);
			}
		}
		public int NumColumn
		{
			get { return _numColumn; }
			set
			{
				_numColumn = value;
				_alphaColumn = ExcelColumnNumberToName(_numColumn);
			}
		}
		public int NumRow
		{
			get { return _numRow; }
			set { _numRow = value; }
		}

		/// <summary>
		/// Repeatedly takes (n-1) mod 26 as the next letter from the right. For 28, 27 mod 26 = 1
		/// gives B, then (28-1)/26 = 1 gives A, so the result is AB. Zero or negative input returns
		/// an empty string.
		/// </summary>
		public string ExcelColumnNumberToName(int columnNumber)
		{
			int dividend = columnNumber;
			string columnName = String.Empty;
			while (dividend > 0)
			{
				int modulo = (dividend - 1) % 26;
				columnName = Convert.ToChar(65 + modulo).ToString() + columnName;
				dividend = (int)((dividend - modulo) / 26);
			}
			return columnName;
		}

		/// <summary>
		/// Upper-cases the name, then folds each letter in base 26 with A=1, so AB gives 1*26+2 =
		/// 28. Null or empty input throws ArgumentNullException.
		/// </summary>
		public static int ExcelColumnNameToNumber(string columnName)
		{
			if (String.IsNullOrEmpty(columnName)) throw new ArgumentNullException("columnName");

			columnName = columnName.ToUpperInvariant();

			int sum = 0;
			char charAt;
			for (int i = 0; i < columnName.Length; i++)
			{
				charAt = columnName[i];
				sum *= 26;
				sum += (charAt - 65 + 1);
			}
			return sum;
		}
	}

    public class LDConditionalFormat
    {
        public int Id { get; set; }
        public int RowFirst { get; set; }
        public int RowLast { get; set; }
        public int ColFirst { get; set; }
        public int ColLast { get; set; }
        public float ValOne { get; set; }
        public float ValTwo { get; set; }
        public FormatType fmtId { get; set; }
        public LDConditionalFormat() { }
    }

    public class HvmConvert : TaldeFen
    {
        /// <summary>
        /// Value 512 gives 2^1 = 2. With IntMethod.Single that becomes 0.2, and with any other
        /// method except None it becomes 0.02. A result at or above 1.842e+09 is returned as that
        /// cap, with or without integration.
        /// </summary>
        public static float GetLevelInMeters(double value,  IntMethod integration = IntMethod.None)
        {
            double valM = 0;

            double valInDb = value * (1.0 / 512.0);
            valM = Math.Pow(2, valInDb);

            if (integration != IntMethod.None && valM < 1.842e+09)
                valM = valM / ((integration == IntMethod.Single) ? 10.0 : 100.0);
            else if (valM >= 1.842e+09)
                valM = 1.842e+09;
            return (float)valM;
        }
    }
}
