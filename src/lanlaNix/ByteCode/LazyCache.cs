namespace lanlaNix.ByteCodes
{
    internal abstract class LazyCache<T> : PageStore<C144<T>, T> where T : class
    {
        protected readonly C270.C272 itable;
        protected readonly FixedSizeSerializer cacheprovider;
        protected readonly ICacheFillZero fillProvider;
        public LazyCache(C270.C272 p1, FixedSizeSerializer p2)
        {
            itable = p1;
            cacheprovider = p2;
            fillProvider = new ICacheFillZero(p2);
        }

        protected C72 MakeAddress(long p1)
        {
            return C72.m55(p1, C62.m172(PageBase.Length(cacheprovider)));
        }

        public C144<T> Read(long p1)
        {
            C72 addr = MakeAddress(p1);
            return (C144<T>)itable.m37(addr).m473(fillProvider);
        }

        protected class ICacheFillZero : I260
        {
            private readonly FixedSizeSerializer cacheProvider;
            public ICacheFillZero(FixedSizeSerializer p1)
            {
                cacheProvider = p1;
            }
            public C144<T> Create(C72 addr)
            {
                C144<T> block = new C144<T>(cacheProvider, addr);
                block.Init();
                return block;
            }

            public I258 m168(C263 p1)
            {
                C174 buffer = p1.m476();
                C144<T> block = new C144<T>(cacheProvider, p1.m81());
                block.LoadFromBinaryReader(buffer);
                return block;
            }
        }
    }
}
