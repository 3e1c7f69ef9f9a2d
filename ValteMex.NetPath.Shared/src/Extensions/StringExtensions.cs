/*
 * String helpers that tolerate null: emptiness checks, fallback values, regex matching and
 * invariant formatting of ints. IsEmpty and HasValue treat null and "" the same.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace ValteMex.NetPath.Shared.Extensions
{
    public static class StringExtensions
    {
        public static bool IsMatch(this string text, string pattern, RegexOptions options = RegexOptions.None)
        {
            // A null text or pattern gives false instead of the exception Regex.IsMatch would
            // throw. A malformed pattern still throws.
            return (text != null && pattern != null) && Regex.IsMatch(text, pattern, options);
        }

        public static bool IsEmpty(this string text)
        {
            return string.IsNullOrEmpty(text);
        }

        public static string IfEmpty(this string text, string defaultText)
        {
            return string.IsNullOrEmpty(text) ? defaultText : text;
        }

        public static bool HasValue(this string text)
        {
            return !text.IsEmpty();
        }

        public static string ToInvariantString(this int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Unlike NullIfEmpty below, this also turns whitespace-only input such as "  " into null.
        /// </summary>
        public static string NullIfWhiteSpace(this string s)
        {
            return string.IsNullOrWhiteSpace(s) ? null : s;
        }

        public static string NullIfEmpty(this string s)
        {
            return string.IsNullOrEmpty(s) ? null : s;
        }
    }
}
