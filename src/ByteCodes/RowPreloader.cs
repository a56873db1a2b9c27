/*
 * Takes a snapshot of a row sequence into a list and replays it in the same order, while loading
 * row data ahead in file-address order. The enumerator samples a few rows for prior access. Unless
 * every sample was accessed, it keeps a second, address-sorted copy. Before yielding each row, it
 * calls GetData on every pending row positioned at or before that row. Only the order of data
 * reads changes, not the order of output.
 */
namespace lanlaNix.ByteCodes
{
    using System;
    using System.Collections;
    using System.Collections.Generic;

    internal class RowPreloader : IEnumerable, IEnumerable<IndexRow>
    {
        private List<IndexRow> items;
        private TransactionIndex context;

        public RowPreloader(IEnumerable<IndexRow> source, TransactionIndex ctx)
        {
            context = ctx;
            // The source is enumerated once here, at construction, not on each GetEnumerator.
            items = new List<IndexRow>(source);
        }

        private class PreloadEnumerator : IDisposable, IEnumerator, IEnumerator<IndexRow>
        {
            private List<IndexRow> pending;
            private IEnumerator<IndexRow> inner;
            private TransactionIndex context;
            /// <summary>
            /// Index into pending of the next row still to load; it only moves forward.
            /// </summary>
            private int pendingIndex;

            public PreloadEnumerator(List<IndexRow> list, TransactionIndex ctx)
            {
                inner = list.GetEnumerator();
                context = ctx;

                if (list.Count > 0)
                {
                    int k = 0;
                    // Samples the first, last, middle and one-third rows. With 10 rows the indices
                    // are 0, 9, 5 and 3; with one row, index 0 is counted four times. Preloading
                    // is skipped only when all four samples report WasAccessed.
                    int[] K = new[] { 0, list.Count - 1, list.Count / 2, list.Count / 3 };
                    foreach (int ii in K)
                    {
                        if (list[ii].WasAccessed(context))
                        {
                            k++;
                        }
                    }
                    if (k != K.Length)
                    {
                        pending = new List<IndexRow>(list);
                        pending.Sort((a, b) => FileAddress.CompareByStart(a.GetFileAddress(), b.GetFileAddress()));
                    }
                }
            }

            public IndexRow Current
            {
                get
                {
                    return inner.Current;
                }
            }

            object System.Collections.IEnumerator.Current
            {
                get
                {
                    return Current;
                }
            }

            public void Dispose()
            {
                inner = DisposeHelper.SafeDispose<IEnumerator<IndexRow>>(inner);
            }

            public bool MoveNext()
            {
                if (inner.MoveNext())
                {
                    if (pending != null)
                    {
                        IndexRow current = inner.Current;
                        // Loads pending rows up to the current row's position, so data reads
                        // advance through the sorted address order as enumeration proceeds.
                        while (pendingIndex < pending.Count)
                        {
                            IndexRow x = pending[pendingIndex];
                            if (x.GetPosition() > current.GetPosition())
                            {
                                break;
                            }
                            x.GetData(context);
                            pendingIndex++;
                        }
                    }
                    return true;
                }
                else
                {
                    return false;
                }
            }

            public void Reset()
            {
                inner.Reset();
            }
        }

        public IEnumerator<IndexRow> GetEnumerator()
        {
            return new PreloadEnumerator(items, context);
        }

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion
    }
}
