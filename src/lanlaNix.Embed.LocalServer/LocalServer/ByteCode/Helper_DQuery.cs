using System;
using System.Collections.Generic;
using lanlaNix.LocalServer.IO;

namespace lanlaNix.ByteCodes
{
    sealed class DQueryHelper
    {
        readonly CodeBuilder m_Builder;
        readonly QueryInfo m_Query;
        readonly TableCatalog m_Catalog;
        readonly CodeNode m_Node;
        CodeNode m_IndexNode;
        Dictionary<string, IntBox> m_IDLenCache;
        public DQueryHelper(CodeBuilder builder, CodeNode node, TableCatalog catalog)
        {
            m_Node = node;
            m_Builder = builder;
            m_Query = new QueryInfo(builder, node);
            m_Catalog = catalog;
            m_IndexNode = null;
            m_IDLenCache = null;

            CQuery_SetIndex();
        }

        public CodeNode CReadExec()
        {
            CodeNode exec = QueryExecUtil.CCreateIndexQueryExecUtil(m_Builder, m_Node, m_IndexNode);
            ReadParserHelper parser = new ReadParserHelper(m_Builder, exec);
            return parser.CReadExec();
        }

        void CQuery_SetIndex()
        {
            TableSchema found = null;
            if (m_Query.Table == null)
            {
                Errors.CThrow();
            }
            if (!(m_Catalog.CGetTableAndCache(m_Query.Table, out found)))
            {
                Msg.TableNotFound.Raise(m_Query.Table);
            }
            else
            {
                TableSchema table = found;

                List<IndexSchema> indexes = table.Indexes;

                if (CQuery_SetIndexByColumns(indexes))
                {
                    return;
                }
                IndexSchema newIndex = table.CCreateNewIndex();
                m_IndexNode = CMakeQueryIndex(s_NoFields, new Rank(newIndex, 0));
            }
        }

        static FieldValue[] s_NoFields = new FieldValue[0];

        CodeNode CMakeQueryIndex(FieldValue[] fields, Rank rank)
        {
            IndexSchema index = rank.Index;
            FieldValue[] indexFields = new FieldValue[index.Columns.Length];
            bool? asc = null;
            if (m_Query.Keys.Count > 0)
            {
                for (int i = 0; i < index.Columns.Length; i++)
                {
                    if ((index.Columns[i].Name.Equals(m_Query.Keys[0].Name)))
                    {
                        asc = m_Query.Keys[0].Asc;
                        break;
                    }
                }
            }
            for (int i = 0; i < index.Columns.Length; i++)
            {
                IndexColumn column = index.Columns[i];
                FieldValue field = ArrayUtil.CFind(fields, delegate(FieldValue CE)
                {
                    return column.Name.Equals(CE.Name);
                }
                );
                if (field != null && field.Value != null)
                {
                    indexFields[i] = new FieldValue(field.Name, field.Value, asc);
                }
                else
                {
                    indexFields[i] = new FieldValue(column.Name, WhereValueNode.CMakeValueBox(m_Builder, column.Name), asc);
                }
            }
            return WhereIndexFake.CMakeWhereIndexFakeBox(m_Builder, index.Name, indexFields);
        }

        List<string> CScanColumns(List<string> columns)
        {
            List<string> result = new List<string>();
            foreach (string column in columns)
            {
                ArrayUtil.CAdd(result, column);
            }
            return result;
        }


        bool CQuery_SetIndexByColumns(List<IndexSchema> indexes)
        {
            if (m_Query.WhereEquals != null)
            {
                List<Rank> hitRanks = CSortToHitRank(m_Query.WhereEquals, indexes);
                bool preferShort = (m_Query.OrderBy == null || (CScanColumns(m_Query.OrderBy).Count == 1));
                Rank best = CSortRank(hitRanks, preferShort);
                if (best.Index != null)
                {
                    m_IndexNode = CMakeQueryIndex(m_Query.WhereEquals, best);
                }
            }

            if (m_IndexNode == null && m_Query.OrderBy != null)
            {
                List<Rank> orderRanks = CSortToRank(m_Query.OrderBy, indexes);
                Rank best = CSortRank(orderRanks, false);
                if (best.Index != null)
                {
                    m_IndexNode = CMakeQueryIndex(s_NoFields, best);
                }
            }

            if (m_IndexNode == null && m_Query.Keys.Count > 0)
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
            public readonly IndexSchema Index;
            public readonly int Score;

            public Rank(IndexSchema index, int score)
            {
                Index = index;
                Score = score;
            }
        }

