// Stand-in for the InterSystems Caché/IRIS ADO.NET clients (not served by the package registry):
// rewrites Caché SQL into SQLite SQL, changing only what SQLite lacks: schema prefixes (BMW.,
// BMW_BSF_VW., BMW_BSF_SP.; every table lives in the one file), pointer paths (A->B->C, followed
// through the REFERENCES clauses of the schema), TOP n / TOP(n), JSON_OBJECT('key':value),
// JSON_ARRAYAGG, LEN and the & that Caché reads as AND. LEFT and RIGHT are SQLite functions made
// by the connection. String literals are left as they are.
using System.Text;
using System.Text.RegularExpressions;

namespace InterSystems.Data
{
    internal static class CacheSql
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
        private static readonly Regex Literal = new("'(?:[^']|'')*'");
        private static readonly Regex Masked = new("\u0001(\\d+)\u0002");
        private static readonly Regex Schema = new(@"\b(?:BMW_BSF_VW|BMW_BSF_SP|BMW)\.(?=\w)", Options);
        private static readonly Regex TableRef = new(@"\b(?:FROM|JOIN)\s+(\w+)(?:\s+(?:AS\s+)?(\w+))?", Options);
        private static readonly Regex PointerPath = new(@"\b(?:(\w+)\.)?(\w+)((?:\s*->\s*\w+)+)", Options);
        private static readonly Regex Top = new(@"\bSELECT(\s+DISTINCT)?\s+TOP\s*(?:\(\s*(\d+)\s*\)|(\d+))", Options);
        private static readonly HashSet<string> Keywords = new(StringComparer.OrdinalIgnoreCase)
        {
            "WHERE", "LEFT", "RIGHT", "INNER", "OUTER", "JOIN", "ON", "GROUP", "ORDER", "UNION", "LIMIT"
        };

        public static string Rewrite(string sql, Func<string, IReadOnlyDictionary<string, (string Table, string Column)>> pointersOf)
        {
            var literals = new List<string>();
            var text = Literal.Replace(sql, m =>
            {
                literals.Add(m.Value);
                return "\u0001" + (literals.Count - 1) + "\u0002";
            });
            text = Schema.Replace(text, string.Empty);
            text = RewritePointers(text, pointersOf);
            text = RewriteTop(text);
            text = Regex.Replace(text, "(\u0001\\d+\u0002)\\s*:", "$1,");
            text = Regex.Replace(text, @"\bJSON_ARRAYAGG\s*\(", "json_group_array(", Options);
            text = Regex.Replace(text, @"\bLEN\s*\(", "length(", Options);
            text = Regex.Replace(text, @"\s&\s", " AND ");
            return Masked.Replace(text, m => literals[int.Parse(m.Groups[1].Value)]);
        }

        /// <summary>
        /// Turns A->B into a subquery reading B from the row that A points at. A pointer field
        /// named in a select list without an alias gets its last field's name, as Caché names it.
        /// </summary>
        private static string RewritePointers(string text, Func<string, IReadOnlyDictionary<string, (string Table, string Column)>> pointersOf)
        {
            var tables = new List<string>();
            var aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match m in TableRef.Matches(text))
            {
                var table = m.Groups[1].Value;
                tables.Add(table);
                aliases[table] = table;
                if (m.Groups[2].Success && !Keywords.Contains(m.Groups[2].Value))
                    aliases[m.Groups[2].Value] = table;
            }

            return PointerPath.Replace(text, m =>
            {
                var column = m.Groups[2].Value;
                var table = m.Groups[1].Success
                    ? aliases.GetValueOrDefault(m.Groups[1].Value, m.Groups[1].Value)
                    : tables.FirstOrDefault(t => pointersOf(t).ContainsKey(column))
                      ?? throw new InvalidOperationException($"No table in the statement has a pointer field {column}.");
                var expression = m.Groups[1].Success ? $"{m.Groups[1].Value}.{column}" : column;
                var field = column;
                foreach (var hop in m.Groups[3].Value.Split("->", StringSplitOptions.TrimEntries).Skip(1))
                {
                    if (!pointersOf(table).TryGetValue(field, out var target))
                        throw new InvalidOperationException($"Field {field} of {table} is not a pointer.");
                    expression = $"(SELECT \"__v\" FROM (SELECT {hop} AS \"__v\", {target.Column} AS \"__k\" FROM {target.Table}) WHERE \"__k\" = {expression})";
                    table = target.Table;
                    field = hop;
                }

                var before = text[..m.Index].TrimEnd();
                var after = text[(m.Index + m.Length)..].TrimStart();
                var unnamed = (before.EndsWith(',') || before.EndsWith("SELECT", StringComparison.OrdinalIgnoreCase))
                              && (after.StartsWith(',') || after.StartsWith("FROM", StringComparison.OrdinalIgnoreCase));
                return unnamed ? $"{expression} AS {field}" : expression;
            });
        }

        /// <summary>
        /// SELECT TOP n ... becomes SELECT ... LIMIT n, the LIMIT closing that SELECT (before its
        /// closing parenthesis, a UNION at its level, or the end).
        /// </summary>
        private static string RewriteTop(string text)
        {
            Match m;
            while ((m = Top.Match(text)).Success)
            {
                var count = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
                var end = EndOfSelect(text, m.Index + m.Length);
                var sb = new StringBuilder(text);
                sb.Insert(end, $" LIMIT {count} ");
                sb.Remove(m.Index, m.Length).Insert(m.Index, "SELECT" + m.Groups[1].Value);
                text = sb.ToString();
            }

            return text;
        }

        private static int EndOfSelect(string text, int from)
        {
            var depth = 0;
            for (var i = from; i < text.Length; i++)
            {
                if (text[i] == '(')
                    depth++;
                else if (text[i] == ')' && depth-- == 0)
                    return i;
                else if (depth == 0 && string.Compare(text, i, "UNION", 0, 5, StringComparison.OrdinalIgnoreCase) == 0
                         && !IsWordChar(text, i - 1) && !IsWordChar(text, i + 5))
                    return i;
            }

            return text.Length;
        }

        private static bool IsWordChar(string text, int i) => i >= 0 && i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_');
    }
}
