/*
 * Turns the per-column conditions of an index lookup into a start key, an end key and a leftover
 * filter expression. TryGetKeyRange runs Analyze on each column's condition. Analyze walks
 * comparison, && and || nodes, reads constant bounds through GetBound and merges them into a
 * KeyRange of upper bound, lower bound and filter. With one condition the bounds become scalar
 * keys. With several, the bounds are laid into arrays of column values, and a wildcard fills each
 * column that stops contributing. Each key is paired with MinSuffix or MaxSuffix according to
 * whether its bound is inclusive.
 */
namespace lanlaNix.ByteCodes
{
    internal sealed class KeyRangeAnalyzer
    {
        /// <summary>
        /// The two suffixes are built from the smallest and largest long values. An inclusive start
        /// and an exclusive end take MinSuffix. An exclusive start and an inclusive end take
        /// MaxSuffix.
        /// </summary>
        private static readonly FileAddress MinSuffix = FileAddress.Create(long.MinValue, 0);
        private static readonly FileAddress MaxSuffix = FileAddress.Create(long.MaxValue, 0);
        /// <summary>
        /// Position i in this array becomes position i in the composite start and end key arrays
        /// built by TryGetKeyRange.
        /// </summary>
        private IndexField[] conditions;
        public KeyRangeAnalyzer(IndexField[] items)
        {
            conditions = items;
        }

        /// <summary>
        /// One end of a range: the constant compared against, and whether equality is included
        /// (true for ==, &lt;= and &gt;=). The parameterless form leaves Value null and Inclusive
        /// false.
        /// </summary>
        public sealed class Bound
        {
            public readonly object Value;
            public readonly bool Inclusive;
            public Bound() { }

            public Bound(object value, bool inclusive)
            {
                Value = value;
                Inclusive = inclusive;
            }
        }

        /// <summary>
        /// Result of Analyze. Upper or Lower is null where the condition sets no bound on that
        /// side. Filter holds what the bounds alone do not express, or null.
        /// </summary>
        private sealed class KeyRange
        {
            public readonly Bound Upper;
            public readonly Bound Lower;
            public readonly ExpressionNode Filter;
            public KeyRange() : this(null, null) { }

            /// <summary>
            /// Constructors take the upper bound first, then the lower; swapping the arguments
            /// inverts a range.
            /// </summary>
            public KeyRange(Bound upper, Bound lower) : this(upper, lower, null) { }
            public KeyRange(Bound upper, Bound lower, ExpressionNode filter)
            {
                Upper = upper;
                Lower = lower;
                Filter = filter;
            }
        }

