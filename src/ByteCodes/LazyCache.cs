namespace lanlaNix.ByteCodes
{
    internal abstract class LazyCache<T> : PageStore<TreePage<T>, T> where T : class
    {
        protected readonly TransactionManager.PageTransaction itable;
        protected readonly FixedSizeSerializer cacheprovider;
        protected readonly ICacheFillZero fillProvider;
        public LazyCache(TransactionManager.PageTransaction p1, FixedSizeSerializer p2)
        {
            itable = p1;
            cacheprovider = p2;
            fillProvider = new ICacheFillZero(p2);
        }

        protected FileAddress MakeAddress(long p1)
        {
            return FileAddress.Create(p1, FileHeader.AlignSize(PageBase.Length(cacheprovider)));
        }

        public TreePage<T> Read(long p1)
        {
            FileAddress addr = MakeAddress(p1);
            return (TreePage<T>)itable.Get(addr).GetParsed(fillProvider);
        }

        protected class ICacheFillZero : IPageDecoder
        {
            private readonly FixedSizeSerializer cacheProvider;
            public ICacheFillZero(FixedSizeSerializer p1)
            {
                cacheProvider = p1;
            }
            public TreePage<T> Create(FileAddress addr)
            {
                TreePage<T> block = new TreePage<T>(cacheProvider, addr);
                block.Init();
                return block;
            }

            public IParsedPage DecodePage(PageEntry p1)
            {
                ByteArrayBuffer buffer = p1.ToBuffer();
                TreePage<T> block = new TreePage<T>(cacheProvider, p1.GetFileAddress());
                block.LoadFromBinaryReader(buffer);
                return block;
            }
        }
    }
}
