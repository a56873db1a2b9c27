/*
 * Collects one transaction's changes to one index as an ordered list of inserts and deletes.
 * GetPageManager replays changes not yet applied into a memory page cache of the tree so reads
 * within the transaction see them, and Commit replays the whole list into the store pages once.
 * applyResult keeps the first replay failure and blocks later reads and commits, while currentKey
 * and existingKey record the keys shown in the CommitException message.
 */
using lanlaNix.LocalServer;
using lanlaNix.LocalServer.Helper;
using lanlaNix.LocalServer.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using s = System;

namespace lanlaNix.ByteCodes
{
    sealed class TransactionIndex
    {
        readonly IndexSpace<IndexRow> pageSource;
        readonly IndexDescriptor definition;
        readonly IndexKeySerializer keySerializer;
        readonly s::Comparison<IndexRow> keyComparison;
        readonly s::Comparison<IndexRow> matchComparison;
        public readonly KeyMapper KeyMapper;
        public readonly bool IsKeyOnly;
        MemoryPageCache<IndexRow> memoryPages;
        TypedPageManager<IndexRow> storePages;
        /// <summary>
        /// Null until the first change is queued; a successful Commit sets it back to null.
        /// </summary>
        System.Collections.Generic.List<PendingChange> pendingChanges;
        /// <summary>
        /// Number of pendingChanges already replayed into memoryPages; Commit does not read it.
        /// </summary>
        int appliedCount;
        object currentKey;
        object existingKey;
        public TransactionManager.PageTransaction OwnerTransaction;
        /// <summary>
        /// Starts as Success and is changed only by GetPageManager. Once it is not Success,
        /// GetPageManager throws and Commit returns it without writing.
        /// </summary>
        private CommitStatus applyResult = CommitStatus.Success;
        private FileAddress rootAddress;
        /// <summary>
        /// Commit may run once per instance; a second call throws.
        /// </summary>
        bool isCommitted;

        public TransactionIndex(TransactionManager.PageTransaction transaction, IndexDescriptor indexDefinition, IndexKeySerializer serializer, KeyMapper mapper)
        {
            OwnerTransaction = transaction;
            pageSource = IndexTreeFactory.GetTableIndexSpace(serializer, transaction, indexDefinition.Name);
            definition = indexDefinition;
            keySerializer = serializer;
            RootAddress = indexDefinition.RootAddress;
            keyComparison = serializer.Compare;
            matchComparison = serializer.CompareMatch;
            KeyMapper = mapper;
            IsKeyOnly = TableMap.HasKeyOnlyPrefix(indexDefinition.OwnerTableName);
            memoryPages = null;
            storePages = null;
            ResetApplied();
        }

        public string GetName()
        {
            return definition.Name;
        }

