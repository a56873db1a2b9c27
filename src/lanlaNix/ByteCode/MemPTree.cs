using System.Collections.Generic;
using lanlaNix.LocalServer;
using lanlaNix.LocalServer.IO;

namespace lanlaNix.ByteCodes
{
    internal sealed class MemPTree<T> : LazyCache<T>
        where T : class
    {
        private Dictionary<BlockKey, BKBlock<T>> Dict;
        long id = -1;

        public MemPTree(BlockCache.Session p1, BTreeCache p2)
            : base(p1, p2)
        {
            Dict = new Dictionary<BlockKey, BKBlock<T>>();
        }

        public override void Alloc(long p1)
        {
            BKBlock<T> cb;
            if (Dict.TryGetValue(BlockKey.From(p1), out cb))
            {
                if (cb == null)
                {
                    Helper.Throw(null, null);
                }
            }
            Dict[BlockKey.From(p1)] = null;
        }

        public override BKBlock<T> Find(long p1)
        {
            BKBlock<T> block;
            if (Dict.TryGetValue(BlockKey.From(p1), out block))
            {
                return block;
            }

            block = Read(p1);
            return block;
        }

        public override BKBlock<T> New()
        {
            long _id = (--id);
            BKBlock<T> block = new BKBlock<T>(cacheprovider, CacheAddress.From(_id, 0));
            block.Init();
            Dict.Add(BlockKey.From(_id), block);
            return block;

        }

        public override BKBlock<T> Clone(long p1)
        {
            BKBlock<T> block;
            if (Dict.TryGetValue(BlockKey.From(p1), out block))
            {
                return block;
            }
            block = Read(p1);
            BKBlock<T> nblock = block.MemClone(false);
            Dict.Add(BlockKey.From(p1), nblock);
            return nblock;
        }

        internal void Clear()
        {
            Dict.Clear();
        }
    }
}
