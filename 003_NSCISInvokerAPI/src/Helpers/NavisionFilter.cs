/*
 * Converts a Navision-style filter string into a SQL condition in two calls. Tokenize splits the
 * filter into Or, And, Open, Close and Condition tokens, and flags each character that stood in
 * quotes. GetSqlString then parses those tokens by recursive descent (ParseOr calls ParseAnd,
 * which calls ParseFactor), so & binds tighter than | and parentheses nest. Condition turns each
 * Condition token into one comparison, using IndexOfUnquoted to ignore quoted operators, ranges
 * and wildcards. Tokenize must run before GetSqlString, since both share the token list and the
 * read position.
 */
using System.Text;

namespace Talrenix.NSCISInvokerAPI.Helpers
{
    /// <summary>
    /// Turns a filter in the Navision filter syntax into a SQL condition on one column:
    /// | (or), &amp; (and), parentheses, a..b, ..b, a.., &lt;&gt;, &lt;, &lt;=, &gt;, &gt;=, = and *
    /// wildcards. Text in quotes is taken literally. Values go into the SQL text quoted, with '
    /// doubled.
    /// </summary>
    public class NavisionFilter
    {
        /// <summary>
        /// Or, And, Open and Close come from |, &amp;, ( and ) outside quotes; Condition is the
        /// text between them.
        /// </summary>
        private enum TokenType { Or, And, Open, Close, Condition }

        // Quoted marks each character of Text that stood in quotes in the filter.
        private record Token(TokenType Type, string Text, bool[] Quoted);

        /// <summary>
        /// Two-character operators come before their one-character prefixes, so "&lt;=5" is read as
        /// &lt;= and 5, not as &lt; and "=5".
        /// </summary>
        private static readonly string[] Operators = { "<>", "<=", ">=", "<", ">", "=" };

        private readonly string _filter;
        private readonly List<Token> _tokens = new List<Token>();
        /// <summary>
        /// Index of the next unread token; Next advances it, and GetSqlString resets it so the same
        /// tokens can be converted more than once.
        /// </summary>
        private int _position;

        public NavisionFilter(string filter)
        {
            _filter = filter;
        }

        public void Tokenize()
        {
            _tokens.Clear();
            var text = new StringBuilder();
            var quoted = new List<bool>();
            bool inQuotes = false;
            // Set by any character or quote of the current condition, so '' still gives an empty
            // Condition token while nothing between two operators gives none.
            bool hasCondition = false;

            for (int i = 0; i < _filter.Length; i++)
            {
                char c = _filter[i];
                if (c == '\'')
                {
                    hasCondition = true;
                    if (inQuotes && i + 1 < _filter.Length && _filter[i + 1] == '\'')
                    {
                        // '' inside quotes stands for one quote
                        text.Append(c);
                        quoted.Add(true);
                        i++;
                    }
                    else
                    {
                        // Any other quote opens or closes a quoted run and is not itself added to
                        // the text.
                        inQuotes = !inQuotes;
                    }
                }
                else if (!inQuotes && "|&()".Contains(c))
                {
                    if (hasCondition)
                    {
                        _tokens.Add(new Token(TokenType.Condition, text.ToString(), quoted.ToArray()));
                    }
                    text.Clear();
                    quoted.Clear();
                    hasCondition = false;
                    TokenType type = c == '|' ? TokenType.Or : c == '&' ? TokenType.And : c == '(' ? TokenType.Open : TokenType.Close;
                    _tokens.Add(new Token(type, c.ToString(), new[] { false }));
                }
                else
                {
                    hasCondition = true;
                    text.Append(c);
                    // quoted grows with text, one flag per character, which IndexOfUnquoted and
                    // the wildcard loop in Condition rely on.
                    quoted.Add(inQuotes);
                }
            }
            if (hasCondition)
            {
                _tokens.Add(new Token(TokenType.Condition, text.ToString(), quoted.ToArray()));
            }
        }

        /// <summary>
        /// With no tokens the result for column C is "(C = '')", since ParseFactor falls back to a
        /// blank value. The column is inserted as given.
        /// </summary>
        public string GetSqlString(string column)
        {
            _position = 0;
            return "(" + ParseOr(column) + ")";
        }

