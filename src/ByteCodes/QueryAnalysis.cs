/*
 * Reads a parsed query tree once, in the constructor, and exposes its parts as public fields.
 * These are the table name, the leading field orderings, the where condition split into per-field
 * IndexField entries, and the names of the fields the where clause mentions. Analyze walks the
 * top-level clauses. ExtractConditions and SplitConditions break the where condition at && nodes,
 * using FindField and SingleField to decide whether a subexpression concerns exactly one field.
 * IsConstant, also called by KeyRangeAnalyzer, decides whether an expression depends on no field.
 */
namespace lanlaNix.ByteCodes
{
    using System.Collections.Generic;

    internal sealed class QueryAnalysis
    {
        private readonly ExpressionNode query;
        private readonly NodeBuilder factory;

        /// <summary>
        /// Conditions stays null when there is no where clause, when its condition is constant, or
        /// when it cannot be split into single-field parts. WhereFields stays null when the where
        /// clause names no field.
        /// </summary>
        public string TableName;
        public List<IndexField> OrderBy;
        public IndexField[] Conditions;
        public List<string> WhereFields;

        public QueryAnalysis(NodeBuilder builder, ExpressionNode code)
        {
            factory = builder;
            query = code;
            TableName = null;
            OrderBy = new List<IndexField>();
            Conditions = null;
            WhereFields = null;
            Analyze();
        }

        /// <summary>
        /// Visitor callback that records the name of every field reference it is shown. Names must
        /// be assigned before visiting. Collect always returns true.
        /// </summary>
        private sealed class FieldCollector
        {
            public List<string> Names;
            public FieldCollector()
            {
            }

            internal bool Collect(ExpressionNode node)
            {
                if (node.NodeKind == NodeKind.FieldReference)
                {
                    FieldNode ps = new FieldNode(node);
                    Names.Add(ps.FieldName);
                }
                return true;
            }
        }

        private void Analyze()
        {
            StatementParts queryCode = new StatementParts(query);
            ValueNode tbs = queryCode.TableNode as ValueNode;
            // The table node is cast to a value node, and its constant is read as the table name.
            TableName = (string)tbs.ConstantValue;
            ExpressionNode whProc = queryCode.ClauseList;
            // param turns true at the first ordering whose sort key is not a plain field; no later
            // ordering is recorded, so OrderBy holds only the unbroken leading run. order marks
            // that a where clause was seen; a second one goes to ExceptionHelper.Throw.
            bool param = false;
            bool order = false;
            foreach (ExpressionNode aw in whProc.ChildNodes)
            {
                if (!param && aw.NodeKind == NodeKind.Ordering)
                {
                    OrderByNode ab = new OrderByNode(aw);
                    ExpressionNode cc = ab.SortExpression;
                    if (cc.NodeKind == NodeKind.FieldReference)
                    {
                        FieldNode ef = new FieldNode(cc);
                        OrderBy.Add(new IndexField(ef.FieldName, cc, ab.IsAscending));
                    }
                    else
                    {
                        param = true;
                    }
                }

                if (aw.NodeKind == NodeKind.WhereCondition)
                {
                    if (!order)
                    {
                        var hj = new FieldCollector();
                        order = true;
                        Conditions = ExtractConditions(aw);
                        hj.Names = new List<string>();

                        ExpressionTreeWalker.VisitChildren(aw, hj.Collect);

                        WhereFields = hj.Names.Count > 0 ? hj.Names : null;
                    }
                    else
                    {
                        ExceptionHelper.Throw();
                    }
                }
            }
        }

        /// <summary>
        /// A where condition made only of constants and parameters says nothing about fields, so it
        /// yields no conditions.
        /// </summary>
        private IndexField[] ExtractConditions(ExpressionNode where)
        {
            WhereNode yk = new WhereNode(where);
            if (IsConstant(yk.ConditionNode))
            {
                return null;
            }
            return SplitConditions(yk.ConditionNode);
        }

