using System.Collections.Generic;

namespace lanlaNix.ByteCodes
{
    abstract class QueryBuilder
    {
        internal static IEnumerable<V> Select<V>(BoxContext box, TypedValue<V> query, bool load, bool readOnly) where V : class, new()
        {
            return QueryRunner.Select<V>(box, query, load, readOnly);
        }
    }

    abstract class QueryRunner
    {
        public static IEnumerable<V> Select<V>(BoxContext box, AndValue query, bool load, bool readOnly) where V : class, new()
        {
            if (query.Kind == ExpressionKind.Select)
            {
                QueryNode node = new QueryNode(new SelectNode(query).Body);
                SelectQuery select = new SelectQuery(box, node.Expression);
                IEnumerable<Row> rows = select.Execute(load);
                if (rows != null)
                {
                    return new RowObjects<V>(select.Table, rows, readOnly);
                }
                return null;
            }
            return ErrorHelper.AssertError<IEnumerable<V>>(null, null);
        }
    }

    sealed class SelectQuery
    {
        private readonly BoxContext box;
        private readonly AndValue expression;
        public BoxTable Table;

        public SelectQuery(BoxContext box, AndValue expression)
        {
            this.box = box;
            this.expression = expression;
        }

        internal static bool Parse(SelectParts parts, out List<OrderByClause> orders, out LimitClause limit, out WhereClause where)
        {
            orders = null;
            limit = null;
            where = null;
            foreach (AndValue clause in parts.Clauses.Children)
            {
                if (clause.Kind == ExpressionKind.OrderBy)
                {
                    if (orders == null)
                    {
                        orders = new List<OrderByClause>();
                    }
                    orders.Add(new OrderByClause(clause));
                }
                else if (clause.Kind == ExpressionKind.Limit)
                {
                    limit = new LimitClause(clause);
                }
                else if (clause.Kind == ExpressionKind.Where)
                {
                    where = new WhereClause(clause);
                    if (ConstantCheck.IsConstant(where.Condition) && !ValueConverter.IsTrue(Evaluator.Evaluate(where.Condition, null)))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        internal IEnumerable<Row> Execute(bool load)
        {
            List<OrderByClause> orders;
            LimitClause limit;
            WhereClause where;
            SelectParts parts = new SelectParts(expression);
            if (!Parse(parts, out orders, out limit, out where))
            {
                return EmptyList<Row>.Value;
            }
            FromClause from = new FromClause(parts.From);
            KeyPart[] keys = from.Keys;
            Table = box.GetTable(from.TableName);
            Tree<Row> index = Table.GetIndex();
            FileRange root = Table.Root;
            bool descending = false;
            if (keys[0].Descending.HasValue)
            {
                descending = keys[0].Descending.Value;
            }
            IEnumerable<Row> rows = IndexScan.New(index, root, descending, keys, Table.GetKeyComparer());
            if (load)
            {
                rows = new LoadingRows(rows, Table);
            }
            if (where != null)
            {
                rows = new FilterRows(rows, Table, where.Condition);
            }
            if (orders != null && orders.Count > 0)
            {
                rows = SortRows.New(rows, Table, orders);
            }
            if (limit != null)
            {
                rows = new LimitRows(rows, limit.Start, limit.Count);
            }
            return rows;
        }
    }

    sealed class ExpressionWalker
    {
        internal static void Visit(AndValue node, Function<AndValue, bool> visitor)
        {
            if (node.Children != null)
            {
                foreach (AndValue child in node.Children)
                {
                    if (visitor(child))
                    {
                        Visit(child, visitor);
                    }
                }
            }
        }

        internal static AndValue Replace(AndValue node, Function<AndValue, AndValue> replacer)
        {
            AndValue replaced = replacer(node);
            if (replaced != null)
            {
                return replaced;
            }
            AndValue[] children = null;
            if (node.Children != null)
            {
                children = new AndValue[node.Children.Length];
                for (int i = 0; i < children.Length; i++)
                {
                    children[i] = Replace(node.Children[i], replacer);
                }
            }
            return node.WithChildren(children);
        }

        internal static string GetTableName(AndValue node)
        {
            AndValue from = FindFirst(node, ExpressionKind.From);
            if (from != null)
            {
                return new FromClause(from).TableName;
            }
            return null;
        }

        internal static AndValue FindFirst(AndValue node, ExpressionKind kind)
        {
            AndValue found = null;
            Visit(node, delegate(AndValue v)
            {
                if (v.Kind == kind)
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
        public static bool IsOperator(ExpressionKind kind)
        {
            return (int)kind > 18 && (int)kind < 27;
        }
    }
}
