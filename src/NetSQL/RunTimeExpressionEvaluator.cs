/*
 * Compiles a condition text into a chain of closures once, then answers it for any number of rows.
 * The constructor runs a recursive-descent reader with m_Pos as the shared cursor. ReadExpression
 * folds operands joined by AND or OR, and ReadOperand reads either a parenthesized group or a
 * single comparison. ReadLiteral takes the comparison's value, and Compare resolves the column
 * against the template row to fix the literal's type and returns the test. Evaluate then only
 * calls the built delegate, looking each column up through the parameters and row it is given.
 */
using System;
using System.Collections;

namespace NetSQL
{
    /// <summary>
    /// Evaluates the text that Condition.GenerateExpression makes: parenthesized groups,
    /// NAME op literal with =, &lt;&gt;, &gt;, &gt;=, &lt; and &lt;=, UPPER(NAME) INSTR, STARTWITH,
    /// ENDWITH or = 'TEXT' for Like, joined by AND and OR left to right with no precedence, as
    /// Condition.ResultRollup folds. The constructor reads the text once, taking each column's
    /// type from the template row, and Evaluate runs it on a row's current values. A null value
    /// compares false.
    /// </summary>
    public class RunTimeExpressionEvaluator
    {
        string m_Text;
        int m_Pos;
        Hashtable m_Parameters;
        Row m_Template;
        /// <summary>
        /// Built once by the constructor and reused by every Evaluate call, so the text is never
        /// read again.
        /// </summary>
        Func<Hashtable, Row, bool> m_Expression;

        /// <summary>
        /// parameters maps each upper-cased column name of the text to its field name. A bad
        /// token, an unknown column or a literal that does not convert throws MyDbException.
        /// </summary>
        public RunTimeExpressionEvaluator(string expression, Hashtable parameters, Row row)
        {
            if (expression == null || expression.Trim().Length == 0)
            {
                throw new MyDbException("Empty condition expression");
            }

            m_Text = expression;
            m_Parameters = parameters;
            m_Template = row;
            m_Expression = ReadExpression();
            // Without this check, text left after a complete expression, such as a stray ')',
            // would be dropped silently.
            SkipSpaces();
            if (m_Pos < m_Text.Length)
            {
                throw Error("Unexpected text");
            }
        }

        public bool Evaluate(Hashtable parameters, Row row)
        {
            return m_Expression(parameters, row);
        }

        Func<Hashtable, Row, bool> ReadExpression()
        {
            Func<Hashtable, Row, bool> result = ReadOperand();
            while (true)
            {
                SkipSpaces();
                // lhs is a fresh local on each pass, so each closure keeps the expression read so
                // far; capturing result itself would make the new closure call itself. For A OR B
                // AND C this gives (A OR B) AND C.
                Func<Hashtable, Row, bool> lhs = result;
                if (ReadWord("AND"))
                {
                    Func<Hashtable, Row, bool> rhs = ReadOperand();
                    result = (p, r) => lhs(p, r) && rhs(p, r);
                }
                else if (ReadWord("OR"))
                {
                    Func<Hashtable, Row, bool> rhs = ReadOperand();
                    result = (p, r) => lhs(p, r) || rhs(p, r);
                }
                else
                {
                    return result;
                }
            }
        }

        Func<Hashtable, Row, bool> ReadOperand()
        {
            SkipSpaces();
            if (m_Pos < m_Text.Length && m_Text[m_Pos] == '(')
            {
                ++m_Pos;
                Func<Hashtable, Row, bool> group = ReadExpression();
                Expect(")");
                return group;
            }

            // A leading UPPER( switches the operand to the text tests. The column name then runs
            // to a delimiter and must be followed by the closing parenthesis.
            bool like = ReadWord("UPPER(");
            int start = m_Pos;
            m_Pos = m_Text.IndexOfAny(Condition.k_ConditionDelimiters, m_Pos);
            // When no delimiter is left, the column runs to the end of the text, and the check
            // below then fails for want of an operator.
            if (m_Pos < 0)
            {
                m_Pos = m_Text.Length;
            }

            string column = m_Text.Substring(start, m_Pos - start);
            if (like)
            {
                Expect(")");
            }

            SkipSpaces();
            string op = null;
            // Two-character operators are tried before their one-character prefixes. If '>' came
            // first, 'AGE >= 5' would read '>' and then the literal '= 5'.
            string[] operators = like ? new string[] { "INSTR", "STARTWITH", "ENDWITH", "=" } : new string[] { "<>", ">=", "<=", "=", ">", "<" };
            foreach (string candidate in operators)
            {
                if (ReadWord(candidate))
                {
                    op = candidate;
                    break;
                }
            }

            if (column.Length == 0 || op == null)
            {
                throw Error("Expecting a comparison");
            }

            SkipSpaces();
            return Compare(column, op, ReadLiteral(), like);
        }

