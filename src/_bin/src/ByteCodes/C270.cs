using System;
using System.Collections.Generic;
using System.Threading;
using lanlaNix.LocalServer;
using lanlaNix.LocalServer.Replication;
using lanlaNix.LocalServer.IO;

namespace lanlaNix.ByteCodes
{
    internal sealed class C270 : IDisposable
    {
        private volatile C270.C275 currentVersion;
        private C33 database;
        private C270.C272 committingSession;
        private C268 storage;
        internal int f677;
        internal volatile Exception f678;
        private C158 flushQueue = new C158();
        private object flushLock = new object();
        private object commitLock = new object();
        private object versionLock = new object();
        public C270(C256 source, C33 db)
        {
            f678 = null;
            database = db;
            storage = new C268(source, db.m125().CacheLength, db.f124);
            object lockObject = versionLock;
            Monitor.Enter(lockObject);
            try
            {
                currentVersion = new C270.C275(null, this);
                currentVersion.m496();
            }
            finally
            {
                Monitor.Exit(lockObject);
            }
        }
        public delegate E131 D271();
        public void Dispose()
        {
            object flushGuard = flushLock;
            Monitor.Enter(flushGuard);
            try
            {
                if (f678 == null)
                {
                    f678 = new lanlaNix.E.DatabaseShutdownException("CD");
                }
                storage = C34.m128<C268>(storage);
                object versionGuard = versionLock;
                Monitor.Enter(versionGuard);
                try
                {
                    currentVersion.m497();
                }
                finally
                {
                    Monitor.Exit(versionGuard);
                }
                flushQueue = C34.m128<C158>(flushQueue);
                currentVersion = null;
                database = null;
                commitLock = null;
                flushLock = null;
                versionLock = null;
            }
            finally
            {
                Monitor.Exit(flushGuard);
            }
        }
        private void NextVersion()
        {
            object lockObject = versionLock;
            Monitor.Enter(lockObject);
            try
            {
                C270.C275 previous = currentVersion;
                currentVersion = new C270.C275(currentVersion, this);
                currentVersion.m496();
                previous.m497();
            }
            finally
            {
                Monitor.Exit(lockObject);
            }
        }
        public C270.C272 m486(lanlaNix.LocalServer.Replication.Socket socket)
        {
            return new C270.C272(this, socket);
        }
        private static void Invoke(D3<C19> act)
        {
            if (act != null)
            {
                act();
            }
        }
        internal sealed class C272 : IDisposable
        {
            private Dictionary<C72, C263> changes = new Dictionary<C72, C263>();
            private C174 buffer;
            internal long f680;
            internal bool f681;
            internal C276 f682;
            private List<C72> watched;
            private C270.C275 version;
            private C270 owner;
            internal readonly lanlaNix.LocalServer.Replication.Socket f687;
            private bool finished;
            internal C272(C270 manager, lanlaNix.LocalServer.Replication.Socket socket)
            {
                owner = manager;
                f687 = socket;
                object lockObject = manager.versionLock;
                Monitor.Enter(lockObject);
                try
                {
                    version = manager.currentVersion;
                    version.m496();
                }
                finally
                {
                    Monitor.Exit(lockObject);
                }
                finished = false;
                C170.m71(ref manager.f677, 1);
                f682 = new C276(this);
            }
            public void m487(C72 address)
            {
                if (watched == null)
                {
                    watched = new List<C72>();
                }
                watched.Add(address);
            }
            public C174 m488()
            {
                if (buffer == null)
                {
                    buffer = C46.m134(owner.database.m125().SwapMemoryBuffer);
                }
                return buffer;
            }
            ~C272()
            {
                Exception error = ((owner != null) ? owner.f678 : null);
                Dispose(false);
                C280.f709.m511(
                    string.Concat(f687.ID, " ", ((error != null) ? " CD " : ""))
                    );
            }
            public void Dispose()
            {
                Dispose(true);
            }
            private void Dispose(bool inuser)
            {
                if ((version != null) && (owner.f678 == null))
                {
                    if (!finished)
                    {
                        m491();
                    }
                    if (version != null)
                    {
                        object lockObject = owner.versionLock;
                        Monitor.Enter(lockObject);
                        try
                        {
                            version.m497();
                            version = null;
                        }
                        finally
                        {
                            Monitor.Exit(lockObject);
                        }
                    }
                    if (inuser)
                    {
                        GC.SuppressFinalize(this);
                    }
                }
                if (owner != null)
                {
                    C170.m71(ref owner.f677, -1);
                }
                owner = null;
                version = null;
                changes = null;
                buffer = null;
                f682 = null;
            }
            public C270 m489()
            {
                return owner;
            }
            public C19 m490()
            {
                return new C19(f687);
            }
            public void m491()
            {
                this.finished = true;
                if (!owner.database.f124)
                {
                    return;
                }
                D3<C19> act = null;
                if (changes.Count > 0)
                {
                    object lockObject = owner.commitLock;
                    Monitor.Enter(lockObject);
                    try
                    {
                        if (owner.f678 != null)
                        {
                            throw owner.f678;
                        }
                        owner.committingSession = this;
                        try
                        {
                            C19 log = m490();
                            act = Persist(false, log);
                        }
                        catch (Exception ex)
                        {
                            owner.f678 = ex;
                            throw;
                        }
                        finally
                        {
                            owner.committingSession = null;
                        }
                    }
                    finally
                    {
                        Monitor.Exit(lockObject);
                    }
                }
                C270.Invoke(act);
                changes = null;
            }
            public E131 m102(C19 log)
            {
                if (owner.database.f124)
                {
                    return E131.f330;
                }
                this.finished = true;
                D3<C19> act = null;
                object lockObject = owner.commitLock;
                Monitor.Enter(lockObject);
                try
                {
                    if (owner.f678 != null)
                    {
                        throw owner.f678;
                    }
                    owner.committingSession = this;
                    try
                    {
                        act = Publish(log);
                    }
                    catch (Exception ex)
                    {
                        owner.f678 = ex;
                        throw;
                    }
                    finally
                    {
                        owner.committingSession = null;
                    }
                }
                finally
                {
                    Monitor.Exit(lockObject);
                }
                C270.Invoke(act);
                changes = null;
                return E131.f329;
            }
            public E131 m101(C19 log, C270.D271 validate, D1 action)
            {
                if (!owner.database.f124)
                {
                    return E131.f330;
                }
                this.finished = true;
                D3<C19> act = null;
                object lockObject = owner.commitLock;
                Monitor.Enter(lockObject);
                try
                {
                    if (owner.f678 != null)
                    {
                        throw owner.f678;
                    }
                    try
                    {
                        if (watched != null)
                        {
                            foreach (C72 address in watched)
                            {
                                if (version.m501(address))
                                {
                                    m491();
                                    return E131.f328;
                                }
                            }
                        }
                        if (changes.Count > 0)
                        {
                            foreach (KeyValuePair<C72, C263> change in changes)
                            {
                                if (!(change.Value.f647 is C267))
                                {
                                    if (version.m501(change.Key))
                                    {
                                        m491();
                                        return E131.f328;
                                    }
                                }
                            }
                        }
                        if (f681)
                        {
                            f680 = m489().database.m123().m170(255, 1L);
                        }
                        owner.committingSession = this;
                        if (action != null)
                        {
                            try
                            {
                                action();
                                action = null;
                            }
                            catch (Exception ex)
                            {
                                log.f75 = ex.Message;
                                m491();
                                return E131.f330;
                            }
                        }
                        if (validate != null)
                        {
                            try
                            {
                                E131 result = validate();
                                validate = null;
                                if (result != E131.f329)
                                {
                                    m491();
                                    return result;
                                }
                                foreach (KeyValuePair<C72, C263> change in changes)
                                {
                                    change.Value.m474(m488());
                                }
                            }
                            catch (lanlaNix.E.OverLimitedException ex)
                            {
                                log.f75 = ex.Message;
                                m491();
                                return E131.f331;
                            }
                        }
                        act = Persist(true, log);
                    }
                    catch (Exception ex)
                    {
                        owner.f678 = ex;
                        throw;
                    }
                    finally
                    {
                        owner.committingSession = null;
                    }
                }
                finally
                {
                    Monitor.Exit(lockObject);
                }
                C270.Invoke(act);
                changes = null;
                return E131.f329;
            }
            private D3<C19> Persist(bool isCommit, C19 log)
            {
                if (isCommit && (changes.Count > 0))
                {
                    foreach (KeyValuePair<C72, C263> change in changes)
                    {
                        log.f80.Add(change.Key, change.Value);
                    }
                }
                List<C72> freed = new List<C72>();
                Dictionary<C72, C263> pending = new Dictionary<C72, C263>(changes);
                changes.Clear();
                while (pending.Count > 0)
                {
                    foreach (KeyValuePair<C72, C263> change in pending)
                    {
                        change.Value.f645 = true;
                        if (isCommit)
                        {
                            if (change.Value is C264)
                            {
                                freed.Add(change.Key);
                            }
                        }
                        else
                        {
                            if (change.Value.f647 is C267)
                            {
                                freed.Add(change.Key);
                            }
                        }
                    }
                    owner.database.m124().m108(this, isCommit, pending);
                    isCommit = true;
                    if (changes.Count > 0)
                    {
                        foreach (KeyValuePair<C72, C263> change in pending)
                        {
                            C263 existing;
                            if ((change.Value.f647 == C266.f656) && changes.TryGetValue(change.Key, out existing))
                            {
                                if (existing.f647 == C266.f657)
                                {
                                    existing.f647 = C266.f656;
                                }
                            }
                        }
                    }
                    pending.Clear();
                    if (changes.Count > 0)
                    {
                        foreach (KeyValuePair<C72, C263> change in changes)
                        {
                            if (!change.Value.f645)
                            {
                                pending.Add(change.Key, change.Value);
                            }
                        }
                    }
                }
                version.m499(freed);
                freed = null;
                owner.database.m123().m72(this);
                if (changes.Count > 0)
                {
                    foreach (KeyValuePair<C72, C263> change in changes)
                    {
                        log.f80.Add(change.Key, change.Value);
                    }
                }
                if (!(owner.database.f124 || (log.f80.Count <= 0)))
                {
                    C281.m514("!EMST", null);
                }
                return Publish(log);
            }
            private D3<C19> Publish(C19 log)
            {
                bool master = owner.database.f124;
                bool replica = !master;
                changes.Clear();
                List<C40<C72, C263>> entries = new List<C40<C72, C263>>(64);
                if (log.f80.Count > 0)
                {
                    foreach (KeyValuePair<C72, C263> pair in log.f80)
                    {
                        if (master)
                        {
                            pair.Value.m474(m488());
                        }
                        entries.Add(C39.m129<C72, C263>(pair));
                    }
                }
                entries.Sort(delegate(C40<C72, C263> left, C40<C72, C263> right)
                {
                    return C72.f211(left.f137, right.f137);
                });
                if (replica)
                {
                    foreach (C40<C72, C263> entry in entries)
                    {
                        C263 stored = owner.storage.m483(entry.f137);
                        int length = Math.Min(stored.m28().Length, entry.f138.m28().Length);
                        Buffer.BlockCopy(stored.m28(), 0,
                                        entry.f138.m28(), 0, length);
                        entry.f138.m474(null).m72(entry.f138);
                    }
                }
                if (log.f80.Count > 0)
                {
                    object versionGuard = owner.versionLock;
                    Monitor.Enter(versionGuard);
                    try
                    {
                        C270.C275 current = owner.currentVersion;
                        owner.storage.m481(log, entries, current);
                    }
                    finally
                    {
                        Monitor.Exit(versionGuard);
                    }
                    if (log.f79)
                    {
                        owner.database.m122().m185(this);
                    }
                }
                if (log.f80.Count > 0)
                {
                    return owner.flushQueue.m55(delegate()
                    {
                        object flushGuard = owner.flushLock;
                        Monitor.Enter(flushGuard);
                        try
                        {
                            if (log.f76)
                            {
                                return log;
                            }
                            if (owner.f678 != null)
                            {
                                throw owner.f678;
                            }
                            try
                            {
                                C19[] records = this.owner.storage.m477();
                                List<C19> batch = new List<C19>();
                                foreach (C19 record in records)
                                {
                                    if (record.f79 || (record.f78.DestAddress == long.MaxValue) || (record.f78.Tag != null))
                                    {
                                        if (batch.Count > 0)
                                        {
                                            C19 merged = C23.m76(batch.ToArray());
                                            owner.storage.m478().m466(merged);
                                        }
                                        batch.Clear();
                                        this.owner.storage.m478().m466(record);
                                    }
                                    else
                                    {
                                        if ((batch.Count > 0) && (record.f78.DestAddress != batch[batch.Count - 1].f78.DestAddress))
                                        {
                                            C19 merged = C23.m76(batch.ToArray());
                                            owner.storage.m478().m466(merged);
                                            batch.Clear();
                                            batch.Add(record);
                                        }
                                        else
                                        {
                                            batch.Add(record);
                                        }
                                    }
                                }
                                if (batch.Count > 0)
                                {
                                    C19 merged = C23.m76(batch.ToArray());
                                    owner.storage.m478().m466(merged);
                                }
                                owner.storage.m482(records);
                                owner.NextVersion();
                                foreach (C19 record in records)
                                {
                                    record.f76 = true;
                                }
                                return log;
                            }
                            catch (Exception ex)
                            {
                                owner.f678 = ex;
                                throw;
                            }
                        }
                        finally
                        {
                            Monitor.Exit(flushGuard);
                        }
                    });
                }
                return null;
            }
            public C263 m176(int size, I258 value)
            {
                size = C62.m172(size);
                C266 state = C266.f657;
                C72 address = owner.database.m124().m176(size);
                if (address.m187())
                {
                    state = C266.f658;
                    do
                    {
                        address = owner.database.m123().m169(size);
                    }
                    while (!owner.storage.m478().m463(address));
                }
                C263 entry = new C263(address, value);
                entry.f647 = state;
                changes.Add(address, entry);
                return entry;
            }
            public void m177(C72 address)
            {
                C266 state = C266.f654;
                C263 existing;
                if (changes.TryGetValue(address, out existing))
                {
                    if (existing is C264)
                    {
                        C281.m514(null, null);
                    }
                    state = existing.f647;
                }
                C264 removed = new C264(address);
                removed.f647 = state;
                changes[address] = removed;
            }
            public void m108(C72 address, I258 value)
            {
                C263 existing;
                if (changes.TryGetValue(address, out existing))
                {
                    existing.m472(value);
                    return;
                }
                C263 entry = new C263(address, value);
                entry.f647 = C266.f655;
                changes.Add(address, entry);
            }
            public C263 m37(C72 address)
            {
                C263 entry;
                if ((changes.Count > 0) && changes.TryGetValue(address, out entry))
                {
                    return entry;
                }
                if (owner.committingSession == this)
                {
                    return owner.storage.m483(address);
                }
                return version.m37(address);
            }
        }
        internal sealed class C275
        {
            private volatile Dictionary<C72, C263> snapshot;
            private C270.C275 previous;
            private C270 owner;
            private List<C72> freed;
            private int references;
            public D1 f696;
            public C275(C270.C275 prior, C270 manager)
            {
                previous = prior;
                owner = manager;
                if (prior != null)
                {
                    prior.f696 = new D1(ReleasePrevious);
                }
            }
            public int m496()
            {
                return C170.m71(ref references, 1);
            }
            public int m497()
            {
                int count = C170.m71(ref references, -1);
                if (count < 0)
                {
                    C281.m514(null, null);
                }
                if (count == 0)
                {
                    D1 release = f696;
                    if (release != null)
                    {
                        release();
                    }
                    f696 = null;
                    owner = null;
                    previous = null;
                    snapshot = null;
                    freed = null;
                }
                return count;
            }
            private void ReleasePrevious()
            {
                C270.C275 released = previous;
                previous = released.previous;
                if (previous != null)
                {
                    previous.f696 = new D1(ReleasePrevious);
                    previous.m499(released.freed);
                    return;
                }
                if (released.freed != null)
                {
                    owner.database.m124().m177(released.freed);
                }
            }
            internal void m499(List<C72> addresses)
            {
                lock (this)
                {
                    if ((addresses != null) && (addresses.Count > 0))
                    {
                        if (freed == null)
                        {
                            freed = new List<C72>();
                        }
                        freed.AddRange(addresses);
                    }
                }
            }
            public C263 m37(C72 address)
            {
                C263 entry = owner.storage.m483(address);
                C263 snapshotEntry;
                if ((snapshot != null) && snapshot.TryGetValue(address, out snapshotEntry))
                {
                    entry = snapshotEntry;
                }
                return entry;
            }
            public void m500(Dictionary<C72, C263> changes)
            {
                if ((changes != null) && (changes.Count > 0))
                {
                    Dictionary<C72, C263> merged = new Dictionary<C72, C263>(((snapshot == null) ? changes.Count : (changes.Count + snapshot.Count)) * 2);
                    if (snapshot != null)
                    {
                        foreach (KeyValuePair<C72, C263> pair in snapshot)
                        {
                            merged.Add(pair.Key, pair.Value);
                        }
                    }
                    Dictionary<C72, C263> source = changes;
                    changes = new Dictionary<C72, C263>(changes.Count);
                    foreach (KeyValuePair<C72, C263> pair in source)
                    {
                        if (!merged.ContainsKey(pair.Key))
                        {
                            merged.Add(pair.Key, pair.Value);
                            changes.Add(pair.Key, pair.Value);
                        }
                    }
                    snapshot = merged;
                    if (previous != null)
                    {
                        previous.m500(changes);
                    }
                }
            }
            public bool m501(C72 address)
            {
                if (snapshot == null)
                {
                    return false;
                }
                return snapshot.ContainsKey(address);
            }
        }
    }
}
