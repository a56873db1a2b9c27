/*
 * Lazily turns a sequence of index rows into objects of type V. Each MoveNext advances the source
 * enumerator and calls ReadAs on the current row with the stored transaction index and flag. Each
 * GetEnumerator starts a fresh pass over the source.
 */
namespace lanlaNix.ByteCodes
{
    using System;
    using System.Collections;
    using System.Collections.Generic;

    internal sealed class MaterializedRows<V> : IEnumerable<V>, IEnumerable
        where V : class, new()
    {
        private readonly IEnumerable<IndexRow> source;
        private readonly bool option;
        private readonly TransactionIndex context;

        public MaterializedRows(TransactionIndex ctx, IEnumerable<IndexRow> items, bool flag)
        {
            context = ctx;
            source = items;
            option = flag;
        }

        /// <summary>
        /// Current is null before the first MoveNext and after one that returned false.
        /// </summary>
        private sealed class ObjectEnumerator : IEnumerator<V>, IDisposable, IEnumerator
        {
            private readonly MaterializedRows<V> owner;
            private IEnumerator<IndexRow> inner;
            private V current;

            public ObjectEnumerator(MaterializedRows<V> parent)
            {
                owner = parent;
                inner = owner.source.GetEnumerator();
            }

            public V Current
            {
                get
                {
                    return current;
                }
            }

            public void Dispose()
            {
                // Hands the source enumerator to DisposeHelper.SafeDispose and keeps what it
                // returns.
                inner = DisposeHelper.SafeDispose<IEnumerator<IndexRow>>(inner);
            }

            public bool MoveNext()
            {
                if (inner.MoveNext())
                {
                    // Each object is built only when reached, so the transaction index and flag
                    // apply at iteration time, not at construction.
                    current = inner.Current.ReadAs<V>(owner.context, owner.option);
                    return true;
                }

                current = null;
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
            /// Only rewinds the source enumerator; current keeps its value until the next MoveNext.
            /// </summary>
            public void Reset()
            {
                inner.Reset();
            }
        }

        public IEnumerator<V> GetEnumerator()
        {
            return new ObjectEnumerator(this);
        }

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion
    }
}
