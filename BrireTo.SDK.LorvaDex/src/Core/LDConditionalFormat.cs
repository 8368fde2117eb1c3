namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Conditional format record: an identifier, row and column bounds, two float values and a
    /// FormatType.
    /// </summary>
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
    }
}
