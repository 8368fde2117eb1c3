using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    [Flags]
    public enum JsonSanitization
    {
        None = 0x00,
        DeletableTokens = 0x01,
        WhitespacePadding = 0x02,
        InvalidTokens = 0x04,
        CheckChar = 0x08,
        /// <summary>
        /// All is every flag. AllButInvalidTokens leaves out InvalidTokens (0x04), so it comes to
        /// 0x0B.
        /// </summary>
        AllButInvalidTokens = (CheckChar | WhitespacePadding | DeletableTokens),
        All = (AllButInvalidTokens | InvalidTokens),
    }
}
