/*
 * String helpers: strip Vietnamese diacritics, remove punctuation and symbols, and remove HTML
 * tags.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace GALREVAN.Framework.Common
{
    public static class Utils
    {
        /// <summary>
        /// Vietnamese letters to their ASCII base letters ("Báo cáo" to "Bao cao", đ to d).
        /// </summary>
        public static string RemoveVietnameseSign(this string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            var builder = new StringBuilder(text.Length);
            // FormD splits "á" into "a" plus a combining mark, and the marks are dropped; "đ" does
            // not decompose, so it is mapped to "d" by hand.
            foreach (var c in text.Normalize(NormalizationForm.FormD))
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                {
                    builder.Append(c switch { 'đ' => 'd', 'Đ' => 'D', _ => c });
                }
            }

            // Recomposing to FormC joins any remaining base letters and marks that were not
            // removed.
            return builder.ToString().Normalize(NormalizationForm.FormC);
        }

        public static string RemoveSpecialCharacters(string text)
        {
            // Letters, digits, underscores and whitespace are kept, so "Báo-cáo #1!" gives "Báocáo
            // 1".
            return text == null ? null : Regex.Replace(text, @"[^\p{L}\p{N}_\s]", string.Empty);
        }

        public static string StripHTML(string html)
        {
            // The lazy match makes "<b>x</b>" give "x"; "." does not match a newline, so a tag
            // split across lines stays.
            return html == null ? null : Regex.Replace(html, "<.*?>", string.Empty);
        }
    }
}
