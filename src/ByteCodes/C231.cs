namespace lanlaNix.ByteCodes
{
    using System;
    using System.Collections;
    using System.Collections.Generic;

    internal sealed class C231 : IEnumerable, IEnumerable<C138>
    {
        private IEnumerable<C138> source;
        private long skipCount;
        private long takeCount;

        public C231(IEnumerable<C138> items, long skip, long take)
        {
            source = items;
            skipCount = skip;
            takeCount = take;
        }

        private sealed class SkipTakeEnumerator : IEnumerator, IDisposable, IEnumerator<C138>
        {
            private IEnumerator<C138> inner;
            private readonly long skipCount;
            private readonly long takeCount;
            private long remaining;

            public SkipTakeEnumerator(IEnumerator<C138> enumerator, long skip, long take)
            {
                inner = enumerator;
                takeCount = take;
                skipCount = skip;

                SkipLeading();
            }

            public C138 Current
            {
                get
                {
                    return inner.Current;
                }
            }

            public void Dispose()
            {
                inner = C34.m128<IEnumerator<C138>>(inner);
            }

            public bool MoveNext()
            {
                if (remaining == 0L)
                {
                    return false;
                }
                else if (inner.MoveNext())
                {
                    if (remaining >= 0L)
                    {
                        remaining--;
                    }
                    return true;
                }
                else
                {
                    return false;
                }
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
                inner.Reset();
                SkipLeading();
            }

            private void SkipLeading()
            {
                remaining = takeCount;
                long cnt = skipCount;
                if (cnt == 0L && remaining < 0L)
                {
                    return;
                }
                while (cnt > 0L)
                {
                    if (inner.MoveNext())
                    {
                        cnt--;
                    }
                    else
                    {
                        remaining = 0L;
                        return;
                    }
                }
            }
        }

        public IEnumerator<C138> GetEnumerator()
        {
            return new SkipTakeEnumerator(source.GetEnumerator(), skipCount, takeCount);
        }

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion
    }
}
