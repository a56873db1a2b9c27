/*
 * Serializes and orders C136 index entries, each a C70 id followed by key columns encoded by C76.
 * An entry is C83.WIDTH bytes longer than its key columns. Compare sorts by key columns and, for a
 * non-primary index, breaks ties with grow(). cmpFind uses C76's search comparison and always
 * breaks ties with grow().
 */
using System.Collections.Generic;

namespace lanlaNix.ByteCodes
{
    internal sealed class C82 : C97, IComparer<C136>
    {
        internal readonly C76 cord;
        readonly int wid;
        readonly bool isKey;        

		public C82(C55 types)
        {
            cord = new C76(types.keys);
            // A key layout with no width is fatal.
            if (cord.width() <= 0)
            {
                AMessage.Die(null);
            }
			wid = C83.WIDTH + cord.width();
            isKey = types.isPk;
        }

        public override void write(C172 b, object data)
        {
            C136 ct = (C136)data;
            b.writeId(ct.ver());
            cord.write(b, ct.Keys());
        }

        public override object read(C171 b)
        {
            C70 id = b.readId();
            object tmp = cord.read(b);
            return new C136(id, tmp);
        }

        public override int width()
        {
            return wid;
        }

        static long L(long v)
        {
            return v;
        }

        public int Compare(C136 x, C136 y)
        {
            int r = cord.compare(x.Keys(), y.Keys());
            // Only a non-primary index orders equal keys by grow().
            if (r == 0 && !isKey)
            {
                r = L(x.grow()).CompareTo(L(y.grow()));
            }
            return r;
        }

        public int cmpFind(C136 x, C136 y)
        {
            int r = cord.cmpFind(x.Keys(), y.Keys());
            if (r == 0)
            {
				// Unlike Compare, this tie-break applies whatever isKey is.
				r = x.grow().CompareTo(y.grow());
            }
            return r;
        }
    }
}
