using lanlaNix.LocalServer;
using lanlaNix.LocalServer.IO;

namespace lanlaNix.ByteCodes
{
    internal sealed class PTreeCache<T> : LazyCache<T>
       where T : class
 
    {
        private bool cloneOption;

        public PTreeCache(TransactionManager.PageTransaction transaction, FixedSizeSerializer serializer, bool copyOnWrite)
            : base(transaction, serializer)
        { 
            cloneOption = copyOnWrite;
        }

        public override void SetCacheWillUpdate(long position)
        {
            FileAddress addr = MakeAddress(position);
            itable.Deallocate(addr);
        }

        public override TreePage<T> DuplicatePage(long position)
        {
            TreePage<T> result = MoveFrom(position);
            if (result.IsPersisted)
            {
                result = result.CalcCopyOnWrite(cloneOption);
                itable.PutPage(result.GetFileAddress(), result);
            }
            return result;
        }

        public override TreePage<T> MoveFrom(long position)
        {
            return Read(position);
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
