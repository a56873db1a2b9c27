/*
 * Chooses an index for a single-table query, wraps the query with a FROM node naming that index
 * and its key fields, and passes the result to ReadParserHelper for rewriting. The constructor
 * finds the table in the catalog and tries three tiers in order: indexes matching the analyzed
 * conditions, then indexes covering the where fields, then indexes that supply the ORDER BY
 * sequence. If none applies it falls back to the primary key with no conditions. Each tier scores
 * every index, and SortRank picks the highest score with tie-breaks. GetIdLength, cached per index
 * name, measures how much of the ORDER BY an index's key order covers.
 */
using System;
using System.Collections.Generic;
using lanlaNix.LocalServer.IO;

namespace lanlaNix.ByteCodes
{
    sealed class QueryPlanner
    {
        readonly NodeBuilder m_Builder;
        readonly QueryAnalysis m_Query;
        readonly SchemaCatalog m_Catalog;
        readonly ExpressionNode m_Node;
        ExpressionNode m_IndexNode;
        Dictionary<string, IntKey> m_IDLenCache;
        public QueryPlanner(NodeBuilder builder, ExpressionNode node, SchemaCatalog catalog)
        {
            m_Node = node;
            m_Builder = builder;
            m_Query = new QueryAnalysis(builder, node);
            m_Catalog = catalog;
            m_IndexNode = null;
            m_IDLenCache = null;

            // Runs during construction, so m_IndexNode is already set when Execute is called.
            SetQueryIndex();
        }

        public ExpressionNode Execute()
        {
            ExpressionNode exec = StatementParts.WithFrom(m_Builder, m_Node, m_IndexNode);
            ReadParserHelper parser = new ReadParserHelper(m_Builder, exec);
            return parser.ReadExec();
        }

        void SetQueryIndex()
        {
            TableDescriptor found = null;
            if (m_Query.TableName == null)
            {
                ExceptionHelper.Throw();
            }
            if (!(m_Catalog.TryGetTable(m_Query.TableName, out found)))
            {
                MessageTemplate.NoSuchTable.ThrowError(m_Query.TableName);
            }
            else
            {
                TableDescriptor table = found;

                List<IndexDescriptor> indexes = table.IndexList;

                if (SetQueryIndexByColumns(indexes))
                {
                    return;
                }
                // No tier found a usable index, so the scan goes through the primary key with
                // every key column left as a plain field reference.
                IndexDescriptor newIndex = table.GetPrimaryKey();
                m_IndexNode = MakeQueryIndex(s_NoFields, new Rank(newIndex, 0));
            }
        }

        static IndexField[] s_NoFields = new IndexField[0];

        ExpressionNode MakeQueryIndex(IndexField[] fields, Rank rank)
        {
            IndexDescriptor index = rank.Index;
            IndexField[] indexFields = new IndexField[index.KeyColumns.Length];
            // asc stays null unless the first ORDER BY column is one of the index's key columns;
            // when it is set, it is applied to every key field.
            bool? asc = null;
            if (m_Query.OrderBy.Count > 0)
            {
                for (int i = 0; i < index.KeyColumns.Length; i++)
                {
                    if ((index.KeyColumns[i].Name.Equals(m_Query.OrderBy[0].Name)))
                    {
                        asc = m_Query.OrderBy[0].SortAscending;
                        break;
                    }
                }
            }
            for (int i = 0; i < index.KeyColumns.Length; i++)
            {
                KeyColumnDefinition column = index.KeyColumns[i];
                IndexField field = ArrayHelper.FirstMatch(fields, delegate(IndexField CE)
                {
                    return column.Name.Equals(CE.Name);
                }
                );
                // A key column keeps the condition of a field with the same name; otherwise it
                // gets a bare field reference node.
                if (field != null && field.ConditionNode != null)
                {
                    indexFields[i] = new IndexField(field.Name, field.ConditionNode, asc);
                }
                else
                {
                    indexFields[i] = new IndexField(column.Name, FieldNode.CreateNode(m_Builder, column.Name), asc);
                }
            }
            return FromNode.CreateNode(m_Builder, index.Name, indexFields);
        }

        List<string> ScanColumns(List<string> columns)
        {
            List<string> result = new List<string>();
            foreach (string column in columns)
            {
                ArrayHelper.IsNotExist(result, column);
            }
            return result;
        }


        bool SetQueryIndexByColumns(List<IndexDescriptor> indexes)
        {
            if (m_Query.Conditions != null)
            {
                List<Rank> hitRanks = SortToHitRank(m_Query.Conditions, indexes);
                // preferShort is true when there are no where fields or ScanColumns returns
                // exactly one entry; it makes SortRank favour indexes with fewer key columns.
                bool preferShort = (m_Query.WhereFields == null || (ScanColumns(m_Query.WhereFields).Count == 1));
                Rank best = SortRank(hitRanks, preferShort);
                if (best.Index != null)
                {
                    m_IndexNode = MakeQueryIndex(m_Query.Conditions, best);
                }
            }

            // Each later tier runs only if the earlier ones left m_IndexNode null.
            if (m_IndexNode == null && m_Query.WhereFields != null)
            {
                List<Rank> orderRanks = SortToRank(m_Query.WhereFields, indexes);
                Rank best = SortRank(orderRanks, false);
                if (best.Index != null)
                {
                    m_IndexNode = MakeQueryIndex(s_NoFields, best);
                }
            }

            if (m_IndexNode == null && m_Query.OrderBy.Count > 0)
            {
                List<Rank> idRanks = SortIdRank(indexes);
                Rank best = SortRank(idRanks, true);
                if (best.Index != null)
                {
                    m_IndexNode = MakeQueryIndex(s_NoFields, best);
                }
            }

            return (m_IndexNode != null);
        }

