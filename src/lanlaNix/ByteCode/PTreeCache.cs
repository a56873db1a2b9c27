using lanlaNix.LocalServer;
using lanlaNix.LocalServer.IO;

namespace lanlaNix.ByteCodes
{
    internal sealed class PTreeCache<T> : LazyCache<T>
       where T : class
 
    {
        private bool cloneOption;

        public PTreeCache(BlockCache.Session p1, BTreeCache p2, bool p3)
            : base(p1, p2)
        { 
            cloneOption = p3;
        }

        public override void Alloc(long p1)
        {
            CacheAddress addr = MakeAddress(p1);
            itable.Alloc(addr);
        }

        public override BKBlock<T> Clone(long p1)
        {
            BKBlock<T> result = Find(p1);
            if (result.IsPersisted)
            {
                result = result.MemClone(cloneOption);
                itable.Put(result.GetAddress(), result);
            }
            return result;
        }

        public override BKBlock<T> Find(long p1)
        {
            return Read(p1);
        }

        public override BKBlock<T> New()
        {
            int size = MakeAddress(0L).size;
            ICacheBlock allocated = itable.Allocate(size, null);
            BKBlock<T> block = fillProvider.Create(allocated.GetAddress());
            itable.Put(allocated.GetAddress(), block);
            return block;
        }
    }
}
