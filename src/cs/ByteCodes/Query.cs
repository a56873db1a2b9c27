using System.Collections.Generic;

namespace lanlaNix.ByteCodes
{
    abstract class C190
    {
        internal static IEnumerable<V> m360<V>(C29 box, C204<V> query, bool load, bool readOnly) where V : class, new()
        {
            return QueryRunner.Select<V>(box, query, load, readOnly);
        }
    }

    abstract class QueryRunner
    {
        public static IEnumerable<V> Select<V>(C29 box, C203 query, bool load, bool readOnly) where V : class, new()
        {
            if (query.p22 == E195.f458)
            {
                C206 node = new C206(new C210(query).f530);
                SelectQuery select = new SelectQuery(box, node.f518);
                IEnumerable<C138> rows = select.Execute(load);
                if (rows != null)
                {
                    return new C236<V>(select.Table, rows, readOnly);
                }
                return null;
            }
            return C281.m514<IEnumerable<V>>(null, null);
        }
    }

    sealed class SelectQuery
    {
        private readonly C29 box;
        private readonly C203 expression;
        public C198 Table;

        public SelectQuery(C29 box, C203 expression)
        {
            this.box = box;
            this.expression = expression;
        }

        internal static bool Parse(C209 parts, out List<C216> orders, out C217 limit, out C215 where)
        {
            orders = null;
            limit = null;
            where = null;
            foreach (C203 clause in parts.f527.p23)
            {
                if (clause.p22 == E195.f469)
                {
                    if (orders == null)
                    {
                        orders = new List<C216>();
                    }
                    orders.Add(new C216(clause));
                }
                else if (clause.p22 == E195.f470)
                {
                    limit = new C217(clause);
                }
                else if (clause.p22 == E195.f468)
                {
                    where = new C215(clause);
                    if (C244.IsConstant(where.f540) && !C169.m299(C222.m410(where.f540, null)))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        internal IEnumerable<C138> Execute(bool load)
        {
            List<C216> orders;
            C217 limit;
            C215 where;
            C209 parts = new C209(expression);
            if (!Parse(parts, out orders, out limit, out where))
            {
                return C167<C138>.f411;
            }
            C208 from = new C208(parts.f528);
            C207[] keys = from.f524;
            Table = box.m97(from.f523);
            C136<C138> index = Table.m374();
            C72 root = Table.p21;
            bool descending = true;
            if (keys[0].f521.HasValue)
            {
                descending = keys[0].f521.Value;
            }
            IEnumerable<C138> rows = C223.m55(index, root, descending, keys, Table.m368());
            if (load)
            {
                rows = new C233(rows, Table);
            }
            if (where != null)
            {
                rows = new C230(rows, Table, where.f540);
            }
            if (orders != null && orders.Count > 0)
            {
                rows = C227.m55(rows, Table, orders);
            }
            if (limit != null)
            {
                rows = new C231(rows, limit.f543, limit.f544);
            }
            return rows;
        }
    }

    sealed class C193
    {
        internal static void m362(C203 node, D4<C203, bool> visitor)
        {
            if (node.p23 != null)
            {
                foreach (C203 child in node.p23)
                {
                    if (visitor(child))
                    {
                        m362(child, visitor);
                    }
                }
            }
        }

        internal static C203 m363(C203 node, D4<C203, C203> replacer)
        {
            C203 replaced = replacer(node);
            if (replaced != null)
            {
                return replaced;
            }
            C203[] children = null;
            if (node.p23 != null)
            {
                children = new C203[node.p23.Length];
                for (int i = 0; i < children.Length; i++)
                {
                    children[i] = m363(node.p23[i], replacer);
                }
            }
            return node.m387(children);
        }

        internal static string m364(C203 node)
        {
            C203 from = FindFirst(node, E195.f465);
            if (from != null)
            {
                return new C208(from).f523;
            }
            return null;
        }

        internal static C203 FindFirst(C203 node, E195 kind)
        {
            C203 found = null;
            m362(node, delegate(C203 v)
            {
                if (found == null && v.p22 == kind)
                {
                    found = v;
                    return false;
                }
                return true;
            });
            return found;
        }
    }

    sealed class C196
    {
        public static bool m367(E195 kind)
        {
            return (int)kind > 18 && (int)kind < 27;
        }
    }
}
