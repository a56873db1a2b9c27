using System;
using System.Collections.Generic;
using lanlaNix.LocalServer.IO;

namespace lanlaNix.ByteCodes
{
    sealed class C246
    {
        readonly C201 m_Builder;
        readonly C244 m_Query;
        readonly C48 m_Catalog;
        readonly C203 m_Node;
        C203 m_IndexNode;
        Dictionary<string, C36> m_IDLenCache;
        public C246(C201 builder, C203 node, C48 catalog)
        {
            m_Node = node;
            m_Builder = builder;
            m_Query = new C244(builder, node);
            m_Catalog = catalog;
            m_IndexNode = null;
            m_IDLenCache = null;

            CQuery_SetIndex();
        }

        public C203 m440()
        {
            C203 exec = C209.m397(m_Builder, m_Node, m_IndexNode);
            ReadParserHelper parser = new ReadParserHelper(m_Builder, exec);
            return parser.CReadExec();
        }

        void CQuery_SetIndex()
        {
            C54 found = null;
            if (m_Query.TableName == null)
            {
                C281.m514();
            }
            if (!(m_Catalog.m137(m_Query.TableName, out found)))
            {
                C280.f733.m509(m_Query.TableName);
            }
            else
            {
                C54 table = found;

                List<C57> indexes = table.f166;

                if (CQuery_SetIndexByColumns(indexes))
                {
                    return;
                }
                C57 newIndex = table.m151();
                m_IndexNode = CMakeQueryIndex(s_NoFields, new Rank(newIndex, 0));
            }
        }

        static C207[] s_NoFields = new C207[0];

        C203 CMakeQueryIndex(C207[] fields, Rank rank)
        {
            C57 index = rank.Index;
            C207[] indexFields = new C207[index.f174.Length];
            bool? asc = null;
            if (m_Query.OrderBy.Count > 0)
            {
                for (int i = 0; i < index.f174.Length; i++)
                {
                    if ((index.f174[i].f168.Equals(m_Query.OrderBy[0].f519)))
                    {
                        asc = m_Query.OrderBy[0].f521;
                        break;
                    }
                }
            }
            for (int i = 0; i < index.f174.Length; i++)
            {
                C56 column = index.f174[i];
                C207 field = C177.m153(fields, delegate(C207 CE)
                {
                    return column.f168.Equals(CE.f519);
                }
                );
                if (field != null && field.f520 != null)
                {
                    indexFields[i] = new C207(field.f519, field.f520, asc);
                }
                else
                {
                    indexFields[i] = new C207(column.f168, C213.m394(m_Builder, column.f168), asc);
                }
            }
            return C208.m394(m_Builder, index.f171, indexFields);
        }

        List<string> CScanColumns(List<string> columns)
        {
            List<string> result = new List<string>();
            foreach (string column in columns)
            {
                C177.IsNotExist(result, column);
            }
            return result;
        }


        bool CQuery_SetIndexByColumns(List<C57> indexes)
        {
            if (m_Query.Conditions != null)
            {
                List<Rank> hitRanks = CSortToHitRank(m_Query.Conditions, indexes);
                bool preferShort = (m_Query.WhereFields == null || (CScanColumns(m_Query.WhereFields).Count == 1));
                Rank best = CSortRank(hitRanks, preferShort);
                if (best.Index != null)
                {
                    m_IndexNode = CMakeQueryIndex(m_Query.Conditions, best);
                }
            }

            if (m_IndexNode == null && m_Query.WhereFields != null)
            {
                List<Rank> orderRanks = CSortToRank(m_Query.WhereFields, indexes);
                Rank best = CSortRank(orderRanks, false);
                if (best.Index != null)
                {
                    m_IndexNode = CMakeQueryIndex(s_NoFields, best);
                }
            }

            if (m_IndexNode == null && m_Query.OrderBy.Count > 0)
            {
                List<Rank> idRanks = CSortIDRank(indexes);
                Rank best = CSortRank(idRanks, true);
                if (best.Index != null)
                {
                    m_IndexNode = CMakeQueryIndex(s_NoFields, best);
                }
            }

            return (m_IndexNode != null);
        }

        sealed class Rank
        {
            public readonly C57 Index;
            public readonly int Score;

            public Rank(C57 index, int score)
            {
                Index = index;
                Score = score;
            }
        }

