namespace lanlaNix.ByteCodes
{
    internal abstract class LazyCache<T> : CacheProvider<BKBlock<T>, T> where T : class
    {
        protected readonly BlockCache.Session itable;
        protected readonly BTreeCache cacheprovider;
        protected readonly ICacheFillZero fillProvider;
        public LazyCache(BlockCache.Session p1, BTreeCache p2)
        {
            itable = p1;
            cacheprovider = p2;
            fillProvider = new ICacheFillZero(p2);
        }

        protected CacheAddress MakeAddress(long p1)
        {
            return CacheAddress.From(p1, BKBlock.BLOCK_SIZE(BTreeCacheInfo.BLOCK_BASESIZE(cacheprovider)));
        }

        public BKBlock<T> Read(long p1)
        {
            CacheAddress addr = MakeAddress(p1);
            return (BKBlock<T>)itable.Get(addr).Resolve(fillProvider);
        }

        protected class ICacheFillZero : ICacheFill
        {
            private readonly BTreeCache cacheProvider;
            public ICacheFillZero(BTreeCache p1)
            {
                cacheProvider = p1;
            }
            public BKBlock<T> Create(CacheAddress addr)
            {
                BKBlock<T> block = new BKBlock<T>(cacheProvider, addr);
                block.Init();
                return block;
            }

            public ICacheNode Load(ICacheBlock p1)
            {
                NC buffer = p1.GetBuffer();
                BKBlock<T> block = new BKBlock<T>(cacheProvider, p1.GetAddress());
                block.Load(buffer);
                return block;
            }
        }
    }
}
