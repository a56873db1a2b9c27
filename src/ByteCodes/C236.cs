namespace lanlaNix.ByteCodes
{
    using System;
    using System.Collections;
    using System.Collections.Generic;

    internal sealed class C236<V> : IEnumerable<V>, IEnumerable
        where V : class, new()
    {
        private readonly IEnumerable<C138> source;
        private readonly bool option;
        private readonly C198 context;

        public C236(C198 ctx, IEnumerable<C138> items, bool flag)
        {
            context = ctx;
            source = items;
            option = flag;
        }

        private sealed class ObjectEnumerator : IEnumerator<V>, IDisposable, IEnumerator
        {
            private readonly C236<V> owner;
            private IEnumerator<C138> inner;
            private V current;

            public ObjectEnumerator(C236<V> parent)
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
                inner = C34.m128<IEnumerator<C138>>(inner);
            }

            public bool MoveNext()
            {
                if (inner.MoveNext())
                {
                    current = inner.Current.m233<V>(owner.context, owner.option);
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