        /// <summary>
        /// Returns one entry per field. An expression tied to a single field is kept whole. An
        /// &amp;&amp; of parts is split recursively, and entries for the same field are joined back
        /// with &amp;&amp;. Any other mixed expression, such as an || across two fields, gives
        /// null. Example: (a &gt; 1 &amp;&amp; b == 2) &amp;&amp; a &lt; 5 splits into [a &gt; 1, b
        /// == 2] and [a &lt; 5], then merges into [a &gt; 1 &amp;&amp; a &lt; 5, b == 2].
        /// </summary>
        private IndexField[] SplitConditions(ExpressionNode condition)
        {
            string field = FindField(condition);
            if (field != null)
            {
                return new IndexField[] { new IndexField(field, condition) };
            }

            if (ExpressionKinds.IsOperator(condition.NodeKind))
            {
                BinaryNode hu = new BinaryNode(condition);
                if (hu.Operator == BinaryOperator.AndAlso)
                {
                    IndexField[] rt1 = SplitConditions(hu.LeftOperand);
                    IndexField[] rt2 = SplitConditions(hu.RightOperand);

                    // A side that cannot be split is left out, and the other side's entries stand
                    // alone.
                    if (rt1 == null)
                    {
                        return rt2;
                    }

                    if (rt2 == null)
                    {
                        return rt1;
                    }

                    // Right-side entries merged into a left entry are removed from zz after that
                    // entry's scan; the remaining ones are appended after the left entries.
                    List<IndexField> zz = new List<IndexField>(rt2);
                    for (int i = 0; i < rt1.Length; i++)
                    {
                        List<IntKey> deIndex = new List<IntKey>();
                        IndexField current = rt1[i];

                        for (int j = 0; j < zz.Count; j++)
                        {
                            IndexField other = zz[j];
                            if (current.Name == other.Name)
                            {
                                current = new IndexField(current.Name, BinaryNode.CreateNode(factory, current.ConditionNode, BinaryOperator.AndAlso, other.ConditionNode));
                                deIndex.Add(IntKey.From(j));
                            }
                        }
                        rt1[i] = current;
                        foreach (IntKey j in deIndex)
                        {
                            zz.RemoveAt(j.Value);
                        }
                    }
                    return ArrayHelper.ConcatArrays<IndexField>(rt1, zz.ToArray());
                }
            }
            return null;
        }

        /// <summary>
        /// Names the one field an expression depends on, or returns null. Constant operands are
        /// skipped. An &amp;&amp; or || qualifies only when both sides name the same field, so a
        /// &gt; 1 || a &lt; 0 gives a, while a &gt; 1 || b &lt; 0 gives null.
        /// </summary>
        private string FindField(ExpressionNode code)
        {
            string field = SingleField(code);
            if (field != null)
            {
                return field;
            }

            if (ExpressionKinds.IsOperator(code.NodeKind))
            {
                BinaryNode hu = new BinaryNode(code);

                if (IsConstant(hu.RightOperand))
                {
                    return FindField(hu.LeftOperand);
                }
                else if (IsConstant(hu.LeftOperand))
                {
                    return FindField(hu.RightOperand);
                }
                else if (hu.Operator == BinaryOperator.AndAlso ||
                  hu.Operator == BinaryOperator.OrElse)
                {
                    string left = FindField(hu.LeftOperand);
                    string right = FindField(hu.RightOperand);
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

        /// <summary>
        /// Accepts a field alone or a field compared directly with a constant; NotEqual nodes and
        /// constants give null.
        /// </summary>
        private string SingleField(ExpressionNode code)
        {
            if (code.NodeKind == NodeKind.FieldReference) // field
            {
                FieldNode ef = new FieldNode(code);
                return ef.FieldName;
            }
            else if (code.NodeKind == NodeKind.NotEqual) // param
            {
                return null;
            }
            else if (IsConstant(code))
            {
                return null;
            }
            else if (ExpressionKinds.IsOperator(code.NodeKind))
            {
                BinaryNode hu = new BinaryNode(code);
                if (hu.LeftOperand.NodeKind == NodeKind.FieldReference && IsConstant(hu.RightOperand))
                {
                    return SingleField(hu.LeftOperand);
                }
                else if (hu.RightOperand.NodeKind == NodeKind.FieldReference && IsConstant(hu.LeftOperand))
                {
                    return SingleField(hu.RightOperand);
                }
            }
            return null;
        }

        /// <summary>
        /// True for parameters, constant values, and operator nodes whose operands are both
        /// constant in turn. Any other node kind, such as a field reference, gives false.
        /// </summary>
        internal static bool IsConstant(ExpressionNode code)
        {
            if (code.NodeKind == NodeKind.Parameter || code.NodeKind == NodeKind.ConstantValue)
            {
                return true;
            }

            if (ExpressionKinds.IsOperator(code.NodeKind))
            {
                BinaryNode hu = new BinaryNode(code);
                return (IsConstant(hu.LeftOperand) && IsConstant(hu.RightOperand));
            }

            return false;
        }
    }
}