        /// <summary>
        /// A null start or end means the scan is open on that side. Every path that reaches the end
        /// returns true; zero conditions go to ExceptionHelper.Throw first.
        /// </summary>
        public bool TryGetKeyRange(out IndexRow start, out IndexRow end, out ExpressionNode filter)
        {
            start = null;
            end = null;
            filter = null;
            if (conditions.Length == 0)
            {
                ExceptionHelper.Throw();
            }
            else if (conditions.Length == 1)
            {
                KeyRange l01 = Analyze(conditions[0].ConditionNode);
                Bound v = l01.Lower;
                // A lower bound becomes the start key and an upper bound the end key; a missing
                // bound leaves that side null.
                start = v != null ? new IndexRow(v.Inclusive ? MinSuffix : MaxSuffix, v.Value) : null;

                Bound v2 = l01.Upper;
                end = v2 != null ? new IndexRow(v2.Inclusive ? MaxSuffix : MinSuffix, v2.Value) : null;

                filter = l01.Filter;
            }
            else
            {
                // a gathers start-key column values and b end-key values. Every slot starts as the
                // wildcard, so a column without a usable bound matches anything.
                object[] a = new object[conditions.Length];
                object[] b = new object[conditions.Length];
                // ai and aj record whether the start and end keys are still inclusive. They only
                // change from true to false, so one exclusive column makes the whole key
                // exclusive. ia and ib stay true only while every earlier column supplied a bound
                // on that side; after the first gap, later columns keep their wildcard on that
                // side.
                bool ai = true;
                bool aj = true;
                bool ia = true;
                bool ib = true;
                for (int i = 0; i < conditions.Length; i++)
                {
                    a[i] = ColumnKeySerializer.WildcardArrayComparer.Wildcard;
                    b[i] = ColumnKeySerializer.WildcardArrayComparer.Wildcard;

                    KeyRange l01 = Analyze(conditions[i].ConditionNode);
                    // The first column contributes only Analyze's leftover filter. Each later
                    // column has its complete condition and-ed into the filter, unless that
                    // condition is a bare key column reference.
                    if (i == 0)
                    {
                        filter = l01.Filter;
                    }
                    else
                    {
                        ExpressionNode wc = conditions[i].ConditionNode;
                        if (wc.NodeKind != NodeKind.KeyColumnReference)
                        {
                            if (filter == null)
                            {
                                filter = wc;
                            }
                            else
                            {
                                filter = BinaryNode.CreateNode(NodeBuilders.Shared, filter, BinaryOperator.AndAlso, wc);
                            }
                        }
                    }
                    Bound v = l01.Lower;
                    Bound v2 = l01.Upper;

                    if (ia)
                    {
                        if (v != null)
                        {
                            a[i] = v.Value;
                            if (ai)
                            {
                                ai = v.Inclusive;
                            }
                        }
                        else
                        {
                            ia = false;
                        }
                    }
                    if (ib)
                    {
                        if (v2 != null)
                        {
                            b[i] = v2.Value;
                            if (aj)
                            {
                                aj = v2.Inclusive;
                            }
                        }
                        else
                        {
                            ib = false;
                        }
                    }
                }

                // Example with conditions x == 5 and y > 3. Column 0 gives Lower = Upper = (5,
                // inclusive), so a[0] = b[0] = 5. Column 1 gives only Lower (3, exclusive): a[1] =
                // 3 and ai turns false, while ib turns false and b[1] stays the wildcard. The
                // filter is y > 3, start is [5, 3] with MaxSuffix and end is [5, wildcard] with
                // MaxSuffix. An inclusive key made only of wildcards bounds nothing, so that side
                // stays open.
                if (ai && ColumnKeySerializer.WildcardArrayComparer.AreAllWildcards(a))
                {
                    start = null;
                }
                else
                {
                    start = new IndexRow(ai ? MinSuffix : MaxSuffix, (object)a);
                }

                if (aj && ColumnKeySerializer.WildcardArrayComparer.AreAllWildcards(b))
                {
                    end = null;
                }
                else
                {
                    end = new IndexRow(aj ? MaxSuffix : MinSuffix, (object)b);
                }
            }
            return true;
        }

        /// <summary>
        /// Reads a comparison of a key column against a constant, evaluating the constant with a
        /// null argument. The return value tells where the column was: true on the left, false on
        /// the right. It is null for any other shape, and the empty bound is then ignored by
        /// Analyze.
        /// </summary>
        private static bool? GetBound(BinaryNode compare, out Bound bound)
        {
            bool b = compare.Operator == BinaryOperator.Equal || compare.Operator == BinaryOperator.LessThanOrEqual || compare.Operator == BinaryOperator.GreaterThanOrEqual;
            if (compare.LeftOperand.NodeKind == NodeKind.KeyColumnReference && compare.RightOperand.NodeKind == NodeKind.ConstantValue)
            {
                bound = new Bound(ExpressionEvaluator.Evaluate(compare.RightOperand, null), b);
                return true;
            }
            else if (compare.RightOperand.NodeKind == NodeKind.KeyColumnReference && compare.LeftOperand.NodeKind == NodeKind.ConstantValue)
            {
                bound = new Bound(ExpressionEvaluator.Evaluate(compare.LeftOperand, null), b);
                return false;
            }
            else
            {
                bound = new Bound();
                return null;
            }
        }

