using System;
using System.Collections.Generic;

namespace lanlaNix.ByteCodes
{
    internal class PTree<T> where T : class
    {
        private const byte MaxItems = 240;
        private LazyCache<T> cache;
        private CacheAddress root;

        public PTree(LazyCache<T> cache, CacheAddress root)
        {
            this.cache = cache;
            this.root = root;
        }

        public LazyCache<T> GetCache()
        {
            return cache;
        }

        public List<BKBlock<T>> GetBlocks()
        {
            List<BKBlock<T>> result = new List<BKBlock<T>>(1024);
            List<BKBlock<T>> level = new List<BKBlock<T>>();
            BKBlock<T> rootBlock = cache.Find(root.position);
            result.Add(rootBlock);
            if (rootBlock.Items.Count == 0)
            {
                return result;
            }
            level.Add(rootBlock);
            while (level.Count > 0)
            {
                BKBlock<T>[] blocks = level.ToArray();
                level.Clear();
                for (int i = 0; i < blocks.Length; i++)
                {
                    BKBlock<T> block = blocks[i];
                    byte count = block.Items.Count;
                    for (int j = 1; j <= count; j++)
                    {
                        long child = block.Items.Child(j);
                        if (child != 0L)
                        {
                            BKBlock<T> childBlock = cache.Find(child);
                            level.Add(childBlock);
                            result.Add(childBlock);
                            if (childBlock.Items.Count == 0)
                            {
                                Helper.Throw(null, null);
                            }
                        }
                    }
                }
            }
            return result;
        }

        public IEnumerable<T> Select(bool ascending)
        {
            return Select(new Bound(), new Bound(), ascending);
        }

        public IEnumerable<T> Select(Bound low, Bound high, bool ascending)
        {
            BKBlock<T> rootBlock = cache.Find(root.position);
            if (rootBlock.Items.Count == 0)
            {
                return EnumeratorWrapper<T>.Empty;
            }
            if (low != null && low.Comparison != null && high != null && high.Comparison != null
                && low.Comparison(low.Value, high.Value) > 0)
            {
                return EnumeratorWrapper<T>.Empty;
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

        public Position Find(Comparison<T> comparison, T value)
        {
            BKBlock<T> rootBlock = cache.Find(root.position);
            if (rootBlock.Items.Count == 0)
            {
                return Position.Empty;
            }
            return Locate(cache, rootBlock, comparison, value);
        }

        private static Position Locate(LazyCache<T> cache, BKBlock<T> block, Comparison<T> comparison, T value)
        {
            bool hasParent = false;
            Position parent = Position.Empty;
            int index;
            while (true)
            {
                index = block.Items.Search(value, comparison);
                if (index >= 0)
                {
                    break;
                }
                int next = ~index;
                if (next > block.Items.Count)
                {
                    if (hasParent)
                    {
                        return parent;
                    }
                    return Position.Create(block, index);
                }
                long child = block.Items.Child(next);
                if (child == 0L)
                {
                    return Position.Create(block, index);
                }
                parent = Position.Create(block, index);
                hasParent = true;
                block = cache.Find(child);
            }
            return Position.Create(block, index);
        }

        public sealed class Position
        {
            public readonly int Index;
            public readonly BKBlock<T> Block;

            public static Position Empty
            {
                get
                {
                    return Position.Create(null, 0);
                }
            }

            public static Position Create(BKBlock<T> block, int index)
            {
                return new Position(block, index);
            }

            private Position(BKBlock<T> block, int index)
            {
                Block = block;
                Index = index;
            }

            public T Value
            {
                get
                {
                    return Block.Items[Index];
                }
            }

            public bool Found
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

        public sealed class Bound
        {
            public readonly Comparison<T> Comparison;
            public readonly T Value;

            public Bound(Comparison<T> comparison, T value)
            {
                Comparison = comparison;
                Value = value;
            }

            public Bound()
            {
            }
        }

        private sealed class Iterator : EnumeratorBase<Iterator.State, Iterator.Frame, T>
        {
            public static IEnumerable<T> Create(LazyCache<T> cache, BKBlock<T> rootBlock, Position stop, Bound bound, bool ascending)
            {
                State st = new State() { Cache = cache, Ascending = ascending, Started = false, Bound = bound, Stop = stop };
                Iterator iterator = new Iterator() { state = st };
                Frame frame = new Frame() { Block = rootBlock, Start = 1, End = rootBlock.Items.Count, Visited = false };
                iterator.Seek(frame);
                if (frame.Start > frame.End)
                {
                    return EnumeratorWrapper<T>.Empty;
                }
                iterator.stack.Push(frame);
                return new EnumeratorWrapper<T>(iterator);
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
                    BKBlock<T> block = frame.Block;
                    if (state.Ascending)
                    {
                        if (state.Bound.Comparison != null)
                        {
                            int index = block.Items.Search(state.Bound.Value, state.Bound.Comparison);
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
                        int index = block.Items.Search(state.Bound.Value, state.Bound.Comparison);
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
                    long child = frame.Block.Items.Child(frame.Start);
                    if (child == 0L)
                    {
                        break;
                    }
                    frame.Visited = true;
                    stack.Push(frame);
                    BKBlock<T> block = state.Cache.Find(child);
                    frame = new Frame() { Block = block, Start = 1, End = block.Items.Count, Visited = false };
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
                current = frame.Block.Items[frame.Start];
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
                        current = frame.Block.Items[frame.End];
                        found = true;
                    }
                    if (last)
                    {
                        stack.Clear();
                    }
                    else
                    {
                        long child = frame.Block.Items.Child(frame.End);
                        frame.End--;
                        frame.Visited = true;
                        if (frame.End >= frame.Start)
                        {
                            stack.Push(frame);
                        }
                        if (child != 0L)
                        {
                            BKBlock<T> block = state.Cache.Find(child);
                            frame = new Frame() { Block = block, Start = 1, End = block.Items.Count, Visited = false };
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
                public Bound Bound;
            }

            internal sealed class Frame
            {
                public BKBlock<T> Block;
                public byte Start;
                public byte End;
                public bool Visited;
            }
        }
    }
}
