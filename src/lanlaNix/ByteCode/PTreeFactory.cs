using System;

namespace lanlaNix.ByteCodes
{
    internal sealed class PTreeFactory<T> where T : class
    {
        private C270.C272 table;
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

        public C270.C272 Table
        {
            get
            {
                return table;
            }
        }

        public PTreeFactory(FixedSizeSerializer cache, C270.C272 table, string name)
        {
            this.name = name;
            this.table = table;
            this.cache = cache;
        }

        public static C143<T> Create(C136<T> provider, C72 root, Comparison<T> comparison)
        {
            return new C143<T>(provider, root, comparison);
        }

        public PTreeCache<T> GetEnumerator(bool cloneOption)
        {
            return new PTreeCache<T>(Table, Cache, cloneOption);
        }

        public C150<T> GetMovePageRun()
        {
            return new C150<T>(Table, Cache);
        }
    }
}