        public s::Comparison<IndexRow> GetMatchComparison()
        {

            return matchComparison;
        }
        /// <summary>
        /// A record that is FNone.Value is kept as the key; otherwise the key is extracted and
        /// validated. A change is queued only when the key is not FNone. On a primary-key index a
        /// missing key raises NotField; on other indexes the record is skipped.
        /// </summary>
        object QueueChange<V>(V record, FileAddress address, bool isInsert) where V : class
        {
            if (pendingChanges == null)
            {
                pendingChanges = new System.Collections.Generic.List<PendingChange>();
            }
            object a = FNone.Value == (object)record ? (object)record : GetValidKey(record);//object FNone
            if (a != FNone.Value)
            {
                pendingChanges.Add(new PendingChange(new IndexRow(address, a), isInsert));
            }
            else if (definition.IsPrimaryKey())
            {
                MessageTemplate.NotField.ThrowError(new object[] { definition.Name + " , use box.NewId() or ConvertFieldType" });
            }
            return a;
        }
        public object QueueInsert<V>(V record, FileAddress address) where V : class
        {
            return QueueChange<V>(record, address, true);
        }
        public void QueueDelete<V>(V record, FileAddress address) where V : class
        {
            QueueChange<V>(record, address, false);
        }
        /// <summary>
        /// The delete is queued before the insert, so during replay the old entry is removed before
        /// the new one goes in, and an update that keeps the same key does not collide with itself.
        /// </summary>
        public void QueueUpdate(object oldRecord, object newRecord, FileAddress address)
        {
            QueueDelete<object>(oldRecord, address);
            QueueInsert<object>(newRecord, address);
        }
        bool HasFailed()
        {
            return !(applyResult == CommitStatus.Success);
        }
        /// <summary>
        /// Always throws; the return type lets callers write return ThrowCommitException().
        /// </summary>
        TypedPageManager<IndexRow> ThrowCommitException()
        {
            throw new E.CommitException(CommitResultConverter.FromStatus(applyResult).ToString() + ":" + GetName() + "  "
                + ObjectStringHelper.ToObjectString<object>(currentKey) + " DB:"
                + ObjectStringHelper.ToObjectString<object>(existingKey));
        }
        public FileAddress RootAddress
        {
            get { return rootAddress; }
            private set { rootAddress = value; }
        }
        /// <summary>
        /// Fails at once if an earlier replay failed, otherwise replays the outstanding changes and
        /// returns the memory pages that contain them.
        /// </summary>
        public TypedPageManager<IndexRow> GetPageManager()
        {
            if (HasFailed())
            {
                return ThrowCommitException();
            }
            applyResult = ApplyPendingChanges();
            if (HasFailed())
            {
                return ThrowCommitException();
            }
            return memoryPages;
        }
        public TypedPageManager<IndexRow> GetStorePageManager()
        {
            if (storePages == null)
            {
                storePages = pageSource.GetPages();
            }
            return storePages;
        }
        public bool HasPendingChanges()
        {
            if (pendingChanges == null)
            {
                return false;
            }
            return appliedCount < pendingChanges.Count;
        }
        /// <summary>
        /// Resumes at appliedCount, so with 5 queued changes and 3 applied, only changes 3 and 4
        /// are replayed. It stops at the first failure without advancing, which leaves appliedCount
        /// on the failing change. A delete must find an entry whose position equals the change's
        /// position; a position mismatch also records that entry's key in existingKey.
        /// </summary>
        CommitStatus ApplyPendingChanges()
        {
            if (memoryPages == null)
            {
                memoryPages = pageSource.GetMemoryPages();
            }
            var quest = pendingChanges;
            if (quest == null)
            {
                return CommitStatus.Success;
            }
            if (appliedCount < quest.Count)
            {
                BTreeIndex<IndexRow> f = IndexTreeFactory.OpenTree<IndexRow>(memoryPages, RootAddress, keyComparison);
                while (appliedCount < quest.Count)
                {
                    var item = quest[appliedCount];
                    currentKey = item.ChangedRow.GetRowKey();//object
                    if (item.IsInsert)
                    {
                        CommitStatus rr = f.InsertItem(item.ChangedRow);
                        if (rr != CommitStatus.Success)
                        {
                            if (rr == CommitStatus.DuplicateKey)
                            {
                                return CommitStatus.DuplicateKey;
                            }
                            ExceptionHelper.Throw((string)null, (s.Exception)null);
                        }
                    }
                    else
                    {
                        IndexRow m1_o;
                        if (!f.DeleteItem(item.ChangedRow, out m1_o))
                        {//bool
                            return CommitStatus.DuplicateKey;
                        }
                        if (m1_o.GetPosition() != item.ChangedRow.GetPosition())
                        {//long
                            existingKey = m1_o.GetRowKey();//object
                            return CommitStatus.DuplicateKey;
                        }
                    }
                    appliedCount++;
                }
            }
            return CommitStatus.Success;
        }

        /// <summary>
        /// Clearing the cache together with the count makes the next GetPageManager replay every
        /// pending change from the first one.
        /// </summary>
        public void ResetApplied()
        {
            appliedCount = 0;
            if (memoryPages == null)
            {
                return;
            }
            memoryPages.Clear();
        }

