using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BrireTo.SelmeVex.G4.Utilities
{
    /// <summary>
    /// A <see cref="StreamWriter"/> that translates identifiers with values.
    /// </summary>
    public class LocalizingStreamWriter : StreamWriter
    {
        /// <summary>
        /// Matches whole tokens such as IDS_EDIT or HIDS_EDIT; the word boundaries stop a match
        /// inside a longer word.
        /// </summary>
        private static readonly Regex IDSUsage = new Regex(@"\bH?IDS_\w+\b", RegexOptions.Compiled);

        private int _longest;
        private Dictionary<string, string> _lookup;
        private Dictionary<string, string> _fallback;
        private StringBuilder _sb = new StringBuilder();

        /// <summary>
        /// Creates a new <see cref="LocalizingStreamWriter"/> with a preferred and fallback translation dictionary.
        /// </summary>
        /// <param name="stream">target stream</param>
        /// <param name="lookup">preferred translations</param>
        /// <param name="fallback">fallback translations</param>
        /// <param name="longest">the length of the longest identifier</param>
        public LocalizingStreamWriter(Stream stream, Dictionary<string, string> lookup, Dictionary<string, string> fallback, int longest)
            : base(stream)
        {
            _longest = longest;
            _lookup = lookup;
            _fallback = fallback;
        }

        /// <inheritdoc />
        public override void Write(string value)
        {
            _sb.Append(value);
            value = _sb.ToString();
            // An identifier may be split across Write calls. Text up to the last IDS_ plus
            // _longest characters is translated now, and the rest is held in _sb. Example: length
            // 100, last IDS_ at 50, longest 20 gives 0-69 written and 70-99 held.
            int inspect = value.LastIndexOf("IDS_");
            // Text with no IDS_ writes nothing here and stays buffered until a later write or
            // Flush.
            if (inspect != -1)
            {
                inspect += _longest;
                if (inspect > value.Length) inspect = value.Length;
                // A token that runs to the end of the text may continue in the next Write, so it
                // is held whole.
                var open = Regex.Match(value, @"\w+\z", RegexOptions.RightToLeft);
                if (open.Success && open.Index < inspect) inspect = open.Index;
                var inspectMe = value.Substring(0, inspect);

                var matches = IDSUsage.Matches(inspectMe);

                int lookBehind = 0;
                if (matches.Count > 0)
                {
                    foreach (var idx in matches)
                    {
                        var match = idx as Match;
                        // An identifier found in neither dictionary is replaced with an empty
                        // string.
                        string translation = string.Empty;
                        if (_lookup.ContainsKey(match.Value))
                        {
                            translation = _lookup[match.Value];
                        }
                        else if (_fallback.ContainsKey(match.Value))
                        {
                            translation = _fallback[match.Value];
                        }

                        base.Write(value.Substring(lookBehind, match.Index - lookBehind));
                        base.Write(translation);

                        lookBehind = match.Index + match.Length;
                    }

                    base.Write(inspectMe.Substring(lookBehind));
                }
                else
                {
                    base.Write(inspectMe);
                }

                _sb.Clear();
                _sb.Append(value.Substring(inspect));
            }
        }

        /// <inheritdoc />
        public override void Flush()
        {
            // Translates and writes the held tail, so Flush must come after the last
            // Write.
            var tail = _sb.ToString();
            _sb.Clear();
            base.Write(IDSUsage.Replace(tail, m => _lookup.ContainsKey(m.Value) ? _lookup[m.Value]
                : _fallback.ContainsKey(m.Value) ? _fallback[m.Value] : string.Empty));
            base.Flush();
        }
    }
}
