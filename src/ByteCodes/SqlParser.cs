/*
 * Compiles a small text query language of the form "from Table where condition order by items
 * limit n, m" into an expression tree. Compile looks the text up in the schema's query cache. On a
 * miss it parses the text, passes the tree through QueryRoot.BuildQuery, and caches the result.
 * SplitClauses divides the text into clauses. ParseGroup builds the && and || structure with raw
 * comparison texts as string leaves, and ResolveTexts replaces each leaf with the tree from
 * ParseComparison and ParseOperand. Each "?" becomes a parameter node numbered in the order
 * NextParameter is called; Bind later supplies their values.
 */
namespace lanlaNix.ByteCodes
{
    using System;
    using System.Collections.Generic;
    using System.Text;

    internal class SqlParser
    {
        private readonly string text;
        /// <summary>
        /// Counter shared by all clauses of one parse. Each NextParameter call names a parameter by
        /// the current count, starting at "0", then increments it. The where clause is parsed
        /// before order by, and order by before limit.
        /// </summary>
        private int parameterIndex;

        /// <summary>
        /// Clause keywords, in the only order SplitClauses accepts. Their surrounding spaces are
        /// part of the match.
        /// </summary>
        internal static string[] Keywords = new[] { "from ", " where ", " order by ", " limit " };
        internal static string DescSuffix = " desc";
        public SqlParser(string sql) { text = sql; parameterIndex = 0; }

        private ExpressionNode NextParameter()
        {
            return ParameterNode.CreateNode(NodeBuilders.Shared, (parameterIndex++).ToString());
        }

        /// <summary>
        /// The compiled tree is looked up and stored under the SQL string as given. A null build
        /// result goes to ExceptionHelper.Throw before anything is cached.
        /// </summary>
        public static ExpressionNode Compile(string sql, BoxContext owner)
        {
            SchemaCatalog cfg = owner.GetSchema();
            SchemaCatalog.CompiledQueryCache sq = cfg.GetQueryCache();
            ExpressionNode code = sq.GetQuery(sql);
            if (code != null)
            {
                return code;
            }
            code = new SqlParser(sql).Build(cfg);
            if (code == null)
            {
                ExceptionHelper.Throw();
            }
            sq.AddQuery(sql, code);
            return code;
        }

        private ExpressionNode Build(SchemaCatalog config)
        {
            ExpressionNode query = Parse();
            query = QueryRoot.BuildQuery(NodeBuilders.Shared, query, config);
            return query;
        }

        /// <summary>
        /// Substitutes the arguments into the parameter nodes, then wraps the tree as a typed
        /// select for T.
        /// </summary>
        public static TypedExpressionNode<T> Bind<T>(ExpressionNode code, object[] args) where T : class
        {
            code = ParameterNode.BindArguments(NodeBuilders.Shared, code, args);
            return TypedSelectNode.CreateNode<T>(NodeBuilders.Shared, code);
        }

        static char[] OperatorChars = new[] { ' ', '<', '>', '=', '!', '(', ')' };

