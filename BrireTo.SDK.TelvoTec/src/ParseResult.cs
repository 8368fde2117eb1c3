namespace BrireTo.SDK.TelvoTec
{
    /// <summary>
    /// Result of parsing a file or record.
    /// </summary>
    public enum ParseResult : int
    {
        /// <summary>
        /// Nothing parsed yet.
        /// </summary>
        NoResult = 0,
        /// <summary>
        /// Parsed successfully.
        /// </summary>
        Success = 1,
        /// <summary>
        /// File header is invalid.
        /// </summary>
        BadFileHeader = 2,
        /// <summary>
        /// Error while parsing.
        /// </summary>
        ParseError = 3,
        /// <summary>
        /// Critical error while parsing.
        /// </summary>
        CriticalError = 4,
    }
}