        /// <summary>
        /// Recursive. A comparison with a constant gives bounds and no filter. &amp;&amp;
        /// intersects both sides' ranges and and-combines their filters. || unions the ranges and
        /// keeps the whole expression as filter. Anything else yields no bounds and the whole node
        /// as filter; this includes operands that are not column against constant, and operators
        /// such as !=.
        /// </summary>
        private static KeyRange Analyze(ExpressionNode code)
        {
            // A bare key column reference constrains nothing and needs no filter.
            if (code.NodeKind == NodeKind.KeyColumnReference)
            {
                return new KeyRange();
            }

            if (ExpressionKinds.IsOperator(code.NodeKind))
            {
                BinaryNode hu = new BinaryNode(code);
                if (hu.Operator == BinaryOperator.Equal)
                {
                    Bound bound;
                    bool? h = GetBound(hu, out bound);
                    if (h != null)
                    {
                        // Equality fixes both ends at the same inclusive bound.
                        return new KeyRange(bound, bound);
                    }
                }
                else if (hu.Operator == BinaryOperator.LessThan || hu.Operator == BinaryOperator.LessThanOrEqual)
                {
                    Bound bound;
                    bool? h = GetBound(hu, out bound);
                    if (h != null)
                    {
                        // x < c caps x from above, so the bound is Upper; c < x caps x from below,
                        // so the bound is Lower.
                        return h.Value ? new KeyRange(bound, null) : new KeyRange(null, bound);
                    }
                }
                else if (hu.Operator == BinaryOperator.GreaterThan || hu.Operator == BinaryOperator.GreaterThanOrEqual)
                {
                    Bound bound;
                    bool? h = GetBound(hu, out bound);
                    if (h != null)
                    {
                        // x > c gives a lower bound; c > x gives an upper bound.
                        return h.Value ? new KeyRange(null, bound) : new KeyRange(bound, null);
                    }
                }
                else if (hu.Operator == BinaryOperator.AndAlso) // &&
                {
                    // Only when neither operand is constant; otherwise the node falls through to
                    // the whole-node filter at the end.
                    if (!QueryAnalysis.IsConstant(hu.RightOperand) && !QueryAnalysis.IsConstant(hu.LeftOperand))
                    {
                        KeyRange op2 = Analyze(hu.LeftOperand);
                        KeyRange op3 = Analyze(hu.RightOperand);
                        Bound o11 = op2.Upper;
                        Bound o12 = op2.Lower;
                        ExpressionNode n3 = op2.Filter;
                        // Keeps the higher lower bound, and a side without one takes the other
                        // side's. On equal values an inclusive left bound yields to the right one,
                        // which is as tight or tighter. Example: x > 3 && x >= 5 compares 3 with
                        // 5, gets a negative result and keeps (5, inclusive).
                        if (o12 != null)
                        {
                            if (op3.Lower != null)
                            {
                                int cm = ObjectComparer.CompareObjects(o12.Value, op3.Lower.Value);
                                if (cm < 0 || (cm == 0 && o12.Inclusive))
                                {
                                    o12 = op3.Lower;
                                }
                            }
                        }
                        else
                        {
                            o12 = op3.Lower;
                        }
                        // Keeps the lower upper bound, with the same fallback and tie rule.
                        if (o11 != null)
                        {
                            if (op3.Upper != null)
                            {
                                int bm = ObjectComparer.CompareObjects(o11.Value, op3.Upper.Value);
                                if (bm > 0 || (bm == 0 && o11.Inclusive))
                                {
                                    o11 = op3.Upper;
                                }
                            }
                        }
                        else
                        {
                            o11 = op3.Upper;
                        }
                        // Leftover filters of both sides are joined with &&; if only one exists,
                        // it is used alone.
                        if (n3 == null)
                        {
                            n3 = op3.Filter;
                        }
                        else
                        {
                            if (op3.Filter != null)
                            {
                                n3 = BinaryNode.CreateNode(NodeBuilders.Shared, n3, BinaryOperator.AndAlso, op3.Filter);
                            }
                        }
                        return new KeyRange(o11, o12, n3);
                    }
                }
                else if (hu.Operator == BinaryOperator.OrElse) //||
                {
                    if (!QueryAnalysis.IsConstant(hu.RightOperand) && !QueryAnalysis.IsConstant(hu.LeftOperand))
                    {
                        KeyRange op2 = Analyze(hu.LeftOperand);
                        KeyRange op3 = Analyze(hu.RightOperand);
                        Bound o11 = op2.Upper;
                        Bound o12 = op2.Lower;
                        // Keeps the lower of the two lower bounds; if either side has none, the
                        // union has none. On a tie, an exclusive left bound gives way to the right
                        // one.
                        if (o12 != null)
                        {
                            if (op3.Lower != null)
                            {
                                int bm = ObjectComparer.CompareObjects(o12.Value, op3.Lower.Value);
                                if (bm > 0 || (bm == 0 && !o12.Inclusive))
                                {
                                    o12 = op3.Lower;
                                }
                            }
                            else
                            {
                                o12 = null;
                            }
                        }
                        // Upper bounds mirror this: the higher wins, and a missing one on either
                        // side opens the top. Example: x < 3 || x > 7 gets Lower null from the
                        // left and Upper null from the right, so both ends end up null.
                        if (o11 != null)
                        {
                            if (op3.Upper != null)
                            {
                                int n3 = ObjectComparer.CompareObjects(o11.Value, op3.Upper.Value);
                                if (n3 < 0 || (n3 == 0 && !o11.Inclusive))
                                {
                                    o11 = op3.Upper;
                                }
                            }
                            else
                            {
                                o11 = null;
                            }
                        }
                        // The merged range covers more than the || condition itself, so the full
                        // expression stays as the filter.
                        return new KeyRange(o11, o12, code);
                    }
                }
            }

            return new KeyRange(null, null, code);
        }
    }
}
