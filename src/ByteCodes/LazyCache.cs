namespace lanlaNix.ByteCodes
{
    internal abstract class LazyCache<T> : PageStore<TreePage<T>, T> where T : class
    {
        protected readonly TransactionManager.PageTransaction itable;
        protected readonly FixedSizeSerializer cacheprovider;
        protected readonly ICacheFillZero fillProvider;
        public LazyCache(TransactionManager.PageTransaction transaction, FixedSizeSerializer serializer)
        {
            itable = transaction;
            cacheprovider = serializer;
            fillProvider = new ICacheFillZero(serializer);
        }

        protected FileAddress MakeAddress(long position)
        {
            return FileAddress.Create(position, FileHeader.AlignSize(PageBase.Length(cacheprovider)));
        }

        public TreePage<T> Read(long position)
        {
            FileAddress addr = MakeAddress(position);
            return (TreePage<T>)itable.Get(addr).GetParsed(fillProvider);
        }

        protected class ICacheFillZero : IPageDecoder
        {
            private readonly FixedSizeSerializer cacheProvider;
            public ICacheFillZero(FixedSizeSerializer serializer)
            {
                cacheProvider = serializer;
            }
            public TreePage<T> Create(FileAddress addr)
            {
                TreePage<T> block = new TreePage<T>(cacheProvider, addr);
                block.Init();
                return block;
            }

            public IParsedPage DecodePage(PageEntry page)
            {
                ByteArrayBuffer buffer = page.ToBuffer();
                TreePage<T> block = new TreePage<T>(cacheProvider, page.GetFileAddress());
                block.LoadFromBinaryReader(buffer);
                return block;
            }
        }
    }
}
