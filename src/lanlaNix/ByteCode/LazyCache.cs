namespace lanlaNix.ByteCodes
{
    internal abstract class C147<T> : C137<C144<T>, T> where T : class
    {
        protected readonly C270.C272 itable;
        protected readonly C98 cacheprovider;
        protected readonly C148 fillProvider;
        public C147(C270.C272 p1, C98 p2)
        {
            itable = p1;
            cacheprovider = p2;
            fillProvider = new C148(p2);
        }

        protected C72 MakeAddress(long p1)
        {
            return C72.m55(p1, C62.m172(C130.Length(cacheprovider)));
        }

        public C144<T> Read(long p1)
        {
            C72 addr = MakeAddress(p1);
            return (C144<T>)itable.m37(addr).m473(fillProvider);
        }

        protected class C148 : I260
        {
            private readonly C98 cacheProvider;
            public C148(C98 p1)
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
