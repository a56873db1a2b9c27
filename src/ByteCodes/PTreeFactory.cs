using System;

namespace lanlaNix.ByteCodes
{
    internal sealed class PTreeFactory<T> where T : class
    {
        private TransactionManager.PageTransaction table;
        private FixedSizeSerializer cache;
        private string name;

        public string Name
        {
            get
            {
                return name;
            }
        }

        public FixedSizeSerializer Cache
        {
            get
            {
                return cache;
            }
        }

        public TransactionManager.PageTransaction Table
        {
            get
            {
                return table;
            }
        }

        public PTreeFactory(FixedSizeSerializer cache, TransactionManager.PageTransaction table, string name)
        {
            this.name = name;
            this.table = table;
            this.cache = cache;
        }

        public static BTreeIndex<T> Create(TypedPageManager<T> provider, FileAddress root, Comparison<T> comparison)
        {
            return new BTreeIndex<T>(provider, root, comparison);
        }

        public PTreeCache<T> GetEnumerator(bool cloneOption)
        {
            return new PTreeCache<T>(Table, Cache, cloneOption);
        }

        public MemoryPageCache<T> GetMovePageRun()
        {
            return new MemoryPageCache<T>(Table, Cache);
        }
    }
}
