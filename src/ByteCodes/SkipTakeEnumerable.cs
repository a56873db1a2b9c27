/*
 * Applies a skip count and a take limit to a row sequence; a negative take means no limit. The
 * skip is done eagerly when an enumerator is created, by advancing the source skipCount times. The
 * take is counted down in MoveNext.
 */
namespace lanlaNix.ByteCodes
{
    using System;
    using System.Collections;
    using System.Collections.Generic;

    internal sealed class SkipTakeEnumerable : IEnumerable, IEnumerable<IndexRow>
    {
        private IEnumerable<IndexRow> source;
        private long skipCount;
        private long takeCount;

        public SkipTakeEnumerable(IEnumerable<IndexRow> items, long skip, long take)
        {
            source = items;
            skipCount = skip;
            takeCount = take;
        }

        private sealed class SkipTakeEnumerator : IEnumerator, IDisposable, IEnumerator<IndexRow>
        {
            private IEnumerator<IndexRow> inner;
            private readonly long skipCount;
            private readonly long takeCount;
            private long remaining;

            public SkipTakeEnumerator(IEnumerator<IndexRow> enumerator, long skip, long take)
            {
                inner = enumerator;
                takeCount = take;
                skipCount = skip;

                // Skipping happens here, so GetEnumerator already consumes the skipped rows.
                SkipLeading();
            }

            public IndexRow Current
            {
                get
                {
                    return inner.Current;
                }
            }

            public void Dispose()
            {
                inner = DisposeHelper.SafeDispose<IEnumerator<IndexRow>>(inner);
            }

            public bool MoveNext()
            {
                // remaining counts the rows still allowed; at zero the source is not touched
                // again. It is decremented only while non-negative, so a negative take never
                // reaches zero. Example: skip 2 and take 3 over rows r0 to r9 consume r0 and r1 up
                // front, then yield r2, r3 and r4, then return false.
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

            /// <summary>
            /// Resets remaining to the take limit and advances past the skipped rows. If the source
            /// ends first, remaining is set to zero so MoveNext yields nothing. The early return
            /// covers no skip with no limit, where there is nothing to prepare.
            /// </summary>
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

        public IEnumerator<IndexRow> GetEnumerator()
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