        /// <summary>
        /// Each | joins the AND groups on both sides, so "A|B&amp;C" gives "C = 'A' OR C = 'B' AND
        /// C = 'C'", which SQL groups the same way.
        /// </summary>
        private string ParseOr(string column)
        {
            string sql = ParseAnd(column);
            while (Next(TokenType.Or))
            {
                sql += " OR " + ParseAnd(column);
            }
            return sql;
        }

        private string ParseAnd(string column)
        {
            string sql = ParseFactor(column);
            while (Next(TokenType.And))
            {
                sql += " AND " + ParseFactor(column);
            }
            return sql;
        }

        private string ParseFactor(string column)
        {
            // A parenthesised group restarts at ParseOr; the closing token is consumed if it comes
            // next.
            if (Next(TokenType.Open))
            {
                string sql = "(" + ParseOr(column) + ")";
                Next(TokenType.Close);
                return sql;
            }
            // A missing value, as in "A|", is the blank value.
            var token = Next(TokenType.Condition) ? _tokens[_position - 1] : new Token(TokenType.Condition, "", new bool[0]);
            // Two operators in a row, as in "A||B", therefore add C = '' between the outer values.
            return Condition(column, token.Text, token.Quoted);
        }

        private bool Next(TokenType type)
        {
            if (_position < _tokens.Count && _tokens[_position].Type == type)
            {
                _position++;
                return true;
            }
            return false;
        }

        private static string Condition(string column, string text, bool[] quoted)
        {
            // Ranges are checked first and only on an unquoted "..", so '1..2' stays a plain
            // value. Both ends go in as written, with no operator or wildcard handling.
            int range = IndexOfUnquoted(text, quoted, "..");
            if (range >= 0)
            {
                string from = text.Substring(0, range);
                string to = text.Substring(range + 2);
                if (from.Length == 0)
                {
                    return column + " <= " + Quote(to);
                }
                if (to.Length == 0)
                {
                    return column + " >= " + Quote(from);
                }
                return "(" + column + " >= " + Quote(from) + " AND " + column + " <= " + Quote(to) + ")";
            }

            // An operator counts only if its first unquoted occurrence is at position 0, so "'<'5"
            // is compared as C = '<5'.
            string op = Operators.FirstOrDefault(x => IndexOfUnquoted(text, quoted, x) == 0) ?? "";
            text = text.Substring(op.Length);
            // The flags are cut by the same length so they stay aligned with text.
            quoted = quoted.Skip(op.Length).ToArray();
            op = op == "" ? "=" : op;

            // Only = and <> turn unquoted * into LIKE. With other operators the star stays
            // literal, and a value whose stars are all quoted is compared plainly.
            if ((op == "=" || op == "<>") && IndexOfUnquoted(text, quoted, "*") >= 0)
            {
                var pattern = new StringBuilder();
                for (int i = 0; i < text.Length; i++)
                {
                    if (text[i] == '*' && !quoted[i])
                    {
                        pattern.Append('%');
                    }
                    else
                    {
                        // %, _ and [ are bracketed so LIKE matches them literally, and quoted
                        // stars pass through unchanged: "*50%_x" gives "%50[%][_]x".
                        pattern.Append("%_[".Contains(text[i]) ? "[" + text[i] + "]" : text[i].ToString());
                    }
                }
                return column + (op == "<>" ? " NOT LIKE " : " LIKE ") + Quote(pattern.ToString());
            }
            return column + " " + op + " " + Quote(text);
        }

        private static int IndexOfUnquoted(string text, bool[] quoted, string value)
        {
            // Occurrences are tried left to right, each search starting one character past the
            // last, so an unquoted match after a quoted one is still found.
            for (int i = text.IndexOf(value); i >= 0; i = text.IndexOf(value, i + 1))
            {
                if (!quoted.Skip(i).Take(value.Length).Any(x => x))
                {
                    return i;
                }
            }
            return -1;
        }

        private static string Quote(string value)
        {
            // Doubling ' keeps O'Brien inside one literal: 'O''Brien'.
            return "'" + value.Replace("'", "''") + "'";
        }
    }
}
