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
        /// <summary>
        /// Marks the sanitization chosen for newer firmware (730 from 1.11306, X21) and for a
        /// command reply that failed to parse; bits of their own, which CleanRawDataViaRegex does
        /// not act on.
        /// </summary>
        Firmware = 0x10,
        Command = 0x20,
        /// <summary>
        /// A bit of its own; CleanRawDataViaRegex acts on none of these later bits.
        /// </summary>
        SqStringRegexOnly = 0x40
    }
}
