/*
 * Supplies the low-level pieces of the query parser: parameter numbering, a recursive scanner for
 * parenthesised &/| conditions, and the splitter that cuts a "from" query into clause sections.
 * ParseBrackets builds a tree of string leaves joined by And/Or, which the format side later
 * expands into comparisons. Analyse returns one text slot per keyword in ctxs. Both walk the text
 * by index, and ParseBrackets shares its position with its caller by reference.
 */
using System;
using lanlaNix.LocalServer;
using lanlaNix.ByteCodes;

namespace lanlaNix.ByteCodes
{
    internal partial class Column
    {
        /// <summary>
        /// Each NextParam call uses the current value as the parameter name and then increments it,
        /// so names run "0", "1", ... in call order.
        /// </summary>
        int PIndex;
        Expr NextParam()
        {
            return ParamExpr.New(ExprFactory.Instance,
                (PIndex++).ToString());
        }

        Expr Constant<T>(T value) where T : class
        {
            return ExprFactory.Instance.Constant(value);
        }

        /// <summary>
        /// Only the space character counts as blank; a tab or other whitespace makes the text
        /// non-blank.
        /// </summary>
        bool IsBlank(string str)
        {
            if (str == null)
            {
                return true;
            }
            if (str == "")
            {
                return true;
            }
            for (int i = 0; i < str.Length; i++)
            {
                if (str[i] != ' ')
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Scans from iEncounter up to iEnd. Text between separators becomes a string leaf, and
        /// each '(' starts a nested call. Operands are chained strictly left to right with no
        /// precedence: "a=1 | b=2 &amp; c=3" becomes (a=1 | b=2) &amp; c=3. On ')' it returns with
        /// iEncounter still on that ')', and the caller steps past it.
        /// </summary>
        internal Expr ParseBrackets(String expr, ref int iEncounter, int iEnd)
        {
            Expr qe = null;
            Expr gTemp = null;
            OP andor = OP.None;

            int iStart = iEncounter;

            while (iEncounter < iEnd)
            {
                char c = expr[iEncounter];
                switch (c)
                {
                    case '(':
                        // Only blanks may stand between the previous separator and '(', so text
                        // such as "x(" is a syntax error.
                        String subexp = expr.Substring(iStart, iEncounter - iStart);
                        if (!IsBlank(subexp))
                        {
                            return ErrorCodes.SyntaxError.Throw<Expr>(new object[] { expr });
                        }
                        ++iEncounter;
                        Expr bracketsGraph = ParseBrackets(expr, ref iEncounter, iEnd);
                        if (qe == null)
                        {
                            qe = bracketsGraph;
                        }
                        else
                        {
                            gTemp = bracketsGraph;
                        }
                        break;
                    case '&':
                    case ')':
                    case '|':
                        String subexp1 = expr.Substring(iStart, iEncounter - iStart);
                        if (!IsBlank(subexp1))
                        {
                            if (qe == null)
                            {
                                qe = Constant(subexp1);
                            }
                            else
                            {
                                gTemp = Constant(subexp1);
                            }
                        }
                        break;
                    default:
                        ++iEncounter;
                        continue;
                }
                // The next operand's text starts just after this separator, or, after a nested
                // group, just after its closing ')'.
                iStart = iEncounter+1;


                // get the expr or brackets operation
                if(qe!=null && gTemp!=null)
                {
                    // Two operands with no & or | between them, such as "(a) (b)", are rejected.
                    if (andor == OP.None)
                    {
                        return ErrorCodes.SyntaxError.Throw<Expr>(new object[] { expr });
                    }
                    qe = ComparisonExpr.New(ExprFactory.Instance, qe, andor, gTemp);
                    gTemp = null;
                    andor = OP.None;
                }

                switch (c)
                {
                    case ')':
                        return qe;
                    case '&':
                        andor = OP.And;
                        break;
                    case '|':
                        andor = OP.Or;
                        break;
                }
                ++iEncounter;
            }
            return qe;
        }
        
              
        /// <summary>
        /// Fills four slots matching ctxs. Keywords are found ignoring case, only in ctxs order,
        /// each searched from where the last found keyword ended. A keyword not found leaves its
        /// slot null. Example: "from User where age&gt;3 limit 10" gives "User", "age&gt;3", null
        /// and "10".
        /// </summary>
        String[] Analyse(String expr)
        {
            String[] ctx = new String[ctxs.Length];
            int i = 0;
            int len = ctxs[i].Length;

            Cursor fromWhereStr = Cursor.New(expr ,len);
            for (int ci = 1; ci < ctxs.Length; ci++)
            {
                Cursor st;
                int pos = fromWhereStr.Find(ctxs[ci] , out st);
                if (pos > 0)
                {
                    ctx[i] = expr.Substring(fromWhereStr.OffsetStart,pos-fromWhereStr.OffsetStart);
                    i = ci;
                    fromWhereStr = st;
                }
            }

            ctx[i] = expr.Substring(fromWhereStr.OffsetStart);
            // Without a where keyword, the first space in the name section splits it: "from User
            // age>3" gives name "User" and condition "age>3".
            if (ctx[1] == null)
            {
                String yName = ctx[0].Trim();
                int index = yName.IndexOf(' ');
                if (index > 0)
                {
                    ctx[0] = yName.Substring(0, index);
                    ctx[1] = yName.Substring(index + 1);
                }
                else
                {
                    ctx[0] = yName;
                }
            }
            return ctx;
        }

        sealed class Cursor
        {
            public readonly String Text;
            public readonly int OffsetStart;
            Cursor()
            {
            }
            Cursor(String expr, int offsetStart)
            {
                Text = expr;
                OffsetStart = offsetStart;

            }

            public static Cursor New(String expr, int offsetStart)
            {
                // Skips leading spaces so OffsetStart points at the first character of the
                // section.
                for (; offsetStart < expr.Length && expr[offsetStart] == ' '; offsetStart++) ;
                return new Cursor(expr, offsetStart);
            }

            /// <summary>
            /// Returns the match index, negative when absent; a match at index 0 also counts as a
            /// miss. On a miss p is an empty Cursor with null Text, so callers test the result
            /// before using p.
            /// </summary>
            public int Find(String s, out Cursor p)
            {
                int i = Text.IndexOf(s, OffsetStart, StringComparison.OrdinalIgnoreCase);
                if (i > 0)
                {
                    p = New(Text, i + s.Length);
                }
                else
                {
                    p = new Cursor();
                }
                return i;
            }
        }
    }
}
