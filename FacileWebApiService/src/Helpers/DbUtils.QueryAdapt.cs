using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace FacileWebApiService.Helpers
{
    public static partial class DbUtils
    {
        /// <summary>
        /// FairCom forms of the given SQL and their PostgreSQL equivalent, applied in order.
        /// </summary>
        private static readonly List<KeyValuePair<Regex, string>> PgRules = new List<KeyValuePair<Regex, string>>
        {
            // ISNULL(a, b) and IFNULL(a, b)
            new KeyValuePair<Regex, string>(new Regex(@"\b(?:ISNULL|IFNULL|NVL)\s*\(", RegexOptions.IgnoreCase), "COALESCE("),
            // named placeholders (:codice) are bound by position like ?
            new KeyValuePair<Regex, string>(new Regex(@"(?<![:\w'])[:](?=[A-Za-z_])\w+"), "?"),
            // YEAR(d) and MONTH(d): the field of a date
            new KeyValuePair<Regex, string>(new Regex(@"\b(YEAR|MONTH)\s*\(", RegexOptions.IgnoreCase), "EXTRACT($1 FROM "),
            // a placeholder run into the next keyword (?GROUP BY)
            new KeyValuePair<Regex, string>(new Regex(@"\?(?=[A-Za-z])"), "? "),
            // SELECT SKIP m without TOP: OFFSET m at the end
            new KeyValuePair<Regex, string>(new Regex(@"^(\s*SELECT\s+)SKIP\s+(\d+)\s+(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline), "$1$3 OFFSET $2"),
            // DATEADD(unit, n, x): a constant count added to a column or Now()
            new KeyValuePair<Regex, string>(new Regex(@"\bDATEADD\s*\(\s*(\w+)\s*,\s*(-?\d+)\s*,\s*(\w+(?:\(\))?)\s*\)", RegexOptions.IgnoreCase), "($3 + INTERVAL '$2 $1')"),
        };

        /// <summary>
        /// The query with the FairCom forms that PostgreSQL refuses rewritten: the rules above, and
        /// select-list items written alias = value.
        /// </summary>
        private static string AdaptToPostgreSql(string sql)
        {
            foreach (var rule in PgRules)
                sql = rule.Key.Replace(sql, rule.Value);
            return AliasAssignments(sql);
        }

        private static readonly Regex AliasItem = new Regex(@"^(\s*)([A-Za-z_]\w*)\s*=\s*(.+?)(\s*)$", RegexOptions.Singleline);

        /// <summary>
        /// In every select list, an item "alias = value" becomes "value AS alias".
        /// </summary>
        private static string AliasAssignments(string sql)
        {
            var sb = new StringBuilder();
            int i = 0;
            while (true)
            {
                int sel = FindWord(sql, "SELECT", i, out int selDepth);
                if (sel < 0)
                    break;
                int start = sel + 6;
                int from = FindWord(sql, "FROM", start, out int fromDepth, selDepth);
                if (from < 0)
                    break;
                sb.Append(sql, i, start - i);
                var items = SplitTopLevel(sql.Substring(start, from - start));
                for (int k = 0; k < items.Count; k++)
                {
                    Match m = AliasItem.Match(items[k]);
                    if (m.Success && !Regex.IsMatch(m.Groups[2].Value, "^(CASE|NOT)$", RegexOptions.IgnoreCase))
                        items[k] = m.Groups[1].Value + m.Groups[3].Value + " AS " + m.Groups[2].Value + m.Groups[4].Value;
                }
                sb.Append(string.Join(",", items));
                i = from;
            }
            sb.Append(sql, i, sql.Length - i);
            return sb.ToString();
        }

        /// <summary>
        /// Position of the keyword outside quotes from start (at paren depth "depth" when given),
        /// with the depth it stands at.
        /// </summary>
        private static int FindWord(string sql, string word, int start, out int depth, int atDepth = -1)
        {
            depth = 0;
            bool quoted = false;
            for (int j = 0; j < sql.Length; j++)
            {
                char c = sql[j];
                if (c == '\'')
                    quoted = !quoted;
                if (quoted)
                    continue;
                if (c == '(') depth++;
                else if (c == ')') depth--;
                if (j < start || (atDepth >= 0 && depth != atDepth))
                    continue;
                if (string.Compare(sql, j, word, 0, word.Length, true) == 0
                    && (j == 0 || !char.IsLetterOrDigit(sql[j - 1]) && sql[j - 1] != '_')
                    && (j + word.Length == sql.Length || !char.IsLetterOrDigit(sql[j + word.Length]) && sql[j + word.Length] != '_'))
                    return j;
                if (atDepth >= 0 && depth < atDepth)
                    return -1;
            }
            return -1;
        }

        private static List<string> SplitTopLevel(string list)
        {
            var items = new List<string>();
            int depth = 0, last = 0;
            bool quoted = false;
            for (int j = 0; j < list.Length; j++)
            {
                char c = list[j];
                if (c == '\'') quoted = !quoted;
                if (quoted) continue;
                if (c == '(') depth++;
                else if (c == ')') depth--;
                else if (c == ',' && depth == 0)
                {
                    items.Add(list.Substring(last, j - last));
                    last = j + 1;
                }
            }
            items.Add(list.Substring(last));
            return items;
        }
    }
}