        int CGetIDLen(IndexSchema index)
        {
            if (m_IDLenCache == null)
            {
                m_IDLenCache = new Dictionary<string, IntBox>();
            }
            IntBox cached;
            if (m_IDLenCache.TryGetValue(index.Name, out cached))
            {
                return cached.Value;
            }
            int len = 0;
            List<FieldValue> keys = m_Query.Keys;
            IndexColumn[] columns = index.Columns;
            if (keys.Count < 1)
            {
                len = 0;
            }
            else
            {
                for (int i = 0; i < columns.Length; i++)
                {
                    int k = 0;
                    if (columns[i].Name == keys[k].Name)
                    {
                        len = 1;
                        k = 1;
                        for (; k < keys.Count; k++)
                        {
                            if (columns.Length > (i + k) && (columns[i + k].Name == keys[k].Name))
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
            m_IDLenCache.Add(index.Name, IntBox.From(len));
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
                    if (CA.Index.Name == CB.Index.Name)
                    {
                        return 0;
                    }
                    int CD = CGetIDLen(CA.Index);
                    int CE = CGetIDLen(CB.Index);
                    CC = CD.CompareTo(CE);
                    if (CC == 0)
                    {
                        if (CA.Index.CContainsOnlyID())
                        {
                            return 1;
                        }
                        if (CB.Index.CContainsOnlyID())
                        {
                            return -1;
                        }
                        int CF = CA.Index.Columns.Length - CB.Index.Columns.Length;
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

        List<Rank> CSortToHitRank(FieldValue[] fields, List<IndexSchema> indexes)
        {
            List<Rank> ranks = new List<Rank>();
            foreach (IndexSchema index in indexes)
            {
                ranks.Add(CSortToHitRank_one(fields, index));
            }
            return ranks;
        }

        const int HitRank = 33554432;

        Rank CSortToHitRank_one(FieldValue[] fields, IndexSchema index)
        {
            IndexColumn[] columns = index.Columns;
            if (fields.Length <= columns.Length)
            {
                List<string> names = new List<string>();
                foreach (FieldValue field in fields)
                {
                    names.Add(field.Name);
                }
                bool hit = true;
                for (int i = 0; i < columns.Length; i++)
                {
                    if (i >= names.Count)
                    {
                        break;
                    }
                    if (!(names.Contains(columns[i].Name)))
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
                    if (fields[0].Name.Equals(columns[0].Name))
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
                    if (columns[i].Name.Equals(fields[k].Name))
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

            if (fields.Length > 1 && rank.Score > 0 && fields[0].Name.Equals(columns[0].Name))
            {
                rank = new Rank(index, rank.Score + HitRank / 4);//plus lower rank
            }

            return rank;
        }



        List<Rank> CSortIDRank(List<IndexSchema> indexes)
        {
            List<Rank> ranks = new List<Rank>();
            foreach (IndexSchema index in indexes)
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


        List<Rank> CSortToRank(List<string> orderBy, List<IndexSchema> indexes)
        {
            List<Rank> ranks = new List<Rank>();
            foreach (IndexSchema index in indexes)
            {
                ranks.Add(CSortToRank_one(orderBy, index));
            }
            return ranks;
        }

        Rank CSortToRank_one(List<string> orderBy, IndexSchema index)
        {
            IndexColumn[] columns = index.Columns;
            Rank rank = new Rank(null ,0);
            foreach (string name in orderBy)
            {
                for (int i = 0; i < columns.Length; i++)
                {
                    if (columns[i].Name.Equals(name))
                    {
                        rank = new Rank(index,rank.Score + 1);
                    }
                }
            }

            if (orderBy.Count > 1 && rank.Score > 0 && orderBy[0].Equals(columns[0].Name))
            {
                 rank = new Rank(index,rank.Score + 256);
            }

            return rank;
        }
    }
}
