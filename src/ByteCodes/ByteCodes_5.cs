/*
 * Runs one write transaction against a database: reads and writes go through per-index selections,
 * and m103 commits or rolls back at most once. The session captures the schema (meta) when it is
 * created, and a commit fails if the database's schema object has since been replaced. Inserts,
 * updates and deletes serialize values through the cache's C273 and keep every index of the table
 * in step, while increment values are queued and written to storage during commit validation. A
 * counter bumped by writes and selection locks lets enumerators from m105 throw once the session
 * changes beneath them.
 */
namespace lanlaNix.ByteCodes

{
    using lanlaNix.LocalServer;
    using lanlaNix.LocalServer.Helper;
    using System;
    using System.Collections.Generic;
    using System.Text;

    sealed class C28 : IDisposable
    {
        /// <summary>
        /// Set by commit or Dispose; a second m103 call then throws f706.
        /// </summary>
        internal volatile bool f90;
        /// <summary>
        /// Change counter that C30.MoveNext compares against; CheckMaster, LockSelects and
        /// RollbackSelects increment it.
        /// </summary>
        volatile int crudState;
        /// <summary>
        /// Cleared when a write throws; the next m103 then disposes the session and returns f315
        /// without committing.
        /// </summary>
        private bool isRunning = true;
        /// <summary>
        /// Schema snapshot taken at construction; MetaChanged compares it with the database's
        /// current schema by reference.
        /// </summary>
        private C46 meta;

        private readonly bool isDBMaster;
        private C18 usage;
        internal C31 f96;
        internal C267.C269 f97;

        private readonly bool isIsolatedUsage;
        /// <summary>
        /// Increment records collected by WriteValue and written to storage by validateWriteable
        /// during commit.
        /// </summary>
        private List<C92> unQueue;
        /// <summary>
        /// One selection per index name, created on demand by m99 and validated at commit.
        /// </summary>
        private Dictionary<string, C198> selects;


        public C28(C31 usingDB, C267.C269 usingCS) { f96 = usingDB; f97 = usingCS; meta = usingDB.m122().m95(); isDBMaster = usingDB.f112; usage = usingCS.m493(); isIsolatedUsage = usingDB.m126() != null; }

        public bool m92() { return isIsolatedUsage; }
        public C18 m93() { return usage; }

        bool MetaChanged()
        {
            return !object.ReferenceEquals(meta, f96.m122().m95());
        }

        public void Dispose()
        {
            f90 = true;
            f97 = C32.m128(f97);
            f96 = null;
            usage = null;
            meta = null;
            selects = null;
        }

        public C46 m95()
        {
            return meta;
        }
        public C59 m38()
        {
            return new C59((Dictionary<string, C52>)f96.m122().m179(f97));
        }
        public void m96(string name, C52 table)
        {
            f96.m122().m181(f97, name, table);
            usage.f70 = true;
        }
        public void m97(string name)
        {
            f96.m122().m183(f97, name);
            usage.f70 = true;
        }
        void AddUnQueue(C92 increment)
        {
            if (unQueue == null)
            {
                unQueue = new List<C92>();
            }
            unQueue.Add(increment);
        }
        /// <summary>
        /// Returns the cached selection for an index name, or creates it through the factory
        /// delegate the schema supplies. An unknown name returns null and is not cached.
        /// </summary>
        public C198 m99(string name)
        {

            if (selects == null)
            {
                selects = new Dictionary<string, C198>();
            }
            else
            {
                C198 selection;
                if (selects.TryGetValue(name, out selection))
                {
                    return selection;
                }
            }
            D4<C267.C269, C198> d;
            d = meta.m141(name);
            if (d != null)
            {
                C198 selected = d(f97);
                selects.Add(name, selected);
                return selected;
            }
            return null;
        }

        /// <summary>
        /// Commit-time check that m103 passes to the cache as a callback. A schema change fails
        /// first, queued increments are written next, and then each selection validates itself. The
        /// first failing selection's description and value are stored in usage.f66, and its code is
        /// returned.
        /// </summary>
        E129 validateWriteable()
        {
            if (MetaChanged())
            {
                return E129.f315;
            }
            if (unQueue != null)
            {
                foreach (var f in unQueue)
                {
                    C174.m82(f97.f663, f.f238, f.f237);
                }
            }
            if (selects != null)
            {
                foreach (var f in selects.Values)
                {
                    E129 ret = f.m382();
                    if (ret != E129.f316)
                    {
                        usage.f66 = f.m367() + ": " + ObjectStringHelper.ToObjectString<object>(f.m383());
                        return ret;
                    }
                }
            }


            return E129.f316;
        }



