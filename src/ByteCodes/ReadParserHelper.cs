/*
 * Rewrites a statement whose FROM part already names an index and its key fields, so that work the
 * index does is not repeated. Where conjuncts that appear among the index conditions are removed,
 * and ORDER BY clauses are dropped when the index order already yields them. The select list is
 * replaced with all fields, and field references naming index fields become key column nodes. Only
 * statements whose table node is a ValueNode are handled; any other throws.
 */
using System;
using System.Collections.Generic;
using lanlaNix.LocalServer.IO;


namespace lanlaNix.ByteCodes
{
    sealed class ReadParserHelper
    {
        StatementParts m_Exec;
        ExpressionNode m_Node;
        NodeBuilder m_Builder;
        public ReadParserHelper(NodeBuilder builder, ExpressionNode node)
        {
            m_Node = node;
            m_Exec = new StatementParts(node);
            m_Builder = builder;
        }
        public ExpressionNode ReadExec()
        {
            if (m_Exec.TableNode is ValueNode)
            {
                // Reads the index fields, with their conditions and sort direction, from the
                // statement's FROM part.
                FromNode CFake = new FromNode(m_Exec.From);
                List<ExpressionNode> items = new List<ExpressionNode>();
                bool hasIDIndex = HasIdIndex(m_Exec.ClauseList.ChildNodes, CFake.IndexFields);

                foreach (ExpressionNode ARow in m_Exec.ClauseList.ChildNodes)
                {
                    ExpressionNode item = ARow;
                    // Ordering clauses are removed only when HasIdIndex confirms the index already
                    // returns rows in that order. A where clause whose conditions are all covered
                    // by the index comes back null and is dropped too.
                    if (ARow.NodeKind == NodeKind.Ordering && hasIDIndex)
                    {
                        item = null;
                    }
                    else if (ARow.NodeKind == NodeKind.WhereCondition)
                    {
                        item = WhereWithoutIndexConditions(ARow, CFake);
                    }
                    if (item != null)
                    {
                        items.Add(item);
                    }
                }

                ExpressionNode where = m_Exec.ClauseList.WithChildNodes(items.ToArray());
                // The rebuilt statement always selects all fields, whatever the original select
                // list was.
                ExpressionNode query = StatementParts.CreateStatement(m_Builder, m_Exec.TableNode, StatementParts.CreateAllFields(m_Builder), where, m_Exec.From);
                return TouchWhereEqualIndex(m_Builder, query, CFake.IndexFields);
            }
            return ExceptionHelper.Throw<ExpressionNode>();
        }


        /// <summary>
        /// The callback maps a field reference whose name is an index field to a key column node
        /// for that field's position, or -1 when the index has a single field, and returns null for
        /// every other node. For index (A, B), B becomes position 1; for index (A), A becomes -1.
        /// </summary>
        static ExpressionNode TouchWhereEqualIndex(NodeBuilder builder, ExpressionNode node, IndexField[] fields)
        {
            return ExpressionTreeWalker.Replace(node, delegate(ExpressionNode CA)
            {
                if (CA.NodeKind == NodeKind.FieldReference)
                {
                    FieldNode CIndex = new FieldNode(CA);
                    for (int Out = 0; Out < fields.Length; Out++)
                    {
                        if (CIndex.FieldName == fields[Out].Name)
                        {
                            if (fields.Length == 1)
                            {
                                return KeyColumnNode.CreateNode(builder, -1);
                            }
                            return KeyColumnNode.CreateNode(builder, Out);
                        }
                    }
                }
                return null;
            }
            );
        }

