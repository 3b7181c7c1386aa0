using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Elralix.Admin
{
    // Table replies for a client UI: a head line, then one row per line,
    // "key=field;field". Field values are written with invariant formatting,
    // and the reply is kept under the size limit.
    public static class AdminUi
    {
        public const string Verb = "ui";
        public const string Head = "ui=1";
        // Key of the row carrying a plain note.
        public const string NoteKey = "note";
        // Key of the row that counts the rows dropped by the size cut.
        public const string MoreKey = "more";
        /// <summary>
        /// Sixteen characters leave space for a newline plus "more=" and a count.
        /// </summary>
        const int Reserve = 16; // room for the more row past the loop

        // Two characters carry meaning in the table:
        // `;` separates the fields, a line break separates the rows.
        // A field value with either is changed, not escaped: `;` becomes
        // `,`, a control character a space.
        public static string Field(object value)
        {
            // Booleans become 1 or 0 instead of True or False, so clients can parse them without
            // caring about culture.
            string s = value is bool b ? (b ? "1" : "0")
                : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
            var c = s.ToCharArray();
            for (int i = 0; i < c.Length; i++)
            {
                if (c[i] == ';') c[i] = ',';
                else if (char.IsControl(c[i])) c[i] = ' ';
            }
            // Trimming happens after the replacements, so a leading or trailing control character
            // disappears.
            return new string(c).Trim();
        }

        // One data row: key then its fields, each through Field.
        public static string Row(string key, params object[] fields)
        {
            // The row key must pass IsName, the same rule as module names, so it cannot contain
            // "=" or ";".
            if (!AdminProtocol.IsName(key))
                throw new ArgumentException("ключ строки ui — латинские буквы в нижнем регистре: " + key);
            return key + "=" + string.Join(";", (fields ?? new object[0]).Select(Field));
        }

        // A table with one note row and nothing else.
        public static string Note(string text)
        {
            return Text(new[] { Row(NoteKey, text) });
        }

        // Rows in order, kept whole under the size limit; when one no longer
        // fits, a more row gives the count of the dropped rows.
        public static string Text(IEnumerable<string> rows)
        {
            var all = (rows ?? Enumerable.Empty<string>()).ToList();
            var sb = new StringBuilder(Head);
            for (int i = 0; i < all.Count; i++)
            {
                // A row that does not fit ends the table; later shorter rows are not tried, which
                // keeps rows in order.
                if (sb.Length + 1 + all[i].Length > AdminProtocol.MaxReply - Reserve)
                {
                    sb.Append('\n').Append(MoreKey).Append('=')
                      .Append((all.Count - i).ToString(CultureInfo.InvariantCulture));
                    break;
                }
                sb.Append('\n').Append(all[i]);
            }
            return sb.ToString();
        }
    }
}
