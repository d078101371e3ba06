/*
 * Turns a condition text of comparisons joined by and/or, with parentheses, into a tree of
 * Condition nodes, and then either evaluates that tree against one Row to a boolean or renders it
 * back as normalised condition text. Parse builds the tree. Each group node lists its items left
 * to right: an operand (a leaf comparison or a nested group), then a logical-operator node, then
 * an operand, and so on. To evaluate, EvaluateConditionalOperators stores a bool in each leaf's
 * Result and ResultRollup folds those into the root. GenerateExpression instead folds text into
 * Result. Both folds remove the children they consume, so a parsed tree serves one fold only.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text.RegularExpressions;
using NetSQL.Utils;

namespace NetSQL
{
    /// <summary>
    /// A Condition is the payload of one tree node, which takes one of three forms. A leaf has
    /// ConditionalOperator set, with FieldName and COValue. An operator node has only
    /// LogicalOperator set. A group node has both operators at None. Result is shared by both
    /// folds: it holds a boxed bool during evaluation and a string during GenerateExpression.
    /// </summary>
    public class Condition
    {
        /// <summary>
        /// Leaves both operators at None, which is how group nodes and the root are made before
        /// they are filled in.
        /// </summary>
        public Condition()
        {
        }

        /// <summary>
        /// Builds a leaf directly; the In evaluation uses it to make one Equal test per list item.
        /// </summary>
        public Condition(string colName, object val, ConditionOperator condOp)
        {
            m_FieldName = colName;
            m_COValue = val;
            m_ConditionalOperator = condOp;
        }

        /// <summary>
        /// Characters that end a column name in Parse and an unquoted value. In "a&gt;=5 and b=2",
        /// the name "a" ends at '&gt;' and the value "5" ends at the space. Commas and quotes are
        /// not in the set.
        /// </summary>
        internal static char[] k_ConditionDelimiters = { ' ', '\t', '=', '!', '>', '<', ')', '(' };
        /// <summary>
        /// Splits an in-list at the commas that stand outside quotes, so 'a,b' stays one item.
        /// </summary>
        private static string k_InListSeparator = ",(?=(?:[^']*'[^']*')*[^']*$)";
        /// <summary>
        /// Scans the text with one index, cur, and handles one item per pass: a logical keyword,
        /// '(', ')' or a full comparison "name op value". For example, "a=1 and (b&gt;2 or c&lt;3)"
        /// gives the root the children [a=1, AND, group], and the group has the children [b&gt;2,
        /// OR, c&lt;3]. The root is returned even when the loop stops early. Order and operator
        /// placement are checked later by the folds, except that an operator placed first or
        /// directly after another is rejected here.
        /// </summary>
        public static Node<Condition> Parse(string strCond)
        {
            // The root is itself an empty group node, so a condition with no parentheses still
            // gets one enclosing group.
            Node<Condition> root = new Node<Condition>(new Condition());
            // The group that receives new items; '(' moves it down one level and ')' moves it back
            // up.
            Node<Condition> curNode = root;
            // Holds the boxed kind of the last item in the current run: a LogicalOperator after a
            // keyword, a ConditionOperator after a comparison, or null after a parenthesis.
            // firstDataType is set once, by the first item that is accepted.
            object lastDataType = null;
            object firstDataType = null;

            int cur = 0;
            while (cur < strCond.Length)
            {
                char ch = strCond[cur];
                LogicalOperator logicalOperator = LogicalOperator.None;
                Node<Condition> node = null;
                Condition cond = null;

                // Skips blanks before the next item. Trailing whitespace makes cur reach the end,
                // and the check below then ends the scan.
                while (strCond[cur] == ' ' || strCond[cur] == '\t')
                {
                    ++cur;
                    if (cur >= strCond.Length)
                        break;
                }

                if (cur >= strCond.Length)
                    break;

                // A trailing "and" or "or" is matched too, and the condition is then rejected as
                // incomplete.
                if (cur + 2 < strCond.Length)
                {
                    // The keyword must end at a space, tab, '(' or the end of the text, so a column
                    // whose name starts with "and" or "or" stays a column name.
                    if (strCond[cur] == 'a' || strCond[cur] == 'A')
                    {
                        if (strCond[cur + 1] == 'n' || strCond[cur + 1] == 'N')
                        {
                            if ((strCond[cur + 2] == 'd' || strCond[cur + 2] == 'D') && (cur + 3 == strCond.Length || " \t(".IndexOf(strCond[cur + 3]) >= 0))
                            {
                                logicalOperator = LogicalOperator.And;
                                cur += 3;
                            }
                        }
                    }
                }

                // This test also runs after "and" matched and moved cur, but cur then stands on
                // the space, tab or '(' that ended "and", so it does not match.
                if (cur + 1 < strCond.Length)
                {
                    if (strCond[cur] == 'o' || strCond[cur] == 'O')
                    {
                        if ((strCond[cur + 1] == 'r' || strCond[cur + 1] == 'R') && (cur + 2 == strCond.Length || " \t(".IndexOf(strCond[cur + 2]) >= 0))
                        {
                            logicalOperator = LogicalOperator.Or;
                            cur += 2;
                        }
                    }
                }

                if (logicalOperator != LogicalOperator.None)
                {
                    // Rejects a keyword that comes before any comparison, as in "or a=1", or one
                    // that directly follows another keyword, as in "a=1 and or b=2". The type test
                    // works because lastDataType holds boxed enum values of two different types.
                    if (firstDataType == null || (lastDataType != null && lastDataType.GetType() == typeof(LogicalOperator)))
                    {
                        Logger.WriteError("Error parsing '{0}': ", cur.ToString());
                        throw new MyDbException("Error parsing condition " + cur.ToString());
                    }

                    // The operator becomes its own child node between the two operands; the folds
                    // later read it at index 1.
                    node = new Node<Condition>(new Condition());
                    cond = node.Data;
                    cond.LogicalOperator = logicalOperator;
                    curNode.Children.Add(node);

                    lastDataType = logicalOperator;
                    if (firstDataType == null)
                        firstDataType = lastDataType;
                }
                else if (strCond[cur] == '(')
                {
                    // Opens a nested group and makes it the current node. Clearing lastDataType
                    // starts the run afresh inside the group.
                    node = new Node<Condition>(new Condition());
                    curNode.Children.Add(node);
                    curNode = node;

                    lastDataType = null;
                    ++cur;
                }
                else if (strCond[cur] == ')')
                {
                    // Returns to the enclosing group. A null parent is reported as a parse error.
                    // The continue skips the per-item bookkeeping, which a ')' does not need.
                    curNode = curNode.Parent;
                    if (curNode == null)
                    {
                        Logger.WriteError("Error parsing '{0}': '{1}'", strCond, cur);
                        throw new MyDbException("Error parsing condition " + cur.ToString());
                    }

                    ++cur;

                    lastDataType = null;
                    continue;
                }
                else
                {
                    // The column name runs up to the next delimiter. When no delimiter follows
                    // (IndexOfAny gives -1), or the text here starts with a delimiter such as '=',
                    // endOfToken <= cur and the scan stops, returning the tree built so far.
                    int endOfToken = strCond.IndexOfAny(k_ConditionDelimiters, cur); 
                    if (endOfToken <= cur)
                        break;

                    string token = strCond.Substring(cur, endOfToken - cur);
                    cur = endOfToken;

                    if (token == null || token.Length == 0)
                    {
                        Logger.WriteError("Expecting non-empty string '{0}'", cur);
                        throw new MyDbException("Expecting non-empty string " + cur.ToString());
                    }

                    // Blanks are allowed between name and operator, so "a >= 5" and "a>=5" parse
                    // alike.
                    while (cur < strCond.Length && (strCond[cur] == ' ' || strCond[cur] == '\t'))
                        ++cur;

                    // Two-character operators are tested before their one-character prefixes, so
                    // ">=5" is not read as '>' with the value "=5". "like" and "in" are matched
                    // without regard to case.
                    ConditionOperator condOp = ConditionOperator.None;

                    // handle '='
                    if (cur < strCond.Length && strCond[cur] == '=')
                    {
                        condOp = ConditionOperator.Equal;
                        cur++;
                    }
                    // handle '!='
                    else if (cur + 1 < strCond.Length && strCond[cur] == '!' && strCond[cur + 1] == '=')
                    {
                        condOp = ConditionOperator.NotEqual;
                        cur += 2;
                    }
                    // handle '>='
                    else if (cur + 1 < strCond.Length && strCond[cur] == '>' && strCond[cur + 1] == '=')
                    {
                        condOp = ConditionOperator.GreaterOrEqual;
                        cur += 2;
                    }
                    // handle '>'
                    else if (cur < strCond.Length && strCond[cur] == '>')
                    {
                        condOp = ConditionOperator.Greater;
                        cur++;
                    }
                    // handle '<='
                    else if (cur + 1 < strCond.Length && strCond[cur] == '<' && strCond[cur + 1] == '=')
                    {
                        condOp = ConditionOperator.LessOrEqual;
                        cur += 2;
                    }
                    // handle '<'
                    else if (cur < strCond.Length && strCond[cur] == '<')
                    {
                        condOp = ConditionOperator.Less;
                        cur++;
                    }
                    // handle 'like'
                    else if (cur + 3 < strCond.Length
                        && (strCond[cur] == 'l' || strCond[cur] == 'L')
                        && (strCond[cur + 1] == 'i' || strCond[cur + 1] == 'I')
                        && (strCond[cur + 2] == 'k' || strCond[cur + 2] == 'K')
                        && (strCond[cur + 3] == 'e' || strCond[cur + 3] == 'E'))
                    {
                        condOp = ConditionOperator.Like;
                        cur += 4;
                    }
                    // handle 'in'
                    else if (cur + 1 < strCond.Length
                        && (strCond[cur] == 'i' || strCond[cur] == 'I')
                        && (strCond[cur + 1] == 'n' || strCond[cur + 1] == 'N'))
                    {
                        condOp = ConditionOperator.In;
                        cur += 2;
                    }

                    // No known operator was found at this point, for example a lone '!' or "a ~
                    // 5".
                    if (condOp == ConditionOperator.None)
                    {
                        Logger.WriteError("Error parsing condition '{0}': '{1}'", strCond, cur);
                        throw new MyDbException("Error parsing condition " + cur.ToString());
                    }

                    // Blanks between the operator and the value are skipped, so "a = 5" works.
                    while (cur < strCond.Length && (strCond[cur] == ' ' || strCond[cur] == '\t'))
                        ++cur;

                    // An operator with no value after it is an error.
                    if (cur >= strCond.Length)
                    {
                        Logger.WriteError("Error parsing condition '{0}': '{1}'", strCond, cur);
                        throw new MyDbException("Error parsing condition " + cur.ToString());
                    }

                    string strValue = null;
                    // An In list must start with '('. Its content up to the first ')' is stored
                    // raw, with quotes, commas and spaces kept, because both GetLeafCondition and
                    // the evaluation split it later. For example, "a in (1, 2)" stores "1, 2".
                    if (condOp == ConditionOperator.In)
                    {
                        if (strCond[cur] != '(')
                        {
                            Logger.WriteError("Error parsing condition '{0}': '{1}'", strCond, cur);
                            throw new MyDbException("Error parsing condition " + cur.ToString());
                        }
                        ++cur;

                        // When no ')' follows, the rest of the text becomes the list.
                        endOfToken = strCond.IndexOf(')', cur);
                        if (endOfToken <= cur)
                        {
                            strValue = strCond.Substring(cur, strCond.Length - cur);
                            cur = strCond.Length; 
                        }
                        else
                        {
                            strValue = strCond.Substring(cur, endOfToken - cur);
                            cur = endOfToken;
                            // Steps past the list's ')' so that the next pass does not read it as
                            // closing a group.
                            ++cur;
                        }
                        
                    }
                    else if (strCond[cur] == '\'')
                    {
                        // A quoted value is copied into a buffer as long as the input, with
                        // escapes removed. A backslash before a quote keeps the quote, so 'it\'s'
                        // yields it's. An unclosed quote takes the rest of the input.
                        char[] buf = new char[strCond.Length];
                        // writePos lags behind endOfToken whenever an escape is dropped, so the
                        // two indexes are kept apart.
                        int writePos = 0;

                        ++cur;
                        endOfToken = cur;
                        // Inside quotes the delimiters have no effect, so 'x and y' stays one
                        // value and its "and" is not read as a keyword. The quotes themselves are
                        // not stored.
                        while (endOfToken < strCond.Length)
                        {
                            ch = strCond[endOfToken];
                            if (ch != '\'')
                            {
                                buf[writePos] = ch;
                                endOfToken++;
                                writePos++;
                                continue;
                            }

                            if (writePos > 0 && buf[writePos - 1] == '\\')
                            {
                                buf[writePos - 1] = ch;
                                endOfToken++;
                                continue;
                            }

                            // The closing quote is consumed, so the next pass starts just after
                            // it.
                            endOfToken++;
                            break;
                        }

                        strValue = new string(buf, 0, writePos);
                        cur = endOfToken;
                    }
                    else
                    {
                        // An unquoted value ends at the next delimiter. For example, "b=2)" gives
                        // "2" and leaves ')' for the next pass to close the group. With no
                        // delimiter left, the value takes the rest of the text.
                        endOfToken = strCond.IndexOfAny(k_ConditionDelimiters, cur);
                        if (endOfToken <= cur)
                        {
                            strValue = strCond.Substring(cur, strCond.Length - cur);
                            cur = strCond.Length;
                        }
                        else
                        {
                            strValue = strCond.Substring(cur, endOfToken - cur);
                            cur = endOfToken;
                        }
                    }


                    if (token == null || token.Length == 0)
                    {
                        Logger.WriteError("Expect non-empty string '{0}'", cur);
                        throw new MyDbException("Expect non-empty string " + cur.ToString());
                    }

                    // Leaf node. COValue is always a string here; it is converted to the column's
                    // type only at evaluation or rendering time.
                    node = new Node<Condition>(new Condition());
                    cond = node.Data;
                    cond.ConditionalOperator = condOp;
                    cond.FieldName = token;
                    cond.COValue = strValue;
                    curNode.Children.Add(node);

                    lastDataType = condOp;
                    if (firstDataType == null)
                        firstDataType = lastDataType;
                }
            }

            return root;
        }

        /// <summary>
        /// Walks the tree children-first and stores a boxed bool in Result for every leaf. Group
        /// and operator nodes have ConditionalOperator None and get no Result here. ResultRollup
        /// fills them in afterwards, so this must run on the tree before ResultRollup.
        /// </summary>
        public static void EvaluateConditionalOperators(Node<Condition> node, Row row)
        {
            Condition cond = node.Data;

            //
            // loop down the tree
            //

            if (node.Children.Count > 0)
            {
                foreach (Node<Condition> child in node.Children)
                {
                    EvaluateConditionalOperators(child, row);
                }
            }

            //
            // get result
            //

            if (cond.ConditionalOperator != ConditionOperator.None)
            {
                bool res = false;
                // The column is looked up by the leaf's name as typed; a missing column raises
                // MyDbException.
                FieldInstance field = row[cond.FieldName];
                if (field == null)
                {
                    Logger.WriteError("Unknown column '{0}'", cond.FieldName);
                    throw new MyDbException("Unknown column: " + cond.FieldName);
                }

                // In holds true when the value equals an item of the list. The items are read as
                // GetLeafCondition reads them and each is tested as Equal.
                if (cond.ConditionalOperator == ConditionOperator.In)
                {
                    // For example, the list "'a,b', 'c'" splits into "'a,b'" and " 'c'", because
                    // the comma inside the first pair of quotes is not followed by an even number
                    // of quotes.
                    foreach (string item in Regex.Split(cond.COValue.ToString(), k_InListSeparator))
                    {
                        string val = item.Trim();
                        if (val.Length == 0)
                            continue;
                        // Quotes are stripped only for String columns; other types pass the item
                        // text straight to the Convert call of the Equal test.
                        if (field.Type == DbDataType.String && val[0] == '\'')
                            val = val.Substring(1, val.Length - 1);
                        if (field.Type == DbDataType.String && val.Length > 0 && val[val.Length - 1] == '\'')
                            val = val.Substring(0, val.Length - 1);

                        // The temporary node is evaluated through the recursive call and is never
                        // attached to the tree. The call comes before the ||, so every item is
                        // converted, and a bad item throws even after an earlier item matched.
                        Node<Condition> equal = new Node<Condition>(new Condition(cond.FieldName, val, ConditionOperator.Equal));
                        EvaluateConditionalOperators(equal, row);
                        res = res || (bool)equal.Data.Result;
                    }

                    // Returning here skips the type switch; a list with no non-blank item gives
                    // false.
                    cond.Result = res;
                    return;
                }

                // Any failure in the unboxing casts or conversions below is rethrown as
                // MyDbException with the original exception kept inside. Examples are a column
                // whose stored value is not exactly the unboxed type, or "300" for a Byte column.
                try 
                { 
                    // A field type with no case here leaves res false.
                    switch (field.Type)
                    {
                        #region type_byte
                        case DbDataType.Byte:
                        {
                            // Every numeric branch follows the same pattern: lhs is unboxed from
                            // the row, and rhs is parsed from the leaf's value text. For an Int
                            // column holding 7 and the value "7", Equal gives true and Greater
                            // gives false.
                            byte lhs = (byte) field.Value;
                            byte rhs = Convert.ToByte(cond.COValue.ToString());
                            // Like is handled for strings only, so res stays false for it here.
                            switch (cond.ConditionalOperator)
                            {
                                case ConditionOperator.Equal:
                                    res = (lhs == rhs);
                                    break;
                                case ConditionOperator.NotEqual:
                                    res = !(lhs == rhs);
                                    break;
                                case ConditionOperator.Greater:
                                    res = (lhs > rhs);
                                    break;
                                case ConditionOperator.GreaterOrEqual:
                                    res = (lhs >= rhs);
                                    break;
                                case ConditionOperator.Less:
                                    res = (lhs < rhs);
                                    break;
                                case ConditionOperator.LessOrEqual:
                                    res = (lhs <= rhs);
                                    break;
                            }
                            break;
                        }
                        #endregion

                        #region type_sbyte
                        case DbDataType.SByte:
                        {
                            sbyte lhs = (sbyte)field.Value;
                            sbyte rhs = Convert.ToSByte(cond.COValue.ToString());
                            switch (cond.ConditionalOperator)
                            {
                                case ConditionOperator.Equal:
                                    res = (lhs == rhs);
                                    break;
                                case ConditionOperator.NotEqual:
                                    res = !(lhs == rhs);
                                    break;
                                case ConditionOperator.Greater:
                                    res = (lhs > rhs);
                                    break;
                                case ConditionOperator.GreaterOrEqual:
                                    res = (lhs >= rhs);
                                    break;
                                case ConditionOperator.Less:
                                    res = (lhs < rhs);
                                    break;
                                case ConditionOperator.LessOrEqual:
                                    res = (lhs <= rhs);
                                    break;
                            }
                            break;
                        }
                        #endregion

                        #region type_char
                        case DbDataType.Char:
                        {
                            char lhs = (char)field.Value;
                            // Convert.ToChar on a string needs exactly one character, so a value
                            // like 'ab' fails and is rethrown.
                            char rhs = Convert.ToChar(cond.COValue.ToString());
                            switch (cond.ConditionalOperator)
                            {
                                case ConditionOperator.Equal:
                                    res = (lhs == rhs);
                                    break;
                                case ConditionOperator.NotEqual:
                                    res = !(lhs == rhs);
                                    break;
                                case ConditionOperator.Greater:
                                    res = (lhs > rhs);
                                    break;
                                case ConditionOperator.GreaterOrEqual:
                                    res = (lhs >= rhs);
                                    break;
                                case ConditionOperator.Less:
                                    res = (lhs < rhs);
                                    break;
                                case ConditionOperator.LessOrEqual:
                                    res = (lhs <= rhs);
                                    break;
                            }
                            break;
                        }
                        #endregion

                        #region type_short
                        case DbDataType.Short:
                        {
                            short lhs = (short)field.Value;
                            short rhs = Convert.ToInt16(cond.COValue.ToString());
                            switch (cond.ConditionalOperator)
                            {
                                case ConditionOperator.Equal:
                                    res = (lhs == rhs);
                                    break;
                                case ConditionOperator.NotEqual:
                                    res = !(lhs == rhs);
                                    break;
                                case ConditionOperator.Greater:
                                    res = (lhs > rhs);
                                    break;
                                case ConditionOperator.GreaterOrEqual:
                                    res = (lhs >= rhs);
                                    break;
                                case ConditionOperator.Less:
                                    res = (lhs < rhs);
                                    break;
                                case ConditionOperator.LessOrEqual:
                                    res = (lhs <= rhs);
                                    break;
                            }
                            break;
                        }
                        #endregion

                        #region type_int
                        case DbDataType.Int:
                        {
                            int lhs = (int)field.Value;
                            int rhs = Convert.ToInt32(cond.COValue.ToString());
                            switch (cond.ConditionalOperator)
                            {
                                case ConditionOperator.Equal:
                                    res = (lhs == rhs);
                                    break;
                                case ConditionOperator.NotEqual:
                                    res = !(lhs == rhs);
                                    break;
                                case ConditionOperator.Greater:
                                    res = (lhs > rhs);
                                    break;
                                case ConditionOperator.GreaterOrEqual:
                                    res = (lhs >= rhs);
                                    break;
                                case ConditionOperator.Less:
                                    res = (lhs < rhs);
                                    break;
                                case ConditionOperator.LessOrEqual:
                                    res = (lhs <= rhs);
                                    break;
                            }
                            break;
                        }
                        #endregion

                        #region type_long
                        case DbDataType.Long:
                        {
                            long lhs = (long)field.Value;
                            long rhs = Convert.ToInt64(cond.COValue.ToString());
                            switch (cond.ConditionalOperator)
                            {
                                case ConditionOperator.Equal:
                                    res = (lhs == rhs);
                                    break;
                                case ConditionOperator.NotEqual:
                                    res = !(lhs == rhs);
                                    break;
                                case ConditionOperator.Greater:
                                    res = (lhs > rhs);
                                    break;
                                case ConditionOperator.GreaterOrEqual:
                                    res = (lhs >= rhs);
                                    break;
                                case ConditionOperator.Less:
                                    res = (lhs < rhs);
                                    break;
                                case ConditionOperator.LessOrEqual:
                                    res = (lhs <= rhs);
                                    break;
                            }
                            break;
                        }
                        #endregion

                        #region type_double
                        case DbDataType.Double:
                        {
                            double lhs = (double)field.Value;
                            double rhs = Convert.ToDouble(cond.COValue.ToString());
                            switch (cond.ConditionalOperator)
                            {
                                case ConditionOperator.Equal:
                                    res = (lhs == rhs);
                                    break;
                                case ConditionOperator.NotEqual:
                                    res = !(lhs == rhs);
                                    break;
                                case ConditionOperator.Greater:
                                    res = (lhs > rhs);
                                    break;
                                case ConditionOperator.GreaterOrEqual:
                                    res = (lhs >= rhs);
                                    break;
                                case ConditionOperator.Less:
                                    res = (lhs < rhs);
                                    break;
                                case ConditionOperator.LessOrEqual:
                                    res = (lhs <= rhs);
                                    break;
                            }
                            break;
                        }
                        #endregion
                        
                        #region type_string
                        case DbDataType.String:
                        {
                            // Equal and NotEqual use ==, which compares characters exactly. The
                            // ordering tests use string.Compare, which follows culture rules
                            // rather than character codes.
                            string lhs = (string)field.Value;
                            string rhs = cond.COValue.ToString();
                            int cmp = 0;
                            switch (cond.ConditionalOperator)
                            {
                                case ConditionOperator.Equal:
                                    res = (lhs == rhs);
                                    break;
                                case ConditionOperator.NotEqual:
                                    res = (lhs != rhs);
                                    break;
                                case ConditionOperator.Greater:
                                    cmp = string.Compare(lhs, rhs);
                                    res = (cmp > 0);
                                    break;
                                case ConditionOperator.GreaterOrEqual:
                                    cmp = string.Compare(lhs, rhs);
                                    res = (cmp >= 0);
                                    break;
                                case ConditionOperator.Less:
                                    cmp = string.Compare(lhs, rhs);
                                    res = (cmp < 0);
                                    break;
                                case ConditionOperator.LessOrEqual:
                                    cmp = string.Compare(lhs, rhs);
                                    res = (cmp <= 0);
                                    break;
                                // Like matches as GetLeafCondition renders it, without regard to
                                // case: '%' at both ends tests containment, a trailing one the
                                // start, a leading one the end, and none equality.
                                case ConditionOperator.Like:
                                    // A null column value never matches Like. A pattern of just
                                    // "%" is too short for the first test, so it falls to the
                                    // trailing-'%' test: StartsWith("") is true for any non-null
                                    // text. The pattern "ab%" on "Abc" compares "ABC" with "AB"
                                    // and is true.
                                    if (lhs != null)
                                    {
                                        string text = lhs.ToUpper();
                                        string pattern = rhs.ToUpper();
                                        if (pattern.Length > 1 && pattern[0] == '%' && pattern[pattern.Length - 1] == '%')
                                            res = text.Contains(pattern.Substring(1, pattern.Length - 2));
                                        else if (pattern.EndsWith('%'))
                                            res = text.StartsWith(pattern.Substring(0, pattern.Length - 1), StringComparison.Ordinal);
                                        else if (pattern.StartsWith('%'))
                                            res = text.EndsWith(pattern.Substring(1), StringComparison.Ordinal);
                                        else
                                            res = (text == pattern);
                                    }
                                    break;
                            }
                            break;
                        }
                        #endregion

                        #region type_date
                        case DbDataType.Date:
                        case DbDataType.DateTime:
                        {
                            DateTime lhs = (DateTime)field.Value;
                            // Date and DateTime columns share this branch. The value text is
                            // parsed by Convert.ToDateTime using the current culture.
                            DateTime rhs = Convert.ToDateTime(cond.COValue.ToString());
                            switch (cond.ConditionalOperator)
                            {
                                case ConditionOperator.Equal:
                                    res = (lhs == rhs);
                                    break;
                                case ConditionOperator.NotEqual:
                                    res = (lhs != rhs);
                                    break;
                                case ConditionOperator.Greater:
                                    res = (lhs > rhs);
                                    break;
                                case ConditionOperator.GreaterOrEqual:
                                    res = (lhs >= rhs);
                                    break;
                                case ConditionOperator.Less:
                                    res = (lhs < rhs);
                                    break;
                                case ConditionOperator.LessOrEqual:
                                    res = (lhs <= rhs);
                                    break;
                            }

                            break;
                        }
                        #endregion
                    }
                }
                catch (Exception e)
                {
                    throw new MyDbException(e.Message, e);
                }

                // The boxed bool is what ResultRollup later casts and folds.
                cond.Result = res;
            }
        }

        // roll up:

        //     1
        //    / | \
        //  V = 5 or V = 1
        //  a   a     a

        //        1
        //     /  |  \
        //    or  |  true
        //   /    |
        //  V=5   true

        //        1
        //    /   |   \
        //   or  true  true
        //

        public static string GenerateExpression(Node<Condition> node, Hashtable fieldCollection, Row row)
        {
            // Renders the tree as text instead of evaluating it. Child groups are rendered first,
            // so each carries its "(...)" string in Result. A leaf is recognised by a null Result,
            // so the tree should come straight from Parse, not from EvaluateConditionalOperators.
            // fieldCollection gains an entry for each column that appears. For example, "a=1 or
            // b='x'", with a as Int and b as String, returns "(A=1 OR B = 'x')", and the root's
            // children are removed.
            foreach (Node<Condition> child in node.Children)
            {
                if (child.Children.Count != 0)
                {
                    GenerateExpression(child, fieldCollection, row);
                }
            }

            string lhsStr;

            // Folds left to right with no precedence between AND and OR. The first three children
            // are joined into children[0] until one child is left, which is then wrapped.
            while (node.Children.Count > 0)
            {
                lhsStr = string.Empty;
                if (node.Children.Count == 1)
                {
                    if (node.Children[0].Data.Result == null)
                    {
                        // Keys are upper-cased names, and the first spelling seen is kept as the
                        // value, so "Name" and "NAME" share one entry.
                        if (fieldCollection[node.Children[0].Data.FieldName.ToUpper()] == null)
                            fieldCollection[node.Children[0].Data.FieldName.ToUpper()] = node.Children[0].Data.FieldName;

                        lhsStr = GetLeafCondition(node.Children[0].Data, row);
                    }
                    else
                        lhsStr = node.Children[0].Data.Result.ToString();

                    // Every group, the root included, gets its own parentheses, so "a=1" renders
                    // as "(A=1)".
                    node.Data.Result = "(" + lhsStr + ")";
                    node.Data.ConditionalOperator = ConditionOperator.None;
                    node.Data.LogicalOperator = LogicalOperator.None;
                    node.Children.Remove(node.Children[0]);
                    break;
                }

                // Two children mean an operand without a partner, as with a trailing "and", which
                // leaves [leaf, AND].
                if (node.Children.Count < 3)
                {
                    Logger.WriteError("Error parsing '{0}'");
                    throw new MyDbException("Error parsing condition");
                }

                // Two operands in a row, as in "a=1 b=2", put a leaf at index 1 and are rejected.
                if (node.Children[1].Data.LogicalOperator == LogicalOperator.None)
                {
                    Logger.WriteError("Error parsing '{0}'");
                    throw new MyDbException("Error parsing condition");
                }

                // A non-null Result belongs to a rendered group or to an earlier fold in this
                // loop; otherwise the child is a fresh leaf.
                if (node.Children[0].Data.Result != null)
                {
                    lhsStr = node.Children[0].Data.Result.ToString();
                }
                else
                {
                    if (fieldCollection[node.Children[0].Data.FieldName.ToUpper()] == null)
                        fieldCollection[node.Children[0].Data.FieldName.ToUpper()] = node.Children[0].Data.FieldName;

                    lhsStr = GetLeafCondition(node.Children[0].Data, row);
                }

                lhsStr = lhsStr + " " + GetLogicOperator(node.Children[1].Data.LogicalOperator);

                if (node.Children[2].Data.Result != null)
                {
                    lhsStr = lhsStr + " " + node.Children[2].Data.Result.ToString();
                }
                else
                {
                    if (fieldCollection[node.Children[2].Data.FieldName.ToUpper()] == null)
                        fieldCollection[node.Children[2].Data.FieldName.ToUpper()] = node.Children[2].Data.FieldName;

                    lhsStr = lhsStr + " " + GetLeafCondition(node.Children[2].Data, row);
                }

                // Index 2 is removed before index 1. Removing index 1 first would shift the right
                // operand down, so the second call would remove the wrong node.
                node.Children[0].Data.Result = lhsStr;
                node.Children.Remove(node.Children[2]);
                node.Children.Remove(node.Children[1]);
            }

            // An empty condition gives a root with no children, so the loop never runs, Result
            // stays null and this throws.
            if (node.Data.Result == null)
            {
                throw new MyDbException("Error parsing sql condition");
            }

            return node.Data.Result.ToString();
        }

        /// <summary>
        /// Renders one leaf as text, with the column name upper-cased. String values are quoted,
        /// with quotes doubled. Other values are checked by CheckLiteral and inserted as typed.
        /// </summary>
        static string GetLeafCondition(Condition cond, Row row)
        {
            string retValue = null;

            FieldInstance field = row[cond.FieldName];
            // A column missing from the row is an error even though only its type is needed here.
            if (cond.FieldName != null && field == null)
            {
                Logger.WriteError("Unknown column name '{0}'", cond.FieldName);
                throw new MyDbException(cond.FieldName + " Column Not Found");
            }

            if (cond.ConditionalOperator == ConditionOperator.In)
            {
                string val = cond.COValue.ToString();

                val = val.Trim();
                // One '(' and one ')' are stripped when present at the ends. Parse normally stores
                // the list without them.
                if (val[0] == '(')
                    val = val.Substring(1, val.Length - 1);

                if (val[val.Length-1] == ')')
                    val = val.Substring(0, val.Length - 1);

                // Items are split on the commas outside quotes. Each item becomes NAME=value, and
                // the items are joined by OR inside one parenthesis: "in (1,2)" gives
                // "(A=1 OR A=2)".
                string[] operands = Regex.Split(val, k_InListSeparator);

                foreach (string operand in operands)
                {
                    string subOperator = operand.Trim();
                    string logicalStr = null;
                    if (subOperator.Length == 0)
                        continue;

                    // String items have one surrounding quote stripped at each end and are then
                    // re-quoted with escaping. Other items must convert to the column type, or
                    // CheckLiteral throws.
                    if (field.Type == DbDataType.String)
                    {
                        if (subOperator[0] == '\'')
                            subOperator = subOperator.Substring(1, subOperator.Length - 1);
                        if (subOperator[subOperator.Length-1] == '\'')
                            subOperator = subOperator.Substring(0, subOperator.Length - 1);

                        string lformat = "{0}='{1}'";

                        logicalStr = string.Format(lformat, cond.FieldName.ToUpper(),  EscapeLiteral(subOperator));
                    }
                    else
                    {
                        CheckLiteral(field, subOperator);
                        logicalStr = cond.FieldName.ToUpper() + "=" + subOperator;
                    }

                    if (retValue == null || retValue.Length == 0)
                        retValue = "(" + logicalStr;
                    else
                        retValue = retValue + " OR " + logicalStr;
                }

                // If every item was blank, retValue stays null and null is returned, which renders
                // as nothing when concatenated.
                if (retValue != null && retValue.Length > 0)
                    retValue += ")";
            }
            else
            {
                if (field.Type == DbDataType.String)
                {
                    if (cond.ConditionalOperator != ConditionOperator.Like)
                    {
                        // For example, b with the value it's renders as "B = 'it''s'". The spaces
                        // around the operator appear only in the string form.
                        string format = "{0} {2} '{1}'";
                        retValue = string.Format(format, cond.FieldName.ToUpper(), EscapeLiteral(cond.COValue.ToString()), GetConditionalOperator(cond.ConditionalOperator));
                    }
                    else
                    {
                        string val = cond.COValue.ToString();
                        string oper = null;
                        string strVal = null;
                        // Like becomes an upper-cased word operator chosen by where '%' appears.
                        // For example, "%ab%" gives "UPPER(NAME) INSTR 'AB'", "ab%" gives
                        // STARTWITH 'AB', "%ab" gives ENDWITH 'AB', and "ab" gives = 'AB'.
                        if (val.Length > 1 && val[0] == '%' && val[val.Length-1] == '%')
                        {
                            oper = "INSTR";
                            strVal = val.Substring(1, val.Length - 2);
                        }
                        else if (val[val.Length-1] == '%')
                        {
                            oper = "STARTWITH";
                            strVal = val.Substring(0, val.Length - 1);
                        }
                        else if (val[0] == '%')
                        {
                            oper = "ENDWITH";
                            strVal = val.Substring(1, val.Length - 1);
                        }
                        else
                        {
                            oper = "="; 
                            strVal = val;
                        }

                        string format = "UPPER({0}) {1} '{2}'";
                        retValue = string.Format(format, cond.FieldName.ToUpper(), oper, EscapeLiteral(strVal.ToUpper()));
                    }
                }
                else
                {
                    // Non-string comparisons have no spaces: "a >= 5" renders as "A>=5". Like on a
                    // non-string column reaches GetConditionalOperator, which has no case for it
                    // and throws.
                    CheckLiteral(field, cond.COValue.ToString());
                    retValue = cond.FieldName.ToUpper() + GetConditionalOperator(cond.ConditionalOperator) + cond.COValue.ToString();
                }
            }

            return retValue;
        }

        /// <summary>
        /// Doubles each single quote, so it's becomes it''s; this keeps a quote inside the value
        /// from ending the literal.
        /// </summary>
        static string EscapeLiteral(string value)
        {
            return value.Replace("'", "''");
        }

        /// <summary>
        /// Only checks that the text converts to the column's type; the converted value is
        /// discarded. String columns and any type without a case pass unchecked. A failure is
        /// rethrown as MyDbException.
        /// </summary>
        static void CheckLiteral(FieldInstance field, string value)
        {
            try
            {
                switch (field.Type)
                {
                    case DbDataType.Byte: Convert.ToByte(value); break;
                    case DbDataType.SByte: Convert.ToSByte(value); break;
                    case DbDataType.Char: Convert.ToChar(value); break;
                    case DbDataType.Short: Convert.ToInt16(value); break;
                    case DbDataType.Int: Convert.ToInt32(value); break;
                    case DbDataType.Long: Convert.ToInt64(value); break;
                    case DbDataType.Double: Convert.ToDouble(value); break;
                    case DbDataType.Date:
                    case DbDataType.DateTime: Convert.ToDateTime(value); break;
                }
            }
            catch (Exception e)
            {
                throw new MyDbException(e.Message, e);
            }
        }

        /// <summary>
        /// Any value other than And or Or is logged and gives an empty string rather than an
        /// exception.
        /// </summary>
        static string GetLogicOperator(LogicalOperator logic)
        {
            string retValue = null;
            switch (logic)
            {
                case LogicalOperator.And:
                    retValue = "AND";
                    break;
                case LogicalOperator.Or:
                    retValue = "OR";
                    break;
                default:
                    Logger.WriteError("Error logical operation");
                    retValue = string.Empty;
                    break;
            }

            return retValue;
        }

        /// <summary>
        /// NotEqual renders as "&lt;&gt;" although Parse reads "!=". None, Like and In have no text
        /// form here and throw.
        /// </summary>
        static string GetConditionalOperator(ConditionOperator condOperator)
        {
            string retValue = null;
            switch (condOperator)
            {
                case ConditionOperator.Equal:
                    retValue = "=";
                    break;
                case ConditionOperator.NotEqual:
                    retValue = "<>";
                    break;
                case ConditionOperator.Greater:
                    retValue = ">";
                    break;
                case ConditionOperator.Less:
                    retValue = "<";
                    break;
                case ConditionOperator.GreaterOrEqual:
                    retValue = ">=";
                    break;
                case ConditionOperator.LessOrEqual:
                    retValue = "<=";
                    break;
                default:
                    Logger.WriteError("Error conditional operation");
                    throw new MyDbException("Error conditional operation");
            }

            return retValue;
        }

        /// <summary>
        /// Folds the bools that EvaluateConditionalOperators stored into a single result for the
        /// root. Child groups go first, and then each group folds left to right with no precedence.
        /// For example, [true, OR, false, AND, false] first gives true OR false = true, then true
        /// AND false = false. Every group's children are removed in the process.
        /// </summary>
        public static bool ResultRollup(Node<Condition> node)
        {
            foreach (Node<Condition> child in node.Children)
            {
                if (child.Children.Count != 0)
                {
                    ResultRollup(child);
                }
            }

            bool lhsValue;

            while (node.Children.Count > 0)
            {
                if (node.Children.Count == 1)
                {
                    if (node.Children[0].Data.Result == null)
                        throw new MyDbException("Error parsing sql condition");

                    node.Data.Result = node.Children[0].Data.Result;
                    node.Data.ConditionalOperator = ConditionOperator.None;
                    node.Data.LogicalOperator = LogicalOperator.None;
                    node.Children.Remove(node.Children[0]);
                    break;
                }

                if (node.Children.Count < 3)
                {
                    Logger.WriteError("Error parsing '{0}'");
                    throw new MyDbException("Error parsing condition");
                }

                // A leaf with no stored result, for example because evaluation was skipped, or a
                // missing operator stops the fold.
                if (node.Children[0].Data.Result == null || node.Children[1].Data.LogicalOperator == LogicalOperator.None || node.Children[2].Data.Result == null)
                {
                    Logger.WriteError("Error parsing '{0}'");
                    throw new MyDbException("Error parsing condition");
                }

                lhsValue = false;
                // The casts need boxed bools, as stored by EvaluateConditionalOperators or by an
                // earlier step of this loop.
                bool v1 = (bool) node.Children[0].Data.Result;
                bool v2 = (bool) node.Children[2].Data.Result;
                switch (node.Children[1].Data.LogicalOperator)
                {
                    case LogicalOperator.And:
                        lhsValue = (!v1 || !v2) ? (false) : (true);
                        break;
                    case LogicalOperator.Or:
                        lhsValue = (v1 || v2) ? (true) : (false);
                        break;
                    default:
                        Logger.WriteError("Error parsing '{0}'");
                        throw new MyDbException("Error parsing condition");
                }

                // The combined value replaces the left operand. As in GenerateExpression, index 2
                // is removed before index 1 so that the indexes stay valid.
                node.Children[0].Data.Result = lhsValue;
                node.Children.Remove(node.Children[2]);
                node.Children.Remove(node.Children[1]);
            }

            if (node.Data.Result == null)
            {
                throw new MyDbException("Error parsing sql condition");
            }

            // The root's Result is set by the single-child step of the loop above.
            return (bool)node.Data.Result;
        }


        /// <summary>
        /// Column name exactly as typed; only the rendered text and fieldCollection keys are
        /// upper-cased.
        /// </summary>
        string m_FieldName;
        /// <summary>
        /// Value text from Parse, with quotes removed for a quoted value, or the raw list contents
        /// for In.
        /// </summary>
        object m_COValue;
        /// <summary>
        /// A boxed bool after evaluation or rollup, a string during GenerateExpression, or null on
        /// a fresh node.
        /// </summary>
        object m_Result;

        public string FieldName
        {
            get
            {
                return m_FieldName;
            }
            set
            {
                m_FieldName = value;
            }
        }

        public object COValue
        {
            get
            {
                return m_COValue;
            }
            set
            {
                m_COValue = value;
            }
        }

        public object Result
        {
            get
            {
                return m_Result;
            }
            set
            {
                m_Result = value;
            }
        }

        /// <summary>
        /// None marks every node that is not a leaf; both EvaluateConditionalOperators and the
        /// folds rely on this.
        /// </summary>
        ConditionOperator m_ConditionalOperator = ConditionOperator.None;
        public ConditionOperator ConditionalOperator
        {
            get
            {
                return m_ConditionalOperator;
            }
            set
            {
                m_ConditionalOperator = value;
            }
        }

        /// <summary>
        /// Set only on the operator nodes that Parse places between operands.
        /// </summary>
        LogicalOperator m_LogicalOperator = LogicalOperator.None;
        public LogicalOperator LogicalOperator
        {
            get
            {
                return m_LogicalOperator;
            }
            set
            {
                m_LogicalOperator = value;
            }
        }
    }
}