        internal ExpressionNode Parse()
        {
            // Normalizes before parsing. Leading whitespace is removed, triple and then double
            // spaces are replaced by single ones, and && and || are shortened to & and |, so later
            // steps only handle single characters.
            string sql = text.TrimStart().Replace("   ", " ").Replace("  ", " ").Replace("&&", "&").Replace("||", "|");
            if (sql.StartsWith(Keywords[0], StringComparison.OrdinalIgnoreCase))
            {
                // hits holds the table, where, order by and limit texts in that order, with null
                // for an absent clause.
                string[] hits = SplitClauses(sql);
                ExpressionNode result;
                //from
                result = StatementParts.CreateForTable(NodeBuilders.Shared, hits[0].Trim());

                //where
                if (hits[1] != null)
                {
                    ExpressionNode las = WhereNode.CreateNode(NodeBuilders.Shared, ParseCondition(hits[1]));
                    result = StatementParts.AddClause(NodeBuilders.Shared, result, las);
                }

                //order by
                if (hits[2] != null)
                {
                    // Items are split on commas, but a bracketed list may contain commas. A piece
                    // that opens "[" without closing it starts las, and later pieces are appended
                    // with their comma restored until one contains "]". A second "[" while a list
                    // is open is a syntax error. Example: "a, [x, y] desc" yields two items: a,
                    // and the bracketed list with its desc suffix.
                    StringBuilder las = null;
                    string hv;
                    foreach (string v in hits[2].Trim().Split(','))
                    {
                        if (v.IndexOf('[') > -1)
                        {
                            if (las != null)
                            {
                                return MessageTemplate.QuerySyntax.ThrowError<ExpressionNode>(hits[2]);
                            }
                            if (v.IndexOf(']') <= -1)
                            {
                                las = new StringBuilder(v);
                                continue;
                            }
                            hv = v.TrimEnd();
                        }
                        else if (las != null)
                        {
                            las.Append(',').Append(v);
                            if (v.IndexOf(']') <= -1)
                            {
                                continue;
                            }
                            hv = las.ToString().TrimEnd();
                            las = null;
                        }
                        else
                        {
                            hv = v.TrimEnd();
                        }

                        // A trailing " asc" is simply dropped.
                        var asc = " asc";
                        if (hv.EndsWith(asc, StringComparison.OrdinalIgnoreCase))
                        {
                            hv = hv.Substring(0, hv.Length - asc.Length).TrimEnd();
                        }

                        // des stays true unless the item ends in " desc" in any case, which is
                        // then cut off; the flag goes to OrderByNode.CreateNode. Example: "name
                        // desc" has length 9 and " desc" is found at 4 = 9 - 5, so des is false
                        // and the item becomes "name".
                        var des = true;
                        if (hv.Length > DescSuffix.Length)
                        {
                            des = hv.LastIndexOf(DescSuffix, StringComparison.OrdinalIgnoreCase) != hv.Length - DescSuffix.Length;
                            if (!des)
                            {
                                hv = hv.Substring(0, hv.Length - DescSuffix.Length);
                            }
                        }
                        // Each item is parsed like a condition, so it may be a field, a parameter
                        // or a bracketed call.
                        ExpressionNode wf = OrderByNode.CreateNode(NodeBuilders.Shared, ParseCondition(hv), des);
                        result = StatementParts.AddClause(NodeBuilders.Shared, result, wf);
                    }
                }

                //limit
                if (hits[3] != null)
                {
                    ExpressionNode whv;
                    ExpressionNode subput = null;
                    // Each limit value must be an integer literal or start with "?"; anything else
                    // is a syntax error. The second value is optional and stays null when absent.
                    string[] gx = hits[3].Split(',');
                    for (int ss = 0; ss < gx.Length; ss++)
                    {
                        gx[ss] = gx[ss].Trim();
                    }

                    long lng;
                    if (long.TryParse(gx[0], out lng))
                    {
                        whv = NodeBuilders.Shared.CreateValue(lng);
                    }
                    else if (gx[0][0] == '?')
                    {
                        whv = NextParameter();
                    }
                    else
                    {
                        return MessageTemplate.QuerySyntax.ThrowError<ExpressionNode>(hits[3]);
                    }

                    if (gx.Length > 1)
                    {
                        if (long.TryParse(gx[1], out lng))
                        {
                            subput = NodeBuilders.Shared.CreateValue(lng);
                        }
                        else if (gx[1][0] == '?')
                        {
                            subput = NextParameter();
                        }
                        else
                        {
                            return MessageTemplate.QuerySyntax.ThrowError<ExpressionNode>(hits[3]);
                        }
                    }
                    ExpressionNode ls = LimitNode.CreateNode(NodeBuilders.Shared, whv, subput);
                    result = StatementParts.AddClause(NodeBuilders.Shared, result, ls);
                }

                return result;
            }
            // Text that does not begin with "from " is rejected.
            return MessageTemplate.UnexpectedNodeKind.ThrowError<ExpressionNode>("from", sql);
        }