        /// <summary>
        /// Collects ORDER BY items in order, returning null if any sorts on something other than a
        /// plain field or if directions are mixed; ORDER BY A ASC, B DESC gives null.
        /// </summary>
        List<OrderByNode> ScanIDInChildren(ExpressionNode[] children)
        {
            bool? Beign = null;
            List<OrderByNode> IDs = new List<OrderByNode>();
            foreach (ExpressionNode sn in children)
            {
                if (sn.NodeKind == NodeKind.Ordering)
                {
                    OrderByNode ID = new OrderByNode(sn);
                    if (ID.SortExpression.NodeKind == NodeKind.FieldReference)
                    {
                        if (Beign != null && ID.IsAscending != Beign.Value)
                        {
                            return null;
                        }
                        Beign = ID.IsAscending;
                        IDs.Add(ID);
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            return IDs;
        }

        /// <summary>
        /// True only for an equality between a field reference and a parameter, in either operand
        /// position. A condition that is just a field node, as the planner builds for unconditioned
        /// key columns, gives false.
        /// </summary>
        bool IsOrAndWhereEqual(ExpressionNode node)
        {
            if (ExpressionKinds.IsOperator(node.NodeKind))
            {
                BinaryNode ex = new BinaryNode(node);
                if (ex.Operator == BinaryOperator.Equal)
                {
                    if (ex.LeftOperand.NodeKind == NodeKind.Parameter || ex.RightOperand.NodeKind == NodeKind.Parameter)
                    {
                        if (ex.LeftOperand.NodeKind == NodeKind.FieldReference || ex.RightOperand.NodeKind == NodeKind.FieldReference)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }


        bool HasIdIndex(ExpressionNode[] children, IndexField[] fields)
        {

            List<OrderByNode> ids = ScanIDInChildren(children);
            if (ids == null || ids.Count < 1)
            {
                return false;
            }

            // Every index field before the first ORDER BY column must hold an equality to a
            // parameter; a field without one before that point fails the check.
            int start = -1;
            FieldNode first = new FieldNode(ids[0].SortExpression);
            for (int i = 0; i < fields.Length; i++)
            {
                IndexField field = fields[i];
                if (field.Name == first.FieldName)
                {
                    start = i;
                    break;
                }
                if (!IsOrAndWhereEqual(field.ConditionNode))
                {
                    return false;
                }
            }
            if (start < 0)
            {
                return false;
            }

            if (ids.Count > (fields.Length - start))
            {
                return false;
            }

            // The ORDER BY columns must then line up with consecutive index fields from start,
            // each with a direction set by the planner that equals the clause's own. For index (A,
            // B, C) with A = @p, ORDER BY B, C passes and ORDER BY C fails.
            for (int i = start; i < start + ids.Count; i++)
            {
                IndexField field = fields[i];
                if (field.SortAscending != null && field.SortAscending == ids[i - start].IsAscending && field.Name == (new FieldNode(ids[i - start].SortExpression).FieldName))
                {
                    continue;
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns null when every conjunct of the where condition is an index condition.
        /// </summary>
        ExpressionNode WhereWithoutIndexConditions(ExpressionNode node, FromNode fake)
        {
            ExpressionNode inner = new WhereNode(node).ConditionNode;
            List<ExpressionNode> needDel = CollectIndexConditions(fake);
            inner = FilterOutConditions(inner, needDel);
            if (inner != null)
            {
                inner = WhereNode.CreateNode(m_Builder, inner);
            }
            return inner;
        }

        ExpressionNode FilterOutConditions(ExpressionNode node, List<ExpressionNode> needDel)
        {
            // Only AndAlso chains are split; any other node, such as an OR, is kept or dropped as
            // a whole. With needDel holding Y, (X AND Y) AND Z becomes X AND Z.
            if (needDel.Contains(node))
            {
                return null;
            }
            if (ExpressionKinds.IsOperator(node.NodeKind))
            {
                BinaryNode ex = new BinaryNode(node);
                if (ex.Operator == BinaryOperator.AndAlso)
                {
                    ExpressionNode left = FilterOutConditions(ex.LeftOperand, needDel);
                    ExpressionNode right = FilterOutConditions(ex.RightOperand, needDel);
                    if (left == null)
                    {
                        return right;
                    }
                    if (right == null)
                    {
                        return left;
                    }
                    return BinaryNode.CreateNode(m_Builder, left, BinaryOperator.AndAlso, right);
                }
            }
            return node;
        }

        List<ExpressionNode> CollectIndexConditions(FromNode fake)
        {
            List<ExpressionNode> result = new List<ExpressionNode>();
            foreach (IndexField field in fake.IndexFields)
            {
                CollectAndOperands(field.ConditionNode, result);
            }
            return result;
        }


        void CollectAndOperands(ExpressionNode node, List<ExpressionNode> result)
        {
            // Every AndAlso node and each of its operands is added, so both a whole conjunction
            // and its parts match in FilterOutConditions.
            result.Add(node);

            if (ExpressionKinds.IsOperator(node.NodeKind))
            {
                BinaryNode ex = new BinaryNode(node);
                if (ex.Operator == BinaryOperator.AndAlso)
                {
                    CollectAndOperands(ex.LeftOperand, result);
                    CollectAndOperands(ex.RightOperand, result);
                }
            }
        }
    }
}
