using lanlaNix.LocalServer;
using lanlaNix.LocalServer.Helper;
using System;
using System.Collections.Generic;
using System.Linq;
using linq = System.Linq;

namespace lanlaNix.ByteCodes
{
    sealed class NodeBuilder
    {
        public ValueNode CreateValue(object p1)
        {
            return new ValueNode(p1);
        }

        public ExpressionNode CreateNode(NodeKind p1, params ExpressionNode[] p2)
        {
            return new ExpressionNode(p1, p2);
        }

        public TypedExpressionNode<T> CreateNode<T>(NodeKind p1, params ExpressionNode[] p2) where T : class
        {
            return new TypedExpressionNode<T>(p1, p2);
        }
    }
    sealed class NodeBuilders
    {
        internal static readonly NodeBuilder Shared = new NodeBuilder();
    }
    class ExpressionNode
    {
        NodeKind nodeKind;
        ExpressionNode[] childNodes;
        public ExpressionNode(NodeKind p1, params ExpressionNode[] p2)
        {
            nodeKind = p1;
            childNodes = p2;
        }
        public NodeKind NodeKind
        {
            get { return nodeKind; }
        }
        public ExpressionNode[] ChildNodes
        {
            get { return childNodes; }
        }
        public virtual ExpressionNode WithChildNodes(ExpressionNode[] p1)
        {
            return new ExpressionNode(NodeKind, p1);
        }
    }

    sealed class TypedExpressionNode<T> : ExpressionNode where T : class
    {
        public TypedExpressionNode(NodeKind p1, params ExpressionNode[] p2) : base(p1, p2) { }
        public override ExpressionNode WithChildNodes(ExpressionNode[] p1)
        {
            return new TypedExpressionNode<T>(NodeKind, p1);
        }
    }
    sealed class ValueNode : ExpressionNode
    {
        object constantValue;

        public ValueNode(object p1) : base(NodeKind.ConstantValue) //Value
        {
            constantValue = p1;
        }

        public object ConstantValue
        {
            get { return constantValue; }
        }
        public object RuntimeValue
        {
            get
            {
                return constantValue;
            }
        }
        public override ExpressionNode WithChildNodes(ExpressionNode[] p1)
        {
            return new ValueNode(ConstantValue);
        }

        public static ValueNode AsStringValue(ExpressionNode p1)
        {
            if (p1 is ValueNode && ((ValueNode)p1).ConstantValue is string)
            {
                return (ValueNode)p1;
            }
            return null;
        }
        public static ValueNode AsFunction(ExpressionNode p1)
        {
            if (p1 is ValueNode && ((ValueNode)p1).ConstantValue is IFunction)
            {
                return (ValueNode)p1;
            }
            return null;
        }
    }
    sealed class QueryRoot
    {
        public static readonly string Wildcard = "*";
        public readonly ExpressionNode InnerNode;
        public QueryRoot(ExpressionNode p1)
        {
            if (p1.NodeKind != NodeKind.QueryExpression)
            {
                MessageTemplate.UnexpectedNodeKind.ThrowError(new object[] { NodeKind.QueryExpression, p1.NodeKind });
            }
            InnerNode = p1.ChildNodes[0];
        }

        public static ExpressionNode BuildQuery(NodeBuilder p1, ExpressionNode p2, SchemaCatalog p3)
        {
            var w = new QueryPlanner(p1, p2, p3);
            ExpressionNode func = w.Execute();
            return p1.CreateNode(NodeKind.QueryExpression, func);
        }
    }
    sealed class IndexField
    {
        public readonly string Name;
        public readonly ExpressionNode ConditionNode;
        public readonly System.Nullable<bool> SortAscending;
        public IndexField(string p1, ExpressionNode p2, System.Nullable<bool> p3)
        {
            Name = p1;
            ConditionNode = p2;
            SortAscending = p3;
        }

        public IndexField(string p1, ExpressionNode p2) : this(p1, p2, default(System.Nullable<bool>)) { }

