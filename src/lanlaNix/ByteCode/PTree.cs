using System;
using System.Collections.Generic;

namespace lanlaNix.ByteCodes
{
    internal class C152<T> where T : class
    {
        private const byte MaxItems = 240;
        private C147<T> cache;
        private C72 root;

        public C152(C147<T> cache, C72 root)
        {
            this.cache = cache;
            this.root = root;
        }

        public C147<T> GetCache()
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
            C153 stop;
            if (ascending)
            {
                stop = C153.Empty;
                if (high.Comparison != null)
                {
                    stop = Locate(cache, rootBlock, high.Comparison, high.Value);
                }
                return C155.Create(cache, rootBlock, stop, low, ascending);
            }
            C153 first = C153.Empty;
            if (low.Comparison != null)
            {
                first = Locate(cache, rootBlock, low.Comparison, low.Value);
            }
            return C155.Create(cache, rootBlock, first, high, ascending);
        }

        public C153 search(Comparison<T> comparison, T value)
        {
            C144<T> rootBlock = cache.MoveFrom(root.f209);
            if (rootBlock.dataArray.Count == 0)
            {
                return C153.Empty;
            }
            return Locate(cache, rootBlock, comparison, value);
        }

        private static C153 Locate(C147<T> cache, C144<T> block, Comparison<T> comparison, T value)
        {
            bool hasParent = false;
            C153 parent = C153.Empty;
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
                    return C153.Create(block, index);
                }
                long child = block.dataArray.ToSuffixLeft(next);
                if (child == 0L)
                {
                    return C153.Create(block, index);
                }
                parent = C153.Create(block, index);
                hasParent = true;
                block = cache.MoveFrom(child);
            }
            return C153.Create(block, index);
        }

        public sealed class C153
        {
            public readonly int Index;
            public readonly C144<T> Block;

            public static C153 Empty
            {
                get
                {
                    return C153.Create(null, 0);
                }
            }

            public static C153 Create(C144<T> block, int index)
            {
                return new C153(block, index);
            }

            private C153(C144<T> block, int index)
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

        private sealed class C155 : EnumeratorBase<C155.C156, C155.C157, T>
        {
            public static IEnumerable<T> Create(C147<T> cache, C144<T> rootBlock, C153 stop, C154 bound, bool ascending)
            {
                C156 st = new C156() { Cache = cache, Ascending = ascending, Started = false, Bound = bound, Stop = stop };
                C155 iterator = new C155() { state = st };
                C157 frame = new C157() { Block = rootBlock, Start = 1, End = rootBlock.dataArray.Count, Visited = false };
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

            private void Seek(C157 frame)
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
                C157 frame = stack.Pop();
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
                    frame = new C157() { Block = block, Start = 1, End = block.dataArray.Count, Visited = false };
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
                C157 frame = stack.Pop();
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
                            frame = new C157() { Block = block, Start = 1, End = block.dataArray.Count, Visited = false };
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

            internal sealed class C156
            {
                public C147<T> Cache;
                public bool Ascending;
                public bool Started;
                public C153 Stop;
                public C154 Bound;
            }

            internal sealed class C157
            {
                public C144<T> Block;
                public byte Start;
                public byte End;
                public bool Visited;
            }
        }
    }
}