        /// <summary>
        /// Selections for which m379 reports true are locked before a read, and each lock counts as
        /// a change for open enumerators.
        /// </summary>
        void LockSelects()
        {
            if (selects != null)
            {
                foreach (var f in selects.Values)
                {
                    if (f.m379())
                    {
                        crudState++;
                        f.m377();
                    }
                }
            }
        }

        void RollbackSelects()
        {
            if (selects != null)
            {
                foreach (var f in selects.Values)
                {
                    crudState++;
                    f.m381();
                }
            }
        }


        /// <summary>
        /// Commits the session, or rolls back when rollback is non-null. Either way the finally
        /// block releases the cache handle and clears usage.f71, f72 and f68. Only a master
        /// database may call it, and once it has run the session cannot commit again.
        /// </summary>
        public E129 m103(D1 rollback)
        {
            CheckMaster();
            if (f90)
            {
                C277.f706.m512();
            }

            // A write that threw left isRunning false, so the session is disposed and f315 is
            // returned with nothing committed.
            if (!isRunning)
            {
                Dispose();
                return E129.f315;
            }
            f90 = true;

            try
            {
                if (rollback != null)
                {
                    RollbackSelects();
                }


                return f97.m103(usage, () => validateWriteable()
                    , rollback);
            }
            finally
            {
                f97 = C32.m128(f97);
                usage.f71 = null;
                usage.f72 = null;
                usage.f68 = null;
            }
        }

        /// <summary>
        /// Locks the selections first, then wraps the result so that enumeration throws f707 if the
        /// session is written in the meantime.
        /// </summary>
        public IBEnumerable<V> m105<V>(C204<V> s, long p, bool p2) where V : class, new()
        {
            LockSelects();
            var source = C189.m361<V>(this, s, p, p2);
            return new C29<V>(this, source);
        }

        /// <summary>
        /// Looks key up in the table's primary index: it returns true with the stored value, or
        /// false with value set to null. An unknown table throws f715.
        /// </summary>
        public bool m106<K, V>(
            string tableName, bool p2, K key, ref V value) where K : class where V : class, new()
        {
            C52 wsb;

            if (meta.m137(tableName, out wsb))
            {
                LockSelects();
                string indexName = wsb.m151().f159;
                var selection = m99(indexName);
                var found = selection.m385<K>(key);
                if (found != null)
                {
                    value = found.m231<V>(selection, p2);
                    return true;
                }
                value = null;
                return false;
            }
            else
            {
                return C277.f715.m512<bool>(tableName.ToString());
            }
        }

        /// <summary>
        /// Each write entry point calls this first, so every write attempt bumps crudState even
        /// when no record is found.
        /// </summary>
        void CheckMaster()
        {

            crudState++;
            if (!isDBMaster)
            {
                C277.f708.m512();
            }
        }



        /// <summary>
        /// Serializes V into a new region when current is null, or rewrites current's region, which
        /// may move it. When the table declares an increment (f150) and serialization assigned one,
        /// the new bytes are queued for commit and f97.f664 is set.
        /// </summary>
        C70 WriteValue<VN>(C52 table, VN V, C136 current, int limitLen)
            where VN : class
        {
            C92 increment = null;
            if (table.f150 != null)
            {
                increment = new C92(table.f150);
            }
            var ser = C137.m201<VN>();
            var limit = current == null ? f97.f665.m508<VN>(V, ser, increment, limitLen)
                : f97.f665.m510<VN>(current.m83(), V, ser, increment);

            if (increment != null && increment.f237 > 0)
            {
                f97.f664 = true;
                increment.f238 = f97.f665.m30(limit);
                AddUnQueue(increment);
            }

            return limit;
        }


