using System;
using System.Collections;
using System.Collections.Generic;

namespace lanlaNix.ByteCodes
{
    internal abstract class EnumeratorBase<C, S, T> : IDisposable, IEnumerator, IEnumerator<T>
        where C : class
        where S : class
        where T : class
    {
        protected C state;
        protected ItemStack<S> stack;
        protected T current;

        public abstract bool MoveNext();

        public EnumeratorBase()
        {
            stack = ItemStack<S>.Create();
        }

        public T Current
        {
            get
            {
                return current;
            }
        }

        public void Dispose()
        {
        }

        object IEnumerator.Current
        {
            get
            {
                return Current;
            }
        }

        public void Reset()
        {
            throw new NotSupportedException();
        }
    }

    internal class ItemStacks
    {
        public static void Push<T1, T2, T3, T4>(ItemStack<StackItem<T1, T2, T3, T4>> stack, T1 first, T2 second, T3 third, T4 fourth)
            where T1 : class
            where T2 : class
            where T3 : class
            where T4 : class
        {
            stack.Push(new StackItem<T1, T2, T3, T4>(first, second, third, fourth));
        }

        public static void Push<T1, T2>(ItemStack<StackItem<T1, T2>> stack, T1 key, T2 value)
            where T1 : class
            where T2 : class
        {
            stack.Push(new StackItem<T1, T2>(key, value));
        }

        public static readonly int DefaultCapacity = 32;
    }

    internal sealed class ItemStack<T> : ItemStacks where T : class
    {
        private List<T> items;
        private int capacity;

        public static ItemStack<T> Create()
        {
            return new ItemStack<T>(DefaultCapacity);
        }

        private ItemStack(int capacity)
        {
            this.capacity = capacity;
            items = new List<T>(capacity);
        }

        public ItemStack()
        {
            items = new List<T>();
        }

        public void Push(T item)
        {
            items.Add(item);
        }

        public void Clear()
        {
            items.Clear();
        }

        public T Pop()
        {
            int count = items.Count;
            T item = items[count - 1];
            items.RemoveAt(count - 1);
            return item;
        }

        public bool IsEmpty
        {
            get
            {
                return items.Count == 0;
            }
        }
    }

    internal sealed class EnumeratorAdapter<T> : IEnumerable<T>, IEnumerable where T : class
    {
        private IEnumerator<T> enumerator;

        public EnumeratorAdapter(IEnumerator<T> enumerator)
        {
            this.enumerator = enumerator;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return enumerator;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public static readonly EnumeratorAdapter<T> Empty = new EnumeratorAdapter<T>(new EmptyEnumerator());

        public class EmptyEnumerator : IEnumerator<T>, IDisposable, IEnumerator
        {
            public T Current
            {
                get
                {
                    return default(T);
                }
            }

            public void Dispose()
            {
            }

            object IEnumerator.Current
            {
                get
                {
                    return Current;
                }
            }

            public bool MoveNext()
            {
                return false;
            }

            public void Reset()
            {
            }
        }
    }
}
