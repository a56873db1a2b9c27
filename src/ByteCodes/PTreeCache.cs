using lanlaNix.LocalServer;
using lanlaNix.LocalServer.IO;

namespace lanlaNix.ByteCodes
{
    internal sealed class PTreeCache<T> : LazyCache<T>
       where T : class
 
    {
        private bool cloneOption;

        public PTreeCache(TransactionManager.PageTransaction p1, FixedSizeSerializer p2, bool p3)
            : base(p1, p2)
        { 
            cloneOption = p3;
        }

        public override void SetCacheWillUpdate(long p1)
        {
            FileAddress addr = MakeAddress(p1);
            itable.Deallocate(addr);
        }

        public override TreePage<T> DuplicatePage(long p1)
        {
            TreePage<T> result = MoveFrom(p1);
            if (result.IsPersisted)
            {
                result = result.CalcCopyOnWrite(cloneOption);
                itable.PutPage(result.GetFileAddress(), result);
            }
            return result;
        }

        public override TreePage<T> MoveFrom(long p1)
        {
            return Read(p1);
        }

        public override TreePage<T> AllocatePage()
        {
            int size = MakeAddress(0L).Length;
            PageEntry allocated = itable.Allocate(size, null);
            TreePage<T> block = fillProvider.Create(allocated.GetFileAddress());
            itable.PutPage(allocated.GetFileAddress(), block);
            return block;
        }
    }
}