        /// <summary>
        /// Wrapping the text in parentheses lets one ParseGroup call treat the whole condition as a
        /// group. If parsing stops before the end of the text, the condition is rejected.
        /// </summary>
        private ExpressionNode ParseCondition(string condition)
        {
            int point = 0;
            condition = "(" + condition + ")";
            ExpressionNode las = ParseGroup(condition, ref point, condition.Length);
            if (point != condition.Length)
            {
                return MessageTemplate.QuerySyntax.ThrowError<ExpressionNode>(condition);
            }
            return ResolveTexts(las);
        }

        /// <summary>
        /// Second pass over the group tree. Every string constant left by ParseGroup is raw
        /// comparison text and is replaced by its parsed form. For all other nodes the lambda
        /// returns null.
        /// </summary>
        private ExpressionNode ResolveTexts(ExpressionNode code)
        {
            return ExpressionTreeWalker.Replace(code, (node) =>
            {
                ValueNode ps = ValueNode.AsStringValue(node);
                if (ps != null)
                {
                    return ParseComparison((string)ps.ConstantValue);
                }
                return null;
            });
        }

        /// <summary>
        /// Splits at the first operator character found; &amp; and | do not occur here because
        /// ParseGroup already split on them. Two-character forms consume both characters. "=" and
        /// "==" both mean equality, and "!" must be followed by "=". Text without an operator
        /// becomes a single operand. Example: "age &gt;= ?" splits at index 4 into "age " and " ?".
        /// </summary>
        private ExpressionNode ParseComparison(string expression)
        {
            var comparetype = BinaryOperator.NoOperator;//=
            string branch1 = null;
            string branch2 = null;
            int point;
            for (point = 0; point < expression.Length; point++)
            {
                int width = 0;
                switch (expression[point])
                {
                    case '<':
                        if (expression[point + 1] == '=')
                        {
                            comparetype = BinaryOperator.LessThanOrEqual; //<=
                            width = 2;
                        }
                        else
                        {
                            comparetype = BinaryOperator.LessThan; //<
                            width = 1;
                        }
                        break;
                    case '>':
                        if (expression[point + 1] == '=')
                        {
                            comparetype = BinaryOperator.GreaterThanOrEqual; //>=
                            width = 2;
                        }
                        else
                        {
                            comparetype = BinaryOperator.GreaterThan; //>
                            width = 1;
                        }
                        break;
                    case '!':
                        comparetype = expression[point + 1] == '=' ? BinaryOperator.NotEqual : MessageTemplate.QuerySyntax.ThrowError<BinaryOperator>(expression); //!=
                        width = 2;
                        break;
                    case '=':
                        comparetype = BinaryOperator.Equal; //==
                        width = expression[point + 1] == '=' ? 2 : 1;
                        break;
                    case '&':
                        comparetype = BinaryOperator.AndAlso; //&&
                        width = 1;
                        break;
                    case '|':
                        comparetype = BinaryOperator.OrElse; //||
                        width = 1;
                        break;
                    default:
                        break;
                }
                if (width > 0)
                {
                    branch1 = expression.Substring(0, point);
                    branch2 = expression.Substring(point + width);
                }
                // Stops at the first operator, so anything further right is left to ParseOperand.
                if (comparetype != BinaryOperator.NoOperator)
                {
                    break;
                }
            }

            if (comparetype == BinaryOperator.NoOperator)
            {
                return ParseOperand(expression);
            }
            // The left operand is parsed first, so its parameters get lower numbers than the right
            // operand's.
            ExpressionNode b1 = ParseOperand(branch1);
            ExpressionNode b2 = ParseOperand(branch2);
            return BinaryNode.CreateNode(NodeBuilders.Shared, b1, comparetype, b2);
        }

