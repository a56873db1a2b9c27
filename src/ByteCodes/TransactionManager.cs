/*
 * Coordinates page-level transactions over versioned snapshots. Each PageTransaction pins the
 * Snapshot that is current when it starts and keeps its page writes, allocations and frees in a
 * private dictionary. Reads check that dictionary first, then the snapshot's preserved pages, then
 * the shared page cache. Commit, rollback and replica log application run one at a time under
 * commitLock. The resulting log goes into the cache, and a callback queued in order writes pending
 * logs to the swap file under flushLock and advances to a new Snapshot. Freed addresses move down
 * the snapshot chain and return to free space only once no older snapshot is referenced.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using lanlaNix.LocalServer;
using lanlaNix.LocalServer.Replication;
using lanlaNix.LocalServer.IO;

namespace lanlaNix.ByteCodes
{
    internal sealed class TransactionManager : IDisposable
    {
        /// <summary>
        /// The newest snapshot, on which the manager itself holds one reference. NextVersion
        /// replaces it under versionLock, and each new transaction pins whichever one is current.
        /// </summary>
        private volatile TransactionManager.Snapshot currentVersion;
        private DatabaseEngine database;
        /// <summary>
        /// Set to the transaction that is inside commit, rollback or log application. Its Get then
        /// reads the live cache instead of its pinned snapshot.
        /// </summary>
        private TransactionManager.PageTransaction committingSession;
        private PageCacheController storage;
        /// <summary>
        /// Incremented by each PageTransaction constructor and decremented once in that
        /// transaction's Dispose.
        /// </summary>
        internal int OpenTransactionCount;
        /// <summary>
        /// Once set, every commit, rollback, log application and flush rethrows it. It is set by
        /// Dispose or by any exception while persisting, and disposing transactions then skip
        /// rollback.
        /// </summary>
        internal volatile Exception ShutdownError;
        private OrderedRunner flushQueue = new OrderedRunner();
        private object flushLock = new object();
        private object commitLock = new object();
        private object versionLock = new object();
        /// <summary>
        /// The first snapshot has no predecessor. The reference added here is released by
        /// NextVersion or Dispose.
        /// </summary>
        public TransactionManager(SwapFileBase source, DatabaseEngine db)
        {
            ShutdownError = null;
            database = db;
            storage = new PageCacheController(source, db.GetConfig().CacheLength, db.IsMaster);
            object lockObject = versionLock;
            Monitor.Enter(lockObject);
            try
            {
                currentVersion = new TransactionManager.Snapshot(null, this);
                currentVersion.AddReference();
            }
            finally
            {
                Monitor.Exit(lockObject);
            }
        }
        public delegate CommitStatus CommitValidator();
        public void Dispose()
        {
            // Holding flushLock keeps any flush callback from running during shutdown. The local
            // copies are what get exited, because the fields are set to null inside the block.
            object flushGuard = flushLock;
            Monitor.Enter(flushGuard);
            try
            {
                // An existing error is kept, so the first failure stays visible to later callers.
                if (ShutdownError == null)
                {
                    ShutdownError = new lanlaNix.E.DatabaseShutdownException("CD");
                }
                storage = DisposeHelper.SafeDispose<PageCacheController>(storage);
                object versionGuard = versionLock;
                Monitor.Enter(versionGuard);
                try
                {
                    currentVersion.RemoveReference();
                }
                finally
                {
                    Monitor.Exit(versionGuard);
                }
                flushQueue = DisposeHelper.SafeDispose<OrderedRunner>(flushQueue);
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
        /// <summary>
        /// The new snapshot is created and referenced before the old one loses the manager's
        /// reference. If the old one then reaches zero, its release runs the new snapshot's
        /// ReleasePrevious, which unlinks it.
        /// </summary>
        private void NextVersion()
        {
            object lockObject = versionLock;
            Monitor.Enter(lockObject);
            try
            {
                TransactionManager.Snapshot previous = currentVersion;
                currentVersion = new TransactionManager.Snapshot(currentVersion, this);
                currentVersion.AddReference();
                previous.RemoveReference();
            }
            finally
            {
                Monitor.Exit(lockObject);
            }
        }
        public TransactionManager.PageTransaction BeginTransaction(lanlaNix.LocalServer.Replication.Socket socket)
        {
            return new TransactionManager.PageTransaction(this, socket);
        }
        /// <summary>
        /// Runs the flush callback returned by Persist or Publish after commitLock is released. Its
        /// returned record is discarded.
        /// </summary>
        private static void Invoke(ResultCallback<CommitRecord> act)
        {
            if (act != null)
            {
                act();
            }
        }
        internal sealed class PageTransaction : IDisposable
        {
            /// <summary>
            /// The transaction's pending page changes, keyed by address. After commit or rollback
            /// this is set to null.
            /// </summary>
            private Dictionary<FileAddress, PageEntry> changes = new Dictionary<FileAddress, PageEntry>();
            private ByteArrayBuffer buffer;
            /// <summary>
            /// Filled only during a commit when NeedsCommitSequence is set, by incrementing a
            /// header-store counter by one.
            /// </summary>
            internal long CommitSequence;
            internal bool NeedsCommitSequence;
            internal RecordStorage RecordStorage;
            /// <summary>
            /// Addresses that were read but not written. If another commit modifies any of them,
            /// CommitChanges reports Conflict.
            /// </summary>
            private List<FileAddress> watched;
            private TransactionManager.Snapshot version;
            private TransactionManager owner;
            internal readonly lanlaNix.LocalServer.Replication.Socket ReplicationSocket;
            private bool finished;
            /// <summary>
            /// The current snapshot is read and referenced under versionLock, so NextVersion cannot
            /// drop it in between.
            /// </summary>
            internal PageTransaction(TransactionManager manager, lanlaNix.LocalServer.Replication.Socket socket)
            {
                owner = manager;
                ReplicationSocket = socket;
                object lockObject = manager.versionLock;
                Monitor.Enter(lockObject);
                try
                {
                    version = manager.currentVersion;
                    version.AddReference();
                }
                finally
                {
                    Monitor.Exit(lockObject);
                }
                finished = false;
                PlatformHelper.AtomicAdd(ref manager.OpenTransactionCount, 1);
                RecordStorage = new RecordStorage(this);
            }
            /// <summary>
            /// Duplicates are allowed, and each one is checked again at commit.
            /// </summary>
            public void Watch(FileAddress address)
            {
                if (watched == null)
                {
                    watched = new List<FileAddress>();
                }
                watched.Add(address);
            }
            /// <summary>
            /// Created on first use and then reused for every serialization in this transaction.
            /// Its contents are only valid until the next write.
            /// </summary>
            public ByteArrayBuffer GetByteBuffer()
            {
                if (buffer == null)
                {
                    buffer = SwapMemoryBufferFactory.Create(owner.database.GetConfig().SwapMemoryBuffer);
                }
                return buffer;
            }
            /// <summary>
            /// Runs only when Dispose was not called. ShutdownError is read before Dispose(false)
            /// clears owner. The warning logs the socket ID and adds a marker when the manager was
            /// already shut down.
            /// </summary>
            ~PageTransaction()
            {
                Exception error = ((owner != null) ? owner.ShutdownError : null);
                Dispose(false);
                MessageTemplate.WarningCallDispose.Log(
                    string.Concat(ReplicationSocket.ID, " ", ((error != null) ? " CD " : ""))
                    );
            }
            public void Dispose()
            {
                Dispose(true);
            }
            /// <summary>
            /// While the manager is alive and a snapshot is pinned, an unfinished transaction is
            /// rolled back and the snapshot reference is released. After shutdown, only the counter
            /// and fields are cleared. A second call finds version and owner null and does nothing.
            /// </summary>
            private void Dispose(bool inuser)
            {
                if ((version != null) && (owner.ShutdownError == null))
                {
                    if (!finished)
                    {
                        Rollback();
                    }
                    if (version != null)
                    {
                        object lockObject = owner.versionLock;
                        Monitor.Enter(lockObject);
                        try
                        {
                            version.RemoveReference();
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
                    PlatformHelper.AtomicAdd(ref owner.OpenTransactionCount, -1);
                }
                owner = null;
                version = null;
                changes = null;
                buffer = null;
                RecordStorage = null;
            }
            public TransactionManager GetManager()
            {
                return owner;
            }
            public CommitRecord CreateCommitLog()
            {
                return new CommitRecord(ReplicationSocket);
            }
            /// <summary>
            /// Marks the transaction finished. On a non-master database nothing else happens. With
            /// no changes, no callback is produced. Otherwise, Persist runs in rollback mode so
            /// that pages this transaction allocated are freed again.
            /// </summary>
            public void Rollback()
            {
                this.finished = true;
                if (!owner.database.IsMaster)
                {
                    return;
                }
                ResultCallback<CommitRecord> act = null;
                if (changes.Count > 0)
                {
                    object lockObject = owner.commitLock;
                    Monitor.Enter(lockObject);
                    try
                    {
                        if (owner.ShutdownError != null)
                        {
                            throw owner.ShutdownError;
                        }
                        owner.committingSession = this;
                        try
                        {
                            CommitRecord log = CreateCommitLog();
                            act = Persist(false, log);
                        }
                        catch (Exception ex)
                        {
                            // Any failure here becomes the manager's ShutdownError, so all later
                            // commits fail with it.
                            owner.ShutdownError = ex;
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
                TransactionManager.Invoke(act);
                changes = null;
            }
            /// <summary>
            /// Replica only: on a master it returns DuplicateKey and changes nothing. A log from
            /// elsewhere is published without any conflict checks.
            /// </summary>
            public CommitStatus ApplyLog(CommitRecord log)
            {
                if (owner.database.IsMaster)
                {
                    return CommitStatus.DuplicateKey;
                }
                this.finished = true;
                ResultCallback<CommitRecord> act = null;
                object lockObject = owner.commitLock;
                Monitor.Enter(lockObject);
                try
                {
                    if (owner.ShutdownError != null)
                    {
                        throw owner.ShutdownError;
                    }
                    owner.committingSession = this;
                    try
                    {
                        act = Publish(log);
                    }
                    catch (Exception ex)
                    {
                        owner.ShutdownError = ex;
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
                TransactionManager.Invoke(act);
                changes = null;
                return CommitStatus.Success;
            }
            /// <summary>
            /// Master only. The steps run in this order: conflict checks, optional sequence number,
            /// action, validator, persist. The first failing step rolls back and returns its
            /// status. Any exception other than the caught ones becomes ShutdownError.
            /// </summary>
            public CommitStatus CommitChanges(CommitRecord log, TransactionManager.CommitValidator validate, ActionCallback action)
            {
                if (!owner.database.IsMaster)
                {
                    return CommitStatus.DuplicateKey;
                }
                this.finished = true;
                ResultCallback<CommitRecord> act = null;
                object lockObject = owner.commitLock;
                Monitor.Enter(lockObject);
                try
                {
                    if (owner.ShutdownError != null)
                    {
                        throw owner.ShutdownError;
                    }
                    try
                    {
                        if (watched != null)
                        {
                            foreach (FileAddress address in watched)
                            {
                                // A watched address counts as modified when the pinned snapshot
                                // holds a preserved copy of it.
                                if (version.WasModified(address))
                                {
                                    Rollback();
                                    return CommitStatus.Conflict;
                                }
                            }
                        }
                        if (changes.Count > 0)
                        {
                            foreach (KeyValuePair<FileAddress, PageEntry> change in changes)
                            {
                                // Pages this transaction allocated are skipped, because no other
                                // transaction can have modified them.
                                if (!(change.Value.Status is NewPageState))
                                {
                                    if (version.WasModified(change.Key))
                                    {
                                        Rollback();
                                        return CommitStatus.Conflict;
                                    }
                                }
                            }
                        }
                        if (NeedsCommitSequence)
                        {
                            CommitSequence = GetManager().database.GetHeaderStore().IncrementCounter(255, 1L);
                        }
                        // Set before the action and the validator, so their reads through Get see
                        // the latest committed pages instead of this transaction's snapshot.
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
                                // An exception from the action is not rethrown. Its message goes
                                // into the log, and the commit becomes DuplicateKey.
                                log.ErrorMessage = ex.Message;
                                Rollback();
                                return CommitStatus.DuplicateKey;
                            }
                        }
                        if (validate != null)
                        {
                            try
                            {
                                CommitStatus result = validate();
                                validate = null;
                                if (result != CommitStatus.Success)
                                {
                                    Rollback();
                                    return result;
                                }
                                // A view is built for every change while the OverLimitedException
                                // handler is still active, so a length violation found there also
                                // maps to IndexConstraint.
                                foreach (KeyValuePair<FileAddress, PageEntry> change in changes)
                                {
                                    change.Value.GetView(GetByteBuffer());
                                }
                            }
                            catch (lanlaNix.E.OverLimitedException ex)
                            {
                                log.ErrorMessage = ex.Message;
                                Rollback();
                                return CommitStatus.IndexConstraint;
                            }
                        }
                        act = Persist(true, log);
                    }
                    catch (Exception ex)
                    {
                        owner.ShutdownError = ex;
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
                TransactionManager.Invoke(act);
                changes = null;
                return CommitStatus.Success;
            }
            /// <summary>
            /// With isCommit set, the original changes are copied into the log first. Each pass
            /// then marks the pending entries as processed and collects freed addresses (removed
            /// pages on commit, new pages on rollback) before calling ApplyPageChanges. Entries
            /// that call records on this transaction and that are still unprocessed become the next
            /// pass, until none remain.
            /// </summary>
            private ResultCallback<CommitRecord> Persist(bool isCommit, CommitRecord log)
            {
                if (isCommit && (changes.Count > 0))
                {
                    foreach (KeyValuePair<FileAddress, PageEntry> change in changes)
                    {
                        log.ChangedPages.Add(change.Key, change.Value);
                    }
                }
                List<FileAddress> freed = new List<FileAddress>();
                // The pending set is a copy, and changes is cleared, so that anything
                // ApplyPageChanges records afterwards can be told apart.
                Dictionary<FileAddress, PageEntry> pending = new Dictionary<FileAddress, PageEntry>(changes);
                changes.Clear();
                while (pending.Count > 0)
                {
                    foreach (KeyValuePair<FileAddress, PageEntry> change in pending)
                    {
                        change.Value.IsProcessed = true;
                        if (isCommit)
                        {
                            if (change.Value is RemovedPage)
                            {
                                freed.Add(change.Key);
                            }
                        }
                        else
                        {
                            if (change.Value.Status is NewPageState)
                            {
                                freed.Add(change.Key);
                            }
                        }
                    }
                    owner.database.GetFreeSpaceManager().ApplyPageChanges(this, isCommit, pending);
                    // Follow-up passes always run in commit mode, even during a rollback, because
                    // they hold ApplyPageChanges's own records.
                    isCommit = true;
                    if (changes.Count > 0)
                    {
                        foreach (KeyValuePair<FileAddress, PageEntry> change in pending)
                        {
                            PageEntry existing;
                            // A later entry with status Reused is upgraded to ReusedCommitted when
                            // the same address was already committed as ReusedCommitted in this
                            // pass.
                            if ((change.Value.Status == PageStatus.ReusedCommitted) && changes.TryGetValue(change.Key, out existing))
                            {
                                if (existing.Status == PageStatus.Reused)
                                {
                                    existing.Status = PageStatus.ReusedCommitted;
                                }
                            }
                        }
                    }
                    pending.Clear();
                    if (changes.Count > 0)
                    {
                        foreach (KeyValuePair<FileAddress, PageEntry> change in changes)
                        {
                            if (!change.Value.IsProcessed)
                            {
                                pending.Add(change.Key, change.Value);
                            }
                        }
                    }
                }
                // Freed addresses wait on the pinned snapshot rather than returning to free space
                // directly, so older readers keep valid pages.
                version.AddFreedAddresses(freed);
                freed = null;
                owner.database.GetHeaderStore().SaveCounters(this);
                // At this point changes holds every follow-up entry. That is the only content a
                // rollback's log receives.
                if (changes.Count > 0)
                {
                    foreach (KeyValuePair<FileAddress, PageEntry> change in changes)
                    {
                        log.ChangedPages.Add(change.Key, change.Value);
                    }
                }
                if (!(owner.database.IsMaster || (log.ChangedPages.Count <= 0)))
                {
                    ExceptionHelper.Throw("!EMST", null);
                }
                return Publish(log);
            }
            /// <summary>
            /// Clears changes and collects the logged pages sorted by start address. On a master, a
            /// view is built for each page with the transaction buffer. The log is then added to
            /// the cache under versionLock, and the ordered flush callback is returned, or null
            /// when the log is empty.
            /// </summary>
            private ResultCallback<CommitRecord> Publish(CommitRecord log)
            {
                bool master = owner.database.IsMaster;
                bool replica = !master;
                changes.Clear();
                List<KeyValueEntry<FileAddress, PageEntry>> entries = new List<KeyValueEntry<FileAddress, PageEntry>>(64);
                if (log.ChangedPages.Count > 0)
                {
                    foreach (KeyValuePair<FileAddress, PageEntry> pair in log.ChangedPages)
                    {
                        if (master)
                        {
                            pair.Value.GetView(GetByteBuffer());
                        }
                        entries.Add(KeyValueEntries.FromKeyValuePair<FileAddress, PageEntry>(pair));
                    }
                }
                entries.Sort(delegate(KeyValueEntry<FileAddress, PageEntry> left, KeyValueEntry<FileAddress, PageEntry> right)
                {
                    return FileAddress.CompareByStart(left.Key, right.Key);
                });
                if (replica)
                {
                    // On a replica, each entry is first filled from the currently cached page, up
                    // to the shorter length, and then its own view is written over it.
                    foreach (KeyValueEntry<FileAddress, PageEntry> entry in entries)
                    {
                        PageEntry stored = owner.storage.GetPage(entry.Key);
                        int length = Math.Min(stored.GetBytes().Length, entry.Value.GetBytes().Length);
                        Buffer.BlockCopy(stored.GetBytes(), 0,
                                        entry.Value.GetBytes(), 0, length);
                        entry.Value.GetView(null).WriteInto(entry.Value);
                    }
                }
                if (log.ChangedPages.Count > 0)
                {
                    object versionGuard = owner.versionLock;
                    Monitor.Enter(versionGuard);
                    try
                    {
                        TransactionManager.Snapshot current = owner.currentVersion;
                        owner.storage.AddLog(log, entries, current);
                    }
                    finally
                    {
                        Monitor.Exit(versionGuard);
                    }
                    if (log.HasSchemaChange)
                    {
                        owner.database.GetTableStore().Refresh(this);
                    }
                }
                if (log.ChangedPages.Count > 0)
                {
                    return owner.flushQueue.WrapInOrder(delegate()
                    {
                        object flushGuard = owner.flushLock;
                        Monitor.Enter(flushGuard);
                        try
                        {
                            // An earlier callback may already have written this log as part of its
                            // batch. In that case there is nothing more to do.
                            if (log.IsFlushed)
                            {
                                return log;
                            }
                            if (owner.ShutdownError != null)
                            {
                                throw owner.ShutdownError;
                            }
                            try
                            {
                                // Every pending log is written. Consecutive ordinary logs with the
                                // same DestAddress are merged into one record. For logs [a(d1),
                                // b(d1), c(schema change), d(d2), e(d3)], the writes are
                                // merge(a,b), c, merge(d), merge(e).
                                CommitRecord[] records = this.owner.storage.GetLogs();
                                List<CommitRecord> batch = new List<CommitRecord>();
                                foreach (CommitRecord record in records)
                                {
                                    // A schema change, a DestAddress of long.MaxValue, or a
                                    // non-null Tag forces the log to be written on its own, after
                                    // the open batch is flushed.
                                    if (record.HasSchemaChange || (record.ReplicationSocket.DestAddress == long.MaxValue) || (record.ReplicationSocket.Tag != null))
                                    {
                                        if (batch.Count > 0)
                                        {
                                            CommitRecord merged = CommitLogHelper.MergeRecords(batch.ToArray());
                                            owner.storage.GetSwap().WriteLog(merged);
                                        }
                                        batch.Clear();
                                        this.owner.storage.GetSwap().WriteLog(record);
                                    }
                                    else
                                    {
                                        if ((batch.Count > 0) && (record.ReplicationSocket.DestAddress != batch[batch.Count - 1].ReplicationSocket.DestAddress))
                                        {
                                            CommitRecord merged = CommitLogHelper.MergeRecords(batch.ToArray());
                                            owner.storage.GetSwap().WriteLog(merged);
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
                                    CommitRecord merged = CommitLogHelper.MergeRecords(batch.ToArray());
                                    owner.storage.GetSwap().WriteLog(merged);
                                }
                                // The logs are removed and a new snapshot is started before they
                                // are marked flushed.
                                owner.storage.RemoveLogs(records);
                                owner.NextVersion();
                                foreach (CommitRecord record in records)
                                {
                                    record.IsFlushed = true;
                                }
                                return log;
                            }
                            catch (Exception ex)
                            {
                                owner.ShutdownError = ex;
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
            /// <summary>
            /// Sizes are aligned first. Reusable free space gives status Reused. Otherwise,
            /// addresses are taken from the header store until the swap file's TryRead accepts one,
            /// which gives status Appended. Adding an address already in changes throws.
            /// </summary>
            public PageEntry Allocate(int size, IParsedPage value)
            {
                size = FileHeader.AlignSize(size);
                PageStatus state = PageStatus.Reused;
                FileAddress address = owner.database.GetFreeSpaceManager().TakeFreeSpace(size);
                if (address.IsEmpty())
                {
                    state = PageStatus.Appended;
                    do
                    {
                        address = owner.database.GetHeaderStore().AllocateAddress(size);
                    }
                    while (!owner.storage.GetSwap().TryRead(address));
                }
                PageEntry entry = new PageEntry(address, value);
                entry.Status = state;
                changes.Add(address, entry);
                return entry;
            }
            /// <summary>
            /// Freeing an address twice in one transaction throws. Otherwise the entry becomes a
            /// RemovedPage that keeps its earlier status (for example Reused or Appended from
            /// Allocate) instead of Deleted.
            /// </summary>
            public void Deallocate(FileAddress address)
            {
                PageStatus state = PageStatus.Deleted;
                PageEntry existing;
                if (changes.TryGetValue(address, out existing))
                {
                    if (existing is RemovedPage)
                    {
                        ExceptionHelper.Throw(null, null);
                    }
                    state = existing.Status;
                }
                RemovedPage removed = new RemovedPage(address);
                removed.Status = state;
                changes[address] = removed;
            }
            /// <summary>
            /// A page already changed in this transaction keeps its status and only gets new
            /// content. Any other page is recorded as Updated.
            /// </summary>
            public void PutPage(FileAddress address, IParsedPage value)
            {
                PageEntry existing;
                if (changes.TryGetValue(address, out existing))
                {
                    existing.SetParsed(value);
                    return;
                }
                PageEntry entry = new PageEntry(address, value);
                entry.Status = PageStatus.Updated;
                changes.Add(address, entry);
            }
            /// <summary>
            /// The transaction's own changes win. During its own commit the live cache is read, and
            /// otherwise the pinned snapshot is read.
            /// </summary>
            public PageEntry Get(FileAddress address)
            {
                PageEntry entry;
                if ((changes.Count > 0) && changes.TryGetValue(address, out entry))
                {
                    return entry;
                }
                if (owner.committingSession == this)
                {
                    return owner.storage.GetPage(address);
                }
                return version.GetPage(address);
            }
        }
        internal sealed class Snapshot
        {
            /// <summary>
            /// Preserved copies of pages, keyed by address. The dictionary is replaced as a whole,
            /// never modified in place.
            /// </summary>
            private volatile Dictionary<FileAddress, PageEntry> snapshot;
            private TransactionManager.Snapshot previous;
            private TransactionManager owner;
            private List<FileAddress> freed;
            private int references;
            /// <summary>
            /// Installed by the next newer snapshot and run when this snapshot's count reaches
            /// zero.
            /// </summary>
            public ActionCallback OnRelease;
            public Snapshot(TransactionManager.Snapshot prior, TransactionManager manager)
            {
                previous = prior;
                owner = manager;
                if (prior != null)
                {
                    prior.OnRelease = new ActionCallback(ReleasePrevious);
                }
            }
            public int AddReference()
            {
                return PlatformHelper.AtomicAdd(ref references, 1);
            }
            /// <summary>
            /// A count below zero throws. At zero, OnRelease runs first, then every link is
            /// cleared.
            /// </summary>
            public int RemoveReference()
            {
                int count = PlatformHelper.AtomicAdd(ref references, -1);
                if (count < 0)
                {
                    ExceptionHelper.Throw(null, null);
                }
                if (count == 0)
                {
                    ActionCallback release = OnRelease;
                    if (release != null)
                    {
                        release();
                    }
                    OnRelease = null;
                    owner = null;
                    previous = null;
                    snapshot = null;
                    freed = null;
                }
                return count;
            }
            /// <summary>
            /// Unlinks the released predecessor. If an older snapshot exists, it inherits this hook
            /// and the released snapshot's freed addresses. If not, those addresses go to the
            /// free-space manager.
            /// </summary>
            private void ReleasePrevious()
            {
                TransactionManager.Snapshot released = previous;
                previous = released.previous;
                if (previous != null)
                {
                    previous.OnRelease = new ActionCallback(ReleasePrevious);
                    previous.AddFreedAddresses(released.freed);
                    return;
                }
                if (released.freed != null)
                {
                    owner.database.GetFreeSpaceManager().AddFreeSpaces(released.freed);
                }
            }
            internal void AddFreedAddresses(List<FileAddress> addresses)
            {
                // Locks the instance because commits and releases can add addresses concurrently.
                // A null or empty list is ignored.
                lock (this)
                {
                    if ((addresses != null) && (addresses.Count > 0))
                    {
                        if (freed == null)
                        {
                            freed = new List<FileAddress>();
                        }
                        freed.AddRange(addresses);
                    }
                }
            }
            /// <summary>
            /// A preserved copy overrides the cache, so readers see the page as it was for this
            /// snapshot.
            /// </summary>
            public PageEntry GetPage(FileAddress address)
            {
                PageEntry entry = owner.storage.GetPage(address);
                PageEntry snapshotEntry;
                if ((snapshot != null) && snapshot.TryGetValue(address, out snapshotEntry))
                {
                    entry = snapshotEntry;
                }
                return entry;
            }
            /// <summary>
            /// Entries already preserved win, so the earliest copy is kept. Only addresses new to
            /// this snapshot are passed on to previous. With a snapshot of {A:a0} and changes
            /// {A:a1, B:b1}, the result is {A:a0, B:b1}, and previous receives only {B:b1}. The
            /// caller's dictionary is not modified.
            /// </summary>
            public void PreserveOldPages(Dictionary<FileAddress, PageEntry> changes)
            {
                if ((changes != null) && (changes.Count > 0))
                {
                    Dictionary<FileAddress, PageEntry> merged = new Dictionary<FileAddress, PageEntry>(((snapshot == null) ? changes.Count : (changes.Count + snapshot.Count)) * 2);
                    if (snapshot != null)
                    {
                        foreach (KeyValuePair<FileAddress, PageEntry> pair in snapshot)
                        {
                            merged.Add(pair.Key, pair.Value);
                        }
                    }
                    Dictionary<FileAddress, PageEntry> source = changes;
                    changes = new Dictionary<FileAddress, PageEntry>(changes.Count);
                    foreach (KeyValuePair<FileAddress, PageEntry> pair in source)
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
                        previous.PreserveOldPages(changes);
                    }
                }
            }
            public bool WasModified(FileAddress address)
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
