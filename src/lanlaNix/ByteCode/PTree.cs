using System;
using System.Collections.Generic;

namespace lanlaNix.ByteCodes
{
    internal class C152<T> where T : class
    {
        private const byte MaxItems = 240;
        private LazyCache<T> cache;
        private C72 root;

        public C152(LazyCache<T> cache, C72 root)
        {
            this.cache = cache;
            this.root = root;
        }

        public LazyCache<T> GetCache()
        {
            return cache;
        }

        public List<C144<T>> GetBlocks()
        {
            List<C144<T>> result = new List<C144<T>>(1024);
            List<C144<T>> level = new List<C144<T>>();
            C144<T> rootBlock = cache.MoveFrom(root.f209);
            result.Add(rootBlock);
            if (rootBlock.dataArray.Count == 0)
            {
                return result;
            }
            level.Add(rootBlock);
            while (level.Count > 0)
            {
                C144<T>[] blocks = level.ToArray();
                level.Clear();
                for (int i = 0; i < blocks.Length; i++)
                {
                    C144<T> block = blocks[i];
                    byte count = block.dataArray.Count;
                    for (int j = 1; j <= count; j++)
                    {
                        long child = block.dataArray.ToSuffixLeft(j);
                        if (child != 0L)
                        {
                            C144<T> childBlock = cache.MoveFrom(child);
                            level.Add(childBlock);
                            result.Add(childBlock);
                            if (childBlock.dataArray.Count == 0)
                            {
                                C281.m514(null, null);
                            }
                        }
                    }
                }
            }
            return result;
        }

        public IEnumerable<T> iEnumerator(bool reverse)
        {
            return m281(new C154(), new C154(), !reverse);
        }

        public IEnumerable<T> m281(C154 low, C154 high, bool ascending)
        {
            C144<T> rootBlock = cache.MoveFrom(root.f209);
            if (rootBlock.dataArray.Count == 0)
            {
                return C167<T>.f411;
            }
            if (low != null && low.Comparison != null && high != null && high.Comparison != null
                && low.Comparison(low.Value, high.Value) > 0)
            {
                return C167<T>.f411;
            }
            Position stop;
            if (ascending)
            {
                stop = Position.Empty;
                if (high.Comparison != null)
                {
                    stop = Locate(cache, rootBlock, high.Comparison, high.Value);
                }
                return Iterator.Create(cache, rootBlock, stop, low, ascending);
            }
            Position first = Position.Empty;
            if (low.Comparison != null)
            {
                first = Locate(cache, rootBlock, low.Comparison, low.Value);
            }
            return Iterator.Create(cache, rootBlock, first, high, ascending);
        }

        public Position search(Comparison<T> comparison, T value)
        {
            C144<T> rootBlock = cache.MoveFrom(root.f209);
            if (rootBlock.dataArray.Count == 0)
            {
                return Position.Empty;
            }
            return Locate(cache, rootBlock, comparison, value);
        }

        private static Position Locate(LazyCache<T> cache, C144<T> block, Comparison<T> comparison, T value)
        {
            bool hasParent = false;
            Position parent = Position.Empty;
            int index;
            while (true)
            {
                index = block.dataArray.Search(value, comparison);
                if (index >= 0)
                {
                    break;
                }
                int next = ~index;
                if (next > block.dataArray.Count)
                {
                    if (hasParent)
                    {
                        return parent;
                    }
                    return Position.Create(block, index);
                }
                long child = block.dataArray.ToSuffixLeft(next);
                if (child == 0L)
                {
                    return Position.Create(block, index);
                }
                parent = Position.Create(block, index);
                hasParent = true;
                block = cache.MoveFrom(child);
            }
            return Position.Create(block, index);
        }

        public sealed class Position
        {
            public readonly int Index;
            public readonly C144<T> Block;

            public static Position Empty
            {
                get
                {
                    return Position.Create(null, 0);
                }
            }

            public static Position Create(C144<T> block, int index)
            {
                return new Position(block, index);
            }

            private Position(C144<T> block, int index)
            {
                Block = block;
                Index = index;
            }

            public T M
            {
                get
                {
                    return Block.dataArray[Index];
                }
            }

            public bool HasM
            {
                get
                {
                    return Block != null && Index > 0;
                }
            }

            public int Offset
            {
                get
                {
                    if (Index <= 0)
                    {
                        return ~Index;
                    }
                    return Index;
                }
            }
        }

        public sealed class C154
        {
            public readonly Comparison<T> Comparison;
            public readonly T Value;

            public C154(Comparison<T> comparison, T value)
            {
                Comparison = comparison;
                Value = value;
            }

            public C154()
            {
            }
        }

