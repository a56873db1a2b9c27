/*
 * Holds the schema and file-layout metadata for an embedded database. Tables, indexes and key
 * columns are described by TableDescriptor, IndexDescriptor and KeyColumnDefinition, which are
 * built from a CLR type's members and checked. SchemaCatalog keeps them by exact and lower-cased
 * table name and, once every table is in, builds one TransactionIndex factory per index. The
 * serializers store these descriptors in a fixed field order that reading must mirror. FileHeader
 * lays out the header and counter pages at the start of the file, and FreeSpaceManager tracks
 * freed blocks by size and mirrors page changes into a B-tree; there are also buffer factories and
 * a copy-on-write query cache.
 */
namespace lanlaNix.ByteCodes
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using lanlaNix.E;
    using lanlaNix.LocalServer;
    using lanlaNix.LocalServer.Helper;

    internal sealed class LimitReporter
    {
        /// <summary>
        /// Packs the name, size and optional callback into a ReportState and registers its Report
        /// method with the target. Registration happens only while BoxSystem.Performance.Enable is
        /// set, so the caller gets the registered handler back, or null when reporting is off.
        /// </summary>
        public static LimitExceededHandler AttachReporter(ILimitNotifier target, string name, long size, ActionCallback onReport = null)
        {
            ReportState state = new ReportState()
            {
                Name = name,
                Size = size
                ,
                Callback = onReport
            };
            if (BoxSystem.Performance.Enable)
            {
                // The handler is bound to this particular state object, so each registered buffer
                // reports under its own name and starting size.
                LimitExceededHandler handler = new LimitExceededHandler(state.Report);
                target.RegisterLimitHandler(handler);
                return handler;
            }
            return null;
        }

        public LimitReporter()
        {
        }

        private sealed class ReportState
        {
            public string Name;

            public long Size;

            public ActionCallback Callback;

            public ReportState()
            {
            }

            /// <summary>
            /// Logs the state's name and starting size together with the old and new lengths from
            /// the resize arguments and the message, then runs the callback if one was given.
            /// </summary>
            internal void Report(ILimitNotifier source, ResizeArgs info, string message)
            {
                MessageTemplate.LimitUsageReport.Log(new object[]
				{
					this.Name,
					this.Size,
					info.OldLength,
					info.NewLength,
					message
				});
                if (this.Callback != null)
                {
                    this.Callback.Invoke();
                }
            }
        }
    }

    internal sealed class SwapMemoryBufferFactory
    {

        /// <summary>
        /// Returns a buffer of at least one byte, so a request for 0 or a negative size yields a
        /// 1-byte buffer.
        /// </summary>
        public static ByteArrayBuffer Create(int size)
        {
            if (size < 1)
            {
                size = 1;
            }
            ByteArrayBuffer buffer = new ByteArrayBuffer(size);
            // The static flag starts from the performance setting. The callback below clears it
            // the first time any attached buffer reports, so later buffers are created with no
            // reporter at all. Buffers that already have one keep reporting.
            if (reportEnabled)
            {
                LimitReporter.AttachReporter(buffer, "DatabaseConfig.SwapMemoryBuffer", size, delegate
                {
                    reportEnabled = false;
                });
            }
            return buffer;
        }

        public SwapMemoryBufferFactory()
        {
        }

        private static SwapMemoryBufferFactory instance = new SwapMemoryBufferFactory();

        /// <summary>
        /// Shared by every call to Create. It is read and cleared without a lock.
        /// </summary>
        private static bool reportEnabled = BoxSystem.Performance.Enable;
    }

    internal class SwapFileBufferFactory
    {
        /// <summary>
        /// Same size clamping as the memory factory, but it attaches a reporter on every call with
        /// no callback. Whether anything is registered is left to the Enable check inside
        /// AttachReporter.
        /// </summary>
        public static ByteArrayBuffer Create(int size)
        {
            if (size < 1)
            {
                size = 1;
            }
            ByteArrayBuffer buffer = new ByteArrayBuffer(size);
            LimitReporter.AttachReporter(buffer, "DatabaseConfig.SwapFileBuffer", size, (ActionCallback)null);
            return buffer;
        }

        public SwapFileBufferFactory()
        {
        }
    }

    internal sealed class SchemaCatalog
    {
        /// <summary>
        /// A cached expression tree together with a hit counter. The counter starts at 1 because
        /// creating the entry counts as the first use.
        /// </summary>
        public sealed class CompiledQuery
        {
            public readonly ExpressionNode QueryCode;

            public long HitCount;

            public CompiledQuery(ExpressionNode value)
            {
                this.QueryCode = value;
                this.HitCount = 1L;
            }
        }

        /// <summary>
        /// A copy-on-write cache. Readers look things up in whatever dictionary Entries currently
        /// points to, and writers build a complete new dictionary and then swap the reference. The
        /// field is volatile so a reader sees either the old map or the new one whole, never one
        /// being filled in.
        /// </summary>
        public sealed class CompiledQueryCache
        {
            internal volatile Dictionary<string, CompiledQuery> Entries;

            public CompiledQueryCache()
            {
                this.Entries = new Dictionary<string, CompiledQuery>();
            }

            /// <summary>
            /// Returns null on a miss. A hit bumps the entry's counter in place with a plain
            /// increment before the tree is returned.
            /// </summary>
            public ExpressionNode GetQuery(string key)
            {
                CompiledQuery entry;
                if (this.Entries.TryGetValue(key, out entry))
                {
                    entry.HitCount += 1L;
                    return entry.QueryCode;
                }
                return null;
            }

            /// <summary>
            /// A null tree goes to ExceptionHelper.Throw. Otherwise every node is walked before
            /// anything is stored, so a rejected expression never reaches the cache.
            /// </summary>
            public void AddQuery(string key, ExpressionNode value)
            {
                if (value == null)
                {
                    ExceptionHelper.Throw(null, null);
                }
                ExpressionTreeWalker.VisitChildren(value, delegate (ExpressionNode node)
                {
                    // Only operator nodes are checked. Each one is viewed as a two-operand node,
                    // and the check rejects comparing a field or a key column with itself.
                    if (ExpressionKinds.IsOperator(node.NodeKind))
                    {
                        BinaryNode pair = new BinaryNode(node);
                        if (pair.LeftOperand.NodeKind == NodeKind.FieldReference && pair.RightOperand.NodeKind == NodeKind.FieldReference)
                        {
                            string left = new FieldNode(pair.LeftOperand).FieldName;
                            string right = new FieldNode(pair.RightOperand).FieldName;
                            if (left.Equals(right))
                            {
                                // The error text is the repeated field name, then " N," and the
                                // cache key, so the caller can tell which query failed.
                                ExceptionHelper.Throw(left + " N," + key, null);
                            }
                        }
                        if (pair.LeftOperand.NodeKind == NodeKind.KeyColumnReference && pair.RightOperand.NodeKind == NodeKind.KeyColumnReference)
                        {
                            int leftNumber = new KeyColumnNode(pair.LeftOperand).ColumnIndex;
                            int rightNumber = new KeyColumnNode(pair.RightOperand).ColumnIndex;
                            if (leftNumber.Equals(rightNumber))
                            {
                                ExceptionHelper.Throw(leftNumber + " I," + key, null);
                            }
                        }
                    }
                    // Returning true lets the walk go on to the rest of the tree.
                    return true;
                });
                // Copies the current entries into a fresh map with twice the count as capacity,
                // then adds or overwrites the key. The new map is only published after it is
                // complete, so readers never see it half-filled.
                Dictionary<string, CompiledQuery> dictionary = new Dictionary<string, CompiledQuery>(this.Entries.Count * 2);
                foreach (KeyValuePair<string, CompiledQuery> keyValuePair in this.Entries)
                {
                    dictionary[keyValuePair.Key] = keyValuePair.Value;
                }
                dictionary[key] = new CompiledQuery(value);
                this.Entries = dictionary;
            }

        }

        private const int InitialCapacity = 512;

        /// <summary>
        /// Maps each index name to a factory that builds a TransactionIndex for a given page
        /// transaction. PrepareIndexBuilders fills it.
        /// </summary>
        private readonly Dictionary<string, UnaryFunction<TransactionManager.PageTransaction, TransactionIndex>> builders;

        private readonly Dictionary<string, TableDescriptor> tables;

        /// <summary>
        /// Holds the same descriptors as tables, keyed by the interned lower-case name, so lookups
        /// can ignore case.
        /// </summary>
        private readonly Dictionary<string, TableDescriptor> lowerCaseTables;

        internal readonly CompiledQueryCache QueryCache;

        /// <summary>
        /// The key serializer and key mapper are built once per index. Every TransactionIndex the
        /// returned function creates shares those two objects and only receives its own
        /// transaction.
        /// </summary>
        public static UnaryFunction<TransactionManager.PageTransaction, TransactionIndex> CreateIndexBuilder(IndexDescriptor index)
        {
            IndexKeySerializer indexHelper = new IndexKeySerializer(index);
            KeyMapper keyMapper = new KeyMapper(index);
            return (TransactionManager.PageTransaction box) => new TransactionIndex(box, index, indexHelper, keyMapper);
        }

        /// <summary>
        /// Starts with room for 2048 index builders and 512 tables.
        /// </summary>
        public SchemaCatalog()
        {
            this.builders = new Dictionary<string, UnaryFunction<TransactionManager.PageTransaction, TransactionIndex>>(2048);
            this.tables = new Dictionary<string, TableDescriptor>(512);
            this.lowerCaseTables = new Dictionary<string, TableDescriptor>(512);
            this.QueryCache = new CompiledQueryCache();
        }

        public CompiledQueryCache GetQueryCache()
        {
            return this.QueryCache;
        }

        /// <summary>
        /// GetPrimaryKey runs first so the descriptor is finalized (names interned, index array and
        /// indexed fields fixed) before it is shared. Dictionary.Add throws on a duplicate key, so
        /// registering the same name twice fails. Two names that differ only in case also fail, at
        /// the second Add into the lower-case map.
        /// </summary>
        internal void RegisterTable(TableDescriptor table)
        {
            table.GetPrimaryKey();
            string name = table.Name;
            this.tables.Add(name, table);
            this.lowerCaseTables.Add(PlatformHelper.InternString(name.ToLower()), table);
        }

        /// <summary>
        /// Tries the exact name first and falls back to the lower-case map. For example, "users"
        /// finds a table registered as "Users".
        /// </summary>
        internal bool TryGetTable(string name, out TableDescriptor table)
        {
            if (this.tables.TryGetValue(name, out table))
            {
                return true;
            }
            if (this.lowerCaseTables.TryGetValue(name.ToLower(), out table))
            {
                return true;
            }
            return false;
        }

        public Dictionary<string, TableDescriptor>.ValueCollection Tables
        {
            get
            {
                return this.tables.Values;
            }
        }

        internal int TableCount
        {
            get
            {
                return this.tables.Count;
            }
        }

        /// <summary>
        /// Walks IndexList of every registered table, so it has to run after all tables are
        /// registered. A second call, or two indexes with the same name, makes Dictionary.Add
        /// throw.
        /// </summary>
        internal void PrepareIndexBuilders()
        {
            foreach (TableDescriptor table in this.Tables)
            {
                foreach (IndexDescriptor index in table.IndexList)
                {
                    builders.Add(index.Name, CreateIndexBuilder(index));
                }
            }
        }

        /// <summary>
        /// Returns null when no builder exists for the name, including any call made before
        /// PrepareIndexBuilders.
        /// </summary>
        public UnaryFunction<TransactionManager.PageTransaction, TransactionIndex> GetIndexBuilder(string name)
        {
            UnaryFunction<TransactionManager.PageTransaction, TransactionIndex> result;
            if (this.builders.TryGetValue(name, out result))
            {
                return result;
            }
            return null;
        }
    }

    /// <summary>
    /// Converts between a value object and the key of one index. A one-column index uses the bare
    /// column value as its key. A multi-column index uses an object[] holding one value per key
    /// column, in column order.
    /// </summary>
    internal sealed class KeyMapper
    {
        private IndexDescriptor index;

        /// <summary>
        /// Set only for one-column indexes. fieldNames is set only for multi-column ones, and the
        /// methods choose their path by checking whether fieldNames is null.
        /// </summary>
        private string singleField;

        private string[] fieldNames;

        /// <summary>
        /// An index with no key columns goes to ExceptionHelper.Throw.
        /// </summary>
        public KeyMapper(IndexDescriptor index)
        {
            if (index.KeyColumns.Length < 1)
            {
                ExceptionHelper.Throw(null, null);
            }
            this.index = index;
            if (this.index.KeyColumns.Length == 1)
            {
                this.singleField = this.index.KeyColumns[0].Name;
                return;
            }
            this.fieldNames = new string[this.index.KeyColumns.Length];
            for (int i = 0; i < this.fieldNames.Length; i++)
            {
                this.fieldNames[i] = this.index.KeyColumns[i].Name;
            }
        }

        /// <summary>
        /// Values that already look like a key are passed through. A composite index returns an
        /// object[] unchanged. A single-column index takes element 0 of an object[], and returns a
        /// value typed as plain object as it is. Anything else has its key members read.
        /// </summary>
        public object ExtractKey<V>(V value)where V:class
        {
            if (this.fieldNames != null)
            {
                if (value is object[])
                {
                    return value;
                }
            }
            else
            {
                if (value is object[])
                {
                    return ((object[])(object)value)[0];
                }
                if (typeof(V) == typeof(object))
                {
                    return value;
                }
            }
            return this.ReadKey<V>(value);
        }

        private object ReadKey<V>(V value)where V:class
        {
            if (this.fieldNames != null)
            {
                // A composite key is read member by member into a new array.
                return this.ReadValues<V>(MembersOf<V>.Shared, value, this.fieldNames);
            }
            return MembersOf<V>.Shared.GetValue(value, this.singleField);
        }

        /// <summary>
        /// Collects the named members in order. As soon as one reads as FNone.Value, FNone.Value is
        /// returned in place of the array, so a partial key is never returned.
        /// </summary>
        private object ReadValues<T>(MembersOf<T> accessor, T value, params string[] names)where T:class
        {
            object[] values = new object[names.Length];
            object target = value;
            for (int i = 0; i < names.Length; i++)
            {
                values[i] = accessor.GetValue(target, names[i]);
                if (values[i] == (object)FNone.Value)
                {
                    return FNone.Value;
                }
            }
            return values;
        }

        /// <summary>
        /// Builds a new V and writes the key back into its key members. For a composite index the
        /// key must be an object[] with at least as many items as there are key columns. If any
        /// member cannot be set, the result is default(V), which is null because V is a class.
        /// </summary>
        public V CreateFromKey<V>(object key)where V:class, new()
        {
            bool ok = true;
            V result = new V();
            MembersOf<V> accessor = MembersOf<V>.Shared;
            if (this.fieldNames != null)
            {
                object[] keys = (object[])key;
                for (int i = 0; i < this.fieldNames.Length; i++)
                {
                    ok &= accessor.SetValue(result, this.fieldNames[i], keys[i]);
                }
            }
            else
            {
                ok &= accessor.SetValue(result, this.singleField, key);
            }
            if (ok)
            {
                return result;
            }
            return default (V);
        }

    }

    /// <summary>
    /// Describes one table: its name, its list of indexes and the data derived from them.
    /// GetPrimaryKey fills in the derived data once every index has been added.
    /// </summary>
    internal sealed class TableDescriptor:IEquatable<TableDescriptor>
    {
        internal string Name;

        /// <summary>
        /// The last key column of the table's update-increment index, or null when there is none.
        /// GetPrimaryKey sets it.
        /// </summary>
        internal string UpdateIncrementField;

        /// <summary>
        /// The distinct names of every column used by any index. GetPrimaryKey fills it.
        /// </summary>
        internal string[] IndexedFieldNames;

        private IndexDescriptor primaryKey;

        /// <summary>
        /// A snapshot of IndexList taken the first time GetPrimaryKey runs. Indexes added after
        /// that are not in it.
        /// </summary>
        private IndexDescriptor[] indexArray;

        internal List<IndexDescriptor> IndexList = new List<IndexDescriptor>();

        /// <summary>
        /// A leading '/' marks a key-only table. The name is checked without the slash, but the
        /// length limit counts it. The new table starts with one index that is both unique and a
        /// key index, which is its primary key.
        /// </summary>
        public static TableDescriptor DefineTable<T>(string tableName, params string[] fieldNames) where T : class
        {
            if (tableName != null && tableName.Length > 0 && TableMap.HasKeyOnlyPrefix(tableName))
            {
                TableMap.CheckName(tableName.Substring(1));
            }
            else
            {
                TableMap.CheckName(tableName);
            }
            // This runs after CheckName, so a null or blank name has already been rejected by
            // then.
            if (tableName.Length > GlobalDatabaseConfig.C.MaxTableNameLength)
            {
                MessageTemplate.TableNameTooLong.ThrowError(new object[0]);
            }
            KeyColumnDefinition[] fields = TableDescriptor.CreateColumns<T>(fieldNames).ToArray();
            return new TableDescriptor
            {
                Name = tableName
                ,
                IndexList =
                {
                    IndexDescriptor.DefineIndex(tableName, true, fields, true)
                }
            };
        }

        /// <summary>
        /// Adds an ordinary index, which may be unique. Key-only tables accept no extra indexes.
        /// None of the given fields may be the increment column (the last key column) of an
        /// existing update-increment index.
        /// </summary>
        public void AddIndex<T>(bool unique, params string[] fieldNames)where T:class
        {
            if (TableMap.HasKeyOnlyPrefix(this.Name))
            {
                MessageTemplate.KeyOnlyTable.ThrowError(new object[]
				{
					this.Name
				});
            }
            foreach (var index in this.IndexList)
            {
                if (index.IsUpdateIncrementIndex())
                {
                    string[] array = fieldNames;
                    for (int i = 0; i < array.Length; i++)
                    {
                        string fieldName = array[i];
                        if (index.KeyColumns[index.KeyColumns.Length - 1].Name.Equals(fieldName))
                        {
                            MessageTemplate.UpdateIncrementContract.ThrowError(new object[]
							{
								"Index2 " + fieldName
							});
                        }
                    }
                }
            }
            this.AddIndex<T>(unique, false, fieldNames);
        }

        /// <summary>
        /// The last field name is the increment column. It must not appear in the primary key or in
        /// any ordinary index. Any update-increment index already present must end in that same
        /// column, and the member must be of type long. The new index is a non-unique key index,
        /// which IsUpdateIncrementIndex recognises.
        /// </summary>
        public void DefineUpdateIncrementIndex<T>(params string[] fieldNames)where T:class
        {
            if (TableMap.HasKeyOnlyPrefix(this.Name))
            {
                MessageTemplate.KeyOnlyTable.ThrowError(new object[]
				{
					this.Name
				});
            }
            foreach (var index in this.IndexList)
            {
                if (index.IsPrimaryKey() || index.IsOrdinaryIndex())
                {
                    KeyColumnDefinition[] fields = index.KeyColumns;
                    for (int i = 0; i < fields.Length; i++)
                    {
                        var currentField = fields[i];
                        if (currentField.Name.Equals(fieldNames[fieldNames.Length - 1]))
                        {
                            MessageTemplate.UpdateIncrementContract.ThrowError(new object[]
							{
								"Index " + fieldNames[fieldNames.Length - 1]
							});
                        }
                    }
                }
                // Two update-increment indexes that end in different columns are rejected, so a
                // table has at most one increment column.
                if (index.IsUpdateIncrementIndex() && !index.KeyColumns[index.KeyColumns.Length - 1].Name.Equals(fieldNames[fieldNames.Length - 1]))
                {
                    MessageTemplate.UpdateIncrementContract.ThrowError(new object[]
					{
						"TwoIncFields(Last is incField) " + fieldNames[fieldNames.Length - 1] + "," + index.KeyColumns[index.KeyColumns.Length - 1].Name
					});
                }
            }
            if (!(MembersOf<T>.Shared.GetMemberType(null, fieldNames[fieldNames.Length - 1])).Equals(typeof(long)))
            {
                MessageTemplate.UpdateIncrementContract.ThrowError(new object[]
				{
					fieldNames[fieldNames.Length - 1] + " Not Int64(long) Type"
				});
            }
            this.AddIndex<T>(false, true, fieldNames);
        }

        /// <summary>
        /// The flag passed as primary ends up as IsUnique on the new descriptor. An index whose
        /// generated name (table plus columns) already exists on the table is rejected.
        /// </summary>
        private void AddIndex<T>(bool primary, bool isKey, params string[] fieldNames)where T:class
        {
            KeyColumnDefinition[] fields = TableDescriptor.CreateColumns<T>(fieldNames).ToArray();
            IndexDescriptor index = IndexDescriptor.DefineIndex(this.Name, primary, fields, isKey);
            if (this.FindIndex(index.Name) != null)
            {
                MessageTemplate.TableOrIndexExists.ThrowError(new object[]
				{
					index.Name.ToString()
				});
            }
            this.IndexList.Add(index);
        }

        /// <summary>
        /// A one-time finalization that only runs while primaryKey is null. It interns the table,
        /// index and column names, snapshots the index array, finds the primary key and the
        /// increment column, and collects the indexed field names. A second key index that is also
        /// unique goes to ExceptionHelper.Throw.
        /// </summary>
        internal IndexDescriptor GetPrimaryKey()
        {
            if (this.primaryKey == null)
            {
                this.Name = PlatformHelper.InternString(this.Name);
                this.indexArray = this.IndexList.ToArray();
                foreach (var index in this.IndexList)
                {
                    if (index.IsPrimaryKey())
                    {
                        if (this.primaryKey != null && this.primaryKey != index)
                        {
                            ExceptionHelper.Throw(null, null);
                        }
                        this.primaryKey = index;
                    }
                    if (index.IsUpdateIncrementIndex())
                    {
                        this.UpdateIncrementField = index.KeyColumns[index.KeyColumns.Length - 1].Name;
                    }
                }
                if (this.UpdateIncrementField != null)
                {
                    this.UpdateIncrementField = PlatformHelper.InternString(this.UpdateIncrementField);
                }
                // Used only as a set. Keying it by column name makes a column shared by several
                // indexes appear once in IndexedFieldNames.
                Dictionary<string, C6> dictionary = new Dictionary<string, C6>();
                IndexDescriptor[] array = this.indexArray;
                for (int i = 0; i < array.Length; i++)
                {
                    var item = array[i];
                    item.Name = PlatformHelper.InternString(item.Name);
                    item.OwnerTableName = PlatformHelper.InternString(item.OwnerTableName);
                    KeyColumnDefinition[] fields = item.KeyColumns;
                    for (int j = 0; j < fields.Length; j++)
                    {
                        var field = fields[j];
                        field.Name = PlatformHelper.InternString(field.Name);
                        dictionary[field.Name] = C6.Instance;
                    }
                }
                this.IndexedFieldNames = new string[dictionary.Count];
                dictionary.Keys.CopyTo(this.IndexedFieldNames, 0);
            }
            return this.primaryKey;
        }

        internal IndexDescriptor[] GetIndexArray()
        {
            return this.indexArray;
        }

        internal IndexDescriptor FindIndex(string name)
        {
            // Compares names exactly, so index names that differ only by case are treated as
            // different indexes.
            return ArrayHelper.FirstMatch<IndexDescriptor>(this.IndexList, (IndexDescriptor index) => index.Name.Equals(name));
        }

        /// <summary>
        /// Two tables are equal when their names match and their index lists are equal position by
        /// position. The same indexes in a different order count as different tables.
        /// </summary>
        public bool Equals(TableDescriptor other)
        {

            if (this.Name.Equals(other.Name) && this.IndexList.Count == other.IndexList.Count)
            {
                for (int i = 0; i < this.IndexList.Count; i++)
                {
                    if (!this.IndexList[i].Equals(other.IndexList[i]))
                    {
                        return false;
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Strips an optional length suffix. "Name(20)" gives "Name", and " Id " gives "Id".
        /// </summary>
        public static string GetFieldName(string fieldName)
        {
            int bracket = fieldName.IndexOf('(');
            if (bracket < 0)
            {
                return fieldName.Trim();
            }
            return fieldName.Substring(0, bracket).Trim();
        }

        /// <summary>
        /// Turns each field spec into a key column. A null or empty list throws
        /// ArgumentNullException, and a member that is missing or not of a key-column type raises a
        /// schema error. The byte length is worked out as shown below.
        /// </summary>
        private static List<KeyColumnDefinition> CreateColumns<T>(string[] fieldNames)where T:class
        {
            if (fieldNames == null || fieldNames.Length < 1)
            {
                throw new ArgumentNullException("fieldNames");
            }
            List<KeyColumnDefinition> list = new List<KeyColumnDefinition>();
            MembersOf<T> accessor = MembersOf<T>.Shared;
            string[] array = fieldNames;
            for (int i = 0; i < array.Length; i++)
            {
                string fieldName = array[i];
                int length = -1;
                string name = TableDescriptor.GetFieldName(fieldName);
                int bracket = fieldName.IndexOf('(');
                // Only a bracket after position 0 is read as a length. For "Name(20)", the text
                // after '(' is "20)", which becomes "20 " after the bracket is replaced and then
                // 20 after trimming.
                if (bracket > 0)
                {
                    length = Int32.Parse(fieldName.Substring(bracket + 1).Replace(')', ' ').Trim());
                }
                Type type = accessor.GetMemberType(null, name);
                if (type == null)
                {
                    return MessageTemplate.CannotFindField.ThrowError<List<KeyColumnDefinition>>(new object[]
					{
						name,
						accessor.GetNames(null).ToObjectString()
					});
                }
                FieldType kind = FieldTypeRegistry.LookupFieldType(type);
                if (FieldTypeRegistry.IsKeyColumnType(kind))
                {
                    // A positive fixed size from the registry replaces any length that was written
                    // in the name.
                    int fixedLength = FieldTypeRegistry.GetSize(kind);
                    if (fixedLength > 0)
                    {
                        length = fixedLength;
                    }
                    if (type == typeof(string) && length > 0)
                    {
                        // A string's length is a character count, and it is converted here to its
                        // encoded byte size.
                        length = StringSerializer.GetEncodedSize(new int?(length));
                    }
                }
                else
                {
                    return MessageTemplate.TypeNotPrimitive.ThrowError<List<KeyColumnDefinition>>(new object[]
					{
						name
					});
                }
                // When no usable length remains, for example a string field given with no bracket,
                // the default string byte size is used.
                if (length < 1)
                {
                    length = FieldTypeRegistry.DefaultStringByteSize;
                }
                list.Add(KeyColumnDefinition.DefineColumn(name, kind, length));
            }
            return list;
        }
    }

    /// <summary>
    /// One key column: its name, its field type and its length in bytes. Instances come only from
    /// DefineColumn, which checks the name.
    /// </summary>
    internal sealed class KeyColumnDefinition:IEquatable<KeyColumnDefinition>
    {
        internal string Name;

        internal FieldType Type;

        internal int ColumnLength;

        internal static KeyColumnDefinition DefineColumn(string name, FieldType type, int length)
        {
            TableMap.CheckName(name);
            return new KeyColumnDefinition
            {
                Name = name,
                Type = type,
                ColumnLength = length
            };
        }

        private KeyColumnDefinition()
        {
        }

        public bool Equals(KeyColumnDefinition other)
        {

            // Equality compares the type, the length and an exact, case-sensitive name.
            if (this.Type == other.Type && this.ColumnLength == other.ColumnLength && this.Name.Equals(other.Name))
            {
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// One index. The two flags give three kinds: a unique key index is the primary key, a
    /// non-unique key index is the update-increment index, and a non-key index is ordinary.
    /// </summary>
    internal sealed class IndexDescriptor : IEquatable<IndexDescriptor>
    {
        internal string Name;

        internal string OwnerTableName;

        internal bool IsUnique;

        internal KeyColumnDefinition[] KeyColumns;

        internal bool IsKeyIndex;

        /// <summary>
        /// Starts as FileAddress.Empty and is stored and read by the index serializer.
        /// </summary>
        internal FileAddress RootAddress;


        internal bool IsPrimaryKey()
        {
            return this.IsKeyIndex && this.IsUnique;
        }

        internal bool IsUpdateIncrementIndex()
        {
            return this.IsKeyIndex && !this.IsUnique;
        }

        internal bool IsOrdinaryIndex()
        {
            return !this.IsKeyIndex;
        }

        internal IndexDescriptor()
        {
        }

        /// <summary>
        /// An index with no columns raises a schema error. The name is built from the table and
        /// columns, e.g. "Users@Id#Name", and is not passed in, so the same columns in the same
        /// order always produce the same name.
        /// </summary>
        internal static IndexDescriptor DefineIndex(string tableName, bool primary, KeyColumnDefinition[] fields, bool isKey)
        {
            if (fields.Length < 1)
            {
                MessageTemplate.ColumnSizeLessThanOne.ThrowError(new object[0]);
            }
            return new IndexDescriptor
            {
                OwnerTableName = tableName,
                IsUnique = primary,
                KeyColumns = fields,
                Name = TableMap.BuildIndexName(tableName, fields),
                IsKeyIndex = isKey,
                RootAddress = FileAddress.Empty
            };
        }

        public bool Equals(IndexDescriptor tobj)
        {

            // The runtime types, names, both flags and the column count must all match, and after
            // that each column is compared in order.
            if (GetType() == tobj.GetType() && Name.Equals(tobj.Name) && IsUnique == tobj.IsUnique && IsKeyIndex == tobj.IsKeyIndex && KeyColumns.Length == tobj.KeyColumns.Length)
            {
                for (int i = 0; i < KeyColumns.Length; i++)
                {
                    if (!KeyColumns[i].Equals(tobj.KeyColumns[i]))
                    {
                        return false;
                    }
                }
                return true;
            }
            return false;
        }



        public override bool Equals(object obj)
        {
            return ExceptionHelper.Throw<bool>(null, null);
        }

        public override int GetHashCode()
        {
            return ExceptionHelper.Throw<int>(null, null);
        }


    }

    internal sealed class TableDefinitionSerializer : ObjectSerializerBase
    {
        private static IndexDefinitionSerializer IndexSerializer()
        {
            return StandardSerializers.IndexDefinitions;
        }

        /// <summary>
        /// Writes the name, then the index count, then each index in list order. ReadObject reads
        /// in exactly that order. The context argument is ignored.
        /// </summary>
        public override void Write(ByteArrayWriter writer, object value, IncrementTracker context)
        {
            TableDescriptor table = (TableDescriptor)value;
            writer.WriteString(table.Name);
            writer.Write(table.IndexList.Count);
            foreach (IndexDescriptor index in table.IndexList)
            {
                IndexSerializer().WriteObject(writer, index);
            }
        }

        public override void WriteObject(ByteArrayWriter writer, object value)
        {
            this.Write(writer, value, null);
        }

        /// <summary>
        /// Rebuilds only the name and the index list. The primary key, index array and indexed
        /// field names stay empty until GetPrimaryKey runs, which RegisterTable does.
        /// </summary>
        public override object ReadObject(ByteArrayReader reader)
        {
            TableDescriptor table = new TableDescriptor();
            table.Name = reader.ReadString();
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                IndexDescriptor index = (IndexDescriptor)IndexSerializer().ReadObject(reader);
                table.IndexList.Add(index);
            }
            return table;
        }
    }

    internal sealed class KeyColumnDefinitionSerializer : Serializer
    {

        /// <summary>
        /// The order name, type, length must match ReadObject.
        /// </summary>
        public override void WriteObject(ByteArrayWriter writer, object value)
        {
            KeyColumnDefinition field = (KeyColumnDefinition)value;
            writer.WriteString(field.Name);
            writer.WriteFieldType(field.Type);
            writer.Write(field.ColumnLength);
        }

        public override object ReadObject(ByteArrayReader reader)
        {
            // C# evaluates arguments left to right, so the three reads happen in the order they
            // were written. Going through DefineColumn means the stored name is checked again.
            return KeyColumnDefinition.DefineColumn(reader.ReadString(), reader.ReadFieldType(), reader.ReadInt32());
        }
    }

    internal sealed class IndexDefinitionSerializer : Serializer
    {
        private static KeyColumnDefinitionSerializer FieldSerializer()
        {
            return StandardSerializers.KeyColumns;
        }

        /// <summary>
        /// The index name is not written. It is derived data, and ReadObject rebuilds it from the
        /// table name and columns.
        /// </summary>
        public override void WriteObject(ByteArrayWriter writer, object value)
        {
            IndexDescriptor index = (IndexDescriptor)value;
            writer.WriteString(index.OwnerTableName);
            writer.Write(index.IsKeyIndex);
            writer.Write(index.IsUnique);
            writer.WriteFileAddress(index.RootAddress);
            writer.Write(index.KeyColumns.Length);
            for (int i = 0; i < index.KeyColumns.Length; i++)
            {
                IndexDefinitionSerializer.FieldSerializer().WriteObject(writer, index.KeyColumns[i]);
            }
        }

        public override object ReadObject(ByteArrayReader reader)
        {
            IndexDescriptor index = new IndexDescriptor();
            index.OwnerTableName = reader.ReadString();
            index.IsKeyIndex = reader.ReadBoolean();
            index.IsUnique = reader.ReadBoolean();
            index.RootAddress = reader.ReadFileAddress();
            index.KeyColumns = new KeyColumnDefinition[reader.ReadInt32()];
            for (int i = 0; i < index.KeyColumns.Length; i++)
            {
                index.KeyColumns[i] = (KeyColumnDefinition)IndexDefinitionSerializer.FieldSerializer().ReadObject(reader);
            }
            // Rebuilding the name from the stored columns keeps it in the same "table@col#col"
            // form that DefineIndex produces.
            index.Name = TableMap.BuildIndexName(index.OwnerTableName, index.KeyColumns);
            return index;
        }
    }

    /// <summary>
    /// A table map that refuses a second table whose name matches an existing one ignoring case.
    /// </summary>
    internal class TableMap : Dictionary<string, TableDescriptor>
    {
        public const string IndexNameSeparator = "@";

        public const char FieldSeparator = '#';

        public TableMap()
        {
        }

        public TableMap(Dictionary<string, TableDescriptor> tables)
        {
            foreach (var table in tables.Values)
            {
                this.RegisterTable(table);
            }
        }

        /// <summary>
        /// Compares lower-cased names against every existing key, so each registration costs time
        /// in proportion to the map's size. "Users" is rejected once "USERS" is present.
        /// </summary>
        public void RegisterTable(TableDescriptor table)
        {
            foreach (var name in base.Keys)
            {
                if (name.ToLower() == table.Name.ToLower())
                {
                    MessageTemplate.TableOrIndexExists.ThrowError(new object[]
					{
						table.Name
					});
                }
            }
            base.Add(table.Name, table);
        }

        /// <summary>
        /// Indexes name[0] directly, so an empty string throws IndexOutOfRangeException and null
        /// throws NullReferenceException.
        /// </summary>
        internal static bool HasKeyOnlyPrefix(string name)
        {
            return name[0] == '/';
        }

        /// <summary>
        /// Accepts only letters, digits and '_'. Null, empty and all-whitespace names are rejected,
        /// as are names containing spaces or symbols such as '/' or '@'.
        /// </summary>
        internal static void CheckName(string name)
        {
            if (name == null || name.Trim() == "")
            {
                MessageTemplate.NameMustBeLetterOrDigit.ThrowError(new object[]
				{
					name
				});
            }
            string text = name.ToString();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (!Char.IsLetterOrDigit(c) && c != '_')
                {
                    MessageTemplate.NameMustBeLetterOrDigit.ThrowError(new object[]
					{
						name.ToString()
					});
                }
            }
        }

        internal static string BuildIndexName(string tableName, KeyColumnDefinition[] fields)
        {
            List<string> list = new List<string>();
            KeyColumnDefinition[] array = fields;
            for (int i = 0; i < array.Length; i++)
            {
                KeyColumnDefinition field = array[i];
                list.Add(field.Name);
            }
            return TableMap.BuildIndexName(tableName, list.ToArray());
        }

        /// <summary>
        /// Joins the fields with '#' and puts '@' after the table name. Table "Users" with fields
        /// Id and Name gives "Users@Id#Name", and a single field gives "Users@Id".
        /// </summary>
        internal static string BuildIndexName(string tableName, string[] fieldNames)
        {
            StringBuilder stringBuilder = new StringBuilder();
            string[] array = fieldNames;
            for (int i = 0; i < array.Length; i++)
            {
                string value = array[i];
                if (stringBuilder.Length > 0)
                {
                    stringBuilder.Append(TableMap.FieldSeparator);
                }
                stringBuilder.Append(value);
            }
            return tableName + TableMap.IndexNameSeparator + stringBuilder.ToString();
        }
    }

    /// <summary>
    /// Owns the two fixed blocks at the start of the file: the header block at offset 0 and the
    /// counter block right after it, each rounded up to 32 bytes. In memory it keeps the counter
    /// values together with the set of slots changed since the last save.
    /// </summary>
    internal sealed class FileHeader : IDisposable
    {
        public sealed class HeaderPage : IParsedPage
        {
            private const int NameLength = 128;

            public static readonly char[] Signature = "<html><head><title>lanlaNix</title></head><body>".ToCharArray();

            /// <summary>
            /// Twice (signature length + 1) plus 8 plus 2×128 bytes. The signature is 48
            /// characters, so this is 2×49 + 8 + 256 = 362.
            /// </summary>
            public static readonly int PrefixSize = 2 * (Signature.Length + 1) + 8 + 2 * 128;

            /// <summary>
            /// 362 + 86 = 448 bytes. CreateView throws unless the written buffer comes out at
            /// exactly this length.
            /// </summary>
            public static readonly int HeaderSize = FileHeader.HeaderPage.PrefixSize + 8 + 16 + 6 + 16 + 4 + 36;

            public FileAddress FreeSpaceRoot;

            public FileAddress ReservedRoot;

            public FileAddress TableRoot;

            public char[] DatabaseName;

            public sealed class HeaderPageParser : IPageDecoder
            {
                /// <summary>
                /// Jumps to HeaderSize − 48, which is offset 400, reads the version stored there
                /// and throws BoxDBVersionException if it differs from the running version. It then
                /// reads the three root addresses.
                /// </summary>
                public IParsedPage DecodePage(PageEntry page)
                {
                    ByteArrayBuffer buffer = page.ToBuffer();
                    buffer.Position = FileHeader.HeaderPage.HeaderSize - 8 - 36 - 4;
                    int version = buffer.ReadInt32();
                    if (lanlaNixVersion.Version != version)
                    {
                        throw new BoxDBVersionException("DBFileIs " + version + " AssemblyIs " + lanlaNixVersion.Version);
                    }
                    // Object initializers run from top to bottom, so the reads come in the order
                    // CreateView wrote them: free space, then table, then reserved.
                    return new HeaderPage(null)
                    {
                        FreeSpaceRoot = buffer.ReadFileAddress(),
                        TableRoot = buffer.ReadFileAddress(),
                        ReservedRoot = buffer.ReadFileAddress()
                    };
                }
            }

            /// <summary>
            /// The name is copied into a fixed buffer of 128 characters. Longer names are cut off,
            /// shorter ones leave the rest as '\0', and null is treated as empty. BlockCopy counts
            /// bytes, which is why count is doubled.
            /// </summary>
            public HeaderPage(string name)
            {
                this.DatabaseName = new char[128];
                if (name == null)
                {
                    name = "";
                }
                char[] array = name.ToCharArray();
                int count = Math.Min(array.Length, this.DatabaseName.Length);
                Buffer.BlockCopy(array, 0, this.DatabaseName, 0, count * 2);
            }

            /// <summary>
            /// Serializes from position 0 in a fixed order: a ushort mark, the signature, the name
            /// block, a three-character block, and then the version followed by the free-space,
            /// table and reserved roots. HeaderPageParser depends on these offsets.
            /// </summary>
            public IPageContent CreateView(PageEntry page, ByteArrayBuffer output)
            {
                ByteArrayBuffer buffer = output;
                buffer.Position = 0;
                buffer.Write((ushort)65279);
                buffer.Write(FileHeader.HeaderPage.Signature);
                buffer.WriteStartMarker();
                buffer.Write(this.DatabaseName);
                buffer.WriteEndMarker();
                buffer.WriteStartMarker();
                buffer.Write(new char[]
				{
					'Y',
					'C',
					'L'
				});
                buffer.WriteEndMarker();
                buffer.WriteStartMarker();
                buffer.Write(lanlaNixVersion.Version);
                buffer.WriteFileAddress(this.FreeSpaceRoot);
                buffer.WriteFileAddress(this.TableRoot);
                buffer.WriteFileAddress(this.ReservedRoot);
                buffer.WriteEndMarker();
                if (buffer.Length != FileHeader.HeaderPage.HeaderSize)
                {
                    ExceptionHelper.Throw(null, null);
                }
                return RecordStorage.CreateView(page, buffer);
            }
        }

        public sealed class CounterPage : IParsedPage
        {
            /// <summary>
            /// Slot 0 holds the file's allocation end. Slots 1 to 256 serve the public byte-indexed
            /// counters, which IncrementCounter shifts up by one.
            /// </summary>
            public const int CounterCount = 257;

            public long[] Counters = new long[CounterCount];

            public sealed class CounterPageParser : IPageDecoder
            {
                /// <summary>
                /// Reads the 257 longs that follow the start marker. The end marker is not read.
                /// </summary>
                public IParsedPage DecodePage(PageEntry page)
                {
                    FileHeader.CounterPage counters = new FileHeader.CounterPage();
                    ByteArrayBuffer buffer = page.ToBuffer();
                    buffer.SkipStartMarker();
                    for (int i = 0; i < counters.Counters.Length; i++)
                    {
                        counters.Counters[i] = buffer.ReadInt64();
                    }
                    return counters;
                }
            }

            public IPageContent CreateView(PageEntry page, ByteArrayBuffer output)
            {
                ByteArrayBuffer buffer = output;
                buffer.Position = 0;
                buffer.WriteStartMarker();
                for (int i = 0; i < Counters.Length; i++)
                {
                    buffer.Write(this.Counters[i]);
                }
                buffer.WriteEndMarker();
                // 257 longs take 2056 bytes, and the size check asks for 2072 in total.
                if (buffer.Length != CounterPage.Size)
                {
                    ExceptionHelper.Throw(null, null);
                }
                return RecordStorage.CreateView(page, buffer);
            }

            /// <summary>
            /// AlignSize rounds this up to 2080 bytes, which is the length of the counter block in
            /// the file.
            /// </summary>
            public readonly static int Size = 2072;


        }

        private const int CounterSize = 8;

        private long[] counters;

        /// <summary>
        /// Holds the slots changed since the last SaveCounters. It doubles as the lock object for
        /// itself.
        /// </summary>
        private DictionarySet<IntKey> dirtySlots;

        /// <summary>
        /// A scratch list reused by SaveCounters. It receives the dirty slots while the lock is
        /// held, so they can be written without it.
        /// </summary>
        private List<IntKey> pendingSlots;

        private readonly FileAddress headerAddress;

        private readonly FileAddress countersAddress;

        /// <summary>
        /// Set by CreateHeader. It makes the next SaveCounters skip writing, because the counter
        /// page was just allocated with its full contents.
        /// </summary>
        private bool justCreated;

        public FileHeader()
        {
            // The header block is at offset 0 with length AlignSize(448) = 448. The counter block
            // starts where the header block ends and is 2080 bytes long.
            this.headerAddress = FileAddress.Create(0L, FileHeader.AlignSize(FileHeader.HeaderPage.HeaderSize));
            this.countersAddress = FileAddress.Create(this.headerAddress.End, FileHeader.AlignSize(FileHeader.CounterPage.Size));
            this.dirtySlots = new DictionarySet<IntKey>();
            this.pendingSlots = new List<IntKey>();
            this.justCreated = false;
        }

        /// <summary>
        /// Zeroes every counter and allocates both pages. Each allocation must land on its expected
        /// fixed address, otherwise ExceptionHelper.Throw is called, so this only works as the very
        /// first allocation in a new file.
        /// </summary>
        internal FileHeader.HeaderPage CreateHeader(TransactionManager.PageTransaction box, string name)
        {
            FileHeader.HeaderPage header = new FileHeader.HeaderPage(name);
            FileHeader.CounterPage counterPage = new FileHeader.CounterPage();
            for (int i = 0; i < counterPage.Counters.Length; i++)
            {
                counterPage.Counters[i] = 0L;
            }
            this.counters = counterPage.Counters;
            if (!box.Allocate(this.headerAddress.Length, header).GetFileAddress().Equals(this.headerAddress))
            {
                ExceptionHelper.Throw(null, null);
            }
            if (!box.Allocate(this.countersAddress.Length, counterPage).GetFileAddress().Equals(this.countersAddress))
            {
                ExceptionHelper.Throw(null, null);
            }
            this.justCreated = true;
            return header;
        }

        /// <summary>
        /// Decodes both pages through their parsers and adopts the stored counter array as the live
        /// in-memory counters.
        /// </summary>
        internal FileHeader.HeaderPage LoadHeader(TransactionManager.PageTransaction box)
        {
            FileHeader.HeaderPage header = (FileHeader.HeaderPage)box.Get(this.headerAddress).GetParsed(new FileHeader.HeaderPage.HeaderPageParser());
            FileHeader.CounterPage counterPage = (FileHeader.CounterPage)box.Get(this.countersAddress).GetParsed(new FileHeader.CounterPage.CounterPageParser());
            this.counters = counterPage.Counters;
            return header;
        }

        /// <summary>
        /// Takes and clears the dirty slots under the lock, then writes only those slots into the
        /// counter page, sorted so the writer moves forward only. Right after CreateHeader the
        /// pending slots are dropped without being written.
        /// </summary>
        internal void SaveCounters(TransactionManager.PageTransaction box)
        {
            this.pendingSlots.Clear();
            lock (this.dirtySlots)
            {
                if (this.dirtySlots.Count > 0)
                {
                    this.pendingSlots.AddRange(this.dirtySlots);
                    this.dirtySlots.Clear();
                }
            }
            if (this.justCreated)
            {
                this.justCreated = false;
            }
            else
            {
                int count = this.pendingSlots.Count;
                if (count > 0)
                {
                    this.pendingSlots.Sort();
                    SparseWriter writer = new SparseWriter(box.GetByteBuffer());
                    // Skips the first 8 bytes, which come before slot 0 on the page.
                    writer.Skip(8);
                    int previous = -1;
                    for (int i = 0; i < count; i++)
                    {
                        int slot = this.pendingSlots[i].Value;
                        // Moves past the slots that were not changed. With previous = 0 and slot =
                        // 3, it skips (3 − 0 − 1) × 8 = 16 bytes, which are slots 1 and 2.
                        writer.Skip((slot - previous - 1) * 8);
                        // Adding 0 atomically reads the current value, even if another thread
                        // changes the counter at the same moment.
                        writer.Output.Write(PlatformHelper.AtomicAdd(ref this.counters[slot], 0L));
                        previous = slot;
                    }
                    box.PutPage(this.countersAddress, new ConstParsedPage(writer.Finish(this.countersAddress)));
                }
            }
        }

        /// <summary>
        /// Slot 0 is the running end of the file. The start is the value returned by Add minus
        /// size, so if Add returns 1064 for size 64, the new address starts at 1000.
        /// </summary>
        public FileAddress AllocateAddress(int size)
        {
            return FileAddress.Create(this.Add(0, size) - size, size);
        }

        /// <summary>
        /// Public slots are shifted up by one so that slot 0 stays reserved for file allocation.
        /// Byte 255 maps to slot 256, the last one.
        /// </summary>
        public long IncrementCounter(byte slot, long delta)
        {
            return this.Add(slot + 1, delta);
        }

        /// <summary>
        /// A delta of 0 only reads the value and does not mark the slot dirty, so nothing needs
        /// saving.
        /// </summary>
        private long Add(int slot, long delta)
        {
            long result = PlatformHelper.AtomicAdd(ref this.counters[slot], delta);
            if (delta != 0L)
            {
                lock (this.dirtySlots)
                {
                    this.dirtySlots.Add(IntKey.From(slot));
                }
            }
            return result;
        }

        /// <summary>
        /// Reads the counter stored on the page in this transaction and returns it plus delta.
        /// Neither the page nor the in-memory counters change.
        /// </summary>
        internal long IncrementCounter(TransactionManager.PageTransaction box, byte slot, long delta)
        {
            int index = slot + 1;
            return ((FileHeader.CounterPage)box.Get(this.countersAddress).GetParsed(new FileHeader.CounterPage.CounterPageParser())).Counters[index] + delta;
        }

        /// <summary>
        /// Rounds up to a multiple of 32, so 448 stays 448 and 2072 becomes 2080.
        /// </summary>
        public static int AlignSize(int size)
        {
            return (size + 32 - 1) / 32 * 32;
        }

        /// <summary>
        /// The smallest power of two that is at least size, but never below 64. Sizes 0 to 64 give
        /// 64, and 100 gives 128.
        /// </summary>
        public static int RoundUpToPowerOfTwo(int size)
        {
            int result = 64;
            while (size > result)
            {
                result *= 2;
            }
            return result;
        }

        public void Dispose()
        {
        }
    }

    internal sealed class TableLocation
    {
        public string Name;

        public FileAddress Location;

        /// <summary>
        /// Orders entries by name using ordinal comparison, which is case-sensitive and ignores
        /// culture.
        /// </summary>
        public static readonly Comparison<TableLocation> __CMP__ = (TableLocation left, TableLocation right) => string.CompareOrdinal(left.Name, right.Name);
    }


    internal sealed class TableEntrySerializer : SlotSerializerBase
    {
        private readonly int maxSize;

        public TableEntrySerializer()
        {
            // A fixed slot size: the encoded size of the longest allowed table name plus 12 bytes.
            this.maxSize = StringSerializer.GetEncodedSize(new int?(GlobalDatabaseConfig.C.MaxTableNameLength)) + 12;
        }

        /// <summary>
        /// Writes the address before the name, and ReadObject reads them in the same order.
        /// </summary>
        public override void WriteObject(ByteArrayWriter writer, object value)
        {
            TableLocation entry = (TableLocation)value;
            writer.WriteFileAddress(entry.Location);
            writer.WriteString(entry.Name);
        }

        public override object ReadObject(ByteArrayReader reader)
        {
            return new TableLocation
            {
                Location = reader.ReadFileAddress(),
                Name = reader.ReadString()
            };
        }

        public override int GetSize()
        {
            return this.maxSize;
        }
    }

    /// <summary>
    /// Keeps freed file blocks in memory, grouped by exact byte length, and records page changes in
    /// a B-tree of addresses whose root is kept here.
    /// </summary>
    internal sealed class FreeSpaceManager
    {
        /// <summary>
        /// Stays null until ClearFreeSpaces or LoadFreeSpaces runs, and the other methods that lock
        /// it need it set before they are called.
        /// </summary>
        private Dictionary<IntKey, List<FileAddress>> freeSpaces;

        private FileAddress root = FileAddress.Empty;


        /// <summary>
        /// Only a block of exactly the requested length is returned. The most recently added one is
        /// taken first, and FileAddress.Empty comes back when nothing of that size is free.
        /// </summary>
        public FileAddress TakeFreeSpace(int size)
        {
            lock (this.freeSpaces)
            {
                List<FileAddress> list;
                this.freeSpaces.TryGetValue(IntKey.From(size), out list);
                if (list != null)
                {
                    int count = list.Count;
                    if (count > 0)
                    {
                        FileAddress result = list[count - 1];
                        list.RemoveAt(count - 1);
                        return result;
                    }
                }
            }
            return FileAddress.Empty;
        }

        /// <summary>
        /// Returns how many addresses were added. Null, or an empty IList, returns 0 before the
        /// lock is taken.
        /// </summary>
        public long AddFreeSpaces(IEnumerable<FileAddress> addresses)
        {
            long count = 0L;
            if (addresses == null)
            {
                return count;
            }
            // The early empty check only covers IList inputs. Other sequences are simply
            // enumerated under the lock.
            IList<FileAddress> list = addresses as IList<FileAddress>;
            if (list != null && list.Count == 0)
            {
                return count;
            }
            lock (this.freeSpaces)
            {
                foreach (var address in addresses)
                {
                    count += 1L;
                    List<FileAddress> sameSize;
                    if (!this.freeSpaces.TryGetValue(IntKey.From(address.Length), out sameSize))
                    {
                        sameSize = new List<FileAddress>();
                        this.freeSpaces.Add(IntKey.From(address.Length), sameSize);
                    }
                    sameSize.Add(address);
                }
            }
            return count;
        }

        /// <summary>
        /// On commit, each reused page is deleted from the tree and marked ReusedCommitted, and
        /// each removed page is inserted. On rollback, each appended page is inserted so its space
        /// counts as free. Any tree operation that fails goes to ExceptionHelper.Throw with a code.
        /// </summary>
        internal void ApplyPageChanges(TransactionManager.PageTransaction box, bool committed, Dictionary<FileAddress, PageEntry> pages)
        {
            if (pages != null && pages.Count > 0)
            {
                // The tree is opened over copy-on-write pages and ordered by start address, so
                // lookups and deletes match blocks by where they begin.
                BTreeIndex<FileAddress> tree = IndexTreeFactory.OpenTree<FileAddress>(IndexTreeFactory.GetAddressSpace(box).GetCopyOnWritePages(), this.root, FileAddress.CompareByStart);
                foreach (var entry in pages)
                {
                    if (committed)
                    {
                        if (entry.Value.Status == PageStatus.Reused)
                        {
                            FileAddress removed;
                            if (!tree.DeleteItem(entry.Key, out removed))
                            {
                                ExceptionHelper.Throw("FP1", null);
                            }
                            entry.Value.Status = PageStatus.ReusedCommitted;
                        }
                        if (entry.Value is RemovedPage)
                        {
                            CommitStatus result = tree.InsertItem(entry.Key);
                            if (result != CommitStatus.Success)
                            {
                                ExceptionHelper.Throw("FP2 " + result, null);
                            }
                        }
                    }
                    else
                    {
                        if (entry.Value.Status == PageStatus.Appended && tree.InsertItem(entry.Key) != CommitStatus.Success)
                        {
                            ExceptionHelper.Throw("FP3", null);
                        }
                    }
                }
            }
        }

        internal FileAddress CreateRootPage(TransactionManager.PageTransaction box)
        {
            // Allocates a new empty tree page and makes it the root used by later calls to
            // ApplyPageChanges.
            TreePage<FileAddress> rootPage = IndexTreeFactory.GetAddressSpace(box).GetCopyOnWritePages().AllocatePage();
            this.root = FileAddress.From<FileAddress>(rootPage);
            return this.root;
        }

        public void ClearFreeSpaces()
        {
            this.freeSpaces = new Dictionary<IntKey, List<FileAddress>>(67);
        }

        /// <summary>
        /// Clears the in-memory lists, adopts the stored root and loads every address in the tree
        /// into the size groups. It returns the number of addresses loaded.
        /// </summary>
        internal long LoadFreeSpaces(TransactionManager.PageTransaction box, FileAddress root)
        {
            this.ClearFreeSpaces();
            this.root = root;
            // Reads through the memory pages with no comparer, since it only enumerates every
            // entry and does no keyed searches.
            BTreeIndex<FileAddress> tree = IndexTreeFactory.OpenTree<FileAddress>(IndexTreeFactory.GetAddressSpace(box).GetMemoryPages(), this.root, null);
            return this.AddFreeSpaces(tree.EnumerateAll(false));
        }
    }
}
