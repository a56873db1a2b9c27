using System.Collections.Generic;
using lanlaNix.LocalServer;
using lanlaNix.LocalServer.IO;

namespace lanlaNix.ByteCodes
{
    internal sealed class C150<T> : LazyCache<T>
        where T : class
    {
        private Dictionary<long, C144<T>> Dict;
        long id = -1;

        public C150(C270.C272 p1, FixedSizeSerializer p2)
            : base(p1, p2)
        {
            Dict = new Dictionary<long, C144<T>>();
        }

        public override void SetCacheWillUpdate(long p1)
        {
            C144<T> cb;
            if (Dict.TryGetValue(p1, out cb))
            {
                if (cb == null)
                {
                    C281.m514(null, null);
                }
            }
            Dict[p1] = null;
        }

        public override C144<T> MoveFrom(long p1)
        {
            C144<T> block;
            if (Dict.TryGetValue(p1, out block))
            {
                return block;
            }

            block = Read(p1);
            return block;
        }

        public override C144<T> m169()
        {
            long _id = (--id);
            C144<T> block = new C144<T>(cacheprovider, C72.m55(_id, 0));
            block.Init();
            Dict.Add(_id, block);
            return block;

        }

        public override C144<T> DuplicatePage(long p1)
        {
            C144<T> block;
            if (Dict.TryGetValue(p1, out block))
            {
                return block;
            }
            block = Read(p1);
            C144<T> nblock = block.CalcCopyOnWrite(false);
            Dict.Add(p1, nblock);
            return nblock;
        }

        internal void m278()
        {
            Dict.Clear();
        }
    }
}
