using System.Collections.Generic;
using lanlaNix.LocalServer;
using lanlaNix.LocalServer.IO;

namespace lanlaNix.ByteCodes
{
    internal sealed class MemoryPageCache<T> : LazyCache<T>
        where T : class
    {
        private Dictionary<long, TreePage<T>> Dict;
        long id = -1;

        public MemoryPageCache(TransactionManager.PageTransaction p1, FixedSizeSerializer p2)
            : base(p1, p2)
        {
            Dict = new Dictionary<long, TreePage<T>>();
        }

        public override void SetCacheWillUpdate(long p1)
        {
            TreePage<T> cb;
            if (Dict.TryGetValue(p1, out cb))
            {
                if (cb == null)
                {
                    ExceptionHelper.Throw(null, null);
                }
            }
            Dict[p1] = null;
        }

        public override TreePage<T> MoveFrom(long p1)
        {
            TreePage<T> block;
            if (Dict.TryGetValue(p1, out block))
            {
                return block;
            }

            block = Read(p1);
            return block;
        }

        public override TreePage<T> AllocatePage()
        {
            long _id = (--id);
            TreePage<T> block = new TreePage<T>(cacheprovider, FileAddress.Create(_id, 0));
            block.Init();
            Dict.Add(_id, block);
            return block;

        }

        public override TreePage<T> DuplicatePage(long p1)
        {
            TreePage<T> block;
            if (Dict.TryGetValue(p1, out block))
            {
                return block;
            }
            block = Read(p1);
            TreePage<T> nblock = block.CalcCopyOnWrite(false);
            Dict.Add(p1, nblock);
            return nblock;
        }

        internal void Clear()
        {
            Dict.Clear();
        }
    }
}
