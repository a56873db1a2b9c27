using lanlaNix.LocalServer;
using lanlaNix.LocalServer.IO;

namespace lanlaNix.ByteCodes
{
    internal sealed class PTreeCache<T> : LazyCache<T>
       where T : class
 
    {
        private bool cloneOption;

        public PTreeCache(C270.C272 p1, FixedSizeSerializer p2, bool p3)
            : base(p1, p2)
        { 
            cloneOption = p3;
        }

        public override void SetCacheWillUpdate(long p1)
        {
            C72 addr = MakeAddress(p1);
            itable.m177(addr);
        }

        public override C144<T> DuplicatePage(long p1)
        {
            C144<T> result = MoveFrom(p1);
            if (result.IsPersisted)
            {
                result = result.CalcCopyOnWrite(cloneOption);
                itable.m108(result.m81(), result);
            }
            return result;
        }

        public override C144<T> MoveFrom(long p1)
        {
            return Read(p1);
        }

        public override C144<T> m169()
        {
            int size = MakeAddress(0L).f210;
            C263 allocated = itable.m176(size, null);
            C144<T> block = fillProvider.Create(allocated.m81());
            itable.m108(allocated.m81(), block);
            return block;
        }
    }
}
