/*
 * Builds and reads query trees made of ExpressionNode values, where a kind tag plus an ordered
 * child array encodes statements, clauses, operators, fields and constants. Each wrapper class
 * checks a node's kind in its constructor and reads typed values from fixed child positions, and
 * its static CreateNode methods build the matching layout through a NodeBuilder.
 * ExpressionEvaluator walks a tree against one IndexRow held in a RowContext, and uses
 * ObjectComparer for comparisons and logical operators. IndexRangeScan, SortedRows, RowFilter and
 * FilterRows turn B-tree scans into row sequences that are filtered and sorted by evaluating these
 * trees per row. SortedRows and FilterRows each reuse one RowContext and overwrite its CurrentRow
 * for every row they examine.
 */
using lanlaNix.LocalServer;
using lanlaNix.LocalServer.Helper;
using System;
using System.Collections.Generic;
using System.Linq;
using linq = System.Linq;

namespace lanlaNix.ByteCodes
{
    /// <summary>
    /// Stateless factory through which the wrapper classes below create their nodes; because it
    /// keeps no state, the single NodeBuilders.Shared instance can serve every caller.
    /// </summary>
    sealed class NodeBuilder
    {
        public ValueNode CreateValue(object value)
        {
            return new ValueNode(value);
        }

        public ExpressionNode CreateNode(NodeKind kind, params ExpressionNode[] children)
        {
            return new ExpressionNode(kind, children);
        }

        /// <summary>
        /// T changes only the runtime type of the node, not its kind or children;
        /// TypedExpressionNode.WithChildNodes keeps that type when children are replaced.
        /// </summary>
        public TypedExpressionNode<T> CreateNode<T>(NodeKind kind, params ExpressionNode[] children) where T : class
        {
            return new TypedExpressionNode<T>(kind, children);
        }
    }
    sealed class NodeBuilders
    {
        internal static readonly NodeBuilder Shared = new NodeBuilder();
    }
    /// <summary>
    /// A node is a kind plus ordered children, and the children's meaning depends on position as
    /// fixed by the wrapper classes in this file. The child array is stored as passed, not copied.
    /// </summary>
    class ExpressionNode
    {
        NodeKind nodeKind;
        ExpressionNode[] childNodes;
        public ExpressionNode(NodeKind kind, params ExpressionNode[] children)
        {
            nodeKind = kind;
            childNodes = children;
        }
        public NodeKind NodeKind
        {
            get { return nodeKind; }
        }
        public ExpressionNode[] ChildNodes
        {
            get { return childNodes; }
        }
        /// <summary>
        /// Builds a node of the same kind over new children. Subclasses override this so a node
        /// rebuilt this way keeps its runtime type.
        /// </summary>
        public virtual ExpressionNode WithChildNodes(ExpressionNode[] children)
        {
            return new ExpressionNode(NodeKind, children);
        }
    }

    sealed class TypedExpressionNode<T> : ExpressionNode where T : class
    {
        public TypedExpressionNode(NodeKind kind, params ExpressionNode[] children) : base(kind, children) { }
        public override ExpressionNode WithChildNodes(ExpressionNode[] children)
        {
            return new TypedExpressionNode<T>(NodeKind, children);
        }
    }
    /// <summary>
    /// Leaf node holding one constant; the base constructor gets no children, so ChildNodes is an
    /// empty array.
    /// </summary>
    sealed class ValueNode : ExpressionNode
    {
        object constantValue;

        public ValueNode(object value) : base(NodeKind.ConstantValue) //Value
        {
            constantValue = value;
        }

        public object ConstantValue
        {
            get { return constantValue; }
        }
        /// <summary>
        /// Returns the same stored constant as ConstantValue; ExpressionEvaluator and LimitNode
        /// read this property.
        /// </summary>
        public object RuntimeValue
        {
            get
            {
                return constantValue;
            }
        }
        /// <summary>
        /// A constant has no children, so the argument is ignored and a new node with the same
        /// value is returned.
        /// </summary>
        public override ExpressionNode WithChildNodes(ExpressionNode[] children)
        {
            return new ValueNode(ConstantValue);
        }

        /// <summary>
        /// Returns the node only when it is a ValueNode whose constant is a string, otherwise null;
        /// a null constant fails the string test. CreateStatement uses this to require a table
        /// name.
        /// </summary>
        public static ValueNode AsStringValue(ExpressionNode node)
        {
            if (node is ValueNode && ((ValueNode)node).ConstantValue is string)
            {
                return (ValueNode)node;
            }
            return null;
        }
        /// <summary>
        /// Returns the node only when its constant implements IFunction;
        /// FunctionCallNode.CreateNode uses this to accept a call target.
        /// </summary>
        public static ValueNode AsFunction(ExpressionNode node)
        {
            if (node is ValueNode && ((ValueNode)node).ConstantValue is IFunction)
            {
                return (ValueNode)node;
            }
            return null;
        }
    }
    /// <summary>
    /// Wraps a QueryExpression node, whose first child is the planned query body.
    /// </summary>
    sealed class QueryRoot
    {
        /// <summary>
        /// Field name that ExpressionEvaluator treats as the whole record instead of one named
        /// field.
        /// </summary>
        public static readonly string Wildcard = "*";
        public readonly ExpressionNode InnerNode;
        public QueryRoot(ExpressionNode node)
        {
            if (node.NodeKind != NodeKind.QueryExpression)
            {
                MessageTemplate.UnexpectedNodeKind.ThrowError(new object[] { NodeKind.QueryExpression, node.NodeKind });
            }
            // Requires the QueryExpression node to have at least one child.
            InnerNode = node.ChildNodes[0];
        }

