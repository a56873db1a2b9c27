/*
 * Wraps one page transaction as a single unit of work. Reads, inserts, updates and deletes go
 * through TransactionIndex objects cached by index name. CommitChanges gives the transaction a
 * validator that checks the schema, stamps commit sequences into records and commits each index.
 * Writes and commits first call Touch, which throws unless the engine is the master; a failed
 * write marks the context invalid, so a later commit returns Conflict. A change counter shared
 * with the nested query enumerators makes an open enumeration throw after any write, commit or
 * index refresh. The context is single-use: CommitChanges, ApplyLog and Dispose all set Completed.
 */
using lanlaNix.LocalServer;
using lanlaNix.LocalServer.Helper;
using lanlaNix.LocalServer.IO;
using lanlaNix.LocalServer.Replication;
using System;
using System.Collections;
using System.Collections.Generic;

namespace lanlaNix.ByteCodes
{
    internal sealed class BoxContext : IDisposable
    {
        /// <summary>
        /// Cleared when Insert, UpdateRecord or Delete throws; CommitChanges then disposes and
        /// returns Conflict instead of committing partial work.
        /// </summary>
        private bool valid = true;
        /// <summary>
        /// Set by CommitChanges, ApplyLog and Dispose; a second CommitChanges or ApplyLog call then
        /// throws RollbackOrCommitCalled.
        /// </summary>
        internal volatile bool Completed;
        /// <summary>
        /// Bumped by every Touch, by RefreshIndexes for each index with pending changes and by
        /// ResetIndexes for each index. QueryEnumerator compares it against the value it captured
        /// when it was created.
        /// </summary>
        private volatile int changeCount;
        /// <summary>
        /// The catalog instance seen at construction. Validate compares it by reference with the
        /// engine's current catalog, so any catalog replacement before commit yields Conflict.
        /// </summary>
        private SchemaCatalog schema;
        private readonly bool isLocal;
        /// <summary>
        /// Commit log created from the transaction; DefineTable and DropTable set HasSchemaChange
        /// on it, and Validate writes ErrorMessage into it.
        /// </summary>
        private CommitRecord state;
        internal DatabaseEngine Engine;
        internal TransactionManager.PageTransaction CurrentTransaction;
        private readonly bool hasRecycler;
        /// <summary>
        /// Records whose UpdateIncrementField was written in this context; Validate stamps the
        /// commit sequence into each one.
        /// </summary>
        private List<IncrementTracker> increments;
        /// <summary>
        /// Lazily created cache, so each index name maps to one TransactionIndex for the lifetime
        /// of the transaction.
        /// </summary>
        private Dictionary<string, TransactionIndex> indexes;
        public BoxContext(DatabaseEngine database, TransactionManager.PageTransaction transaction)
        {
            Engine = database;
            CurrentTransaction = transaction;
            schema = database.GetTableStore().GetCatalog();
            isLocal = database.IsMaster;
            state = transaction.CreateCommitLog();
            hasRecycler = (database.GetBoxRecycler() != null);
        }
        public bool HasRecycler()
        {
            return hasRecycler;
        }
        public CommitRecord GetCommitLog()
        {
            return state;
        }
        private bool SchemaChanged()
        {
            // Reference equality is used, so an equal but newly built catalog still counts as
            // changed.
            return !object.ReferenceEquals(schema, Engine.GetTableStore().GetCatalog());
        }
        /// <summary>
        /// Clears the engine, schema, index cache and the commit log's buffers, so the context
        /// cannot be used after disposal.
        /// </summary>
        public void Dispose()
        {
            Completed = true;
            CurrentTransaction = DisposeHelper.SafeDispose(CurrentTransaction);
            Engine = null;
            state.ChangedPages = null;
            state.LoggedActions = null;
            state.Buffer = null;
            schema = null;
            indexes = null;
        }
        public SchemaCatalog GetSchema()
        {
            return schema;
        }
        public TableMap GetTableDefinitions()
        {
            // Reads the table definitions through this transaction, so tables defined earlier in
            // the same context are included.
            return new TableMap((Dictionary<string, TableDescriptor>)Engine.GetTableStore().ReadTables(CurrentTransaction));
        }
        public void DefineTable(string name, TableDescriptor table)
        {
            Engine.GetTableStore().InsertTable(CurrentTransaction, name, table);
            state.HasSchemaChange = true;
        }
        public void DropTable(string name)
        {
            Engine.GetTableStore().RemoveTable(CurrentTransaction, name);
            state.HasSchemaChange = true;
        }
        private void AddIncrement(IncrementTracker increment)
        {
            if (increments == null)
            {
                increments = new List<IncrementTracker>();
            }
            increments.Add(increment);
        }
        /// <summary>
        /// Returns the cached index for the name, or builds one from the schema's builder bound to
        /// the current transaction. An unknown name returns null and is not cached, so a later call
        /// asks the schema again.
        /// </summary>
        public TransactionIndex GetTable(string name)
        {
            if (indexes == null)
            {
                indexes = new Dictionary<string, TransactionIndex>();
            }
            if (indexes.TryGetValue(name, out TransactionIndex result))
            {
                return result;
            }
            TransactionIndex index;
            var factory = schema.GetIndexBuilder(name);
            if (factory == null)
            {
                return null;
            }
            index = factory(CurrentTransaction);
            indexes.Add(name, index);
            return index;
        }
        /// <summary>
        /// Passed to the transaction as its commit validator. The order is: schema check, then
        /// commit-sequence stamping, then index commits. The first index that does not report
        /// Success stops the loop, and its name and current key are recorded in the commit log's
        /// ErrorMessage.
        /// </summary>
        private CommitStatus Validate()
        {
            if (SchemaChanged())
            {
                return CommitStatus.Conflict;
            }
            if (increments != null)
            {
                foreach (var increment in increments)
                {
                    // Writes the transaction's CommitSequence into each tracker's captured record
                    // bytes at the tracker's Offset.
                    ByteArrayStream.Write(CurrentTransaction.CommitSequence, increment.Data, increment.Offset);
                }
            }
            if (indexes != null)
            {
                foreach (var index in indexes.Values)
                {
                    var result = index.Commit();
                    if (result != CommitStatus.Success)
                    {
                        state.ErrorMessage = index.GetName() + ": " + ObjectStringHelper.ToObjectString<object>(index.GetCurrentKey());
                        return result;
                    }
                }
            }
            return CommitStatus.Success;
        }
        /// <summary>
        /// Called before reads. Any index holding pending changes bumps changeCount, which
        /// invalidates enumerators that are already open.
        /// </summary>
        private void RefreshIndexes()
        {
            if (indexes != null)
            {
                foreach (var index in indexes.Values)
                {
                    if (index.HasPendingChanges())
                    {
                        changeCount++;
                        index.GetPageManager();
                    }
                }
            }
        }
        private void ResetIndexes()
        {
            if (indexes != null)
            {
                foreach (var index in indexes.Values)
                {
                    changeCount++;
                    index.ResetApplied();
                }
            }
        }
        /// <summary>
        /// Touch runs first, so a non-master throws before any other check. A context already
        /// marked invalid by a failed write is disposed and returns Conflict without contacting the
        /// transaction.
        /// </summary>
        public CommitStatus CommitChanges(ActionCallback callback)
        {
            Touch();
            if (Completed)
            {
                MessageTemplate.RollbackOrCommitCalled.ThrowError();
            }
            if (!valid)
            {
                Dispose();
                return CommitStatus.Conflict;
            }
            // Set before the try block, so a re-entrant or repeated call throws even if this
            // commit fails.
            Completed = true;
            CommitStatus result;
            try
            {
                if (callback != null)
                {
                    // With a callback, every index is reset and changeCount is bumped before the
                    // transaction commits.
                    ResetIndexes();
                }
                result = CurrentTransaction.CommitChanges(state, new TransactionManager.CommitValidator(Validate), callback);
            }
            finally
            {
                // The context is disposed whether the commit succeeds, conflicts or throws.
                Dispose();
            }
            return result;
        }
        /// <summary>
        /// Applies a commit log received from elsewhere. There is no Touch call, so it also runs on
        /// non-master engines. Only the transaction is disposed; the engine and caches stay
        /// referenced.
        /// </summary>
        public CommitStatus ApplyLog(CommitRecord remoteState)
        {
            if (Completed)
            {
                MessageTemplate.RollbackOrCommitCalled.ThrowError();
            }
            Completed = true;
            CommitStatus result;
            try
            {
                result = CurrentTransaction.ApplyLog(remoteState);
            }
            finally
            {
                CurrentTransaction = DisposeHelper.SafeDispose(CurrentTransaction);
            }
            return result;
        }
        public IBEnumerable<V> Select<V>(TypedExpressionNode<V> query, bool flagA, bool flagB) where V : class, new()
        {
            // Refreshing first makes any enumerator opened earlier in this context fail if indexes
            // changed since it was opened.
            RefreshIndexes();
            var source = QueryEntryPoint.Select(this, query, flagA, flagB);
            return new QueryResult<V>(this, source, query);
        }
        /// <summary>
        /// Returns null for an unknown table instead of throwing. It builds the object from the key
        /// alone through the primary index's KeyMapper, without looking up the row.
        /// </summary>
        public V LoadByKey<V>(string tableName, object key) where V : class, new()
        {
            if (!schema.TryGetTable(tableName, out TableDescriptor table))
            {
                return default(V);
            }
            string b = table.GetPrimaryKey().Name;
            return GetTable(b).KeyMapper.CreateFromKey<V>(key);
        }
        /// <summary>
        /// An unknown table throws NoSuchTable. When the key is missing, value is set to null and
        /// false is returned; when it is found, the row is read through the primary index using the
        /// option flag.
        /// </summary>
        public bool SelectByKey<K, V>(string tableName, bool option, K key, ref V value) where K : class where V : class, new()
        {
            if (!schema.TryGetTable(tableName, out TableDescriptor table))
            {
                return MessageTemplate.NoSuchTable.ThrowError<bool>(tableName.ToString());
            }
            RefreshIndexes();
            string b = table.GetPrimaryKey().Name;
            TransactionIndex index = GetTable(b);
            IndexRow found = index.Find(key);
            if (found != null)
            {
                value = found.ReadAs<V>(index, option);
                return true;
            }
            value = default(V);
            return false;
        }
        /// <summary>
        /// Every mutating entry point and CommitChanges call this. It bumps changeCount first, then
        /// throws NotMasterDatabase when the engine's address was not positive.
        /// </summary>
        private void Touch()
        {
            changeCount++;
            if (!isLocal)
            {
                MessageTemplate.NotMasterDatabase.ThrowError();
            }
        }
        /// <summary>
        /// Replaces the existing record when one is given, otherwise inserts with the requested
        /// length. If the table has an update-increment field and the tracker reports a positive
        /// Offset, the transaction is flagged to need a commit sequence. The written bytes are then
        /// kept so that Validate can stamp them.
        /// </summary>
        private FileAddress WriteValue<VN>(TableDescriptor table, VN value, IndexRow existing, int length) where VN : class
        {
            IncrementTracker increment = null;
            if (table.UpdateIncrementField != null)
            {
                increment = new IncrementTracker(table.UpdateIncrementField);
            }
            RecordSerializerBase<VN> valueTransfer = RecordSerializers.ForType<VN>();
            FileAddress result;
            if (existing != null)
            {
                result = CurrentTransaction.RecordStorage.Replace(existing.GetFileAddress(), value, valueTransfer, increment);
            }            
            else
            {
                result = CurrentTransaction.RecordStorage.Insert(value, valueTransfer, increment, length);
            }
            if (increment != null && increment.Offset > 0)
            {
                CurrentTransaction.NeedsCommitSequence = true;
                increment.Data = CurrentTransaction.RecordStorage.ReadBytes(result);
                AddIncrement(increment);
            }
            return result;
        }
        /// <summary>
        /// Tables with a key-only prefix store no record, so they return null. A missing key also
        /// returns null. On success, the returned row carries the new file address and the old row
        /// key.
        /// </summary>
        public IndexRow UpdateRecord<K, VN>(string tableName, K key, VN value) where K : class where VN : class
        {
            Touch();
            if (TableMap.HasKeyOnlyPrefix(tableName))
            {
                return null;
            }
            if (schema.TryGetTable(tableName, out TableDescriptor currentTab))
            {
                try
                {
                    var storage = currentTab.GetPrimaryKey();
                    var index = GetTable(storage.Name);
                    var existing = index.Find(key);
                    if (existing != null)
                    {
                        // Old record bytes are read before the rewrite, because UpdateIndexes
                        // needs the old keys of the secondary indexes.
                        var oldValue = existing.GetData(index);
                        var position = WriteValue(currentTab, value, existing, 0);
                        UpdateIndexes(currentTab, existing, oldValue, value, position);
                        return IndexRow.CreateRow(position, existing.GetRowKey());
                    }
                }
                catch (System.Exception e)
                {
                    valid = false;
                    throw e;
                }
                return null;
            }
            return MessageTemplate.NoSuchTable.ThrowError<IndexRow>(tableName.ToString());
        }
        /// <summary>
        /// Key-only tables skip record storage and use FileAddress.First as the position; their
        /// indexes are still populated. The returned row key is the primary-key value produced by
        /// InsertIndexes.
        /// </summary>
        public IndexRow Insert<V>(string tableName, V value, int length) where V : class
        {
            Touch();
            TableDescriptor currentTab;
            if (schema.TryGetTable(tableName, out currentTab))
            {
                try
                {
                    FileAddress position = TableMap.HasKeyOnlyPrefix(tableName) ? FileAddress.First : WriteValue(currentTab, value, null, length);
                    object newIndex = InsertIndexes(currentTab, position, value);
                    return IndexRow.CreateRow(position, newIndex);
                }
                catch (System.Exception e)
                {
                    valid = false;
                    throw e;
                }
            }
            return MessageTemplate.NoSuchTable.ThrowError<IndexRow>(tableName.ToString());
        }
        /// <summary>
        /// Key-only primary indexes only lose their index entries, because there is no record to
        /// decode or free. Other tables decode the old record for all indexes and then free its
        /// space.
        /// </summary>
        public IndexRow Delete<K>(string tableName, K key) where K : class
        {
            Touch();
            TableDescriptor currentTab;
            if (schema.TryGetTable(tableName, out currentTab))
            {
                try
                {
                    var storage = currentTab.GetPrimaryKey();
                    var index = GetTable(storage.Name);
                    var existing = index.Find(key);
                    if (existing != null)
                    {
                        var position = existing.GetFileAddress();
                        if (index.IsKeyOnly)
                        {
                            DeleteIndexes(currentTab, existing, null);
                        }
                        else
                        {
                            DeleteIndexes(currentTab, existing, existing.GetData(index));
                            CurrentTransaction.RecordStorage.Deallocate(position);
                        }
                        // The returned row negates the length to mark a deletion. For example, a
                        // record at start 500 with length 64 comes back as start 500 with length
                        // -64.
                        return IndexRow.CreateRow(FileAddress.Create(position.Start, 0 - position.Length), existing.GetRowKey());
                    }
                    return null;
                }
                catch (System.Exception e)
                {
                    valid = false;
                    throw e;
                }
            }
            return MessageTemplate.NoSuchTable.ThrowError<IndexRow>(tableName.ToString());
        }
        /// <summary>
        /// A byte[] value is decoded once into a field dictionary that every index reads from. The
        /// result is the key produced by the primary-key index, or FNone.Value if the table has no
        /// primary-key index.
        /// </summary>
        private object InsertIndexes<V>(TableDescriptor table, FileAddress position, V value) where V : class
        {
            object newIndex = FNone.Value;
            bool isByteArray = typeof(V) == typeof(byte[]);
            Dictionary<string, object> bytebuilder = isByteArray ? ByteTool.Convert<Dictionary<string, object>>((byte[])(object)value, 0) : null;
            foreach (var st in table.GetIndexArray())
            {
                var index = GetTable(st.Name);
                object obj;
                if (isByteArray)
                {
                    obj = index.QueueInsert(bytebuilder, position);
                }
                else
                {
                    obj = index.QueueInsert(value, position);
                }
                if (st.IsPrimaryKey())
                {
                    newIndex = obj;
                }
            }
            return newIndex;
        }
        /// <summary>
        /// A table with a single index deletes by the stored row key and never decodes oldBytes,
        /// which is why Delete may pass null for key-only tables. Tables with several indexes need
        /// the decoded old record.
        /// </summary>
        private void DeleteIndexes(TableDescriptor table, IndexRow existing, byte[] oldBytes)
        {
            var position = existing.GetFileAddress();
            var storages = table.GetIndexArray();
            if (storages.Length == 1)
            {
                var st = storages[0];
                GetTable(st.Name).QueueDelete<object>(existing.GetRowKey(), position);
                return;
            }
            var v = ByteTool.Convert<Dictionary<string, object>>(oldBytes, 0);
            for (int i = 0; i < storages.Length; i++)
            {
                var st = storages[i];
                GetTable(st.Name).QueueDelete<Dictionary<string, object>>(v, position);
            }
        }
        /// <summary>
        /// If the rewrite moved the record, every index entry points at the old address, so all
        /// entries are deleted and reinserted. Otherwise each index compares its old and new key.
        /// An update is queued only when the key changed, or always for the update-increment index.
        /// </summary>
        private void UpdateIndexes<VN>(TableDescriptor table, IndexRow existing, byte[] oldBytes, VN value, FileAddress position) where VN : class
        {
            if (!position.Equals(existing.GetFileAddress()))
            {
                DeleteIndexes(table, existing, oldBytes);
                InsertIndexes(table, position, value);
                return;
            }
            Dictionary<string, object> v = null;
            Dictionary<string, object> v2 = null;
            if (typeof(VN) == typeof(byte[]))
            {
                v2 = ByteTool.Convert<Dictionary<string, object>>((byte[])(object)value, 0);
            }
            var storages = table.GetIndexArray();
            foreach (var st in storages)
            {
                var index = GetTable(st.Name);
                object oldValue;
                if (storages.Length == 1)
                {
                    // With a single index, the stored row key is the old key, so oldBytes is not
                    // decoded.
                    oldValue = existing.GetRowKey();
                }
                else
                {
                    if (v == null)
                    {
                        // Decoded at most once per call, and only if a multi-index table needs it.
                        v = ByteTool.Convert<Dictionary<string, object>>(oldBytes, 0);
                    }
                    oldValue = index.GetValidKey(v);
                }
                object newValue;
                if (v2 == null)
                {
                    newValue = index.GetValidKey(value);
                }
                else
                {
                    newValue = index.GetValidKey(v2);
                }
                if (st.IsUpdateIncrementIndex() || !ObjectComparer.ValuesEqual(oldValue, newValue))
                {
                    index.QueueUpdate(oldValue, newValue, position);
                }
            }
        }
        /// <summary>
        /// On the master, the header counter is incremented directly, outside this transaction. On
        /// other engines, the transaction-bound overload is used.
        /// </summary>
        public long NewId(byte slot, long value)
        {
            if (isLocal)
            {
                return Engine.GetHeaderStore().IncrementCounter(slot, value);
            }
            return Engine.GetHeaderStore().IncrementCounter(CurrentTransaction, slot, value);
        }
        /// <summary>
        /// Static variant for callers without a context; on a non-master database it throws through
        /// ExceptionHelper.
        /// </summary>
        public static long NewId(DatabaseEngine database, byte slot, long value)
        {
            if (database.IsMaster)
            {
                return database.GetHeaderStore().IncrementCounter(slot, value);
            }
            return ExceptionHelper.Throw<long>(null, null);
        }
        /// <summary>
        /// Lazy query result. Each enumeration gets a fresh QueryEnumerator that snapshots the
        /// owner's changeCount. All() materialises the rows into a ResultList.
        /// </summary>
        private sealed class QueryResult<V> : IEnumerable<V>, IBEnumerable<V>, IEnumerable where V : class
        {
            private readonly BoxContext owner;
            private readonly IEnumerable<V> source;
            private readonly TypedExpressionNode<V> query;
            public QueryResult(BoxContext owner, IEnumerable<V> source, TypedExpressionNode<V> query)
            {
                this.owner = owner;
                this.source = source;
                this.query = query;
            }
            public IEnumerator<V> GetEnumerator()
            {
                return new QueryEnumerator(owner, source, query);
            }
            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
            public List<V> All()
            {
                return new ResultList<V>(this);
            }
            private sealed class QueryEnumerator : IEnumerator<V>, IDisposable, IEnumerator
            {
                /// <summary>
                /// changeCount at creation; MoveNext throws UpdateWhileSelecting once the owner's
                /// counter moves past it.
                /// </summary>
                private readonly int expectedChanges;
                private BoxContext owner;
                private IEnumerator<V> inner;
                private TypedExpressionNode<V> query;
                public QueryEnumerator(BoxContext owner, IEnumerable<V> source, TypedExpressionNode<V> query)
                {
                    this.owner = owner;
                    this.query = query;
                    expectedChanges = this.owner.changeCount;
                    try
                    {
                        inner = source.GetEnumerator();
                    }
                    catch (Exception ex)
                    {
                        // A failure while opening the source is rethrown with a description of the
                        // query as its message.
                        ExceptionHelper.Throw(DescribeQuery("GET", ex), ex);
                    }
                }
                public void Dispose()
                {
                    inner = DisposeHelper.SafeDispose(inner);
                    owner = null;
                }
                public V Current
                {
                    get
                    {
                        return inner.Current;
                    }
                }
                object IEnumerator.Current
                {
                    get
                    {
                        return Current;
                    }
                }
                public bool MoveNext()
                {
                    if (expectedChanges != owner.changeCount)
                    {
                        return MessageTemplate.UpdateWhileSelecting.ThrowError<bool>();
                    }
                    return inner.MoveNext();
                }
                public void Reset()
                {
                    inner.Reset();
                }
                /// <summary>
                /// Builds the message in this order: every message in the exception chain, the
                /// "QL::" tag, the query's table name, each referenced field name, and, for
                /// non-dictionary row types, "::Reference::" followed by the row type's member
                /// names. The list is rendered as one string prefixed with the action.
                /// </summary>
                private string DescribeQuery(string action, Exception error)
                {
                    List<string> list = new List<string>();
                    while (error != null)
                    {
                        list.Add(error.Message);
                        error = error.InnerException;
                    }
                    list.Add("QL::");
                    list.Add(ExpressionTreeWalker.FindTableName(query));
                    ExpressionTreeWalker.VisitChildren(query, delegate (ExpressionNode node)
                    {
                        if (node.NodeKind == NodeKind.FieldReference)
                        {
                            list.Add(new FieldNode(node).FieldName);
                        }
                        return true;
                    });
                    if (!TypeMembers.TypeCheck.IsDictionary(typeof(V)))
                    {
                        list.Add("::Reference::");
                        list.AddRange((IEnumerable<string>)MembersOf<V>.Shared.GetNames(null));
                    }
                    string text = ObjectStringHelper.ToObjectString(list);
                    return action + " " + text;
                }
            }
        }
    }
}
