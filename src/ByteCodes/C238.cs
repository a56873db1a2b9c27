namespace lanlaNix.ByteCodes
{
    using System;
    using System.Collections.Generic;
    using System.Text;

    internal class C238
    {
        private readonly string text;
        private int parameterIndex;

        internal static string[] Keywords = new[] { "from ", " where ", " order by ", " limit " };
        internal static string DescSuffix = " desc";
        public C238(string sql) { text = sql; parameterIndex = 0; }

        private C203 NextParameter()
        {
            return C218.m394(C202.f513, (parameterIndex++).ToString());
        }

        public static C203 Compile(string sql, C29 owner)
        {
            C48 cfg = owner.m93();
            C48.C50 sq = cfg.m136();
            C203 code = sq.m37(sql);
            if (code != null)
            {
                return code;
            }
            code = new C238(sql).Build(cfg);
            if (code == null)
            {
                C281.m514();
            }
            sq.m108(sql, code);
            return code;
        }

        private C203 Build(C48 config)
        {
            C203 query = Parse();
            query = C206.m392(C202.f513, query, config);
            return query;
        }

        public static C204<T> Bind<T>(C203 code, object[] args) where T : class
        {
            code = C218.m405(C202.f513, code, args);
            return C210.m394<T>(C202.f513, code);
        }

        static char[] OperatorChars = new[] { ' ', '<', '>', '=', '!', '(', ')' };

        internal C203 Parse()
        {
            string sql = text.TrimStart().Replace("   ", " ").Replace("  ", " ").Replace("&&", "&").Replace("||", "|");
            if (sql.StartsWith(Keywords[0], StringComparison.OrdinalIgnoreCase))
            {
                string[] hits = SplitClauses(sql);
                C203 result;
                //from
                result = C209.m396(C202.f513, hits[0].Trim());

                //where
                if (hits[1] != null)
                {
                    C203 las = C215.m394(C202.f513, ParseCondition(hits[1]));
                    result = C209.m400(C202.f513, result, las);
                }

                //order by
                if (hits[2] != null)
                {
                    StringBuilder las = null;
                    string hv;
                    foreach (string v in hits[2].Trim().Split(','))
                    {
                        if (v.IndexOf('[') > -1)
                        {
                            if (las != null)
                            {
                                return C280.f707.m509<C203>(hits[2]);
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

                        var asc = " asc";
                        if (hv.EndsWith(asc, StringComparison.OrdinalIgnoreCase))
                        {
                            hv = hv.Substring(0, hv.Length - asc.Length).TrimEnd();
                        }

                        var des = true;
                        if (hv.Length > DescSuffix.Length)
                        {
                            des = hv.LastIndexOf(DescSuffix, StringComparison.OrdinalIgnoreCase) != hv.Length - DescSuffix.Length;
                            if (!des)
                            {
                                hv = hv.Substring(0, hv.Length - DescSuffix.Length);
                            }
                        }
                        C203 wf = C216.m394(C202.f513, ParseCondition(hv), des);
                        result = C209.m400(C202.f513, result, wf);
                    }
                }

                //limit
                if (hits[3] != null)
                {
                    C203 whv;
                    C203 subput = null;
                    string[] gx = hits[3].Split(',');
                    for (int ss = 0; ss < gx.Length; ss++)
                    {
                        gx[ss] = gx[ss].Trim();
                    }

                    long lng;
                    if (long.TryParse(gx[0], out lng))
                    {
                        whv = C202.f513.m383(lng);
                    }
                    else if (gx[0][0] == '?')
                    {
                        whv = NextParameter();
                    }
                    else
                    {
                        return C280.f707.m509<C203>(hits[3]);
                    }

                    if (gx.Length > 1)
                    {
                        if (long.TryParse(gx[1], out lng))
                        {
                            subput = C202.f513.m383(lng);
                        }
                        else if (gx[1][0] == '?')
                        {
                            subput = NextParameter();
                        }
                        else
                        {
                            return C280.f707.m509<C203>(hits[3]);
                        }
                    }
                    C203 ls = C217.m394(C202.f513, whv, subput);
                    result = C209.m400(C202.f513, result, ls);
                }

                return result;
            }
            return C280.f723.m509<C203>("from", sql);
        }

        private C203 ParseCondition(string condition)
        {
            int point = 0;
            condition = "(" + condition + ")";
            C203 las = ParseGroup(condition, ref point, condition.Length);
            if (point != condition.Length)
            {
                return C280.f707.m509<C203>(condition);
            }
            return ResolveTexts(las);
        }

        private C203 ResolveTexts(C203 code)
        {
            return C193.m363(code, (node) =>
            {
                C205 ps = C205.m390(node);
                if (ps != null)
                {
                    return ParseComparison((string)ps.p24);
                }
                return null;
            });
        }

        private C203 ParseComparison(string expression)
        {
            var comparetype = E197.f482;//=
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
                            comparetype = E197.f489; //<=
                            width = 2;
                        }
                        else
                        {
                            comparetype = E197.f488; //<
                            width = 1;
                        }
                        break;
                    case '>':
                        if (expression[point + 1] == '=')
                        {
                            comparetype = E197.f491; //>=
                            width = 2;
                        }
                        else
                        {
                            comparetype = E197.f490; //>
                            width = 1;
                        }
                        break;
                    case '!':
                        comparetype = expression[point + 1] == '=' ? E197.f487 : C280.f707.m509<E197>(expression); //!=
                        width = 2;
                        break;
                    case '=':
                        comparetype = E197.f486; //==
                        width = expression[point + 1] == '=' ? 2 : 1;
                        break;
                    case '&':
                        comparetype = E197.f484; //&&
                        width = 1;
                        break;
                    case '|':
                        comparetype = E197.f485; //||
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
                if (comparetype != E197.f482)
                {
                    break;
                }
            }

            if (comparetype == E197.f482)
            {
                return ParseOperand(expression);
            }
            C203 b1 = ParseOperand(branch1);
            C203 b2 = ParseOperand(branch2);
            return C212.m394(C202.f513, b1, comparetype, b2);
        }

        private C203 ParseOperand(string operand)
        {
            operand = operand.Trim();
            if (operand.Length < 1)
            {
                return C280.f707.m509<C203>("expected ?");
            }
            if (operand[0] == '[')
            {
                if (operand[operand.Length - 1] != ']')
                {
                    return C280.f707.m509<C203>(operand);
                }
                C203 fx = NextParameter();
                operand = operand.Substring(1, operand.Length - 2);
                string[] x = operand.Split(',');
                List<C203> hr = new List<C203>();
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
                            hr.Add(C213.m394(C202.f513, k));
                        }
                    }
                }
                return C211.m394(C202.f513, fx, hr.ToArray());
            }
            else if (operand[0] == '?')
            {
                int point = operand.IndexOf('[');
                if (point > 0)
                {
                    return ParseOperand(operand.Substring(point));
                }
                else if (operand.IndexOfAny(OperatorChars) > 0)
                {
                    return C280.f707.m509<C203>(operand);
                }
                return NextParameter();
            }
            else
            {
                return C213.m394(C202.f513, operand);
            }
        }

        private C203 Constant<T>(T value) where T : class
        {
            return C202.f513.m383(value);
        }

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

        private C203 ParseGroup(string source, ref int position, int end)
        {
            C203 x = null;
            C203 y = null;
            E197 c = E197.f482;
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
                                return C280.f707.m509<C203>(source);
                            }
                            position++;
                            C203 c2 = ParseGroup(source, ref position, end);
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
                tmp = position + 1;
                if (x != null && y != null)
                {
                    if (c == E197.f482)
                    {
                        return C280.f707.m509<C203>(source);
                    }
                    x = C212.m394(C202.f513, x, c, y);
                    y = null;
                    c = E197.f482;
                }

                if (ch == '&')
                {
                    c = E197.f484;//&&
                }
                else if (ch == '|')
                {
                    c = E197.f485; //||
                }
                else if (ch == ')')
                {
                    return x;
                }

                position++;
            }
            return x;
        }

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
