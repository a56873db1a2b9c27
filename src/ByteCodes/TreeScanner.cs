using System;
using System.Collections.Generic;

namespace lanlaNix.ByteCodes
{
    internal class TreeScanner<T> where T : class
    {
        private const byte MaxItems = 240;
        private LazyCache<T> cache;
        private FileAddress root;

        public TreeScanner(LazyCache<T> cache, FileAddress root)
        {
            this.cache = cache;
            this.root = root;
        }

        public LazyCache<T> GetCache()
        {
            return cache;
        }

        public List<TreePage<T>> GetBlocks()
        {
            List<TreePage<T>> result = new List<TreePage<T>>(1024);
            List<TreePage<T>> level = new List<TreePage<T>>();
            TreePage<T> rootBlock = cache.MoveFrom(root.Start);
            result.Add(rootBlock);
            if (rootBlock.dataArray.Count == 0)
            {
                return result;
            }
            level.Add(rootBlock);
            while (level.Count > 0)
            {
                TreePage<T>[] blocks = level.ToArray();
                level.Clear();
                for (int i = 0; i < blocks.Length; i++)
                {
                    TreePage<T> block = blocks[i];
                    byte count = block.dataArray.Count;
                    for (int j = 1; j <= count; j++)
                    {
                        long child = block.dataArray.ToSuffixLeft(j);
                        if (child != 0L)
                        {
                            TreePage<T> childBlock = cache.MoveFrom(child);
                            level.Add(childBlock);
                            result.Add(childBlock);
                            if (childBlock.dataArray.Count == 0)
                            {
                                ExceptionHelper.Throw(null, null);
                            }
                        }
                    }
                }
            }
            return result;
        }

        public IEnumerable<T> iEnumerator(bool reverse)
        {
            return ScanRange(new Bound(), new Bound(), !reverse);
        }

        public IEnumerable<T> ScanRange(Bound low, Bound high, bool ascending)
        {
            TreePage<T> rootBlock = cache.MoveFrom(root.Start);
            if (rootBlock.dataArray.Count == 0)
            {
                return EnumeratorAdapter<T>.Empty;
            }
            if (low != null && low.Comparison != null && high != null && high.Comparison != null
                && low.Comparison(low.Value, high.Value) > 0)
            {
                return EnumeratorAdapter<T>.Empty;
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
            TreePage<T> rootBlock = cache.MoveFrom(root.Start);
            if (rootBlock.dataArray.Count == 0)
            {
                return Position.Empty;
            }
            return Locate(cache, rootBlock, comparison, value);
        }

        private static Position Locate(LazyCache<T> cache, TreePage<T> block, Comparison<T> comparison, T value)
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
            public readonly TreePage<T> Block;

            public static Position Empty
            {
                get
                {
                    return Position.Create(null, 0);
                }
            }

            public static Position Create(TreePage<T> block, int index)
            {
                return new Position(block, index);
            }

            private Position(TreePage<T> block, int index)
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
            public static IEnumerable<T> Create(LazyCache<T> cache, TreePage<T> rootBlock, Position stop, Bound bound, bool ascending)
            {
                State st = new State() { Cache = cache, Ascending = ascending, Started = false, Bound = bound, Stop = stop };
                Iterator iterator = new Iterator() { state = st };
                Frame frame = new Frame() { Block = rootBlock, Start = 1, End = rootBlock.dataArray.Count, Visited = false };
                iterator.Seek(frame);
                if (frame.Start > frame.End)
                {
                    return EnumeratorAdapter<T>.Empty;
                }
                iterator.stack.Push(frame);
                return new EnumeratorAdapter<T>(iterator);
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
                    TreePage<T> block = frame.Block;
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
                    TreePage<T> block = state.Cache.MoveFrom(child);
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
                            TreePage<T> block = state.Cache.MoveFrom(child);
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
                public Bound Bound;
            }

            internal sealed class Frame
            {
                public TreePage<T> Block;
                public byte Start;
                public byte End;
                public bool Visited;
            }
        }
    }
}
