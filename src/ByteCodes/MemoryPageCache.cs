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

        public MemoryPageCache(TransactionManager.PageTransaction transaction, FixedSizeSerializer serializer)
            : base(transaction, serializer)
        {
            Dict = new Dictionary<long, TreePage<T>>();
        }

        public override void SetCacheWillUpdate(long position)
        {
            TreePage<T> cb;
            if (Dict.TryGetValue(position, out cb))
            {
                if (cb == null)
                {
                    ExceptionHelper.Throw(null, null);
                }
            }
            Dict[position] = null;
        }

        public override TreePage<T> MoveFrom(long position)
        {
            TreePage<T> block;
            if (Dict.TryGetValue(position, out block))
            {
                return block;
            }

            block = Read(position);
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

        public override TreePage<T> DuplicatePage(long position)
        {
            TreePage<T> block;
            if (Dict.TryGetValue(position, out block))
            {
                return block;
            }
            block = Read(position);
            TreePage<T> nblock = block.CalcCopyOnWrite(false);
            Dict.Add(position, nblock);
            return nblock;
        }

        internal void Clear()
        {
            Dict.Clear();
        }
    }
}
