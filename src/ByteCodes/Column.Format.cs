/*
 * Turns a query text of the form "from name [where ...] [order by ...] [limit ...]" into an
 * expression tree, resolves it against an entity's schema and caches it per schema. Query binds
 * parameters into a tree and runs it. Parse normalizes the text and has Analyse cut it into clause
 * slots. It builds each clause and joins it onto the select expression in where, order by, limit
 * order. Conditions pass through ParseBrackets for grouping and &/| chaining. ParseComparison and
 * ParseValue then turn each leaf into a comparison, column name, parameter or key access. Each ?
 * gets its number from the PIndex counter in the order it is parsed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using lanlaNix.LocalServer;
using lanlaNix.ByteCodes;

namespace lanlaNix.ByteCodes
{
    internal partial class Column
    {
        readonly string exprText;

        /// <summary>
        /// A Column is used once per text; PIndex starts at zero so the first parameter created is
        /// named "0".
        /// </summary>
        public Column(string expr)
        {
            exprText = expr;
            PIndex = 0;
        }

        /// <summary>
        /// Characters that may not follow a leading ? in a plain parameter token; ParseValue
        /// rejects such tokens.
        /// </summary>
        static char[] exp = { ' ', '<', '>', '=', '!', '(', ')' };

        /// <summary>
        /// Clause keywords in the order Analyse expects them; the surrounding spaces keep them from
        /// matching inside longer words.
        /// </summary>
        internal static string[] ctxs = new string[] { "from ", " where ", " order by ", " limit " };
        internal static string DescStr = " desc";

        /// <summary>
        /// The raw text is the cache key inside the schema's cache, so identical texts share one
        /// formatted tree while texts that differ only in spacing are parsed separately. A null
        /// result from Format throws before anything is cached.
        /// </summary>
        public static Expr Compile(String name, EntityInfo p)
        {
            Schema schema = p.GetSchema();
            Schema.ExprCache cache = schema.GetExprCache();
            Expr o = cache.Get(name);
            if (o != null)
            {
                return o;
            }
            o = new Column(name).Format(schema);
            if (o == null)
            {
                ThrowHelper.RThrow();
            }
            cache.Set(name, o);
            return o;
        }

        Expr Format(Schema schema)
        {
            Expr qe = Parse();
            qe = SchemaExpr.Format(ExprFactory.Instance, qe, schema);
            return qe;
        }

        public static Tag<T> Query<T>(Expr eq, Object[] param)where T:class
        {
            eq = ParamExpr.Bind(ExprFactory.Instance, eq, param);
            return SQLQuery.Query1<T>(ExprFactory.Instance, eq);
        }

        internal Expr Parse()
        {
            // Runs of up to four spaces end as one space, and && and || become the single & and |
            // that ParseBrackets splits on.
            String expr = exprText.TrimStart().Replace("   ", " ").Replace("  ", " ").Replace("&&", "&").Replace("||", "|");

            // The keyword check ignores case; text that does not start with "from " throws
            // ExpectedError.
            if (expr.StartsWith(ctxs[0], StringComparison.OrdinalIgnoreCase))
            {
                String[] ctxv = Analyse(expr);
                Expr qe = SelectExpr.New(ExprFactory.Instance, ctxv[0].Trim());
                if (ctxv[1] != null)
                {
                    Expr where = WhereExpr.New(ExprFactory.Instance, ParseCondition(ctxv[1]));
                    qe = SelectExpr.Join(ExprFactory.Instance, qe, where);
                }
                if (ctxv[2] != null)
                {
                    // Keys are split on commas, but a bracketed key list carries its own commas.
                    // Pieces from one opening '[' up to the piece holding ']' are therefore
                    // rejoined with commas in sb. For "[a, b] desc, c" the pieces "[a" and " b]
                    // desc" rejoin to "[a, b] desc", and " c" stands alone. A second '[' while one
                    // is open is a syntax error.
                    StringBuilder sb=null;
                    foreach (String str in ctxv[2].Trim().Split(','))
                    {
                        String str2;
                        if (str.IndexOf('[') > -1)
                        {
                            if (sb != null)
                            {
                                return ErrorCodes.SyntaxError.Throw<Expr>(new object[] { ctxv[2] });
                            }
                            if (str.IndexOf(']') > -1)
                            {
                                str2 = str.TrimEnd();

                            }
                            else
                            {
                                sb = new StringBuilder(str);
                                continue;
                            }
                        }
                        else
                        {
                            if (sb != null)
                            {
                                sb.Append(',').Append(str);
                                if (str.IndexOf(']') > -1)
                                {
                                    str2 = sb.ToString().TrimEnd();
                                    sb = null;
                                }
                                else
                                {
                                    continue;
                                }
                            }
                            else
                            {
                                str2 = str.TrimEnd();
                            }
                        }
                        String toAsc;
                        // A trailing " asc" is simply dropped, so the term stays ascending.
                        if (str2.EndsWith(toAsc = " asc", StringComparison.OrdinalIgnoreCase))
                        {
                            str2 = str2.Substring(0, str2.Length - toAsc.Length).TrimEnd();
                        }
                        bool asc = true;
                        // A trailing " desc", matched ignoring case and only on a term longer than
                        // " desc" itself, marks the term descending and is cut off: "age DESC"
                        // becomes "age" with asc false.
                        if (str2.Length > DescStr.Length)
                        {
                            asc = !(str2.LastIndexOf(DescStr, StringComparison.OrdinalIgnoreCase) == (str2.Length - DescStr.Length));
                            if (!asc)
                            {
                                str2 = str2.Substring(0, str2.Length - DescStr.Length);
                            }
                        }
                        Expr orderBy = OrderByExpr.New(ExprFactory.Instance, ParseCondition(str2), asc);
                        qe = SelectExpr.Join(ExprFactory.Instance, qe, orderBy);
                    }
                }
                if (ctxv[3] != null)
                {
                    
                    // Limit takes one or two comma-separated values, each an integer literal or a
                    // ? parameter; anything else is a syntax error, and the second value stays
                    // null when absent.
                    String[] limit = ctxv[3].Split(',');
                    for (int i = 0; i < limit.Length; i++)
                    {
                        limit[i] = limit[i].Trim();
                    }
                    Expr one1;
                    int mayI;
                    if (int.TryParse(limit[0], out mayI))
                    {
                        one1 = ExprFactory.Instance.Constant(mayI);
                    }
                    else if (limit[0][0] == '?')
                    {
                        one1 = NextParam();
                    }
                    else
                    {
                        return ErrorCodes.SyntaxError.Throw<Expr>(new object[] { ctxv[3] });
                    }

                    Expr one2 = null;
                    if (limit.Length > 1)
                    {
                        if (int.TryParse(limit[1], out mayI))
                        {
                            one2 = ExprFactory.Instance.Constant(mayI);
                        }
                        else if (limit[1][0] == '?')
                        {
                            one2 = NextParam();
                        }
                        else
                        {
                            return ErrorCodes.SyntaxError.Throw<Expr>(new object[] { ctxv[3] });
                        }
                    }
                    Expr limitExpr = LimitExpr.New(ExprFactory.Instance, one1, one2);
                    qe = SelectExpr.Join(ExprFactory.Instance, qe, limitExpr);
                }
                return qe;
            }
            return ErrorCodes.ExpectedError.Throw<Expr>(new object[] { "from", expr });
        }

        Expr ParseCondition(string expr)
        {
            int pos = 0;
            // Wrapping the text in parentheses lets ParseBrackets read the whole condition as one
            // group ending at the final ')'. If parsing stops earlier, pos falls short of the
            // length and the condition is rejected. For example, "a=1)" becomes "(a=1))" and stops
            // one character early.
            expr = $"({expr})";
            Expr qe = ParseBrackets(expr, ref pos, expr.Length);
            if (pos != expr.Length)
            {
                return ErrorCodes.SyntaxError.Throw<Expr>(new object[] { expr });
            }
            return ReplaceConstants(qe);
        }

        Expr ReplaceConstants(Expr qe)
        {
            // ParseBrackets leaves each leaf condition as a string constant; this visitor swaps
            // every such constant for its parsed comparison or value, and returns null for all
            // other nodes.
            return ExprVisitor.Replace(qe, e =>
            {
                ConstExpr c = ConstExpr.As(e);
                if (c != null)
                {
                    return ParseComparison((string)c.Value);
                }
                return null;
            });
        }

        /// <summary>
        /// Splits at the first operator character found. '&lt;=' and '&gt;=' are read before '&lt;'
        /// and '&gt;', '=' and '==' both mean equality, and '!' must be followed by '='. Example:
        /// "age &gt;= ?" gives left "age ", Ge and right " ?", which ParseValue trims. With no
        /// operator, the whole text is a single value.
        /// </summary>
        Expr ParseComparison(string expr)
        {
            OP m4 = OP.None;

            string left = null, right = null;
            int i;
            for (i = 0; i < expr.Length; i++)
            {
                char c = expr[i];
                int skip = 0;
                switch (c)
                {
                    case '<':
                        if (i + 1 < expr.Length && expr[i + 1] == '=')
                        {
                            m4 = OP.Le;
                            skip = 2;
                        }
                        else
                        {
                            m4 = OP.Lt;
                            skip = 1;
                        }
                        break;
                    case '>':
                        if (i + 1 < expr.Length && expr[i + 1] == '=')
                        {
                            m4 = OP.Ge;
                            skip = 2;
                        }
                        else
                        {
                            m4 = OP.Gt;
                            skip = 1;
                        }
                        break;
                    case '!':
                        m4 = i + 1 < expr.Length && expr[i + 1] == '=' ? OP.Ne : ErrorCodes.SyntaxError.Throw<OP>(new object[] { expr });
                        skip = 2;
                        break;
                    case '=':
                        m4 = OP.Eq;
                        skip = i + 1 < expr.Length && expr[i + 1] == '=' ? 2 : 1;
                        break;
                    case '&':
                        m4 = OP.And;
                        skip = 1;
                        break;
                    case '|':
                        m4 = OP.Or;
                        skip = 1;
                        break;
                }
                // skip is nonzero only when an operator matched, and the loop then breaks, so left
                // and right are cut exactly once.
                if (skip > 0)
                {
                    left = expr.Substring(0, i);
                    right = expr.Substring(i + skip);
                }
                if (m4 != OP.None)
                {
                    break;
                }
            }

            if (m4 == OP.None)
            {
                //var
                return ParseValue(expr);
            }

            //Expr or comparison
            Expr l = ParseValue(left);
            Expr r = ParseValue(right);
            return ComparisonExpr.New(ExprFactory.Instance, l, m4, r);
        }


        /// <summary>
        /// A value is a bracketed key access, a ? parameter, or otherwise a column name; empty text
        /// is a syntax error.
        /// </summary>
        Expr ParseValue(String expr)
        {
            expr = expr.Trim();
            if (expr.Length < 1)
            {
                return ErrorCodes.SyntaxError.Throw<Expr>(new object[] { "expected ?" });
            }
            if (expr[0] == '[')
            {
                if (expr[expr.Length - 1] != ']')
                {
                    return ErrorCodes.SyntaxError.Throw<Expr>(new object[] { expr });
                }
               
                // The access target takes its parameter number before any ? inside the list. So
                // "[name, ?]" yields target parameter 0, column key "name" and key parameter 1
                // when PIndex starts at 0. Empty entries, as in "[a,,b]", are skipped.
                Expr func = NextParam();
                expr = expr.Substring(1, expr.Length - 2);
                String[] keys = expr.Split(',');
                List<Expr> mgvs = new List<Expr>();
                for (int i = 0; i < keys.Length; i++)
                {
                    String value = keys[i].Trim();
                    if (value == "")
                    {
                        continue;
                    }
                    if (value[0] == '?')
                    {
                        mgvs.Add(NextParam());
                    }
                    else
                    {
                        mgvs.Add(StrColumn.New(ExprFactory.Instance, value));
                    }
                }

                return KeyAccess.New(ExprFactory.Instance, func, mgvs.ToArray());
            }
            if (expr[0] == '?')
            {
                // A ? followed later by a bracket, as in "?[a]", is parsed from the bracket on, so
                // the bracket's target parameter stands for that ?.
                int pos = expr.IndexOf('[');
                if (pos > 0)
                {
                    return ParseValue(expr.Substring(pos));
                }
                // A ? token containing any character from exp after its first position is rejected
                // rather than read as a parameter.
                if (expr.IndexOfAny(exp) > 0)
                {
                    return ErrorCodes.SyntaxError.Throw<Expr>(new object[] { expr });
                }

                return NextParam();
            }
            //var
            return StrColumn.New(ExprFactory.Instance, expr);
        }
    }
}
