/*
 * Parses one Set-Cookie style header string into a cookie with a name, value, expiry and HttpOnly
 * flag. Parse builds the cookie through the private constructor and then discards it if it is
 * already expired, so callers get null for cookies that should be deleted. Equals and GetHashCode
 * cover the same four properties, so equal cookies also hash equally.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
    using System;
    using System.Collections.Generic;
    using System.Text.RegularExpressions;

    public class LDCookie
    {
        /// <summary>
        /// The name must be word characters at the very start, and the value runs up to the first
        /// semicolon, so attributes never end up in Value.
        /// </summary>
        private static readonly Regex _nameValue = new Regex("^(?<name>\\w+)=(?<value>[^;]+)");
        private static readonly Regex _maxAge = new Regex("max-age=(?<maxAge>\\d+)", RegexOptions.IgnoreCase);
        private static readonly Regex _expires = new Regex("expires=(?<expires>[^;]+)", RegexOptions.IgnoreCase);
        private static readonly Regex _httpOnly = new Regex("httponly", RegexOptions.IgnoreCase);

        /// <summary>
        /// An unparseable string also gives null: with no name match, Expires keeps
        /// DateTime.MinValue, so Expired is true.
        /// </summary>
        public static LDCookie Parse(string cookie)
        {
            LDCookie ldCookie = new LDCookie(cookie);
            // With Max-Age=0, Expires equals the current time, which the strict less-than in
            // Expired may not yet count as past. This text check is case-sensitive.
            if (ldCookie.Expired || cookie.Contains("Max-Age=0"))
            {
                ldCookie = null;
            }
            return ldCookie;
        }

        private LDCookie(string cookie)
        {
            Match match = _nameValue.Match(cookie);
            if (match.Success)
            {
                Name = match.Groups["name"].Value;
                Value = match.Groups["value"].Value;
                Match match2 = _maxAge.Match(cookie);
                // Max-age takes precedence over expires when both are present. A digit run above
                // int.MaxValue makes int.Parse throw OverflowException.
                if (match2.Success)
                {
                    Expires = DateTime.UtcNow.AddSeconds((double)int.Parse(match2.Groups["maxAge"].Value));
                }
                else
                {
                    Match match3 = _expires.Match(cookie);
                    if (match3.Success)
                    {
                        Expires = DateTime.Parse(match3.Groups["expires"].Value);
                    }
                    else
                    {
                        // Neither attribute: a session cookie, kept for the session.
                        Expires = DateTime.MaxValue;
                    }
                }
                if (_httpOnly.IsMatch(cookie))
                {
                    HttpOnly = true;
                }
            }
        }

        public LDCookie()
        {
        }

        public bool Expired => Expires < DateTime.UtcNow;

        public DateTime Expires { get; set; }

        public string Name { get; set; }

        public string Value { get; set; }

        public bool HttpOnly { get; set; }

        public override string ToString()
        {
            // Produces only name=value, so expiry and HttpOnly are not included.
            return Name + "=" + Value;
        }

        public override bool Equals(object obj)
        {
            bool result = ReferenceEquals(this, obj);
            if (!result)
            {
                LDCookie ldCookie = obj as LDCookie;
                if (ldCookie != null)
                {
                    result = (Name == ldCookie.Name && Value == ldCookie.Value && Expires == ldCookie.Expires && HttpOnly == ldCookie.HttpOnly);
                }
            }
            return result;
        }

        public override int GetHashCode()
        {
            return (((unchecked(1964487490 * -1521134295) + Expires.GetHashCode()) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Name)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Value)) * -1521134295 + HttpOnly.GetHashCode();
        }
    }
}
