/*
 * Runs typed select queries against box tables. QueryRunner accepts only a typed-select node,
 * passes its inner query to SelectQuery, and wraps the resulting index rows in MaterializedRows
 * using the table that Execute looked up. SelectQuery splits the statement into ordering, limit
 * and where clauses, then stacks lazy row stages on top of an index range scan.
 * ExpressionTreeWalker provides pre-order traversal, search and rebuilding of expression trees,
 * and ExpressionKinds classifies node kinds by numeric range.
 */
using System.Collections.Generic;

namespace lanlaNix.ByteCodes
{
    abstract class QueryEntryPoint
    {
        internal static IEnumerable<V> Select<V>(BoxContext box, TypedExpressionNode<V> query, bool load, bool readOnly) where V : class, new()
        {
            return QueryRunner.Select<V>(box, query, load, readOnly);
        }
    }

    abstract class QueryRunner
    {
        public static IEnumerable<V> Select<V>(BoxContext box, ExpressionNode query, bool load, bool readOnly) where V : class, new()
        {
            if (query.NodeKind == NodeKind.TypedSelect)
            {
                QueryRoot node = new QueryRoot(new TypedSelectNode(query).InnerQuery);
                SelectQuery select = new SelectQuery(box, node.InnerNode);
                IEnumerable<IndexRow> rows = select.Execute(load);
                if (rows != null)
                {
                    // Table is assigned only inside Execute, so it must be read after Execute has
                    // run.
                    return new MaterializedRows<V>(select.Table, rows, readOnly);
                }
                return null;
            }
            // Any other node kind goes to ExceptionHelper.Throw instead of running.
            return ExceptionHelper.Throw<IEnumerable<V>>(null, null);
        }
    }

    sealed class SelectQuery
    {
        private readonly BoxContext box;
        private readonly ExpressionNode expression;
        public TransactionIndex Table;

        public SelectQuery(BoxContext box, ExpressionNode expression)
        {
            this.box = box;
            this.expression = expression;
        }

        internal static bool Parse(StatementParts parts, out List<OrderByNode> orders, out LimitNode limit, out WhereNode where)
        {
            orders = null;
            limit = null;
            where = null;
            // Orderings accumulate in clause order, while a later limit or where clause replaces
            // an earlier one.
            foreach (ExpressionNode clause in parts.ClauseList.ChildNodes)
            {
                if (clause.NodeKind == NodeKind.Ordering)
                {
                    if (orders == null)
                    {
                        orders = new List<OrderByNode>();
                    }
                    orders.Add(new OrderByNode(clause));
                }
                else if (clause.NodeKind == NodeKind.RowLimit)
                {
                    limit = new LimitNode(clause);
                }
                else if (clause.NodeKind == NodeKind.WhereCondition)
                {
                    where = new WhereNode(clause);
                    // A where condition that is constant and evaluates to false means no row can
                    // match, so parsing stops here and the remaining clauses are not read.
                    if (QueryAnalysis.IsConstant(where.ConditionNode) && !ValueConversions.AsBoolean(ExpressionEvaluator.Evaluate(where.ConditionNode, null)))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        internal IEnumerable<IndexRow> Execute(bool load)
        {
            List<OrderByNode> orders;
            LimitNode limit;
            WhereNode where;
            StatementParts parts = new StatementParts(expression);
            if (!Parse(parts, out orders, out limit, out where))
            {
                // A constant false filter yields an empty sequence without touching any table.
                return EnumeratorAdapter<IndexRow>.Empty;
            }
            FromNode from = new FromNode(parts.From);
            IndexField[] keys = from.IndexFields;
            Table = box.GetTable(from.SourceIndexName);
            TypedPageManager<IndexRow> index = Table.GetPageManager();
            FileAddress root = Table.RootAddress;
            bool descending = true;
            // The flag comes from the first index field, and true is passed when that field has no
            // sort order; keys must hold at least one field.
            if (keys[0].SortAscending.HasValue)
            {
                descending = keys[0].SortAscending.Value;
            }
            // Each following stage wraps the previous sequence, so rows flow through scan,
            // preload, filter, sort and limit in that order. Sorting after filtering sorts only
            // matching rows, and skip and take count rows in sorted order.
            IEnumerable<IndexRow> rows = IndexRangeScan.Create(index, root, descending, keys, Table.GetMatchComparison());
            if (load)
            {
                rows = new RowPreloader(rows, Table);
            }
            if (where != null)
            {
                rows = new FilterRows(rows, Table, where.ConditionNode);
            }
            if (orders != null && orders.Count > 0)
            {
                rows = SortedRows.Create(rows, Table, orders);
            }
            if (limit != null)
            {
                rows = new SkipTakeEnumerable(rows, limit.Start, limit.MaxCount);
            }
            return rows;
        }
    }

    sealed class ExpressionTreeWalker
    {
        /// <summary>
        /// Visits descendants only, in pre-order; the starting node is never passed to visitor. A
        /// false result skips that child's subtree but not its siblings.
        /// </summary>
        internal static void VisitChildren(ExpressionNode node, UnaryFunction<ExpressionNode, bool> visitor)
        {
            if (node.ChildNodes != null)
            {
                foreach (ExpressionNode child in node.ChildNodes)
                {
                    if (visitor(child))
                    {
                        VisitChildren(child, visitor);
                    }
                }
            }
        }

        internal static ExpressionNode Replace(ExpressionNode node, UnaryFunction<ExpressionNode, ExpressionNode> replacer)
        {
            // A non-null result replaces the whole subtree and its children are not visited. Null
            // keeps the node and rebuilds it from recursively replaced children, passing null for
            // nodes that have none.
            ExpressionNode replaced = replacer(node);
            if (replaced != null)
            {
                return replaced;
            }
            ExpressionNode[] children = null;
            if (node.ChildNodes != null)
            {
                children = new ExpressionNode[node.ChildNodes.Length];
                for (int i = 0; i < children.Length; i++)
                {
                    children[i] = Replace(node.ChildNodes[i], replacer);
                }
            }
            return node.WithChildNodes(children);
        }

        internal static string FindTableName(ExpressionNode node)
        {
            ExpressionNode from = FindFirst(node, NodeKind.FromTable);
            if (from != null)
            {
                return new FromNode(from).SourceIndexName;
            }
            return null;
        }

        internal static ExpressionNode FindFirst(ExpressionNode node, NodeKind kind)
        {
            ExpressionNode found = null;
            // A match prunes only its own subtree and siblings are still visited, but found is
            // never overwritten. The first match in pre-order is kept, and the starting node
            // itself is never checked.
            VisitChildren(node, delegate(ExpressionNode v)
            {
                if (found == null && v.NodeKind == kind)
                {
                    found = v;
                    return false;
                }
                return true;
            });
            return found;
        }
    }

    sealed class ExpressionKinds
    {
        public static bool IsOperator(NodeKind kind)
        {
            // True only for numeric kind values 19 through 26.
            return (int)kind > 18 && (int)kind < 27;
        }
    }
}