        /// <summary>
        /// Runs QueryPlanner over the node with the catalog, then wraps the result in a
        /// QueryExpression node, which is the layout QueryRoot and TypedSelectNode.CreateNode
        /// expect.
        /// </summary>
        public static ExpressionNode BuildQuery(NodeBuilder builder, ExpressionNode node, SchemaCatalog catalog)
        {
            var w = new QueryPlanner(builder, node, catalog);
            ExpressionNode func = w.Execute();
            return builder.CreateNode(NodeKind.QueryExpression, func);
        }
    }
    /// <summary>
    /// Child layout of an IndexField node: [0] ValueNode with the field name, [1] condition node,
    /// [2] ValueNode holding a nullable bool for sort direction.
    /// </summary>
    sealed class IndexField
    {
        public readonly string Name;
        public readonly ExpressionNode ConditionNode;
        public readonly System.Nullable<bool> SortAscending;
        public IndexField(string name, ExpressionNode condition, System.Nullable<bool> ascending)
        {
            Name = name;
            ConditionNode = condition;
            SortAscending = ascending;
        }

        /// <summary>
        /// No sort direction given, so SortAscending is null.
        /// </summary>
        public IndexField(string name, ExpressionNode condition) : this(name, condition, default(System.Nullable<bool>)) { }

        public IndexField(ExpressionNode node)
        {
            if (node.NodeKind != NodeKind.IndexField)
            {
                MessageTemplate.UnexpectedNodeKind.ThrowError(new object[] { NodeKind.IndexField, node.NodeKind });
            }
            Name = (string)((ValueNode)node.ChildNodes[0]).ConstantValue;
            ConditionNode = node.ChildNodes[1];
            // Unboxing to bool? gives null when the stored constant is null and the flag value
            // when it holds a boxed bool, so both forms written by CreateNode read back.
            SortAscending = (System.Nullable<bool>)((ValueNode)node.ChildNodes[2]).ConstantValue;
        }

        /// <summary>
        /// Produces the same three-child layout that the IndexField(ExpressionNode) constructor
        /// reads, so a field can be converted to a node and back.
        /// </summary>
        public ExpressionNode ToNode(NodeBuilder builder)
        {
            return CreateNode(builder, Name, ConditionNode, SortAscending);
        }

        public static ExpressionNode CreateNode(NodeBuilder builder, string name, ExpressionNode condition)
        {
            return CreateNode(builder, name, condition, default(System.Nullable<bool>));
        }

        public static ExpressionNode CreateNode(NodeBuilder builder, string name, ExpressionNode condition, System.Nullable<bool> ascending)
        {
            return builder.CreateNode(NodeKind.IndexField, builder.CreateValue(name), condition, builder.CreateValue(ascending));
        }
    }
    /// <summary>
    /// A FromTable node has the source index name at child 0 and one IndexField node per later
    /// child.
    /// </summary>
    sealed class FromNode
    {
        public readonly string SourceIndexName;
        public readonly IndexField[] IndexFields;
        public FromNode(ExpressionNode p1)
        {
            if (p1.NodeKind != NodeKind.FromTable)
            {
                MessageTemplate.UnexpectedNodeKind.ThrowError(new object[] { NodeKind.FromTable, p1.NodeKind });
            }
            // SourceIndexName is null when child 0 is not a ValueNode.
            SourceIndexName = (p1.ChildNodes[0] is ValueNode) ? (string)((ValueNode)p1.ChildNodes[0]).ConstantValue : null;
            // With only the name child, IndexFields is null rather than an empty array; the
            // default From built by CreateDefault has one child, so it yields null here.
            if (p1.ChildNodes.Length > 1)
            {
                IndexFields = new IndexField[p1.ChildNodes.Length - 1];
                for (int i = 0; i < IndexFields.Length; i++)
                {
                    IndexFields[i] = new IndexField(p1.ChildNodes[i + 1]);
                }
            }
            else
            {
                IndexFields = null;
            }
        }

        /// <summary>
        /// At least one field is required: a null or empty array leaves selectors null and
        /// ExceptionHelper.Throw is reached. The index name is then put in front, so two fields
        /// give a node with three children, as the constructor expects.
        /// </summary>
        public static ExpressionNode CreateNode(NodeBuilder builder, string indexName, params IndexField[] fields)
        {
            ExpressionNode[] selectors = null;
            if (fields != null && fields.Length != 0)
            {
                selectors = new ExpressionNode[fields.Length];
                for (int i = 0; i < selectors.Length; i++)
                {
                    selectors[i] = fields[i].ToNode(builder);
                }
            }
            if (selectors == null)
            {
                return ExceptionHelper.Throw<ExpressionNode>((string)null, (System.Exception)null);
            }
            return builder.CreateNode(NodeKind.FromTable, ArrayHelper.InsertFirst(selectors, builder.CreateValue(indexName)));
        }

        /// <summary>
        /// Default From node: a single child holding the fixed DefaultFromId constant and no index
        /// fields.
        /// </summary>
        public static ExpressionNode CreateDefault(NodeBuilder builder)
        {
            return builder.CreateNode(NodeKind.FromTable, builder.CreateValue(DefaultFromId));
        }
        /// <summary>
        /// Fixed marker stored as an object, so the same boxed value goes into every default From
        /// node.
        /// </summary>
        static readonly object DefaultFromId = new Guid("{3C4F9636-1CD5-4D89-9FC7-583691E92F34}");
    }
    /// <summary>
    /// Statement node children, in order: [0] table name, [1] projection, [2] clause list, [3] From
    /// node.
    /// </summary>
    sealed class StatementParts
    {
        public readonly ExpressionNode TableNode;
        public readonly ExpressionNode Projection;
        public readonly ExpressionNode ClauseList;
        public readonly ExpressionNode From;
        public StatementParts(ExpressionNode node)
        {
            if (node.NodeKind != NodeKind.Statement)
            {
                MessageTemplate.UnexpectedNodeKind.ThrowError(new object[] { NodeKind.Statement, node.NodeKind });
            }
            TableNode = node.ChildNodes[0];
            Projection = node.ChildNodes[1];
            ClauseList = node.ChildNodes[2];
            From = node.ChildNodes[3];
        }

        /// <summary>
        /// New statement over the table with a childless Projection node, an empty ClauseList and,
        /// since no From is passed, the default From node.
        /// </summary>
        static ExpressionNode CreateDefault(NodeBuilder builder, ExpressionNode table)
        {
            ExpressionNode func = CreateAllFields(builder);
            ExpressionNode relation = builder.CreateNode(NodeKind.ClauseList);
            return CreateStatement(builder, table, func, relation);
        }