        /// <summary>
        /// Updates the record whose primary key equals key and returns its new region with the
        /// found key. It returns null when the key is absent or when C59.m58 matches the table
        /// name.
        /// </summary>
        public C136 m109<K, VN>
            (string table, K key, VN value)
            where K : class where VN : class
        {
            CheckMaster();

            if (C59.m58(table))
            {
                return null;
            }

            C52 mest;
            if (meta.m137(table, out mest))
            {
                try
                {
                    C55 primary = mest.m151();
                    string indexName = primary.f159;
                    var psel = m99(indexName);

                    var found = psel.m385<K>(key);

                    if (found != null)
                    {

                        // The old bytes are read before writing, because m510 may overwrite the
                        // region in place and index maintenance needs the old field values.
                        byte[] pbf = found.m30(psel);

                        var limit = this.WriteValue<VN>(mest, value, found, 0);

                        this.UpdateIndexes<VN>(mest, found, pbf, value, limit);
                        return C136.m52(limit, found.m228());
                    }
                    return null;
                }
                catch (Exception e)
                {
                    isRunning = false;
                    throw e;
                }
            }
            else
            {
                return C277.f715.m512<C136>(table.ToString());
            }
        }

        /// <summary>
        /// Inserts value and returns its region with the primary key from InsertIndexes. For a
        /// table name matched by C59.m58 nothing is serialized, and the indexes receive C70.f196 as
        /// the region.
        /// </summary>
        public C136 m110<V>(string table, V value, int limitLen) where V : class
        {
            CheckMaster();

            C52 mest;
            if (meta.m137(table, out mest))
            {
                try
                {
                    C70 limit = C59.m58(table) ? C70.f196 : this.WriteValue<V>(mest, value, null, limitLen);

                    object key = this.InsertIndexes<V>(mest, limit, value);

                    return C136.m52(limit, key);
                }
                catch (Exception e)
                {
                    isRunning = false;
                    throw e;
                }
            }
            else
            {
                return C277.f715.m512<C136>(table.ToString());
            }
        }

        /// <summary>
        /// Deletes the record with key and returns its region with the length negated as a deletion
        /// marker: start 4096, length 64 becomes 4096, -64. Returns null if the key is absent.
        /// </summary>
        public C136 m111<K>(string table, K key) where K : class
        {
            CheckMaster();

            C52 mest;
            if (meta.m137(table, out mest))
            {
                try
                {

                    C55 primary = mest.m151();
                    string indexName = primary.f159;
                    var psel = m99(indexName);

                    var found = psel.m385<K>(key);

                    if (found != null)
                    {
                        var limit = found.m83();
                        // When psel.f489 is set, indexes are removed without stored bytes and the
                        // region is not freed. Otherwise the stored bytes give each index its key
                        // before the region is freed.
                        if (psel.f489)
                        {
                            RemoveIndexes(mest, found, null);
                        }
                        else
                        {
                            RemoveIndexes(mest, found, found.m30(psel));
                            f97.f665.m176(limit);
                        }

                        return C136.m52(C70.m52(limit.f197, 0 - limit.f198), found.m228());
                    }
                    return null;
                }
                catch (Exception e)
                {
                    isRunning = false;
                    throw e;
                }
            }
            else
            {
                return C277.f715.m512<C136>(table.ToString());
            }
        }

        /// <summary>
        /// Adds the record at limit to every index of the table and returns the key from the index
        /// whose m157 is true, or FNone.Value if there is none. A raw byte[] value is decoded into
        /// a dictionary once, so each index can read its fields from that.
        /// </summary>
        object InsertIndexes<V>(C52 table, C70 limit, V value)
            where V : class
        {
            object key = FNone.Value;


            bool mast = typeof(V) == typeof(byte[]);
            Dictionary<string, object> map = mast ? ByteTool.Convert<Dictionary<string, object>>((byte[])(object)value, 0) : null;
            foreach (var s in table.m152())
            {
                C198 t = m99(s.f159);
                object k;

                if (mast)
                {
                    k = t.m73<Dictionary<string, object>>(map, limit);
                }
                else
                {
                    k = t.m73<V>(value, limit);
                }
                if (s.m157())
                {
                    key = k;
                }
            }
            return key;
        }

