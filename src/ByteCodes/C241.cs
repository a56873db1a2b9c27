namespace lanlaNix.ByteCodes
{
    internal sealed class C241
    {
        private static readonly C72 MinSuffix = C72.m55(long.MinValue, 0);
        private static readonly C72 MaxSuffix = C72.m55(long.MaxValue, 0);
        private C207[] conditions;
        public C241(C207[] items)
        {
            conditions = items;
        }

        public sealed class Bound
        {
            public readonly object Value;
            public readonly bool Inclusive;
            public Bound() { }

            public Bound(object value, bool inclusive)
            {
                Value = value;
                Inclusive = inclusive;
            }
        }

        private sealed class KeyRange
        {
            public readonly Bound Upper;
            public readonly Bound Lower;
            public readonly C203 Filter;
            public KeyRange() : this(null, null) { }

            public KeyRange(Bound upper, Bound lower) : this(upper, lower, null) { }
            public KeyRange(Bound upper, Bound lower, C203 filter)
            {
                Upper = upper;
                Lower = lower;
                Filter = filter;
            }
        }

        public bool m431(out C138 start, out C138 end, out C203 filter)
        {
            start = null;
            end = null;
            filter = null;
            if (conditions.Length == 0)
            {
                C281.m514();
            }
            else if (conditions.Length == 1)
            {
                KeyRange l01 = Analyze(conditions[0].f520);
                Bound v = l01.Lower;
                start = v != null ? new C138(v.Inclusive ? MinSuffix : MaxSuffix, v.Value) : null;

                Bound v2 = l01.Upper;
                end = v2 != null ? new C138(v2.Inclusive ? MaxSuffix : MinSuffix, v2.Value) : null;

                filter = l01.Filter;
            }
            else
            {
                object[] a = new object[conditions.Length];
                object[] b = new object[conditions.Length];
                bool ai = true;
                bool aj = true;
                bool ia = true;
                bool ib = true;
                for (int i = 0; i < conditions.Length; i++)
                {
                    a[i] = C78.C81.f232;
                    b[i] = C78.C81.f232;

                    KeyRange l01 = Analyze(conditions[i].f520);
                    if (i == 0)
                    {
                        filter = l01.Filter;
                    }
                    else
                    {
                        C203 wc = conditions[i].f520;
                        if (wc.p22 != E195.f463)
                        {
                            if (filter == null)
                            {
                                filter = wc;
                            }
                            else
                            {
                                filter = C212.m394(C202.f513, filter, E197.f484, wc);
                            }
                        }
                    }
                    Bound v = l01.Lower;
                    Bound v2 = l01.Upper;

                    if (ia)
                    {
                        if (v != null)
                        {
                            a[i] = v.Value;
                            if (ai)
                            {
                                ai = v.Inclusive;
                            }
                        }
                        else
                        {
                            ia = false;
                        }
                    }
                    if (ib)
                    {
                        if (v2 != null)
                        {
                            b[i] = v2.Value;
                            if (aj)
                            {
                                aj = v2.Inclusive;
                            }
                        }
                        else
                        {
                            ib = false;
                        }
                    }
                }

                if (ai && C78.C81.m195(a))
                {
                    start = null;
                }
                else
                {
                    start = new C138(ai ? MinSuffix : MaxSuffix, (object)a);
                }

                if (aj && C78.C81.m195(b))
                {
                    end = null;
                }
                else
                {
                    end = new C138(aj ? MaxSuffix : MinSuffix, (object)b);
                }
            }
            return true;
        }

        private static bool? GetBound(C212 compare, out Bound bound)
        {
            bool b = compare.f536 == E197.f486 || compare.f536 == E197.f489 || compare.f536 == E197.f491;
            if (compare.f534.p22 == E195.f463 && compare.f535.p22 == E195.f457)
            {
                bound = new Bound(C222.m410(compare.f535, null), b);
                return true;
            }
            else if (compare.f535.p22 == E195.f463 && compare.f534.p22 == E195.f457)
            {
                bound = new Bound(C222.m410(compare.f534, null), b);
                return false;
            }
            else
            {
                bound = new Bound();
                return null;
            }
        }

        private static KeyRange Analyze(C203 code)
        {
            if (code.p22 == E195.f463)
            {
                return new KeyRange();
            }

            if (C196.m367(code.p22))
            {
                C212 hu = new C212(code);
                if (hu.f536 == E197.f486)
                {
                    Bound bound;
                    bool? h = GetBound(hu, out bound);
                    if (h != null)
                    {
                        return new KeyRange(bound, bound);
                    }
                }
                else if (hu.f536 == E197.f488 || hu.f536 == E197.f489)
                {
                    Bound bound;
                    bool? h = GetBound(hu, out bound);
                    if (h != null)
                    {
                        return h.Value ? new KeyRange(bound, null) : new KeyRange(null, bound);
                    }
                }
                else if (hu.f536 == E197.f490 || hu.f536 == E197.f491)
                {
                    Bound bound;
                    bool? h = GetBound(hu, out bound);
                    if (h != null)
                    {
                        return h.Value ? new KeyRange(null, bound) : new KeyRange(bound, null);
                    }
                }
                else if (hu.f536 == E197.f484) // &&
                {
                    if (!C244.IsConstant(hu.f535) && !C244.IsConstant(hu.f534))
                    {
                        KeyRange op2 = Analyze(hu.f534);
                        KeyRange op3 = Analyze(hu.f535);
                        Bound o11 = op2.Upper;
                        Bound o12 = op2.Lower;
                        C203 n3 = op2.Filter;
                        if (o12 != null)
                        {
                            if (op3.Lower != null)
                            {
                                int cm = C220.m408(o12.Value, op3.Lower.Value);
                                if (cm < 0 || (cm == 0 && o12.Inclusive))
                                {
                                    o12 = op3.Lower;
                                }
                            }
                        }
                        else
                        {
                            o12 = op3.Lower;
                        }
                        if (o11 != null)
                        {
                            if (op3.Upper != null)
                            {
                                int bm = C220.m408(o11.Value, op3.Upper.Value);
                                if (bm > 0 || (bm == 0 && o11.Inclusive))
                                {
                                    o11 = op3.Upper;
                                }
                            }
                        }
                        else
                        {
                            o11 = op3.Upper;
                        }
                        if (n3 == null)
                        {
                            n3 = op3.Filter;
                        }
                        else
                        {
                            if (op3.Filter != null)
                            {
                                n3 = C212.m394(C202.f513, n3, E197.f484, op3.Filter);
                            }
                        }
                        return new KeyRange(o11, o12, n3);
                    }
                }
                else if (hu.f536 == E197.f485) //||
                {
                    if (!C244.IsConstant(hu.f535) && !C244.IsConstant(hu.f534))
                    {
                        KeyRange op2 = Analyze(hu.f534);
                        KeyRange op3 = Analyze(hu.f535);
                        Bound o11 = op2.Upper;
                        Bound o12 = op2.Lower;
                        if (o12 != null)
                        {
                            if (op3.Lower != null)
                            {
                                int bm = C220.m408(o12.Value, op3.Lower.Value);
                                if (bm > 0 || (bm == 0 && !o12.Inclusive))
                                {
                                    o12 = op3.Lower;
                                }
                            }
                            else
                            {
                                o12 = null;
                            }
                        }
                        if (o11 != null)
                        {
                            if (op3.Upper != null)
                            {
                                int n3 = C220.m408(o11.Value, op3.Upper.Value);
                                if (n3 < 0 || (n3 == 0 && !o11.Inclusive))
                                {
                                    o11 = op3.Upper;
                                }
                            }
                            else
                            {
                                o11 = null;
                            }
                        }
                        return new KeyRange(o11, o12, code);
                    }
                }
            }

            return new KeyRange(null, null, code);
        }
    }
}