        private sealed class Iterator : EnumeratorBase<Iterator.State, Iterator.Frame, T>
        {
            public static IEnumerable<T> Create(LazyCache<T> cache, C144<T> rootBlock, Position stop, C154 bound, bool ascending)
            {
                State st = new State() { Cache = cache, Ascending = ascending, Started = false, Bound = bound, Stop = stop };
                Iterator iterator = new Iterator() { state = st };
                Frame frame = new Frame() { Block = rootBlock, Start = 1, End = rootBlock.dataArray.Count, Visited = false };
                iterator.Seek(frame);
                if (frame.Start > frame.End)
                {
                    return C167<T>.f411;
                }
                iterator.stack.Push(frame);
                return new C167<T>(iterator);
            }

            public override bool MoveNext()
            {
                if (stack.IsEmpty)
                {
                    return false;
                }
                if (state.Ascending)
                {
                    return MoveAscending();
                }
                return MoveDescending();
            }

            private void Seek(Frame frame)
            {
                if (!state.Started)
                {
                    C144<T> block = frame.Block;
                    if (state.Ascending)
                    {
                        if (state.Bound.Comparison != null)
                        {
                            int index = block.dataArray.Search(state.Bound.Value, state.Bound.Comparison);
                            if (index > 0)
                            {
                                frame.Start = (byte)index;
                                return;
                            }
                            frame.Start = (byte)~index;
                            return;
                        }
                        state.Started = true;
                        return;
                    }
                    if (state.Bound.Comparison != null)
                    {
                        int index = block.dataArray.Search(state.Bound.Value, state.Bound.Comparison);
                        if (index > 0)
                        {
                            frame.End = (byte)index;
                            state.Started = true;
                            return;
                        }
                        byte end = (byte)~index;
                        if (end > frame.End)
                        {
                            state.Started = true;
                            return;
                        }
                        frame.End = end;
                        return;
                    }
                    state.Started = true;
                }
            }

            private bool MoveAscending()
            {
                Frame frame = stack.Pop();
                while (true)
                {
                    if (frame.Visited)
                    {
                        break;
                    }
                    long child = frame.Block.dataArray.ToSuffixLeft(frame.Start);
                    if (child == 0L)
                    {
                        break;
                    }
                    frame.Visited = true;
                    stack.Push(frame);
                    C144<T> block = state.Cache.MoveFrom(child);
                    frame = new Frame() { Block = block, Start = 1, End = block.dataArray.Count, Visited = false };
                    Seek(frame);
                    if (frame.Start > frame.End)
                    {
                        frame = stack.Pop();
                    }
                }
                if (frame.Block == state.Stop.Block)
                {
                    int index = state.Stop.Index;
                    if (index > 0)
                    {
                        if (index < frame.Start)
                        {
                            return false;
                        }
                    }
                    else if (~index <= frame.Start)
                    {
                        return false;
                    }
                }
                state.Started = true;
                current = frame.Block.dataArray[frame.Start];
                frame.Start++;
                frame.Visited = false;
                if (frame.Start <= frame.End)
                {
                    stack.Push(frame);
                }
                return true;
            }

            private bool MoveDescending()
            {
                Frame frame = stack.Pop();
                while (true)
                {
                    bool last = false;
                    bool found;
                    if (frame.Block == state.Stop.Block)
                    {
                        int index = state.Stop.Index;
                        if (index > 0)
                        {
                            if (index > frame.End)
                            {
                                return false;
                            }
                        }
                        else
                        {
                            if (~index > frame.End)
                            {
                                return false;
                            }
                            if (~index == frame.End)
                            {
                                last = true;
                            }
                        }
                    }
                    if (frame.Visited)
                    {
                        state.Started = true;
                    }
                    found = false;
                    if (state.Started)
                    {
                        current = frame.Block.dataArray[frame.End];
                        found = true;
                    }
                    if (last)
                    {
                        stack.Clear();
                    }
                    else
                    {
                        long child = frame.Block.dataArray.ToSuffixLeft(frame.End);
                        frame.End--;
                        frame.Visited = true;
                        if (frame.End >= frame.Start)
                        {
                            stack.Push(frame);
                        }
                        if (child != 0L)
                        {
                            C144<T> block = state.Cache.MoveFrom(child);
                            frame = new Frame() { Block = block, Start = 1, End = block.dataArray.Count, Visited = false };
                            Seek(frame);
                            if (frame.End >= frame.Start)
                            {
                                stack.Push(frame);
                            }
                        }
                    }
                    if (found)
                    {
                        return true;
                    }
                    if (stack.IsEmpty)
                    {
                        break;
                    }
                    frame = stack.Pop();
                }
                return false;
            }

            internal sealed class State
            {
                public LazyCache<T> Cache;
                public bool Ascending;
                public bool Started;
                public Position Stop;
                public C154 Bound;
            }

            internal sealed class Frame
            {
                public C144<T> Block;
                public byte Start;
                public byte End;
                public bool Visited;
            }
        }
    }
}
