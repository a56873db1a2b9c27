using System;

namespace lanlaNix.ByteCodes
{
    internal sealed class PTreeFactory<T> where T : class
    {
        private BlockCache.Session table;
        private BTreeCache cache;
        private string name;

        public string Name
        {
            get
            {
                return name;
            }
        }

        public BTreeCache Cache
        {
            get
            {
                return cache;
            }
        }

        public BlockCache.Session Table
        {
            get
            {
                return table;
            }
        }

        public PTreeFactory(BTreeCache cache, BlockCache.Session table, string name)
        {
            this.name = name;
            this.table = table;
            this.cache = cache;
        }

        public static BTree<T> CreateTree(TreeProvider<T> provider, CacheAddress root, Comparison<T> comparison)
        {
            return new BTree<T>(provider, root, comparison);
        }

        public PTreeCache<T> CreateCache(bool cloneOption)
        {
            return new PTreeCache<T>(Table, Cache, cloneOption);
        }

        public MemPTree<T> CreateMemCache()
        {
            return new MemPTree<T>(Table, Cache);
        }
    }
}