        public IndexField(ExpressionNode p1)
        {
            if (p1.NodeKind != NodeKind.IndexField)
            {
                MessageTemplate.UnexpectedNodeKind.ThrowError(new object[] { NodeKind.IndexField, p1.NodeKind });
            }
            Name = (string)((ValueNode)p1.ChildNodes[0]).ConstantValue;
            ConditionNode = p1.ChildNodes[1];
            SortAscending = (System.Nullable<bool>)((ValueNode)p1.ChildNodes[2]).ConstantValue;
        }

        public ExpressionNode ToNode(NodeBuilder p1)
        {
            return CreateNode(p1, Name, ConditionNode, SortAscending);
        }

        public static ExpressionNode CreateNode(NodeBuilder p1, string p2, ExpressionNode p3)
        {
            return CreateNode(p1, p2, p3, default(System.Nullable<bool>));
        }

        public static ExpressionNode CreateNode(NodeBuilder p1, string p2, ExpressionNode p3, System.Nullable<bool> p4)
        {
            return p1.CreateNode(NodeKind.IndexField, p1.CreateValue(p2), p3, p1.CreateValue(p4));
        }
    }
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
            SourceIndexName = (p1.ChildNodes[0] is ValueNode) ? (string)((ValueNode)p1.ChildNodes[0]).ConstantValue : null;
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

        public static ExpressionNode CreateNode(NodeBuilder p1, string p2, params IndexField[] p3)
        {
            ExpressionNode[] selectors = null;
            if (p3 != null && p3.Length != 0)
            {
                selectors = new ExpressionNode[p3.Length];
                for (int i = 0; i < selectors.Length; i++)
                {
                    selectors[i] = p3[i].ToNode(p1);
                }
            }
            if (selectors == null)
            {
                return ExceptionHelper.Throw<ExpressionNode>((string)null, (System.Exception)null);
            }
            return p1.CreateNode(NodeKind.FromTable, ArrayHelper.InsertFirst(selectors, p1.CreateValue(p2)));
        }

