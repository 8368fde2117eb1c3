namespace BrireTo.SelmeVex.VelmeRa.Utilities
{
   public static class CheckType
   {
      /// <summary>
      /// Determines whether [object value is number]. From https://stackoverflow.com/a/8767252
      /// </summary>
      /// <param name="value">The value.</param>
      /// <returns><c>true</c> if [object value is number] [the specified value]; otherwise, <c>false</c>.</returns>
      public static bool IsNumber(this object value)
      {
         // True only for boxed built-in numeric types. Null, char, bool, enums and numeric strings
         // all give false.
         return value is sbyte
             || value is byte
             || value is short
             || value is ushort
             || value is int
             || value is uint
             || value is long
             || value is ulong
             || value is float
             || value is double
             || value is decimal;
      }
   }
}
