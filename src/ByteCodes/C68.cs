/*
 * Pools C70 fragment ids in buckets keyed by C34.Value, and holds hostValue, the root of the
 * fragment index tree. read loads every id in that tree into the pool, used adds ids, and get
 * takes one back out. usedCheckTable brings the tree in line with the fragments a transaction
 * touched. build must run before get or used, because it creates the dictionary they lock.
 */
using System.Collections.Generic;

namespace lanlaNix.ByteCodes
{
    internal sealed class C68
    {
        /// <summary>
        /// Null until build; ids are filed under C34.Value of their val, and get looks them up by
        /// the requested count.
        /// </summary>
        Dictionary<C34, List<C70>> pkeys;
        C70 hostValue = C70.Empty;
        public C68()
        {
        }

        /// <summary>
        /// Takes the last id added to the bucket; a missing or empty bucket gives C70.Empty, and an
        /// emptied bucket is kept.
        /// </summary>
        public C70 get(int count)
        {
            List<C70> al;
            lock (pkeys)
            {
                pkeys.TryGetValue(C34.Value(count), out al);
                if (al != null)
                {
                    int a = al.Count;
                    if (a > 0)
                    {
                        C70 k = al[a - 1];
                        al.RemoveAt(a - 1);
                        return k;
                    }
                }
            }
            return C70.Empty;
        }      

        public long used(IEnumerable<C70> v)
        {
            long c = 0;
			// A null argument or an empty IList returns 0 without taking the lock.
			if( v == null ) {
				return c;
			}

			IList<C70> lc = v as IList<C70>;
			if (lc != null && lc.Count == 0) {
				return c;
			}
            lock (pkeys)
            {
                foreach (C70 n in v)
                {
                    // The result counts every id added, including duplicates, which are stored
                    // again.
                    ++c;

                    List<C70> al;
                    if (!pkeys.TryGetValue(C34.Value(n.val), out al))
                    {
                        al = new List<C70>();
                        pkeys.Add(C34.Value(n.val), al);
                    }
                    al.Add(n);
                }
            }
            return c;
        }       

        internal void usedCheckTable(C267.C269 trans, bool checkTable, Dictionary<C70, C260> frags)
        {
            Dictionary<C70, C260> k = frags;
            if (k != null && k.Count > 0)
            {
                // The tree covers the range from hostValue up to C70.Max.
                C141<C70> tree = C131.tree<C70>(C131.read(trans).fragsIndex(), hostValue, C70.Max);
                foreach (KeyValuePair<C70, C260> gk in k)
                {                   
                    // Checking a table: a fragment in READ state must be in the tree; it is
                    // removed and marked READUSED, and a missing entry is fatal "FP1". A C261
                    // fragment is then added, and anything other than HAS_ADD is fatal "FP2".
                    if (checkTable)
                    {
						if ((object)gk.Value.buffState == (object)FragWriteStates.READ)
                        {
                            C70 sk;
                            if (!(tree.del(gk.Key, out sk)))
                            {
                                AMessage.Die("FP1");
                            }

							gk.Value.buffState = FragWriteStates.READUSED;

                        }
						if ( gk.Value is C261 )
						{
							E129 i = tree.set(gk.Key);
							if (i != E129.HAS_ADD)
							{
								AMessage.Die("FP2 " + i);
							}
						}
                    }
					else if ((object)gk.Value.buffState == (object)FragWriteStates.WRITE && tree.set(gk.Key) != E129.HAS_ADD)
                    {
                        AMessage.Die("FP3");
                    }
                }
            }
        }

        internal C70 write(C267.C269 trans)
        {
            // A new, empty fragment index tree is created; its root becomes hostValue, and C31
            // stores it as IDRoot.
            C142<C70> t = C131.read(trans).fragsIndex().create();
            hostValue = C70.narrow<C70>(t);
            return hostValue;
        }

        public void build()
        {
            pkeys = new Dictionary<C34, List<C70>>(67);
        }

        internal long read(C267.C269 trans, C70 v)
        {
            // Calling build again discards any pooled ids before the tree is loaded.
            build();
            hostValue = v;
            C141<C70> t = C131.tree<C70>(C131.read(trans).readFragsIndex(), hostValue, null);
			return this.used(t.list(false));
        }
    }
}