        /// <summary>
        /// A table name that contains a space is rejected with a QuerySyntax error before any node
        /// is built.
        /// </summary>
        public static ExpressionNode CreateForTable(NodeBuilder builder, string tableName)
        {
            if (tableName.Contains(" "))
            {
                return MessageTemplate.QuerySyntax.ThrowError<ExpressionNode>(new object[] { tableName });
            }
            ValueNode name = builder.CreateValue(tableName);
            return CreateDefault(builder, name);
        }

        /// <summary>
        /// Keeps the table, projection and clauses of the given statement and puts the given From
        /// in their place; the result still passes through the kind checks in CreateStatement.
        /// </summary>
        public static ExpressionNode WithFrom(NodeBuilder builder, ExpressionNode statement, ExpressionNode fromClause)
        {
            StatementParts left = new StatementParts(statement);
            return CreateStatement(builder, left.TableNode, left.Projection, left.ClauseList, fromClause);
        }

        /// <summary>
        /// Builds a Projection node with no children; CreateDefault uses it as the projection of a
        /// new statement.
        /// </summary>
        public static ExpressionNode CreateAllFields(NodeBuilder builder)
        {
            return builder.CreateNode(NodeKind.Projection);
        }


        /// <summary>
        /// Without a From clause the default From node is used. The table must be a string
        /// ValueNode and the other three parts must have the expected kinds; any mismatch reaches
        /// ExceptionHelper.Throw.
        /// </summary>
        public static ExpressionNode CreateStatement(NodeBuilder builder, ExpressionNode table, ExpressionNode projection, ExpressionNode clauses, ExpressionNode fromClause = null)
        {
            if (fromClause == null)
            {
                fromClause = FromNode.CreateDefault(builder);
            }
            if (ValueNode.AsStringValue(table) != null && projection.NodeKind == NodeKind.Projection && clauses.NodeKind == NodeKind.ClauseList && fromClause.NodeKind == NodeKind.FromTable)
            {
                return builder.CreateNode(NodeKind.Statement, table, projection, clauses, fromClause);
            }
            return ExceptionHelper.Throw<ExpressionNode>((string)null, (System.Exception)null);
        }

        /// <summary>
        /// Only Ordering, WhereCondition and RowLimit clauses can be added, and a Parameter clause
        /// is rejected on its own check. The clause goes to the end of a new ClauseList, so clauses
        /// keep call order: adding a where clause and then a limit gives [WhereCondition,
        /// RowLimit].
        /// </summary>
        public static ExpressionNode AddClause(NodeBuilder builder, ExpressionNode statement, ExpressionNode clause)
        {
            if (statement.NodeKind != NodeKind.Statement)
            {
                MessageTemplate.UnexpectedNodeKind.ThrowError(new object[] { NodeKind.Statement, statement.NodeKind });
            }
            if (clause.NodeKind == NodeKind.Parameter)
            {
                return ExceptionHelper.Throw<ExpressionNode>((string)null, (System.Exception)null);
            }
            if (clause.NodeKind != NodeKind.Ordering && clause.NodeKind != NodeKind.WhereCondition && clause.NodeKind != NodeKind.RowLimit)
            {
                return ExceptionHelper.Throw<ExpressionNode>((string)null, (System.Exception)null);
            }
            ExpressionNode name = statement.ChildNodes[0];
            ExpressionNode name2 = statement.ChildNodes[1];
            ExpressionNode link = statement.ChildNodes[2];
            link = builder.CreateNode(NodeKind.ClauseList, ArrayHelper.ConcatArrays<ExpressionNode>(link.ChildNodes, new ExpressionNode[] { clause }));
            // The existing From child (index 3) is not passed on, so the rebuilt statement gets
            // the default From node.
            return CreateStatement(builder, name, name2, link);
        }