        /// <summary>
        /// Handles three shapes. A bracketed list "[a, ?]" becomes a function call whose function
        /// is itself a fresh parameter, taken before its arguments; "?" items become parameters and
        /// other items become fields. A "?" becomes a parameter. Anything else is taken as a field
        /// name. Example: with no parameters used yet, "[a, ?]" makes the call target parameter 0
        /// and its argument parameter 1.
        /// </summary>
        private ExpressionNode ParseOperand(string operand)
        {
            operand = operand.Trim();
            if (operand.Length < 1)
            {
                return MessageTemplate.QuerySyntax.ThrowError<ExpressionNode>("expected ?");
            }
            if (operand[0] == '[')
            {
                if (operand[operand.Length - 1] != ']')
                {
                    return MessageTemplate.QuerySyntax.ThrowError<ExpressionNode>(operand);
                }
                ExpressionNode fx = NextParameter();
                operand = operand.Substring(1, operand.Length - 2);
                string[] x = operand.Split(',');
                List<ExpressionNode> hr = new List<ExpressionNode>();
                for (int i = 0; i < x.Length; i++)
                {
                    string k = x[i].Trim();
                    if (k != "")
                    {
                        if (k[0] == '?')
                        {
                            hr.Add(NextParameter());
                        }
                        else
                        {
                            hr.Add(FieldNode.CreateNode(NodeBuilders.Shared, k));
                        }
                    }
                }
                return FunctionCallNode.CreateNode(NodeBuilders.Shared, fx, hr.ToArray());
            }
            else if (operand[0] == '?')
            {
                // A "?" followed by a bracketed list is parsed from the "[" on, and the leading
                // "?" takes no parameter of its own. A "?" followed by a space or operator
                // character is rejected.
                int point = operand.IndexOf('[');
                if (point > 0)
                {
                    return ParseOperand(operand.Substring(point));
                }
                else if (operand.IndexOfAny(OperatorChars) > 0)
                {
                    return MessageTemplate.QuerySyntax.ThrowError<ExpressionNode>(operand);
                }
                return NextParameter();
            }
            else
            {
                return FieldNode.CreateNode(NodeBuilders.Shared, operand);
            }
        }

        /// <summary>
        /// Wraps leaf text as a constant value node; ResolveTexts later finds these through
        /// ValueNode.AsStringValue.
        /// </summary>
        private ExpressionNode Constant<T>(T value) where T : class
        {
            return NodeBuilders.Shared.CreateValue(value);
        }