        /// <summary>
        /// A quoted literal, with '' for a quote, or a bare one running to the next ')', AND or
        /// OR.
        /// </summary>
        string ReadLiteral()
        {
            if (m_Pos < m_Text.Length && m_Text[m_Pos] == '\'')
            {
                string value = string.Empty;
                while (true)
                {
                    int end = m_Text.IndexOf('\'', m_Pos + 1);
                    if (end < 0)
                    {
                        throw Error("Unclosed quote");
                    }

                    // Example: 'O''Brien' first reads O and finds a second quote right after the
                    // closing one, so it appends a quote and loops. It then reads Brien and stops
                    // at the final quote, giving O'Brien.
                    value += m_Text.Substring(m_Pos + 1, end - m_Pos - 1);
                    m_Pos = end + 1;
                    if (m_Pos >= m_Text.Length || m_Text[m_Pos] != '\'')
                    {
                        return value;
                    }

                    value += "'";
                }
            }

            // A bare literal ends at the earliest of the three boundaries. In 'AGE > 30 AND X = 1'
            // it stops before ' AND ', the trimmed literal is 30, and the cursor is left where
            // ReadExpression looks for AND.
            int stop = m_Text.Length;
            foreach (string boundary in new string[] { ")", " AND ", " OR " })
            {
                int at = m_Text.IndexOf(boundary, m_Pos, StringComparison.Ordinal);
                if (at >= 0 && at < stop)
                {
                    stop = at;
                }
            }

            string literal = m_Text.Substring(m_Pos, stop - m_Pos).Trim();
            m_Pos = stop;
            if (literal.Length == 0)
            {
                throw Error("Expecting a value");
            }

            return literal;
        }

        Func<Hashtable, Row, bool> Compare(string column, string op, string literal, bool like)
        {
            // The column is resolved here against the constructor's parameters and template, so an
            // unknown column fails before any row is evaluated.
            string fieldName = m_Parameters == null ? null : m_Parameters[column] as string;
            FieldInstance field = fieldName == null ? null : m_Template[fieldName];
            if (field == null)
            {
                throw new MyDbException("Unknown column " + column);
            }

            if (like)
            {
                return (p, r) =>
                {
                    // A value that is null or not a string makes every text test false.
                    string v = ValueOf(p, r, column) as string;
                    if (v == null)
                    {
                        return false;
                    }

                    // Only the row value is upper-cased; the literal is compared as read,
                    // ordinally.
                    v = v.ToUpper();
                    switch (op)
                    {
                        case "INSTR": return v.Contains(literal);
                        case "STARTWITH": return v.StartsWith(literal, StringComparison.Ordinal);
                        case "ENDWITH": return v.EndsWith(literal, StringComparison.Ordinal);
                        default: return v == literal;
                    }
                };
            }

            object constant;
            try
            {
                // Converts with the current culture to the CLR type of the column's DbDataType, so
                // the comparisons below work between values of one type.
                constant = Convert.ChangeType(literal, FieldBase.k_ClrTypes[(int)field.Type]);
            }
            catch (Exception e)
            {
                throw new MyDbException("'" + literal + "' is no value of column " + column + ": " + e.Message, e);
            }

            bool isString = field.Type == DbDataType.String;
            return (p, r) =>
            {
                object v = ValueOf(p, r, column);
                if (v == null)
                {
                    return false;
                }

                // Strings are equal ordinally and ordered by string.Compare, as in
                // Condition.EvaluateConditionalOperators.
                if (isString && (op == "=" || op == "<>"))
                {
                    return ((string)v == (string)constant) == (op == "=");
                }

                // Values that are not strings compare through IComparable against the converted
                // constant.
                int cmp = isString ? string.Compare((string)v, (string)constant) : ((IComparable)v).CompareTo(constant);
                switch (op)
                {
                    case "=": return cmp == 0;
                    case "<>": return cmp != 0;
                    case ">": return cmp > 0;
                    case ">=": return cmp >= 0;
                    case "<": return cmp < 0;
                    default: return cmp <= 0;
                }
            };
        }

        static object ValueOf(Hashtable parameters, Row row, string column)
        {
            // Looks the column up through the parameters given to Evaluate, not those given to the
            // constructor. A row without that field gives null, which compares false.
            FieldInstance fi = row[(string)parameters[column]];
            return fi == null ? null : fi.Value;
        }

        void SkipSpaces()
        {
            while (m_Pos < m_Text.Length && char.IsWhiteSpace(m_Text[m_Pos]))
            {
                ++m_Pos;
            }
        }

        bool ReadWord(string word)
        {
            // The match is ordinal and case-sensitive and skips no spaces. On a mismatch the
            // cursor stays put, so another word can be tried.
            if (string.CompareOrdinal(m_Text, m_Pos, word, 0, word.Length) != 0)
            {
                return false;
            }

            m_Pos += word.Length;
            return true;
        }

        void Expect(string token)
        {
            SkipSpaces();
            if (!ReadWord(token))
            {
                throw Error("Expecting '" + token + "'");
            }
        }

        MyDbException Error(string message)
        {
            // The message carries the cursor position and the whole text.
            return new MyDbException(message + " at " + m_Pos + " in condition expression " + m_Text);
        }
    }
}