        public static ExpressionNode CreateDefault(NodeBuilder p1)
        {
            return p1.CreateNode(NodeKind.FromTable, p1.CreateValue(DefaultFromId));
        }
        static readonly object DefaultFromId = new Guid("{3C4F9636-1CD5-4D89-9FC7-583691E92F34}");
    }
    sealed class StatementParts
    {
        public readonly ExpressionNode TableNode;
        public readonly ExpressionNode Projection;
        public readonly ExpressionNode ClauseList;
        public readonly ExpressionNode From;
        public StatementParts(ExpressionNode p1)
        {
            if (p1.NodeKind != NodeKind.Statement)
            {
                MessageTemplate.UnexpectedNodeKind.ThrowError(new object[] { NodeKind.Statement, p1.NodeKind });
            }
            TableNode = p1.ChildNodes[0];
            Projection = p1.ChildNodes[1];
            ClauseList = p1.ChildNodes[2];
            From = p1.ChildNodes[3];
        }

        static ExpressionNode CreateDefault(NodeBuilder p1, ExpressionNode p2)
        {
            ExpressionNode func = CreateAllFields(p1);
            ExpressionNode relation = p1.CreateNode(NodeKind.ClauseList);
            return CreateStatement(p1, p2, func, relation);
        }

        public static ExpressionNode CreateForTable(NodeBuilder p1, string p2)
        {
            if (p2.Contains(" "))
            {
                return MessageTemplate.QuerySyntax.ThrowError<ExpressionNode>(new object[] { p2 });
            }
            ValueNode name = p1.CreateValue(p2);
            return CreateDefault(p1, name);
        }

        public static ExpressionNode WithFrom(NodeBuilder p1, ExpressionNode p2, ExpressionNode p3)
        {
            StatementParts left = new StatementParts(p2);
            return CreateStatement(p1, left.TableNode, left.Projection, left.ClauseList, p3);
        }

        public static ExpressionNode CreateAllFields(NodeBuilder p1)
        {
            return p1.CreateNode(NodeKind.Projection);
        }


        public static ExpressionNode CreateStatement(NodeBuilder p1, ExpressionNode p2, ExpressionNode p3, ExpressionNode p4, ExpressionNode p5 = null)
        {
            if (p5 == null)
            {
                p5 = FromNode.CreateDefault(p1);
            }
            if (ValueNode.AsStringValue(p2) != null && p3.NodeKind == NodeKind.Projection && p4.NodeKind == NodeKind.ClauseList && p5.NodeKind == NodeKind.FromTable)
            {
                return p1.CreateNode(NodeKind.Statement, p2, p3, p4, p5);
            }
            return ExceptionHelper.Throw<ExpressionNode>((string)null, (System.Exception)null);
        }

        public static ExpressionNode AddClause(NodeBuilder p1, ExpressionNode p2, ExpressionNode p3)
        {
            if (p2.NodeKind != NodeKind.Statement)
            {
                MessageTemplate.UnexpectedNodeKind.ThrowError(new object[] { NodeKind.Statement, p2.NodeKind });
            }
            if (p3.NodeKind == NodeKind.Parameter)
            {
                return ExceptionHelper.Throw<ExpressionNode>((string)null, (System.Exception)null);
            }
            if (p3.NodeKind != NodeKind.Ordering && p3.NodeKind != NodeKind.WhereCondition && p3.NodeKind != NodeKind.RowLimit)
            {
                return ExceptionHelper.Throw<ExpressionNode>((string)null, (System.Exception)null);
            }
            ExpressionNode name = p2.ChildNodes[0];
            ExpressionNode name2 = p2.ChildNodes[1];
            ExpressionNode link = p2.ChildNodes[2];
            link = p1.CreateNode(NodeKind.ClauseList, ArrayHelper.ConcatArrays<ExpressionNode>(link.ChildNodes, new ExpressionNode[] { p3 }));
            return CreateStatement(p1, name, name2, link);
        }

        public void CollectClauses(NodeKind p1, List<ExpressionNode> p2)
        {
            ExpressionNode[] a = ClauseList.ChildNodes;
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i].NodeKind == p1)
                {
                    p2.Add(a[i]);
                }
            }
        }
    }
    sealed class TypedSelectNode
    {
        public readonly string TypeName;
        public readonly ExpressionNode InnerQuery;

        public static TypedExpressionNode<T> CreateNode<T>(NodeBuilder p1, ExpressionNode p2) where T : class
        {
            if (p2.NodeKind != NodeKind.QueryExpression)
            {
                MessageTemplate.UnexpectedNodeKind.ThrowError(new object[] { NodeKind.QueryExpression, p2.NodeKind });
            }
            string sql = typeof(T).Name;
            ValueNode name = p1.CreateValue(sql);
            return p1.CreateNode<T>(NodeKind.TypedSelect, name, p2);
        }
        public TypedSelectNode(ExpressionNode p1)
        {
            if (p1.NodeKind != NodeKind.TypedSelect)
            {
                MessageTemplate.UnexpectedNodeKind.ThrowError(new object[] { NodeKind.TypedSelect, p1.NodeKind });
            }
            InnerQuery = p1.ChildNodes[1];
            TypeName = (string)((ValueNode)p1.ChildNodes[0]).ConstantValue;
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
            HostFunction = (IFunction)((ValueNode)p1.ChildNodes[0]).ConstantValue;
            Arguments = new ExpressionNode[p1.ChildNodes.Length - 1];
            Array.Copy(p1.ChildNodes, 1, Arguments, 0, Arguments.Length);
        }

        public static ExpressionNode CreateNode(NodeBuilder p1, ExpressionNode p2, params ExpressionNode[] p3)
        {
            ExpressionNode left = p2;
            if (ValueNode.AsFunction(left) != null || left.NodeKind == NodeKind.Parameter)//hosting function
            {
                return p1.CreateNode(NodeKind.FunctionCall, ArrayHelper.ConcatArrays<ExpressionNode>(new[] { left }, p3));
            }
            return ExceptionHelper.Throw<ExpressionNode>((string)null, (System.Exception)null);
        }

        static string[] emptyNames = new string[0];
    }
    sealed class BinaryNode
    {
        public readonly ExpressionNode LeftOperand;
        public readonly ExpressionNode RightOperand;
        public readonly BinaryOperator Operator;

        public BinaryNode(ExpressionNode p1)
        {
            if (ExpressionKinds.IsOperator(p1.NodeKind))
            {
                LeftOperand = p1.ChildNodes[0];
                RightOperand = p1.ChildNodes[1];
                Operator = (BinaryOperator)p1.NodeKind;
                return;
            }
            LeftOperand = RightOperand = null;
            Operator = BinaryOperator.NoOperator;
            MessageTemplate.UnexpectedNodeKind.ThrowError(new object[] { "ET.*", p1.NodeKind });
        }


        public static ExpressionNode CreateLike(NodeBuilder p1, ExpressionNode p2, ExpressionNode p3, ExpressionNode p4)
        {
            if (ExpressionKinds.IsOperator(p2.NodeKind))
            {
                return p1.CreateNode(p2.NodeKind, p3, p4);
            }
            return ExceptionHelper.Throw<ExpressionNode>((string)null, (System.Exception)null);
        }


        public static ExpressionNode CreateWithConstant<T>(NodeBuilder p1, ExpressionNode p2, BinaryOperator p3, T p4) where T : class
        {
            ValueNode arg2 = p1.CreateValue(p4);
            return CreateNode(p1, p2, p3, arg2);
        }

        public static ExpressionNode CreateNode(NodeBuilder p1, ExpressionNode p2, BinaryOperator p3, ExpressionNode p4)
        {
            return p1.CreateNode((NodeKind)p3, p2, p4);
        }
    }
    sealed class FieldNode
    {
        public readonly string FieldName;
        public FieldNode(ExpressionNode p1)
        {
            if (p1.NodeKind != NodeKind.FieldReference)
            {
                MessageTemplate.UnexpectedNodeKind.ThrowError(new object[] { NodeKind.FieldReference, p1.NodeKind });
            }
            FieldName = (string)((ValueNode)p1.ChildNodes[0]).ConstantValue;
        }

        public static string GetFieldName(ExpressionNode p1)
        {
            return (string)((ValueNode)p1.ChildNodes[0]).ConstantValue;
        }

        public static ExpressionNode CreateNode(NodeBuilder p1, string p2)
        {
            if (p2.Contains(" "))
            {
                return MessageTemplate.QuerySyntax.ThrowError<ExpressionNode>(new object[] { p2 });
            }
            ValueNode sql = p1.CreateValue(p2);
            return p1.CreateNode(NodeKind.FieldReference, sql);
        }
    }
    sealed class KeyColumnNode
    {
        public const int WholeKey = -1;

        public readonly int ColumnIndex;

        public KeyColumnNode(ExpressionNode p1)
        {
            if (p1.NodeKind != NodeKind.KeyColumnReference)
            {
                MessageTemplate.UnexpectedNodeKind.ThrowError(new object[] { NodeKind.KeyColumnReference, p1.NodeKind });
            }
            ColumnIndex = (int)((ValueNode)p1.ChildNodes[0]).ConstantValue;
        }

        public static int GetColumnIndex(ExpressionNode p1)
        {
            return (int)((ValueNode)p1.ChildNodes[0]).ConstantValue;
        }

        public static ExpressionNode CreateNode(NodeBuilder p1, int p2)
        {
            ValueNode index = p1.CreateValue(p2);
            return p1.CreateNode(NodeKind.KeyColumnReference, index);
        }
    }
    sealed class WhereNode
    {
        public readonly ExpressionNode ConditionNode;
        public WhereNode(ExpressionNode p1)
        {
            if (p1.NodeKind != NodeKind.WhereCondition)
            {
                MessageTemplate.UnexpectedNodeKind.ThrowError(new object[] { NodeKind.WhereCondition, p1.NodeKind });
            }
            ConditionNode = p1.ChildNodes[0];
        }
        public static ExpressionNode CreateNode(NodeBuilder p1, ExpressionNode p2)
        {
            return p1.CreateNode(NodeKind.WhereCondition, p2);
        }
    }
    sealed class OrderByNode
    {
        public readonly ExpressionNode SortExpression;
        public readonly bool IsAscending;
        public OrderByNode(ExpressionNode p1)
        {
            if (p1.NodeKind != NodeKind.Ordering)
            {
                MessageTemplate.UnexpectedNodeKind.ThrowError(new object[] { NodeKind.Ordering, p1.NodeKind });
            }
            SortExpression = p1.ChildNodes[0];
            IsAscending = (bool)((ValueNode)p1.ChildNodes[1]).ConstantValue;
        }

        public OrderByNode(ExpressionNode p1, bool p2)
        {
            SortExpression = p1;
            IsAscending = p2;
        }

        public static ExpressionNode CreateNode(NodeBuilder p1, ExpressionNode p2, bool p3)
        {
            return p1.CreateNode(NodeKind.Ordering, p2, p1.CreateValue(p3));
        }
    }
    sealed class LimitNode
    {
        public readonly long Start;
        public readonly long MaxCount;
        public LimitNode(ExpressionNode p1)
        {
            if (p1.NodeKind != NodeKind.RowLimit)
            {
                MessageTemplate.UnexpectedNodeKind.ThrowError(new object[] { NodeKind.RowLimit, p1.NodeKind });
            }
            object m1_o = ((ValueNode)p1.ChildNodes[0]).RuntimeValue;
            Start = m1_o is int ? (int)m1_o : (long)m1_o;

            object m2_o = ((ValueNode)p1.ChildNodes[1]).RuntimeValue;
            MaxCount = m2_o is int ? (int)m2_o : (long)m2_o;
        }

        public static ExpressionNode CreateNode(NodeBuilder p1, ExpressionNode p2, ExpressionNode p3)
        {
            if (p3 == null)
            {
                p3 = p1.CreateValue(-1L);
            }
            return p1.CreateNode(NodeKind.RowLimit, p2, p3);
        }
    }
    sealed class ParameterNode
    {
        public readonly string ParameterName;

        public static ExpressionNode CreateNode(NodeBuilder p1, string p2)
        {
            ValueNode arg = p1.CreateValue(p2);
            return p1.CreateNode(NodeKind.Parameter, arg);
        }

        public ParameterNode(ExpressionNode p1)
        {
            if (p1.NodeKind != NodeKind.Parameter)
            {
                MessageTemplate.UnexpectedNodeKind.ThrowError(new object[] { NodeKind.Parameter, p1.NodeKind });
            }
            ValueNode param = (ValueNode)p1.ChildNodes[0];
            ParameterName = (string)param.ConstantValue;
        }

        public static ExpressionNode BindArguments(NodeBuilder p1, ExpressionNode p2, object[] p3)
        {
            return ExpressionTreeWalker.Replace(p2, new UnaryFunction<ExpressionNode, ExpressionNode>(delegate (ExpressionNode script)
            {
                if (script.NodeKind == NodeKind.Parameter)
                {
                    ParameterNode paramref = new ParameterNode(script);
                    object rr = p3[int.Parse(paramref.ParameterName)];
                    IFunction function = rr as IFunction;
                    if (function != null)
                    {
                        function = new FunctionWrapper(function);
                        return p1.CreateValue(function);
                    }
                    return p1.CreateValue(rr);
                }
                return null;
            }));
        }
    }
    sealed class ObjectComparer
    {
        public static bool ApplyOperator(object p1, BinaryOperator p2, object p3)
        {
            if (FNone.Value == p1 || FNone.Value == p3)//object FNone
            {
                return false;
            }
            switch (p2)
            {
                case BinaryOperator.Equal:
                    return (0 == CompareObjects(p1, p3));
                case BinaryOperator.NotEqual:
                    return (0 != CompareObjects(p1, p3));
                case BinaryOperator.LessThan:
                    return (CompareObjects(p1, p3) < 0);
                case BinaryOperator.LessThanOrEqual:
                    return (CompareObjects(p1, p3) <= 0);
                case BinaryOperator.GreaterThan:
                    return (CompareObjects(p1, p3) > 0);
                case BinaryOperator.GreaterThanOrEqual:
                    return (CompareObjects(p1, p3) >= 0);
                case BinaryOperator.AndAlso:
                    return (bool)p1 && (bool)p3;
                case BinaryOperator.OrElse:
                    return (bool)p1 || (bool)p3;
                default:
                    return MessageTemplate.CannotFindBinaryExpressionExecutor.ThrowError<bool>(new object[] { p1, p2, p3 });
            }
        }

        public static bool ValuesEqual(object p1, object p2)
        {
            if (p1 == p2)
            {
                return true;
            }
            if (FNone.Value == p1 || FNone.Value == p2)//object FNone
            {
                return false;
            }
            object[] array = p1 as object[];
            if (array != null)
            {
                object[] array2 = p2 as object[];
                for (int i = 0; i < array.Length; i++)
                {
                    if (CompareObjects(array[i], array2[i]) != 0)
                    {
                        return false;
                    }
                }
                return true;
            }
            return CompareObjects(p1, p2) == 0;
        }



        public static int CompareObjects(object p1, object p2)
        {
            if (p1 is Variant)//value
            {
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
                    return GlobalDatabaseConfig.StringComparison(pm, (string)p2);
                }
                return ((IComparable)p1).CompareTo(p2);
            }
        }
    }
    sealed class RowContext
    {
        public readonly TransactionIndex SourceIndex;
        public IndexRow CurrentRow;
        public RowContext(IndexRow p1)
        {
            CurrentRow = p1;
            SourceIndex = null;
        }

        public RowContext(TransactionIndex p1)
        {
            SourceIndex = p1;
        }
    }

    internal abstract class ExpressionEvaluator
    {
        static bool IsBooleanTrue(object p1)
        {
            return p1 is bool && (bool)p1;
        }
        public static object Evaluate(ExpressionNode p1, IndexRow p2)
        {
            return EvaluateWithContext(p1, new RowContext(p2));
        }
        public static object EvaluateWithContext(ExpressionNode p1, RowContext p2)
        {

            if (p1.NodeKind == NodeKind.ConstantValue)//Value
            {
                return ((ValueNode)p1).RuntimeValue;
            }
            if (p1.NodeKind == NodeKind.KeyColumnReference)//Index
            {
                int num = KeyColumnNode.GetColumnIndex(p1);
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

    sealed class IndexRangeScan : System.Collections.IEnumerable, System.Collections.Generic.IEnumerable<IndexRow>
    {
        readonly TypedPageManager<IndexRow> pageManager;
        readonly FileAddress rootAddress;
        readonly System.Comparison<IndexRow> keyComparison;
        readonly IndexRow lowerBound;
        readonly IndexRow upperBound;
        readonly UnaryFunction<IndexRow, bool> rowFilter;
        readonly bool isAscending;
        public static System.Collections.Generic.IEnumerable<IndexRow> Create(TypedPageManager<IndexRow> p1, FileAddress p2, bool p3, IndexField[] p4, System.Comparison<IndexRow> p5)
        {
            IndexRangeScan.ConditionPredicate a = new IndexRangeScan.ConditionPredicate();
            KeyRangeAnalyzer t = new KeyRangeAnalyzer(p4);
            IndexRow m1_o, m2_o;
            if (t.TryGetKeyRange(out m1_o, out m2_o, out a.ConditionNode))
            {
                UnaryFunction<IndexRow, bool> m3_o = a.ConditionNode != null ? new UnaryFunction<IndexRow, bool>(a.Matches) : null;
                return new IndexRangeScan(p1, p2, p5, m1_o, m2_o, m3_o, p3);
            }
            return EnumeratorAdapter<IndexRow>.Empty;
        }

        public IndexRangeScan(TypedPageManager<IndexRow> p1, FileAddress p2, System.Comparison<IndexRow> p3, IndexRow p4, IndexRow p5, UnaryFunction<IndexRow, bool> p6, bool p7)
        {
            pageManager = p1;
            rootAddress = p2;
            keyComparison = p3;
            lowerBound = p4;
            upperBound = p5;
            rowFilter = p6;
            isAscending = p7;
        }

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
            public PredicateFilter(System.Collections.Generic.IEnumerable<IndexRow> p1, UnaryFunction<IndexRow, bool> p2) : base(p1)
            {
                predicate = p2;
            }
            protected override bool IsMatch(IndexRow p1)
            {
                return predicate.Invoke(p1);
            }
        }

        sealed class ConditionPredicate
        {
            public ExpressionNode ConditionNode;

            internal bool Matches(IndexRow p1)
            {
                return ValueConversions.AsBoolean(ExpressionEvaluator.Evaluate(ConditionNode, p1));
            }
        }//end

        public System.Collections.Generic.IEnumerator<IndexRow> GetEnumerator()
        {
            return new IndexScanEnumerator(this);
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }


    }
    sealed class IndexScanEnumerator : System.IDisposable, System.Collections.IEnumerator, System.Collections.Generic.IEnumerator<IndexRow>
    {
        IndexRangeScan scan;
        System.Collections.Generic.IEnumerator<IndexRow> rowEnumerator;
        public IndexScanEnumerator(IndexRangeScan p1)
        {
            scan = p1;
            rowEnumerator = p1.CreateEnumerator();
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


    sealed class SortedRows : System.Collections.IEnumerable, System.Collections.Generic.IComparer<IndexRow>, System.Collections.Generic.IEnumerable<IndexRow>
    {
        System.Collections.Generic.IEnumerable<IndexRow> sourceRows;
        System.Collections.Generic.List<OrderByNode> orderByNodes;//IOrderList
        readonly RowContext rowContext;
        System.Collections.Generic.List<IndexRow> sortedList;
        public static SortedRows Create(System.Collections.Generic.IEnumerable<IndexRow> p1, TransactionIndex p2, System.Collections.Generic.List<OrderByNode> p3)
        {
            return new SortedRows(p1, p2, p3);
        }
        public SortedRows(System.Collections.Generic.IEnumerable<IndexRow> p1, TransactionIndex p2, System.Collections.Generic.List<OrderByNode> p3)
        {
            sourceRows = p1;
            rowContext = new RowContext(p2);
            orderByNodes = p3;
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



    abstract class RowFilter : System.Collections.IEnumerable, System.Collections.Generic.IEnumerable<IndexRow>
    {
        readonly System.Collections.Generic.IEnumerable<IndexRow> sourceRows;
        public RowFilter(System.Collections.Generic.IEnumerable<IndexRow> p1)
        {
            sourceRows = p1;
        }

        public System.Collections.Generic.IEnumerator<IndexRow> GetEnumerator()
        {
            System.Collections.Generic.IEnumerator<IndexRow> m1_o = sourceRows.GetEnumerator();
            return new RowFilterEnumerator(this, m1_o);
        }

        protected abstract bool IsMatch(IndexRow p1);

        public static bool IsTrueValue(object p1)
        {
            return ValueConversions.AsBoolean(p1);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private class RowFilterEnumerator : System.IDisposable, System.Collections.IEnumerator, System.Collections.Generic.IEnumerator<IndexRow>
        {
            private RowFilter rowFilter;
            private System.Collections.Generic.IEnumerator<IndexRow> sourceEnumerator;
            private IndexRow currentRow;
            public RowFilterEnumerator(RowFilter p1, System.Collections.Generic.IEnumerator<IndexRow> p2)
            {
                rowFilter = p1;
                sourceEnumerator = p2;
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
            public void Reset()
            {
                sourceEnumerator.Reset();
            }
        }//end
    }

    sealed class FilterRows : RowFilter
    {
        readonly ExpressionNode conditionNode;
        readonly RowContext rowContext;
        public FilterRows(System.Collections.Generic.IEnumerable<IndexRow> p1, TransactionIndex p2, ExpressionNode p3) : base(p1)
        {
            conditionNode = p3;
            rowContext = new RowContext(p2);
        }

        protected override bool IsMatch(IndexRow p1)
        {
            rowContext.CurrentRow = p1;
            return RowFilter.IsTrueValue(ExpressionEvaluator.EvaluateWithContext(conditionNode, rowContext));
        }
    }
}