        /// <summary>
        /// With a single index, the key held in index is enough; with several, the stored bytes are
        /// decoded so each index can derive its own key.
        /// </summary>
        void RemoveIndexes(C52 table, C136 index, byte[] bytes)
        {
            var addr = index.m83();

            //remove index
            var cols = table.m152();
            if (cols.Length == 1)
            {
                var s = cols[0];
                m99(s.f159).m266<object>(index.m228(), addr);
            }
            else
            {
                var map = ByteTool.Convert<Dictionary<string, object>>(bytes, 0);

                for (int i = 0; i < cols.Length; i++)
                {
                    var t = cols[i];

                    m99(t.f159).m266<Dictionary<string, object>>(map, addr);
                }
            }
        }

        /// <summary>
        /// If the record moved, every index entry is removed and reinserted at the new region.
        /// Otherwise each index computes the old and new keys and is updated only when m158 is true
        /// or C220.m410 finds the keys unequal.
        /// </summary>
        void UpdateIndexes<VN>(C52 table, C136 index,
            byte[] bytes, VN value, C70 limit)
            where VN : class
        {
            if (!limit.Equals(index.m83()))
            {

                RemoveIndexes(table, index, bytes);
                this.InsertIndexes<VN>(table, limit, value);
                return;
            }

            Dictionary<string, object> key = null;
            Dictionary<string, object> value_ = null;

            if (typeof(VN) == typeof(byte[]))
            {
                value_ = ByteTool.Convert<Dictionary<string, object>>((object)value as byte[], 0);
            }

            var cols = table.m152();

            foreach (var s in cols)
            {
                var s1 = m99(s.f159);

                object key1;
                if (cols.Length == 1)
                {
                    key1 = index.m228();
                }
                else
                {
                    // The old bytes are decoded lazily, at most once per call.
                    if (key == null)
                    {
                        key = ByteTool.Convert<Dictionary<string, object>>(bytes, 0);
                    }
                    key1 = s1.m384<Dictionary<string, object>>(key);
                }

                object value1;
                if (value_ == null)
                {
                    value1 = s1.m384<VN>(value);
                }
                else
                {
                    value1 = s1.m384<Dictionary<string, object>>(value_);
                }

                if (s.m158() || !C220.m410(key1, value1))
                {
                    s1.m109(key1, value1, limit);
                }
            }
        }


        /// <summary>
        /// On a master the database-wide m169 is used; otherwise the call also passes this
        /// session's cache handle.
        /// </summary>
        public long m115(byte p1, long p2)
        {
            if (isDBMaster)
            {
                return f96.m123().m169(p1, p2);
            }
            return f96.m123().m169(f97, p1, p2);
        }

        /// <summary>
        /// Static form that works only for master databases; any other database throws.
        /// </summary>
        public static long m116(C31 db, byte p1, long p2)
        {
            if (db.f112)
            {
                return db.m123().m169(p1, p2);
            }
            return C278.m517<long>();
        }

        /// <summary>
        /// Wraps a result sequence so that each enumerator carries the session's change counter.
        /// </summary>
        sealed class C29<V>
            : IEnumerable<V>, IBEnumerable<V> where V : class
        {
            private readonly C28 session;
            private readonly IEnumerable<V> source;
            public C29(C28 owner, IEnumerable<V> source)
            {
                session = owner;
                this.source = source;
            }

            public IEnumerator<V> GetEnumerator()
            {
                return new C30(session, source.GetEnumerator());
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

            private sealed class C30 : IEnumerator<V>
            {
                C28 session;
                private IEnumerator<V> inner;
                readonly int crudStateOnEnumator;

                public C30(C28 db, IEnumerator<V> inner)
                {
                    session = db;
                    this.inner = inner;
                    // The counter is captured when enumeration starts, not when m105 returned.
                    crudStateOnEnumator = session.crudState;

                }

                public void Dispose()
                {
                    inner = C32.m128(inner);
                    session = null;
                }

                public V Current
                {
                    get { return inner.Current; }
                }

                object System.Collections.IEnumerator.Current
                {
                    get { return this.Current; }
                }

                public bool MoveNext()
                {
                    // Any write or selection lock on the session after enumeration began makes the
                    // next step throw f707, for example calling m111 inside a foreach over m105's
                    // result.
                    if (crudStateOnEnumator != session.crudState)
                    {
                        return C277.f707.m512<bool>();
                    }

                    return inner.MoveNext();
                }

                public void Reset()
                {
                    inner.Reset();
                }
            }
        }

    }
}