        /// <summary>
        /// Replays the whole pending list from the start into the store pages, whatever
        /// appliedCount is. On an increment index in a transaction that needs a commit sequence, a
        /// long row key is replaced by the commit sequence, and for a composite key a long last
        /// element is replaced. A failure returns early and leaves the list in place.
        /// </summary>
        public CommitStatus Commit()
        {
            if (HasFailed())
            {
                return applyResult;
            }
            if (isCommitted)
            {
                ExceptionHelper.Throw((string)null, (s.Exception)null);
            }
            isCommitted = true;
            var quest = pendingChanges;
            if (quest == null)
            {
                return CommitStatus.Success;
            }
            if (storePages == null)
            {
                storePages = pageSource.GetPages();
            }
            BTreeIndex<IndexRow> f = IndexTreeFactory.OpenTree<IndexRow>(storePages, RootAddress, keyComparison);
            for (int i = 0; i < quest.Count; i++)
            {
                var item = quest[i];
                currentKey = item.ChangedRow.GetRowKey();//object
                if (item.IsInsert)
                {
                    if (OwnerTransaction.NeedsCommitSequence && definition.IsUpdateIncrementIndex())
                    {
                        object[] k = item.ChangedRow.GetKeyValues();
                        if (k == null)
                        {
                            if (item.ChangedRow.GetRowKey() is long)
                            {//entity long key
                                // PendingChange.ChangedRow is writable so the queued row can be
                                // replaced by one that carries the commit sequence.
                                item.ChangedRow = IndexRow.CreateRow(item.ChangedRow.GetFileAddress(), (object)OwnerTransaction.CommitSequence);
                            }
                        }
                        else
                        {
                            if (k[k.Length - 1] is long)
                            {
                                // For key values ["a", 0L], the last element is set to
                                // CommitSequence; the first value stays as it was.
                                k[k.Length - 1] = OwnerTransaction.CommitSequence;
                            }
                        }
                    }
                    CommitStatus rr = f.InsertItem(item.ChangedRow);
                    if (rr != CommitStatus.Success)
                    {
                        if (rr == CommitStatus.DuplicateKey)
                        {
                            return CommitStatus.DuplicateKey;
                        }
                        ExceptionHelper.Throw((string)null, (s.Exception)null);
                    }
                }
                else
                {
                    IndexRow m1_o;
                    if (!f.DeleteItem(item.ChangedRow, out m1_o))
                    {
                        return CommitStatus.DuplicateKey;
                    }

                    if (m1_o.GetPosition() != item.ChangedRow.GetPosition())
                    {
                        return CommitStatus.DuplicateKey;
                    }
                }
            }
            pendingChanges = null;
            appliedCount = 0;
            return CommitStatus.Success;
        }
        public object GetCurrentKey()
        {
            return currentKey;
        }
        /// <summary>
        /// A key that keySerializer.Keys does not accept becomes FNone.Value, which QueueChange
        /// then treats as missing.
        /// </summary>
        internal object GetValidKey<K>(K record) where K : class
        {
            object m1_o = KeyMapper.ExtractKey<K>(record);
            if (FNone.Value != m1_o && !keySerializer.Keys.AcceptsKey(m1_o))
            {
                m1_o = FNone.Value;
            }
            return m1_o;
        }
        /// <summary>
        /// Builds a probe row with FileAddress.Empty and the record's key and searches the memory
        /// tree from GetPageManager, so pending changes are visible and an earlier replay failure
        /// throws. Returns null when no entry matches.
        /// </summary>
        public IndexRow Find<K>(K record) where K : class
        {
            object m1_o = KeyMapper.ExtractKey<K>(record);
            IndexRow c2 = new IndexRow(FileAddress.Empty, m1_o);
            IndexRow qc;
            if (IndexTreeFactory.OpenTree<IndexRow>(GetPageManager(), RootAddress, null).Search(keyComparison, c2, out qc))
            { return qc; }
            return null;
        }
        /// <summary>
        /// Enumerates every row of the memory tree, in reverse order when asked, after pending
        /// changes are replayed.
        /// </summary>
        public System.Collections.Generic.IEnumerable<T> SelectAll<T>(bool reverse) where T : class, new()
        {
            var it = IndexTreeFactory.OpenTree<IndexRow>(GetPageManager(), RootAddress, null);
            return new MaterializedRows<T>(this, it.EnumerateAll(reverse), false);
        }

        /// <summary>
        /// One queued change; IsInsert is false for a delete.
        /// </summary>
        public sealed class PendingChange
        {
            public readonly bool IsInsert;
            public IndexRow ChangedRow;
            public PendingChange(IndexRow row, bool isInsert)
            {
                ChangedRow = row;
                IsInsert = isInsert;
            }
        }

        private enum ChangeKind : int
        {
            Deletion = 0,
            Insertion = 1,
        }
    }
}
