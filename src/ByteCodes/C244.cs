namespace lanlaNix.ByteCodes
{
    using System.Collections.Generic;

    internal sealed class C244
    {
        private readonly C203 query;
        private readonly C201 factory;

        public string TableName;
        public List<C207> OrderBy;
        public C207[] Conditions;
        public List<string> WhereFields;

        public C244(C201 builder, C203 code)
        {
            factory = builder;
            query = code;
            TableName = null;
            OrderBy = new List<C207>();
            Conditions = null;
            WhereFields = null;
            Analyze();
        }

        private sealed class FieldCollector
        {
            public List<string> Names;
            public FieldCollector()
            {
            }

            internal bool Collect(C203 node)
            {
                if (node.p22 == E195.f462)
                {
                    C213 ps = new C213(node);
                    Names.Add(ps.f537);
                }
                return true;
            }
        }

        private void Analyze()
        {
            C209 queryCode = new C209(query);
            C205 tbs = queryCode.f525 as C205;
            TableName = (string)tbs.p24;
            C203 whProc = queryCode.f527;
            bool param = false;
            bool order = false;
            foreach (C203 aw in whProc.p23)
            {
                if (!param && aw.p22 == E195.f469)
                {
                    C216 ab = new C216(aw);
                    C203 cc = ab.f541;
                    if (cc.p22 == E195.f462)
                    {
                        C213 ef = new C213(cc);
                        OrderBy.Add(new C207(ef.f537, cc, ab.f542));
                    }
                    else
                    {
                        param = true;
                    }
                }

                if (aw.p22 == E195.f468)
                {
                    if (!order)
                    {
                        var hj = new FieldCollector();
                        order = true;
                        Conditions = ExtractConditions(aw);
                        hj.Names = new List<string>();

                        C193.m362(aw, hj.Collect);

                        WhereFields = hj.Names.Count > 0 ? hj.Names : null;
                    }
                    else
                    {
                        C281.m514();
                    }
                }
            }
        }

        private C207[] ExtractConditions(C203 where)
        {
            C215 yk = new C215(where);
            if (IsConstant(yk.f540))
            {
                return null;
            }
            return SplitConditions(yk.f540);
        }

        private C207[] SplitConditions(C203 condition)
        {
            string field = FindField(condition);
            if (field != null)
            {
                return new C207[] { new C207(field, condition) };
            }

            if (C196.m367(condition.p22))
            {
                C212 hu = new C212(condition);
                if (hu.f536 == E197.f484)
                {
                    C207[] rt1 = SplitConditions(hu.f534);
                    C207[] rt2 = SplitConditions(hu.f535);

                    if (rt1 == null)
                    {
                        return rt2;
                    }

                    if (rt2 == null)
                    {
                        return rt1;
                    }

                    List<C207> zz = new List<C207>(rt2);
                    for (int i = 0; i < rt1.Length; i++)
                    {
                        List<C36> deIndex = new List<C36>();
                        C207 m12 = rt1[i];

                        for (int j = 0; j < zz.Count; j++)
                        {
                            C207 m13 = zz[j];
                            if (m12.f519 == m13.f519)
                            {
                                m12 = new C207(m12.f519, C212.m394(factory, m12.f520, E197.f484, m13.f520));
                                deIndex.Add(C36.m129(j));
                            }
                        }
                        rt1[i] = m12;
                        foreach (C36 j in deIndex)
                        {
                            zz.RemoveAt(j.f133);
                        }
                    }
                    return C177.m347<C207>(rt1, zz.ToArray());
                }
            }
            return null;
        }

        private string FindField(C203 code)
        {
            string field = SingleField(code);
            if (field != null)
            {
                return field;
            }

            if (C196.m367(code.p22))
            {
                C212 hu = new C212(code);

                if (IsConstant(hu.f535))
                {
                    return FindField(hu.f534);
                }
                else if (IsConstant(hu.f534))
                {
                    return FindField(hu.f535);
                }
                else if (hu.f536 == E197.f484 ||
                  hu.f536 == E197.f485)
                {
                    string left = FindField(hu.f534);
                    string right = FindField(hu.f535);
                    if (left != null)
                    {
                        if (left == right)
                        {
                            return left;
                        }
                    }
                }

                return null;
            }
            return null;
        }

        private string SingleField(C203 code)
        {
            if (code.p22 == E195.f462) // field
            {
                C213 ef = new C213(code);
                return ef.f537;
            }
            else if (code.p22 == E195.f476) // param
            {
                return null;
            }
            else if (IsConstant(code))
            {
                return null;
            }
            else if (C196.m367(code.p22))
            {
                C212 hu = new C212(code);
                if (hu.f534.p22 == E195.f462 && IsConstant(hu.f535))
                {
                    return SingleField(hu.f534);
                }
                else if (hu.f535.p22 == E195.f462 && IsConstant(hu.f534))
                {
                    return SingleField(hu.f535);
                }
            }
            return null;
        }

        internal static bool IsConstant(C203 code)
        {
            if (code.p22 == E195.f467 || code.p22 == E195.f457)
            {
                return true;
            }

            if (C196.m367(code.p22))
            {
                C212 hu = new C212(code);
                return (IsConstant(hu.f534) && IsConstant(hu.f535));
            }

            return false;
        }
    }
}