        int CGetIDLen(C57 index)
        {
            if (m_IDLenCache == null)
            {
                m_IDLenCache = new Dictionary<string, C36>();
            }
            C36 cached;
            if (m_IDLenCache.TryGetValue(index.f171, out cached))
            {
                return cached.f133;
            }
            int len = 0;
            List<C207> keys = m_Query.OrderBy;
            C56[] columns = index.f174;
            if (keys.Count < 1)
            {
                len = 0;
            }
            else
            {
                for (int i = 0; i < columns.Length; i++)
                {
                    int k = 0;
                    if (columns[i].f168 == keys[k].f519)
                    {
                        len = 1;
                        k = 1;
                        for (; k < keys.Count; k++)
                        {
                            if (columns.Length > (i + k) && (columns[i + k].f168 == keys[k].f519))
                            {
                                len++;
                            }
                            else
                            {
                                break;
                            }
                        }
                        break;
                    }
                }
            }
            m_IDLenCache.Add(index.f171, C36.m129(len));
            return len;
        }

        Rank CSortRank(List<Rank> ranks, bool preferShort)
        {
            
            if (ranks.Count < 1)
            {
                return new Rank(null, 0);
            }
            ranks.Sort(delegate(Rank CA, Rank CB)
            {
                int CC = CA.Score.CompareTo(CB.Score);
                if (CC == 0 && CA.Score > 0)
                {
                    if (CA.Index.f171 == CB.Index.f171)
                    {
                        return 0;
                    }
                    int CD = CGetIDLen(CA.Index);
                    int CE = CGetIDLen(CB.Index);
                    CC = CD.CompareTo(CE);
                    if (CC == 0)
                    {
                        if (CA.Index.m157())
                        {
                            return 1;
                        }
                        if (CB.Index.m157())
                        {
                            return -1;
                        }
                        int CF = CA.Index.f174.Length - CB.Index.f174.Length;
                        if (preferShort)
                        {
                            CF = 0 - CF;
                        }
                        return CF;
                    }
                }
                return CC;
            }
            );
            return ranks[ranks.Count - 1];
        }

        List<Rank> CSortToHitRank(C207[] fields, List<C57> indexes)
        {
            List<Rank> ranks = new List<Rank>();
            foreach (C57 index in indexes)
            {
                ranks.Add(CSortToHitRank_one(fields, index));
            }
            return ranks;
        }

        const int HitRank = 33554432;

        Rank CSortToHitRank_one(C207[] fields, C57 index)
        {
            C56[] columns = index.f174;
            if (fields.Length <= columns.Length)
            {
                List<string> names = new List<string>();
                foreach (C207 field in fields)
                {
                    names.Add(field.f519);
                }
                bool hit = true;
                for (int i = 0; i < columns.Length; i++)
                {
                    if (i >= names.Count)
                    {
                        break;
                    }
                    if (!(names.Contains(columns[i].f168)))
                    {
                        hit = false;
                        break;
                    }
                }
                if (hit)
                {
                    int score = HitRank;
                    int idLen = CGetIDLen(index);
                    if (idLen > 0)
                    {
                        score += (idLen * 2);
                    }
                    if (fields[0].f519.Equals(columns[0].f168))
                    {
                        score += 1;
                    }
                    return new Rank(index, score);
                }
            }

            Rank rank = new Rank(null, 0);

            for (int i = 0; i < columns.Length; i++)
            {
                bool matched = false;
                for (int k = 0; k < fields.Length; k++)
                {
                    if (columns[i].f168.Equals(fields[k].f519))
                    {
                        matched = true;
                        double weight = Math.Pow(2, (fields.Length - k));
                        rank = new Rank(index, (int)(rank.Score + weight));
                        break;
                    }
                }
                if (!matched)
                {
                    break;
                }
            }

            if (fields.Length > 1 && rank.Score > 0 && fields[0].f519.Equals(columns[0].f168))
            {
                rank = new Rank(index, rank.Score + HitRank / 4);//plus lower rank
            }

            return rank;
        }



        List<Rank> CSortIDRank(List<C57> indexes)
        {
            List<Rank> ranks = new List<Rank>();
            foreach (C57 index in indexes)
            {
                Rank rank = new Rank(null ,0);
                int idLen = CGetIDLen(index);
                if (idLen > 0)
                {
                    rank =  new Rank(index,idLen);
                }
                ranks.Add(rank);
            }
            return ranks;
        }


        List<Rank> CSortToRank(List<string> orderBy, List<C57> indexes)
        {
            List<Rank> ranks = new List<Rank>();
            foreach (C57 index in indexes)
            {
                ranks.Add(CSortToRank_one(orderBy, index));
            }
            return ranks;
        }

        Rank CSortToRank_one(List<string> orderBy, C57 index)
        {
            C56[] columns = index.f174;
            Rank rank = new Rank(null ,0);
            foreach (string name in orderBy)
            {
                for (int i = 0; i < columns.Length; i++)
                {
                    if (columns[i].f168.Equals(name))
                    {
                        rank = new Rank(index,rank.Score + 1);
                    }
                }
            }

            if (orderBy.Count > 1 && rank.Score > 0 && orderBy[0].Equals(columns[0].f168))
            {
                 rank = new Rank(index,rank.Score + 256);
            }

            return rank;
        }
    }
}