        /// <summary>
        /// Appends every clause of the given kind, in clause-list order, to the caller's list
        /// without clearing it first.
        /// </summary>
        public void CollectClauses(NodeKind kind, List<ExpressionNode> clauses)
        {
            ExpressionNode[] a = ClauseList.ChildNodes;
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i].NodeKind == kind)
                {
                    clauses.Add(a[i]);
                }
            }
        }
    }
    /// <summary>
    /// TypedSelect node children: [0] ValueNode with the type name, [1] the QueryExpression.
    /// </summary>
    sealed class TypedSelectNode
    {
        public readonly string TypeName;
        public readonly ExpressionNode InnerQuery;

        public static TypedExpressionNode<T> CreateNode<T>(NodeBuilder builder, ExpressionNode query) where T : class
        {
            if (query.NodeKind != NodeKind.QueryExpression)
            {
                MessageTemplate.UnexpectedNodeKind.ThrowError(new object[] { NodeKind.QueryExpression, query.NodeKind });
            }
            // Type.Name is the simple name without namespace; a generic type gives its arity form
            // such as "List`1".
            string sql = typeof(T).Name;
            ValueNode name = builder.CreateValue(sql);
            return builder.CreateNode<T>(NodeKind.TypedSelect, name, query);
        }
        public TypedSelectNode(ExpressionNode node)
        {
            if (node.NodeKind != NodeKind.TypedSelect)
            {
                MessageTemplate.UnexpectedNodeKind.ThrowError(new object[] { NodeKind.TypedSelect, node.NodeKind });
            }
            InnerQuery = node.ChildNodes[1];
            TypeName = (string)((ValueNode)node.ChildNodes[0]).ConstantValue;
        }
    }
    sealed class FunctionCallNode
    {
        public readonly IFunction HostFunction;
        public readonly ExpressionNode[] Arguments;
        public FunctionCallNode(ExpressionNode p1)
        {
            if (p1.NodeKind != NodeKind.FunctionCall)
            {
                MessageTemplate.UnexpectedNodeKind.ThrowError(new object[] { NodeKind.FunctionCall, p1.NodeKind });
            }
            // The first child must already be a ValueNode holding an IFunction. CreateNode also
            // accepts a Parameter node as the target, so such a call must go through
            // ParameterNode.BindArguments before this constructor runs.
            HostFunction = (IFunction)((ValueNode)p1.ChildNodes[0]).ConstantValue;
            // Arguments are every child after the function: a call node with three children yields
            // two arguments, copied from index 1.
            Arguments = new ExpressionNode[p1.ChildNodes.Length - 1];
            Array.Copy(p1.ChildNodes, 1, Arguments, 0, Arguments.Length);
        }

        /// <summary>
        /// The target must be a ValueNode holding an IFunction or a Parameter node; anything else
        /// reaches ExceptionHelper.Throw.
        /// </summary>
        public static ExpressionNode CreateNode(NodeBuilder builder, ExpressionNode function, params ExpressionNode[] arguments)
        {
            ExpressionNode left = function;
            if (ValueNode.AsFunction(left) != null || left.NodeKind == NodeKind.Parameter)//hosting function
            {
                return builder.CreateNode(NodeKind.FunctionCall, ArrayHelper.ConcatArrays<ExpressionNode>(new[] { left }, arguments));
            }
            return ExceptionHelper.Throw<ExpressionNode>((string)null, (System.Exception)null);
        }

        static string[] emptyNames = new string[0];
    }
    /// <summary>
    /// Operator node kinds and BinaryOperator share numeric values, so the code casts between the
    /// two enums; children are [0] left and [1] right.
    /// </summary>
    sealed class BinaryNode
    {
        public readonly ExpressionNode LeftOperand;
        public readonly ExpressionNode RightOperand;
        public readonly BinaryOperator Operator;

        public BinaryNode(ExpressionNode node)
        {
            if (ExpressionKinds.IsOperator(node.NodeKind))
            {
                LeftOperand = node.ChildNodes[0];
                RightOperand = node.ChildNodes[1];
                Operator = (BinaryOperator)node.NodeKind;
                return;
            }
            // A kind that is not an operator leaves the fields empty and NoOperator before the
            // UnexpectedNodeKind error is raised.
            LeftOperand = RightOperand = null;
            Operator = BinaryOperator.NoOperator;
            MessageTemplate.UnexpectedNodeKind.ThrowError(new object[] { "ET.*", node.NodeKind });
        }


        /// <summary>
        /// Builds a node of the template's operator kind over new operands; a non-operator template
        /// reaches ExceptionHelper.Throw.
        /// </summary>
        public static ExpressionNode CreateLike(NodeBuilder builder, ExpressionNode template, ExpressionNode left, ExpressionNode right)
        {
            if (ExpressionKinds.IsOperator(template.NodeKind))
            {
                return builder.CreateNode(template.NodeKind, left, right);
            }
            return ExceptionHelper.Throw<ExpressionNode>((string)null, (System.Exception)null);
        }


        /// <summary>
        /// The constant is wrapped in a ValueNode as the right operand; the class constraint keeps
        /// T to reference types.
        /// </summary>
        public static ExpressionNode CreateWithConstant<T>(NodeBuilder builder, ExpressionNode left, BinaryOperator binaryOperator, T value) where T : class
        {
            ValueNode arg2 = builder.CreateValue(value);
            return CreateNode(builder, left, binaryOperator, arg2);
        }

        /// <summary>
        /// Casts the operator straight to a node kind, with no check that it is an operator kind.
        /// </summary>
        public static ExpressionNode CreateNode(NodeBuilder builder, ExpressionNode left, BinaryOperator binaryOperator, ExpressionNode right)
        {
            return builder.CreateNode((NodeKind)binaryOperator, left, right);
        }
    }
    /// <summary>
    /// A FieldReference node has one child: a ValueNode with the field name.
    /// </summary>
    sealed class FieldNode
    {
        public readonly string FieldName;
        public FieldNode(ExpressionNode node)
        {
            if (node.NodeKind != NodeKind.FieldReference)
            {
                MessageTemplate.UnexpectedNodeKind.ThrowError(new object[] { NodeKind.FieldReference, node.NodeKind });
            }
            FieldName = (string)((ValueNode)node.ChildNodes[0]).ConstantValue;
        }

        /// <summary>
        /// Reads the name without checking the kind; ExpressionEvaluator checks the kind before
        /// calling this.
        /// </summary>
        public static string GetFieldName(ExpressionNode node)
        {
            return (string)((ValueNode)node.ChildNodes[0]).ConstantValue;
        }

        /// <summary>
        /// A field name that contains a space is rejected with a QuerySyntax error, as in
        /// StatementParts.CreateForTable.
        /// </summary>
        public static ExpressionNode CreateNode(NodeBuilder builder, string fieldName)
        {
            if (fieldName.Contains(" "))
            {
                return MessageTemplate.QuerySyntax.ThrowError<ExpressionNode>(new object[] { fieldName });
            }
            ValueNode sql = builder.CreateValue(fieldName);
            return builder.CreateNode(NodeKind.FieldReference, sql);
        }
    }
    /// <summary>
    /// A KeyColumnReference node has one child holding an int column index into the row's key
    /// values.
    /// </summary>
    sealed class KeyColumnNode
    {
        /// <summary>
        /// Index that ExpressionEvaluator treats as the whole row key instead of one key column.
        /// </summary>
        public const int WholeKey = -1;

        public readonly int ColumnIndex;

        public KeyColumnNode(ExpressionNode node)
        {
            if (node.NodeKind != NodeKind.KeyColumnReference)
            {
                MessageTemplate.UnexpectedNodeKind.ThrowError(new object[] { NodeKind.KeyColumnReference, node.NodeKind });
            }
            // The (int) unbox succeeds only when the stored constant is a boxed int.
            ColumnIndex = (int)((ValueNode)node.ChildNodes[0]).ConstantValue;
        }

        public static int GetColumnIndex(ExpressionNode node)
        {
            return (int)((ValueNode)node.ChildNodes[0]).ConstantValue;
        }

        public static ExpressionNode CreateNode(NodeBuilder builder, int columnIndex)
        {
            ValueNode index = builder.CreateValue(columnIndex);
            return builder.CreateNode(NodeKind.KeyColumnReference, index);
        }
    }
    /// <summary>
    /// A WhereCondition node has one child: the condition expression.
    /// </summary>
    sealed class WhereNode
    {
        public readonly ExpressionNode ConditionNode;
        public WhereNode(ExpressionNode node)
        {
            if (node.NodeKind != NodeKind.WhereCondition)
            {
                MessageTemplate.UnexpectedNodeKind.ThrowError(new object[] { NodeKind.WhereCondition, node.NodeKind });
            }
            ConditionNode = node.ChildNodes[0];
        }
        public static ExpressionNode CreateNode(NodeBuilder builder, ExpressionNode condition)
        {
            return builder.CreateNode(NodeKind.WhereCondition, condition);
        }
    }
    /// <summary>
    /// Ordering node children: [0] the sort expression, [1] ValueNode with a bool that is true for
    /// ascending.
    /// </summary>
    sealed class OrderByNode
    {
        public readonly ExpressionNode SortExpression;
        public readonly bool IsAscending;
        public OrderByNode(ExpressionNode node)
        {
            if (node.NodeKind != NodeKind.Ordering)
            {
                MessageTemplate.UnexpectedNodeKind.ThrowError(new object[] { NodeKind.Ordering, node.NodeKind });
            }
            SortExpression = node.ChildNodes[0];
            IsAscending = (bool)((ValueNode)node.ChildNodes[1]).ConstantValue;
        }

        /// <summary>
        /// Builds the ordering directly from values without a node; SortedRows reads these two
        /// fields.
        /// </summary>
        public OrderByNode(ExpressionNode expression, bool ascending)
        {
            SortExpression = expression;
            IsAscending = ascending;
        }

        public static ExpressionNode CreateNode(NodeBuilder builder, ExpressionNode expression, bool ascending)
        {
            return builder.CreateNode(NodeKind.Ordering, expression, builder.CreateValue(ascending));
        }
    }
    /// <summary>
    /// RowLimit node children are ValueNodes holding the start and the count.
    /// </summary>
    sealed class LimitNode
    {
        public readonly long Start;
        public readonly long MaxCount;
        public LimitNode(ExpressionNode node)
        {
            if (node.NodeKind != NodeKind.RowLimit)
            {
                MessageTemplate.UnexpectedNodeKind.ThrowError(new object[] { NodeKind.RowLimit, node.NodeKind });
            }
            // Both children must already be ValueNodes, so parameter placeholders must be bound
            // first. An int or a long is accepted and widened: a boxed int 10 becomes 10L, and any
            // other type fails the unbox to long.
            object m1_o = ((ValueNode)node.ChildNodes[0]).RuntimeValue;
            Start = m1_o is int ? (int)m1_o : (long)m1_o;

            object m2_o = ((ValueNode)node.ChildNodes[1]).RuntimeValue;
            MaxCount = m2_o is int ? (int)m2_o : (long)m2_o;
        }

        /// <summary>
        /// When no count is given, a ValueNode holding -1L is stored as the count.
        /// </summary>
        public static ExpressionNode CreateNode(NodeBuilder builder, ExpressionNode start, ExpressionNode count)
        {
            if (count == null)
            {
                count = builder.CreateValue(-1L);
            }
            return builder.CreateNode(NodeKind.RowLimit, start, count);
        }
    }
    /// <summary>
    /// A Parameter node has one child: a ValueNode with the parameter name.
    /// </summary>
    sealed class ParameterNode
    {
        public readonly string ParameterName;

        public static ExpressionNode CreateNode(NodeBuilder builder, string parameterName)
        {
            ValueNode arg = builder.CreateValue(parameterName);
            return builder.CreateNode(NodeKind.Parameter, arg);
        }

        public ParameterNode(ExpressionNode node)
        {
            if (node.NodeKind != NodeKind.Parameter)
            {
                MessageTemplate.UnexpectedNodeKind.ThrowError(new object[] { NodeKind.Parameter, node.NodeKind });
            }
            ValueNode param = (ValueNode)node.ChildNodes[0];
            ParameterName = (string)param.ConstantValue;
        }

        /// <summary>
        /// Replaces each Parameter node in the tree through ExpressionTreeWalker.Replace; the
        /// callback returns null for every other kind. The parameter name is read as a position in
        /// arguments, so a parameter named "1" takes arguments[1].
        /// </summary>
        public static ExpressionNode BindArguments(NodeBuilder builder, ExpressionNode node, object[] arguments)
        {
            return ExpressionTreeWalker.Replace(node, new UnaryFunction<ExpressionNode, ExpressionNode>(delegate (ExpressionNode script)
            {
                if (script.NodeKind == NodeKind.Parameter)
                {
                    ParameterNode paramref = new ParameterNode(script);
                    // int.Parse throws for a name that is not numeric, and an index beyond
                    // arguments throws as well.
                    object rr = arguments[int.Parse(paramref.ParameterName)];
                    // An IFunction argument is wrapped in a FunctionWrapper because
                    // ExpressionEvaluator casts each host function to FunctionWrapper before
                    // calling it.
                    IFunction function = rr as IFunction;
                    if (function != null)
                    {
                        function = new FunctionWrapper(function);
                        return builder.CreateValue(function);
                    }
                    return builder.CreateValue(rr);
                }
                return null;
            }));
        }
    }
    sealed class ObjectComparer
    {
        /// <summary>
        /// If either side is FNone.Value, every operator returns false, NotEqual included. The
        /// comparison operators map CompareObjects to a bool; AndAlso and OrElse unbox both
        /// operands as bool, and the right operand has already been evaluated here.
        /// </summary>
        public static bool ApplyOperator(object left, BinaryOperator binaryOperator, object right)
        {
            if (FNone.Value == left || FNone.Value == right)//object FNone
            {
                return false;
            }
            switch (binaryOperator)
            {
                case BinaryOperator.Equal:
                    return (0 == CompareObjects(left, right));
                case BinaryOperator.NotEqual:
                    return (0 != CompareObjects(left, right));
                case BinaryOperator.LessThan:
                    return (CompareObjects(left, right) < 0);
                case BinaryOperator.LessThanOrEqual:
                    return (CompareObjects(left, right) <= 0);
                case BinaryOperator.GreaterThan:
                    return (CompareObjects(left, right) > 0);
                case BinaryOperator.GreaterThanOrEqual:
                    return (CompareObjects(left, right) >= 0);
                case BinaryOperator.AndAlso:
                    return (bool)left && (bool)right;
                case BinaryOperator.OrElse:
                    return (bool)left || (bool)right;
                default:
                    // Any other operator raises CannotFindBinaryExpressionExecutor with both
                    // operands and the operator.
                    return MessageTemplate.CannotFindBinaryExpressionExecutor.ThrowError<bool>(new object[] { left, binaryOperator, right });
            }
        }

        /// <summary>
        /// Reference-equal values, including two nulls, count as equal before the FNone check. When
        /// left is an object array, elements are compared pairwise up to left's length, so [1, "a"]
        /// and [1, "a"] are equal.
        /// </summary>
        public static bool ValuesEqual(object left, object right)
        {
            if (left == right)
            {
                return true;
            }
            if (FNone.Value == left || FNone.Value == right)//object FNone
            {
                return false;
            }
            object[] array = left as object[];
            if (array != null)
            {
                object[] array2 = right as object[];
                for (int i = 0; i < array.Length; i++)
                {
                    if (CompareObjects(array[i], array2[i]) != 0)
                    {
                        return false;
                    }
                }
                return true;
            }
            return CompareObjects(left, right) == 0;
        }



        /// <summary>
        /// Orders two values: a Variant is first converted toward the other value's type, null
        /// sorts before any non-null value (CompareObjects(null, 5) is -1), strings use
        /// GlobalDatabaseConfig.StringComparison, and everything else uses IComparable.CompareTo.
        /// </summary>
        public static int CompareObjects(object p1, object p2)
        {
            if (p1 is Variant)//value
            {
                // p1 is converted using the original p2, and p2 is then converted using the
                // already converted p1, so the order of these two steps affects the result.
                p1 = ((Variant)p1).As(p2);
            }
            if (p2 is Variant)
            {
                p2 = ((Variant)p2).As(p1);
            }
            if (p1 == null)
            {
                if (p2 == null)
                {
                    return 0;
                }
                return -1;
            }
            else
            {
                if (p2 == null)
                {
                    return 1;
                }

                var pm = p1 as string;
                if (pm != null)
                {
                    // When p1 is a string, p2 is cast to string, and that cast throws for any
                    // other non-null type.
                    return GlobalDatabaseConfig.StringComparison(pm, (string)p2);
                }
                return ((IComparable)p1).CompareTo(p2);
            }
        }
    }
    /// <summary>
    /// Holds the row being evaluated and the index whose records field references are read through.
    /// CurrentRow is writable so one context can be reused across rows.
    /// </summary>
    sealed class RowContext
    {
        public readonly TransactionIndex SourceIndex;
        public IndexRow CurrentRow;
        public RowContext(IndexRow row)
        {
            CurrentRow = row;
            // A context built from a row has no source index; a context built from an index has no
            // row until CurrentRow is set.
            SourceIndex = null;
        }

        public RowContext(TransactionIndex index)
        {
            SourceIndex = index;
        }
    }

    internal abstract class ExpressionEvaluator
    {
        static bool IsBooleanTrue(object value)
        {
            return value is bool && (bool)value;
        }
        /// <summary>
        /// Evaluates against a single row with no source index, so field references pass null to
        /// GetLocal.
        /// </summary>
        public static object Evaluate(ExpressionNode node, IndexRow row)
        {
            return EvaluateWithContext(node, new RowContext(row));
        }
        /// <summary>
        /// Recursive evaluation that dispatches on node kind: constants, key columns, fields, host
        /// function calls and binary operators. Any other kind, an unbound Parameter among them,
        /// reaches the final throw.
        /// </summary>
        public static object EvaluateWithContext(ExpressionNode p1, RowContext p2)
        {

            if (p1.NodeKind == NodeKind.ConstantValue)//Value
            {
                return ((ValueNode)p1).RuntimeValue;
            }
            if (p1.NodeKind == NodeKind.KeyColumnReference)//Index
            {
                int num = KeyColumnNode.GetColumnIndex(p1);
                // WholeKey returns the full row key; any other index selects one key value, so
                // index 1 of key values [7, "x"] yields "x".
                if (num == -1)
                {
                    return p2.CurrentRow.GetRowKey();
                }
                return p2.CurrentRow.GetKeyValues()[num];
            }
            if (p1.NodeKind == NodeKind.FieldReference)//Name
            {
                string name = FieldNode.GetFieldName(p1);
                Local m1_o = p2.CurrentRow.GetLocal(p2.SourceIndex);
                // The wildcard returns the whole record object; any other name is looked up in it
                // through DictionaryHelper.BGetValue.
                if (name.Equals(QueryRoot.Wildcard))
                {
                    return m1_o;
                }
                return DictionaryHelper.BGetValue(m1_o, name);
            }
            if (p1.NodeKind == NodeKind.FunctionCall)//HostingFunction
            {
                FunctionCallNode function = new FunctionCallNode(p1);
                FunctionWrapper m1_o = (FunctionWrapper)function.HostFunction;
                int argCount = function.Arguments.Length;
                // The argument array comes from the wrapper for this count and is filled left to
                // right, each argument evaluated recursively in the same context before Execute is
                // called.
                object[] parms = m1_o.GetArgumentArray(argCount);
                for (int i = 0; i < argCount; i++)
                {
                    parms[i] = EvaluateWithContext(function.Arguments[i], p2);
                }
                return m1_o.Execute(argCount, parms);
            }
            if (ExpressionKinds.IsOperator(p1.NodeKind))//EqualType
            {
                BinaryNode func = new BinaryNode(p1);
                object m1_o = EvaluateWithContext(func.LeftOperand, p2);
                // Only OrElse short-circuits: a true left side returns true without evaluating the
                // right side. AndAlso always evaluates both sides.
                if (func.Operator == BinaryOperator.OrElse && IsBooleanTrue(m1_o))
                {
                    return true;
                }
                object m2_o = EvaluateWithContext(func.RightOperand, p2);
                return ObjectComparer.ApplyOperator(m1_o, func.Operator, m2_o);
            }
            return ExceptionHelper.Throw<object>((string)null, (System.Exception)null);
        }

    }

    /// <summary>
    /// Lazy scan of a B-tree index between key bounds, optionally followed by a residual filter;
    /// each enumeration opens the tree again.
    /// </summary>
    sealed class IndexRangeScan : System.Collections.IEnumerable, System.Collections.Generic.IEnumerable<IndexRow>
    {
        readonly TypedPageManager<IndexRow> pageManager;
        readonly FileAddress rootAddress;
        readonly System.Comparison<IndexRow> keyComparison;
        readonly IndexRow lowerBound;
        readonly IndexRow upperBound;
        readonly UnaryFunction<IndexRow, bool> rowFilter;
        readonly bool isAscending;
        /// <summary>
        /// KeyRangeAnalyzer derives the lower and upper bound rows and a residual condition from
        /// the index fields. When it reports no possible range, an empty sequence is returned and
        /// no tree is opened; a null residual condition means no filter is applied.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<IndexRow> Create(TypedPageManager<IndexRow> pages, FileAddress root, bool ascending, IndexField[] fields, System.Comparison<IndexRow> comparison)
        {
            IndexRangeScan.ConditionPredicate a = new IndexRangeScan.ConditionPredicate();
            KeyRangeAnalyzer t = new KeyRangeAnalyzer(fields);
            IndexRow m1_o, m2_o;
            // The residual condition is written straight into the predicate object, so the Matches
            // delegate made from it evaluates that condition.
            if (t.TryGetKeyRange(out m1_o, out m2_o, out a.ConditionNode))
            {
                UnaryFunction<IndexRow, bool> m3_o = a.ConditionNode != null ? new UnaryFunction<IndexRow, bool>(a.Matches) : null;
                return new IndexRangeScan(pages, root, comparison, m1_o, m2_o, m3_o, ascending);
            }
            return EnumeratorAdapter<IndexRow>.Empty;
        }

        public IndexRangeScan(TypedPageManager<IndexRow> pages, FileAddress root, System.Comparison<IndexRow> comparison, IndexRow lower, IndexRow upper, UnaryFunction<IndexRow, bool> filter, bool ascending)
        {
            pageManager = pages;
            rootAddress = root;
            keyComparison = comparison;
            lowerBound = lower;
            upperBound = upper;
            rowFilter = filter;
            isAscending = ascending;
        }

        /// <summary>
        /// Opens the tree without a comparison and gives keyComparison to each bound instead. A
        /// side whose bound row is null keeps a default-constructed Bound.
        /// </summary>
        System.Collections.Generic.IEnumerable<IndexRow> ScanRange()
        {
            BTreeIndex<IndexRow> f = IndexTreeFactory.OpenTree<IndexRow>(pageManager, rootAddress, null);
            TreeScanner<IndexRow>.Bound m1_o = new TreeScanner<IndexRow>.Bound();
            TreeScanner<IndexRow>.Bound m2_o = new TreeScanner<IndexRow>.Bound();
            if (lowerBound != null)
            {
                m1_o = new TreeScanner<IndexRow>.Bound(keyComparison, lowerBound);
            }
            if (upperBound != null)
            {
                m2_o = new TreeScanner<IndexRow>.Bound(keyComparison, upperBound);
            }
            return f.GetScanner().ScanRange(m1_o, m2_o, isAscending);
        }
        /// <summary>
        /// Starts a new scan on every call; both GetEnumerator and IndexScanEnumerator.Reset rely
        /// on this.
        /// </summary>
        internal System.Collections.Generic.IEnumerator<IndexRow> CreateEnumerator()
        {
            if (rowFilter == null)
            {
                return ScanRange().GetEnumerator();
            }
            return new PredicateFilter(ScanRange(), rowFilter).GetEnumerator();
        }
        sealed class PredicateFilter : RowFilter
        {
            UnaryFunction<IndexRow, bool> predicate;
            public PredicateFilter(System.Collections.Generic.IEnumerable<IndexRow> rows, UnaryFunction<IndexRow, bool> filter) : base(rows)
            {
                predicate = filter;
            }
            protected override bool IsMatch(IndexRow row)
            {
                return predicate.Invoke(row);
            }
        }

        /// <summary>
        /// Holds the residual condition; Matches evaluates it with a row-only context, so the
        /// source index is null, and converts the result with ValueConversions.AsBoolean.
        /// </summary>
        sealed class ConditionPredicate
        {
            public ExpressionNode ConditionNode;

            internal bool Matches(IndexRow row)
            {
                return ValueConversions.AsBoolean(ExpressionEvaluator.Evaluate(ConditionNode, row));
            }
        }//end

        /// <summary>
        /// Each call returns a new enumerator over a new scan, so the sequence can be enumerated
        /// more than once.
        /// </summary>
        public System.Collections.Generic.IEnumerator<IndexRow> GetEnumerator()
        {
            return new IndexScanEnumerator(this);
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }


    }
    /// <summary>
    /// Forwards to the enumerator from IndexRangeScan.CreateEnumerator. Reset asks the scan for a
    /// new enumerator instead of resetting the old one, and Dispose only clears both references.
    /// </summary>
    sealed class IndexScanEnumerator : System.IDisposable, System.Collections.IEnumerator, System.Collections.Generic.IEnumerator<IndexRow>
    {
        IndexRangeScan scan;
        System.Collections.Generic.IEnumerator<IndexRow> rowEnumerator;
        public IndexScanEnumerator(IndexRangeScan rangeScan)
        {
            scan = rangeScan;
            rowEnumerator = rangeScan.CreateEnumerator();
        }
        public IndexRow Current
        {
            get
            {
                return rowEnumerator.Current;
            }
        }
        public void Dispose()
        {
            scan = null;
            rowEnumerator = null;
        }
        object System.Collections.IEnumerator.Current
        {
            get
            {
                return Current;
            }
        }
        public bool MoveNext()
        {
            return rowEnumerator.MoveNext();
        }
        public void Reset()
        {
            rowEnumerator = scan.CreateEnumerator();
        }
    }


    /// <summary>
    /// On first enumeration, reads every source row into a list, sorts it with this object as the
    /// comparer and caches it; later enumerations return the cached list without reading the source
    /// again.
    /// </summary>
    sealed class SortedRows : System.Collections.IEnumerable, System.Collections.Generic.IComparer<IndexRow>, System.Collections.Generic.IEnumerable<IndexRow>
    {
        System.Collections.Generic.IEnumerable<IndexRow> sourceRows;
        System.Collections.Generic.List<OrderByNode> orderByNodes;//IOrderList
        readonly RowContext rowContext;
        System.Collections.Generic.List<IndexRow> sortedList;
        public static SortedRows Create(System.Collections.Generic.IEnumerable<IndexRow> rows, TransactionIndex index, System.Collections.Generic.List<OrderByNode> orderings)
        {
            return new SortedRows(rows, index, orderings);
        }
        public SortedRows(System.Collections.Generic.IEnumerable<IndexRow> rows, TransactionIndex index, System.Collections.Generic.List<OrderByNode> orderings)
        {
            sourceRows = rows;
            rowContext = new RowContext(index);
            orderByNodes = orderings;
            sortedList = null;
        }
        public System.Collections.Generic.IEnumerator<IndexRow> GetEnumerator()
        {
            if (sortedList == null)
            {
                sortedList = new System.Collections.Generic.List<IndexRow>(32);
                foreach (IndexRow current in sourceRows)
                {
                    sortedList.Add(current);
                }
                sortedList.Sort(this);
            }
            return sortedList.GetEnumerator();
        }
        /// <summary>
        /// For each ordering in turn, evaluates the sort expression for x and then for y through
        /// the shared rowContext, and the first non-zero comparison decides. A descending ordering
        /// negates it: with orderings [age descending, name ascending], ages 30 and 25 compare to
        /// 1, which becomes -1, so the age-30 row sorts first.
        /// </summary>
        public int Compare(IndexRow x, IndexRow y)
        {
            for (int i = 0; i < orderByNodes.Count; i++)
            {
                OrderByNode expression = orderByNodes[i];
                rowContext.CurrentRow = x;
                object o = ExpressionEvaluator.EvaluateWithContext(expression.SortExpression, rowContext);
                rowContext.CurrentRow = y;
                object m1_o = ExpressionEvaluator.EvaluateWithContext(expression.SortExpression, rowContext);
                int num = ObjectComparer.CompareObjects(o, m1_o);
                if (num != 0)
                {
                    if (!expression.IsAscending)
                    {
                        return 0 - num;
                    }
                    return num;
                }
            }
            return 0;
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }



    /// <summary>
    /// Lazy filter base class: each enumeration wraps a new source enumerator and keeps only the
    /// rows for which the subclass's IsMatch is true.
    /// </summary>
    abstract class RowFilter : System.Collections.IEnumerable, System.Collections.Generic.IEnumerable<IndexRow>
    {
        readonly System.Collections.Generic.IEnumerable<IndexRow> sourceRows;
        public RowFilter(System.Collections.Generic.IEnumerable<IndexRow> rows)
        {
            sourceRows = rows;
        }

        public System.Collections.Generic.IEnumerator<IndexRow> GetEnumerator()
        {
            System.Collections.Generic.IEnumerator<IndexRow> m1_o = sourceRows.GetEnumerator();
            return new RowFilterEnumerator(this, m1_o);
        }

        protected abstract bool IsMatch(IndexRow row);

        public static bool IsTrueValue(object value)
        {
            return ValueConversions.AsBoolean(value);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// MoveNext pulls source rows until one matches or the source ends; Current is the last row
        /// examined.
        /// </summary>
        private class RowFilterEnumerator : System.IDisposable, System.Collections.IEnumerator, System.Collections.Generic.IEnumerator<IndexRow>
        {
            private RowFilter rowFilter;
            private System.Collections.Generic.IEnumerator<IndexRow> sourceEnumerator;
            private IndexRow currentRow;
            public RowFilterEnumerator(RowFilter filter, System.Collections.Generic.IEnumerator<IndexRow> enumerator)
            {
                rowFilter = filter;
                sourceEnumerator = enumerator;
            }
            public IndexRow Current
            {
                get
                {
                    return currentRow;
                }
            }
            public void Dispose()
            {
                // The source enumerator is disposed through DisposeHelper.SafeDispose and its
                // return value is stored back in the field.
                sourceEnumerator = DisposeHelper.SafeDispose<System.Collections.Generic.IEnumerator<IndexRow>>(sourceEnumerator);
            }
            public bool MoveNext()
            {
                while (sourceEnumerator.MoveNext())
                {
                    currentRow = sourceEnumerator.Current;
                    if (rowFilter.IsMatch(currentRow))
                    {
                        return true;
                    }
                }
                return false;
            }
            object System.Collections.IEnumerator.Current
            {
                get
                {
                    return Current;
                }
            }
            /// <summary>
            /// Reset goes to the source enumerator; the filter keeps no other position.
            /// </summary>
            public void Reset()
            {
                sourceEnumerator.Reset();
            }
        }//end
    }

    /// <summary>
    /// Filters rows by evaluating a condition in a context tied to the given index, so field
    /// references are read through that index.
    /// </summary>
    sealed class FilterRows : RowFilter
    {
        readonly ExpressionNode conditionNode;
        readonly RowContext rowContext;
        public FilterRows(System.Collections.Generic.IEnumerable<IndexRow> rows, TransactionIndex index, ExpressionNode condition) : base(rows)
        {
            conditionNode = condition;
            rowContext = new RowContext(index);
        }

        protected override bool IsMatch(IndexRow row)
        {
            // Sets the shared context's row before each evaluation; the previous row's value is
            // overwritten.
            rowContext.CurrentRow = row;
            return RowFilter.IsTrueValue(ExpressionEvaluator.EvaluateWithContext(conditionNode, rowContext));
        }
    }
}
