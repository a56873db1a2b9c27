namespace lanlaNix.ByteCodes
{
    using System;
    using System.Collections;
    using System.Collections.Generic;

    internal class C233 : IEnumerable, IEnumerable<C138>
    {
        private List<C138> items;
        private C198 context;

        public C233(IEnumerable<C138> source, C198 ctx)
        {
            context = ctx;
            items = new List<C138>(source);
        }

        private class PreloadEnumerator : IDisposable, IEnumerator, IEnumerator<C138>
        {
            private List<C138> pending;
            private IEnumerator<C138> inner;
            private C198 context;
            private int pendingIndex;

            public PreloadEnumerator(List<C138> list, C198 ctx)
            {
                inner = list.GetEnumerator();
                context = ctx;

                if (list.Count > 0)
                {
                    int k = 0;
                    int[] K = new[] { 0, list.Count - 1, list.Count / 2, list.Count / 3 };
                    foreach (int ii in K)
                    {
                        if (list[ii].m232(context))
                        {
                            k++;
                        }
                    }
                    if (k != K.Length)
                    {
                        pending = new List<C138>(list);
                        pending.Sort((a, b) => C72.f211(a.m81(), b.m81()));
                    }
                }
            }

            public C138 Current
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
                inner = C34.m128<IEnumerator<C138>>(inner);
            }

            public bool MoveNext()
            {
                if (inner.MoveNext())
                {
                    if (pending != null)
                    {
                        C138 current = inner.Current;
                        while (pendingIndex < pending.Count)
                        {
                            C138 x = pending[pendingIndex];
                            if (x.m228() > current.m228())
                            {
                                break;
                            }
                            x.m28(context);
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

        public IEnumerator<C138> GetEnumerator()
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