        /// <summary>
        /// Only the space character counts as blank; tabs and other whitespace do not.
        /// </summary>
        private bool IsBlank(string value)
        {
            if (value == null)
            {
                return true;
            }
            if (value == "")
            {
                return true;
            }
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] != ' ')
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Scans from position to end and cuts the text at "(", ")", "&amp;" and "|". Non-blank
        /// text between cuts becomes a string-constant leaf. "(" may follow only blanks and
        /// recurses into a subgroup. Leaves are combined strictly left to right, with no precedence
        /// between &amp; and |, so "a &amp; b | c" gives (a &amp; b) | c and "a | b &amp; c" gives
        /// (a | b) &amp; c. On ")" it returns with position still on the ")", and the caller steps
        /// over it.
        /// </summary>
        private ExpressionNode ParseGroup(string source, ref int position, int end)
        {
            ExpressionNode x = null;
            ExpressionNode y = null;
            BinaryOperator c = BinaryOperator.NoOperator;
            // tmp marks where the current leaf text starts.
            int tmp = position;
            while (position < end)
            {
                char ch = source[position];
                switch (ch)
                {
                    case '(':
                        {
                            string s = source.Substring(tmp, position - tmp);
                            if (!IsBlank(s))
                            {
                                return MessageTemplate.QuerySyntax.ThrowError<ExpressionNode>(source);
                            }
                            position++;
                            ExpressionNode c2 = ParseGroup(source, ref position, end);
                            if (x == null)
                            {
                                x = c2;
                            }
                            else
                            {
                                y = c2;
                            }
                        }
                        break;
                    case ')':
                    case '|':
                    case '&':
                        {
                            string s = source.Substring(tmp, position - tmp);
                            if (!IsBlank(s))
                            {
                                if (x == null)
                                {
                                    x = Constant(s);
                                }
                                else
                                {
                                    y = Constant(s);
                                }
                            }
                        }
                        break;
                    default:
                        position++;
                        continue;
                }
                // Two operands with no operator between them, as in "(a) (b)", are a syntax error.
                tmp = position + 1;
                if (x != null && y != null)
                {
                    if (c == BinaryOperator.NoOperator)
                    {
                        return MessageTemplate.QuerySyntax.ThrowError<ExpressionNode>(source);
                    }
                    x = BinaryNode.CreateNode(NodeBuilders.Shared, x, c, y);
                    y = null;
                    c = BinaryOperator.NoOperator;
                }

                if (ch == '&')
                {
                    c = BinaryOperator.AndAlso;//&&
                }
                else if (ch == '|')
                {
                    c = BinaryOperator.OrElse; //||
                }
                else if (ch == ')')
                {
                    return x;
                }

                position++;
            }
            return x;
        }

        /// <summary>
        /// Finds the keywords in their fixed order. Each search starts at the text of the clause
        /// found last, so a keyword out of order is not found and its text stays in the preceding
        /// clause. Example: "from Users where age &gt; 3 order by name desc limit 10" gives
        /// "Users", "age &gt; 3", "name desc" and "10".
        /// </summary>
        private string[] SplitClauses(string sql)
        {
            string[] f = new string[Keywords.Length];
            int i = 0;
            Cursor cursor = Cursor.Create(sql, Keywords[i].Length);
            for (int j = 1; j < Keywords.Length; j++)
            {
                Cursor next;
                int found = cursor.Find(Keywords[j], out next);
                if (found > 0)
                {
                    f[i] = sql.Substring(cursor.Position, found - cursor.Position);
                    i = j;
                    cursor = next;
                }
            }
            f[i] = sql.Substring(cursor.Position);
            // Without " where ", a table text containing a space is split at its first space, and
            // the rest becomes the condition. So "from Users age > 3" reads as table Users with
            // condition "age > 3".
            if (f[1] == null)
            {
                string fk = f[0].Trim();
                int ml = fk.IndexOf(' ');
                if (ml > 0)
                {
                    f[0] = fk.Substring(0, ml);
                    f[1] = fk.Substring(ml + 1);
                }
                else
                {
                    f[0] = fk;
                }
            }
            return f;
        }

        /// <summary>
        /// A position in the query text, already moved past any spaces.
        /// </summary>
        private sealed class Cursor
        {
            public readonly string Text;
            public readonly int Position;

            private Cursor() { }
            private Cursor(string text, int position)
            {
                Text = text;
                Position = position;
            }

            public static Cursor Create(string text, int position)
            {
                while (text[position] == ' ')
                {
                    position++;
                }

                return new Cursor(text, position);
            }

            /// <summary>
            /// Returns the keyword's index, searched case-insensitively from Position. Only a
            /// positive index counts as found, and then next starts just after the keyword.
            /// Otherwise next is an empty cursor that SplitClauses does not use.
            /// </summary>
            public int Find(string keyword, out Cursor next)
            {
                int i = Text.IndexOf(keyword, Position, StringComparison.OrdinalIgnoreCase);
                if (i > 0)
                {
                    next = Create(Text, i + keyword.Length);
                }
                else
                {
                    next = new Cursor();
                }
                return i;
            }
        }
    }
}