        /// <summary>
        /// A Rank with a null Index means the index gave no usable match; callers check Index
        /// before building a node.
        /// </summary>
        sealed class Rank
        {
            public readonly IndexDescriptor Index;
            public readonly int Score;

            public Rank(IndexDescriptor index, int score)
            {
                Index = index;
                Score = score;
            }
        }

        int GetIdLength(IndexDescriptor index)
        {
            if (m_IDLenCache == null)
            {
                m_IDLenCache = new Dictionary<string, IntKey>();
            }
            IntKey cached;
            if (m_IDLenCache.TryGetValue(index.Name, out cached))
            {
                return cached.Value;
            }
            // len counts how many ORDER BY columns, in order, match consecutive key columns,
            // starting where the first ORDER BY column sits in the index. For keys (A, B, C),
            // ORDER BY B, C gives 2, ORDER BY B, A gives 1, and ORDER BY D gives 0.
            int len = 0;
            List<IndexField> keys = m_Query.OrderBy;
            KeyColumnDefinition[] columns = index.KeyColumns;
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
            // Cached by index name for this planner's lifetime, since SortRank may ask for the
            // same index many times.
            m_IDLenCache.Add(index.Name, IntKey.From(len));
            return len;
        }

        Rank SortRank(List<Rank> ranks, bool preferShort)
        {
            
            if (ranks.Count < 1)
            {
                return new Rank(null, 0);
            }
            // Sorts ascending, so the highest rank ends up last and is returned. On equal positive
            // scores, the index covering more of the ORDER BY wins, then a primary key, then the
            // one with more key columns, or fewer when preferShort is set. For two non-key indexes
            // with equal score and no ORDER BY cover, with 3 and 1 key columns, the 3-column one
            // wins unless preferShort is set.
            ranks.Sort(delegate(Rank CA, Rank CB)
            {
                int CC = CA.Score.CompareTo(CB.Score);
                if (CC == 0 && CA.Score > 0)
                {
                    if (CA.Index.Name == CB.Index.Name)
                    {
                        return 0;
                    }
                    int CD = GetIdLength(CA.Index);
                    int CE = GetIdLength(CB.Index);
                    CC = CD.CompareTo(CE);
                    if (CC == 0)
                    {
                        if (CA.Index.IsPrimaryKey())
                        {
                            return 1;
                        }
                        if (CB.Index.IsPrimaryKey())
                        {
                            return -1;
                        }
                        int CF = CA.Index.KeyColumns.Length - CB.Index.KeyColumns.Length;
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

        List<Rank> SortToHitRank(IndexField[] fields, List<IndexDescriptor> indexes)
        {
            List<Rank> ranks = new List<Rank>();
            foreach (IndexDescriptor index in indexes)
            {
                ranks.Add(HitRankForIndex(fields, index));
            }
            return ranks;
        }

        /// <summary>
        /// Base score for a full hit; a partial match earns a sum of powers of two plus, at most,
        /// HitRank / 4.
        /// </summary>
        const int HitRank = 33554432;

        Rank HitRankForIndex(IndexField[] fields, IndexDescriptor index)
        {
            KeyColumnDefinition[] columns = index.KeyColumns;
            // A full hit needs the index to have at least as many key columns as there are fields,
            // with each of its first fields.Length key columns named by some field, in any order.
            // Fields (B, A) on index (A, B, C) with no ORDER BY cover score HitRank; fields (A, B)
            // score HitRank + 1.
            if (fields.Length <= columns.Length)
            {
                List<string> names = new List<string>();
                foreach (IndexField field in fields)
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
                    int idLen = GetIdLength(index);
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

            // A partial match walks key columns from the first, adding 2^(fields.Length - k) for
            // the field position k that names each one, and stops at the first key column with no
            // field. Fields (A, B, C) on index (B, X) score 4.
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



        List<Rank> SortIdRank(List<IndexDescriptor> indexes)
        {
            List<Rank> ranks = new List<Rank>();
            foreach (IndexDescriptor index in indexes)
            {
                Rank rank = new Rank(null ,0);
                // Only indexes whose key order covers at least the first ORDER BY column get a
                // rank, scored by how many columns they cover.
                int idLen = GetIdLength(index);
                if (idLen > 0)
                {
                    rank =  new Rank(index,idLen);
                }
                ranks.Add(rank);
            }
            return ranks;
        }


        List<Rank> SortToRank(List<string> orderBy, List<IndexDescriptor> indexes)
        {
            List<Rank> ranks = new List<Rank>();
            foreach (IndexDescriptor index in indexes)
            {
                ranks.Add(OrderRankForIndex(orderBy, index));
            }
            return ranks;
        }

        /// <summary>
        /// Receives the where field names at its only call. Each name that equals any key column
        /// adds 1, and 256 more is added when there are several names and the first is the index's
        /// first key column: names (A, B) on index (A, C) score 257.
        /// </summary>
        Rank OrderRankForIndex(List<string> orderBy, IndexDescriptor index)
        {
            KeyColumnDefinition[] columns = index.KeyColumns;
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
