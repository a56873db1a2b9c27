/*
 * Binary serialization for the storage engine: FieldTypeRegistry maps CLR types to FieldType codes
 * and serializer instances, and each serializer writes and reads one kind of value through
 * ByteArrayWriter and ByteArrayReader. Composite serializers (arrays, object arrays, maps,
 * nullable wrappers, multi-column keys) look up their element serializers in the registry, so the
 * registry's static constructor must fill its tables before any of them is built. FileAddress is a
 * start-and-length span in the file, and IndexKeySerializer pairs one with a column key to form an
 * index entry. TableCatalogStore uses these pieces to keep table descriptors as records referenced
 * from a B-tree of name and location entries, and caches a SchemaCatalog built from them.
 */
namespace lanlaNix.ByteCodes {
    /// <summary>
    /// Keeps the table catalog: a B-tree of TableLocation entries whose Location points to a
    /// serialized TableDescriptor record, plus a cached SchemaCatalog rebuilt from that tree. The
    /// root must be set by CreateRootPage or AssignRoot before any method that opens the tree.
    /// </summary>
    internal sealed class TableCatalogStore {
        /// <summary>
        /// Published by a single whole-reference assignment in Refresh; volatile so readers on
        /// other threads see the latest complete catalog. Null after ClearCache until the next
        /// Refresh.
        /// </summary>
        private volatile SchemaCatalog tables;
        /// <summary>
        /// Root page of the catalog tree; stays Empty until a root is created or assigned, and
        /// OpenTableIndex passes it straight to OpenTree.
        /// </summary>
        private FileAddress root = FileAddress.Empty;
        /// <summary>
        /// Descriptors go through ReadableRecordSerializer around the shared TableDefinitions
        /// serializer, so each record is start marker, body, end marker.
        /// </summary>
        private RecordSerializerBase<TableDescriptor> tableSerializer = new ReadableRecordSerializer<TableDescriptor>(StandardSerializers.TableDefinitions);
        /// <summary>
        /// Returns the cache without loading anything; the result is null if Refresh has not run
        /// since construction or since ClearCache.
        /// </summary>
        public SchemaCatalog GetCatalog() {
            return tables;
        }
        /// <summary>
        /// GetCatalog returns null from here until Refresh or AssignRoot runs again.
        /// </summary>
        public void ClearCache() {
            tables = null;
        }
        /// <summary>
        /// Allocates a fresh page in the catalog space through its copy-on-write pager and makes
        /// that page's address the current root.
        /// </summary>
        internal FileAddress CreateRootPage(TransactionManager.PageTransaction transaction) {
            TreePage<TableLocation> newRoot = IndexTreeFactory.GetCatalogSpace(transaction).GetCopyOnWritePages().AllocatePage();
            root = FileAddress.From<TableLocation>(newRoot);
            return root;
        }
        /// <summary>
        /// Adopts an existing root and rebuilds the cached catalog from it right away, so the cache
        /// matches the newly assigned tree.
        /// </summary>
        internal void AssignRoot(TransactionManager.PageTransaction transaction, FileAddress address) {
            root = address;
            Refresh(transaction);
        }
        /// <summary>
        /// Walks every catalog entry in the order EnumerateAll(false) yields them, reads each
        /// descriptor record from RecordStorage at the entry's Location and registers it in a new
        /// TableMap; an empty tree gives an empty map.
        /// </summary>
        public TableMap ReadTables(TransactionManager.PageTransaction transaction) {
            TableMap result = new TableMap();
            BTreeIndex<TableLocation> index = OpenTableIndex(transaction);
            RecordStorage storage = transaction.RecordStorage;
            foreach (TableLocation entry in index.EnumerateAll(false)) {
                TableDescriptor table = storage.Read<TableDescriptor>(entry.Location, tableSerializer);
                result.RegisterTable(table);
            }
            return result;
        }
        /// <summary>
        /// Allocates a root page for one index in a space named after the index and keyed by an
        /// IndexKeySerializer built from it; building that serializer also validates the index's
        /// key columns. The address is stored only when RootAddress is still empty, otherwise the
        /// call fails, so an index cannot receive a second root here.
        /// </summary>
        private void CreateIndexRoot(TransactionManager.PageTransaction transaction, IndexDescriptor index) {
            FileAddress address = FileAddress.From<IndexRow>(IndexTreeFactory.GetTableIndexSpace(new IndexKeySerializer(index), transaction, index.Name).GetCopyOnWritePages().AllocatePage());
            if (index.RootAddress.IsEmpty()) {
                index.RootAddress = address;
                return;
            }
            ExceptionHelper.Throw(null, null);
        }
        /// <summary>
        /// Adds a table: checks that the given name matches the descriptor, gives each index a
        /// fresh root, stores the descriptor as a record, then links the record address into the
        /// catalog tree. Index roots are assigned before the descriptor is written so the stored
        /// record carries them.
        /// </summary>
        internal void InsertTable(TransactionManager.PageTransaction transaction, string name, TableDescriptor table) {
            // A mismatch fails before anything is allocated; for example name "Users" with a
            // descriptor named "User" never touches storage.
            if (!name.Equals(table.Name)) {
                ExceptionHelper.Throw(null, null);
            }
            FileAddress address;
            foreach (IndexDescriptor index in table.IndexList) {
                // Clearing the root first lets CreateIndexRoot's empty-root check pass even if the
                // descriptor arrived with addresses already set.
                index.RootAddress = FileAddress.Empty;
                CreateIndexRoot(transaction, index);
            }
            BTreeIndex<TableLocation> tableIndex = OpenTableIndex(transaction);
            address = transaction.RecordStorage.Insert<TableDescriptor>(table, tableSerializer, null, 0);
            // Any status other than CommitStatus.Success from the tree insert fails the call.
            if (tableIndex.InsertItem(new TableLocation(){Name = name, Location = address}) != CommitStatus.Success) {
                ExceptionHelper.Throw(null, null);
            }
        }
        /// <summary>
        /// Opens a tree view over the catalog space's copy-on-write pages at the current root,
        /// ordered by TableLocation.__CMP__; each catalog operation opens its own view.
        /// </summary>
        private BTreeIndex<TableLocation> OpenTableIndex(TransactionManager.PageTransaction transaction) {
            return IndexTreeFactory.OpenTree<TableLocation>(IndexTreeFactory.GetCatalogSpace(transaction).GetCopyOnWritePages(), root, TableLocation.__CMP__);
        }
        /// <summary>
        /// Deletes the entry matched by a probe carrying only the name, then frees each index root
        /// and finally the descriptor record; returns false and frees nothing when no entry
        /// matched.
        /// </summary>
        public bool RemoveTable(TransactionManager.PageTransaction transaction, string name) {
            TableLocation entry;
            if (OpenTableIndex(transaction).DeleteItem(new TableLocation(){Name = name, Location = FileAddress.Empty}, out entry)) {
                RecordStorage storage = transaction.RecordStorage;
                // The descriptor is read before its own record is deallocated below, because it is
                // where the index root addresses come from.
                foreach (IndexDescriptor index in storage.Read<TableDescriptor>(entry.Location, tableSerializer).IndexList) {
                    storage.Deallocate(index.RootAddress);
                }
                storage.Deallocate(entry.Location);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Builds a complete SchemaCatalog off to the side, prepares its index builders, and only
        /// then assigns it to tables, so GetCatalog callers never observe a half-filled catalog.
        /// </summary>
        internal void Refresh(TransactionManager.PageTransaction transaction) {
            SchemaCatalog set = new SchemaCatalog();
            foreach (TableDescriptor table in ReadTables(transaction).Values) {
                set.RegisterTable(table);
            }
            set.PrepareIndexBuilders();
            tables = set;
        }
    }
    /// <summary>
    /// Immutable start-and-length span in the file. Equality is decided by Start; matching starts
    /// with different lengths are treated as an error rather than as inequality.
    /// </summary>
    internal sealed class FileAddress : System.IEquatable<FileAddress> {
        /// <summary>
        /// Serialized width: a long Start (8 bytes) plus an int Length (4 bytes) make 12, the same
        /// value as AddressSerializer.Size and the address part of IndexKeySerializer's entry size.
        /// </summary>
        public const int Size = 12;
        public readonly long Start;
        public readonly int Length;
        public FileAddress(long start, int length) {
            Start = start;
            Length = length;
        }
        /// <summary>
        /// Turns a tree page, such as a freshly allocated root, into a storable address.
        /// </summary>
        public static FileAddress From<T>(TreePage<T> indexRoot) where T : class {
            return indexRoot.GetFileAddress();
        }
        /// <summary>
        /// Compares field values with Empty (0, 0), so any instance with start 0 and length 0
        /// counts as empty, not only the Empty object itself.
        /// </summary>
        public bool IsEmpty() {
            return Start == Empty.Start && Length == Empty.Length;
        }
        /// <summary>
        /// Inclusive last offset: Start 100 with Length 20 gives 119. The checked context raises
        /// OverflowException instead of wrapping when Start is near long.MaxValue.
        /// </summary>
        public long Last {
            get {
                return checked(Start + Length - 1L);
            }
        }
        /// <summary>
        /// Exclusive end, one past Last: Start 100 with Length 20 gives 120; computed without
        /// overflow checking.
        /// </summary>
        public long End {
            get {
                return Start + Length;
            }
        }
        internal static FileAddress Create(long start, int length) {
            return new FileAddress(start, length);
        }
        /// <summary>
        /// Start decides equality; when starts agree the lengths must agree too, otherwise the call
        /// raises an error whose message shows start, length and the other length, e.g. "100:20 !=
        /// 30".
        /// </summary>
        public bool Equals(FileAddress other) {
            if (Start == other.Start) {
                if (Length == other.Length) {
                    return true;
                }
                return ExceptionHelper.Throw<bool>(string.Concat(new object[]{Start, ":", Length, " != ", other.Length}), null);
            }
            return false;
        }
        /// <summary>
        /// Casts the argument, so an object of another type raises InvalidCastException.
        /// </summary>
        public override bool Equals(object obj) {
            return Equals((FileAddress)obj);
        }
        /// <summary>
        /// Hashes only Start, in line with Equals treating Start as the identity.
        /// </summary>
        public override int GetHashCode() {
            return Start.GetHashCode();
        }
        /// <summary>
        /// Empty is (0, 0) and First is (1, 1); IsEmpty tests against Empty's field values.
        /// </summary>
        public static readonly FileAddress Empty = Create(0L, 0);
        public static readonly FileAddress First = Create(1L, 1);
        /// <summary>
        /// Orders ascending by Start alone; Length plays no part, whatever the parameter names
        /// suggest.
        /// </summary>
        public static readonly System.Comparison<FileAddress> CompareByStart = (newer, older) => newer.Start.CompareTo(older.Start);
    }
    /// <summary>
    /// Factory for the typed array serializers FieldTypeRegistry registers for T[] and string[].
    /// </summary>
    internal abstract class ArraySerializers {
        public static ArraySerializers.ArraySerializer<T> For<T>(Serializer elementSerializer) {
            return new ArraySerializers.ArraySerializer<T>(elementSerializer);
        }
        /// <summary>
        /// Writes an int count (-1 for a null array) followed by the elements, either as one raw
        /// block copy for block-copyable element types or one element serializer call per item.
        /// </summary>
        public sealed class ArraySerializer<T> : ArraySerializerBase {
            private Serializer elementSerializer;
            private readonly int elementSize;
            public ArraySerializer(Serializer elementSerializer) {
                if (elementSerializer == null) {
                    ExceptionHelper.Throw(null, null);
                }
                this.elementSerializer = elementSerializer;
                // An element size is set only for block-copyable codes (Bool through Double), the
                // element types this class copies with Buffer.BlockCopy; every other element type
                // gets -1 and is written item by item.
                FieldType type = FieldTypeRegistry.LookupFieldType(typeof(T));
                if (FieldTypeRegistry.IsBlockCopyable(type)) {
                    elementSize = FieldTypeRegistry.GetSize(type);
                    return;
                }
                elementSize = -1;
            }
            public override void WriteObject(ByteArrayWriter writer, object value) {
                T[] items = (T[])value;
                if (items == null) {
                    // A null array is marked by count -1 with no element bytes; ReadObject maps -1
                    // back to null, while an empty array writes count 0.
                    writer.Write(-1);
                    return;
                }
                int count = items.Length;
                writer.Write(count);
                if (elementSize > 0) {
                    // For example an int[] of 3 items with element size 4 copies 12 bytes straight
                    // into the writer's buffer at Position, then advances Position past them.
                    int byteCount = count * elementSize;
                    writer.Seek(byteCount);
                    System.Buffer.BlockCopy(items, 0, writer.GetBuffer(), writer.Position, byteCount);
                    writer.Position += byteCount;
                    return;
                }
                for (int i = 0; i < count; i++) {
                    elementSerializer.WriteObject(writer, items[i]);
                }
            }
            public override object ReadObject(ByteArrayReader reader) {
                // Mirrors WriteObject: -1 means null, otherwise allocate count items and fill them
                // either with one block copy from the reader's buffer or element by element.
                int count = reader.ReadInt32();
                if (count == -1) {
                    return null;
                }
                T[] items = new T[count];
                if (elementSize > 0) {
                    int byteCount = count * elementSize;
                    System.Buffer.BlockCopy(reader.GetBuffer(), reader.Position, items, 0, byteCount);
                    reader.Position += byteCount;
                } else {
                    for (int i = 0; i < count; i++) {
                        items[i] = (T)elementSerializer.ReadObject(reader);
                    }
                }
                return items;
            }
        }
    }
    /// <summary>
    /// Serializes an object of type D as named fields: a null bit, then a field header (count, then
    /// name and FieldType per field), then each field's value. For ordinary types the header is
    /// built once from D's members; for a dictionary it is written per value from the entries.
    /// Reading always parses the header from the stream and sets members by name, so it follows
    /// what was written rather than D's current member list.
    /// </summary>
    internal sealed class MapSerializer<D> : MapSerializerBase<D> where D : class {
        private static readonly MembersOf<D> Accessor = MembersOf<D>.Shared;
        /// <summary>
        /// IsDictionary and IsLocal choose the construction path in CreateInstance; the constructor
        /// separately asks MembersOf&lt;D&gt;.IsDictionary whether to skip the fixed header.
        /// </summary>
        private static readonly bool IsDictionary = typeof(D) == typeof(System.Collections.Generic.Dictionary<string, object>);
        private static readonly bool IsLocal = typeof(D) == typeof(lanlaNix.LocalServer.Local);
        /// <summary>
        /// Pre-encoded header written verbatim before every non-null value of an ordinary type;
        /// null for dictionary types.
        /// </summary>
        private readonly byte[] header;
        private readonly MapSerializer<D>.Field[] fixedFields;
        public MapSerializer() {
            if (MembersOf<D>.IsDictionary) {
                header = null;
                fixedFields = null;
                return;
            }
            // Encodes the header once into a scratch buffer and copies only the used Length bytes,
            // so Write can emit it with a single call.
            ByteArrayBuffer buffer = new ByteArrayBuffer(8192);
            fixedFields = BuildFields(buffer);
            header = new byte[buffer.Length];
            System.Buffer.BlockCopy(buffer.GetBuffer(), 0, header, 0, header.Length);
        }
        /// <summary>
        /// Enumerates D's member names, writes the count, then name and FieldType for each, and
        /// captures a getter per member; an unsupported member type fails with the type's name, and
        /// a member without a getter fails too.
        /// </summary>
        private static MapSerializer<D>.Field[] BuildFields(ByteArrayWriter writer) {
            System.Collections.Generic.ICollection<string> names = Accessor.GetNames(null);
            MapSerializer<D>.Field[] fields = new MapSerializer<D>.Field[names.Count];
            int index = 0;
            writer.Write(names.Count);
            foreach (string name in names) {
                System.Type memberType = Accessor.GetMemberType(null, name);
                FieldType type = FieldTypeRegistry.LookupFieldType(memberType);
                if (type == FieldType.Unsupported) {
                    fields = null;
                    MessageTemplate.TypeNotSupported.ThrowError(new object[]{memberType.ToString()});
                }
                writer.WriteString(name);
                writer.WriteFieldType(type);
                MemberValue getter = Accessor.GetAccessor(null, name);
                if (getter == null) {
                    ExceptionHelper.Throw(null, null);
                }
                // IsLong marks FieldType.Long fields, the only ones an IncrementTracker can
                // locate. The value slot holds FNone.Value because fixed fields are read through
                // their getter instead.
                fields[index++] = new MapSerializer<D>.Field(name, FieldTypeRegistry.GetSerializer(type), type == FieldType.Long, getter, lanlaNix.LocalServer.FNone.Value);
            }
            return fields;
        }
        /// <summary>
        /// Same header layout as BuildFields but taken from the dictionary's current entries; each
        /// Field carries the entry's value directly, since there is no getter. A null value is
        /// typed through C6, which the registry maps to FieldType.Null.
        /// </summary>
        private static MapSerializer<D>.Field[] WriteDictionaryFields(ByteArrayWriter writer, System.Collections.Generic.IDictionary<string, object> values) {
            MapSerializer<D>.Field[] fields = new MapSerializer<D>.Field[values.Count];
            int index = 0;
            writer.Write(values.Count);
            foreach (System.Collections.Generic.KeyValuePair<string, object> pair in values) {
                FieldType type = FieldTypeRegistry.LookupFieldType(pair.Value == null ? typeof(C6) : pair.Value.GetType());
                if (type == FieldType.Unsupported) {
                    // The error text includes key and value together with a hint to copy into a
                    // new Dictionary<string,object>.
                    return MessageTemplate.TypeNotSupported.ThrowError<MapSerializer<D>.Field[]>(new object[]{pair.Key + "|" + pair.Value + ", use new Dictionary<string,object>( obj )"});
                }
                writer.WriteString(pair.Key);
                writer.WriteFieldType(type);
                fields[index++] = new MapSerializer<D>.Field(pair.Key, FieldTypeRegistry.GetSerializer(type), type == FieldType.Long, null, pair.Value);
            }
            return fields;
        }
        /// <summary>
        /// Reads the header back: count, then each field's name and the serializer for its stored
        /// FieldType; IsLong and a getter are not needed when reading.
        /// </summary>
        private static MapSerializer<D>.Field[] ReadFields(ByteArrayReader reader) {
            int count = reader.ReadInt32();
            MapSerializer<D>.Field[] fields = new MapSerializer<D>.Field[count];
            for (int i = 0; i < count; i++) {
                fields[i] = new MapSerializer<D>.Field(reader.ReadString(), FieldTypeRegistry.GetSerializer(reader.ReadFieldType()), false, null, null);
            }
            return fields;
        }
        public override void WriteObject(ByteArrayWriter writer, object value) {
            Write(writer, value, null);
        }
        /// <summary>
        /// Writes the null bit first, and the rest follows only for a non-null value. The header is
        /// the fixed bytes for ordinary types or freshly encoded entries for dictionaries.
        /// </summary>
        public override void Write(ByteArrayWriter writer, object value, IncrementTracker tracker) {
            if (!writer.WriteBit(value == null)) {
                MapSerializer<D>.Field[] fields = null;
                if (header != null) {
                    writer.Write(header);
                    fields = fixedFields;
                } else {
                    fields = WriteDictionaryFields(writer, (System.Collections.Generic.IDictionary<string, object>)value);
                }
                object source = value;
                for (int i = 0; i < fields.Length; i++) {
                    MapSerializer<D>.Field field = fields[i];
                    object fieldValue = field.Getter == null ? field.Value : field.Getter.GetValue(source);
                    // Records where the first long field named by the tracker begins in the
                    // writer, e.g. Offset 37 if its bytes start at position 37, then drops the
                    // tracker so later fields are not checked.
                    if (field.IsLong && tracker != null && field.Name.Equals(tracker.FieldName)) {
                        tracker.Offset = writer.Position;
                        tracker = null;
                    }
                    field.Serializer.WriteObject(writer, fieldValue);
                }
            }
        }
        /// <summary>
        /// Returns null on the null bit; otherwise creates a D, reads the header, then reads each
        /// value with its field's serializer and assigns it by name through the member accessor.
        /// </summary>
        public override object ReadObject(ByteArrayReader reader) {
            if (reader.ReadBit()) {
                return null;
            }
            object result = CreateInstance();
            foreach (MapSerializer<D>.Field field in ReadFields(reader)) {
                object fieldValue = field.Serializer.ReadObject(reader);
                Accessor.SetValue(result, field.Name, fieldValue);
            }
            return (D)result;
        }
        /// <summary>
        /// Dictionary targets start with capacity 32, Local is constructed directly, and any other
        /// D goes through Activator, which needs a public parameterless constructor.
        /// </summary>
        private static object CreateInstance() {
            if (IsDictionary) {
                return new System.Collections.Generic.Dictionary<string, object>(32);
            }
            if (IsLocal) {
                return new lanlaNix.LocalServer.Local();
            }
            return System.Activator.CreateInstance<D>();
        }
        /// <summary>
        /// One header entry: name, serializer, whether it is a long field, and either a getter for
        /// object members or a captured value for dictionary entries.
        /// </summary>
        private sealed class Field {
            public readonly Serializer Serializer;
            public readonly string Name;
            public readonly bool IsLong;
            public readonly MemberValue Getter;
            public readonly object Value;
            public Field(string name, Serializer serializer, bool isLong, MemberValue getter, object value) {
                Name = name;
                Serializer = serializer;
                IsLong = isLong;
                Getter = getter;
                Value = value;
            }
        }
    }
    /// <summary>
    /// Serializes and compares index keys made of one or more key columns. A single column is
    /// stored and compared as a bare value; several columns as an object[] with one slot per
    /// column, compared slot by slot.
    /// </summary>
    internal sealed class ColumnKeySerializer : Serializer {
        private KeyColumnDefinition[] columns;
        private int totalSize;
        private Serializer serializer;
        private System.Collections.IComparer comparer;
        private System.Collections.IComparer matchComparer;
        public ColumnKeySerializer(KeyColumnDefinition[] columns) {
            // Each column type must pass IsKeyColumnType; otherwise construction fails naming the
            // column and its type.
            for (int i = 0; i < columns.Length; i++) {
                KeyColumnDefinition column = columns[i];
                if (!FieldTypeRegistry.IsKeyColumnType(column.Type)) {
                    MessageTemplate.InvalidFieldType.ThrowError(new object[]{column.Name.ToString(), column.Type});
                }
            }
            this.columns = columns;
            totalSize = 0;
            // Key width is the sum of the declared column lengths, e.g. columns of length 4 and 8
            // give 12; any column with length 0 or less fails.
            foreach (KeyColumnDefinition column in this.columns) {
                int size = column.ColumnLength;
                if (size > 0) {
                    totalSize += size;
                } else {
                    ExceptionHelper.Throw(null, null);
                }
            }
            if (totalSize < 1) {
                ExceptionHelper.Throw(null, null);
            }
            // With no columns totalSize stays 0, so the check just above already rejects an empty
            // column list.
            if (this.columns.Length < 1) {
                ExceptionHelper.Throw(null, null);
            }
            // One column: its own serializer and a plain value comparer serve for both ordering
            // and matching, so wildcards play no role.
            if (this.columns.Length == 1) {
                serializer = FieldTypeRegistry.GetSerializer(this.columns[0].Type);
                comparer = ColumnKeySerializer.ValueComparer.Instance;
                matchComparer = comparer;
                return;
            }
            {
                // Several columns: a composite serializer writes each slot with its column's
                // serializer, ArrayComparer orders slots strictly, and WildcardArrayComparer lets
                // wildcard slots match anything.
                Serializer[] parts = new Serializer[this.columns.Length];
                for (int i = 0; i < parts.Length; i++) {
                    parts[i] = FieldTypeRegistry.GetSerializer(this.columns[i].Type);
                }
                serializer = new ColumnKeySerializer.CompositeSerializer(parts);
                comparer = new ColumnKeySerializer.ArrayComparer(this.columns.Length);
                matchComparer = new ColumnKeySerializer.WildcardArrayComparer(this.columns.Length);
            }
        }
        public override void WriteObject(ByteArrayWriter writer, object value) {
            serializer.WriteObject(writer, value);
        }
        public override object ReadObject(ByteArrayReader reader) {
            return serializer.ReadObject(reader);
        }
        /// <summary>
        /// Checks a candidate key against the column types: a bare value for one column, otherwise
        /// an object[] whose slots are checked position by position. String and nullable columns
        /// accept null.
        /// </summary>
        public bool AcceptsKey(object key) {
            if (columns.Length == 1) {
                return FieldTypeRegistry.IsInstanceOf(columns[0].Type, key);
            }
            object[] values = (object[])key;
            for (int i = 0; i < columns.Length; i++) {
                if (!FieldTypeRegistry.IsInstanceOf(columns[i].Type, values[i])) {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Sum of column lengths from construction; construction guarantees it is at least 1.
        /// </summary>
        public int GetSize() {
            return totalSize;
        }
        public int Compare(object x, object y) {
            return comparer.Compare(x, y);
        }
        /// <summary>
        /// Matching comparison; with several columns a Wildcard slot on either side counts as
        /// equal.
        /// </summary>
        public int CompareMatch(object x, object y) {
            return matchComparer.Compare(x, y);
        }
        private sealed class ValueComparer : System.Collections.IComparer {
            public int Compare(object x, object y) {
                return ObjectComparer.CompareObjects(x, y);
            }
            public static readonly ColumnKeySerializer.ValueComparer Instance = new ColumnKeySerializer.ValueComparer();
        }
        /// <summary>
        /// Lexicographic: the first unequal slot decides, e.g. {1, 5} against {1, 7} returns the
        /// comparison of 5 with 7; only the first length slots are examined.
        /// </summary>
        private sealed class ArrayComparer : System.Collections.IComparer {
            private readonly int length;
            public ArrayComparer(int length) {
                this.length = length;
            }
            public int Compare(object x, object y) {
                object[] left = (object[])x;
                object[] right = (object[])y;
                int result = 0;
                for (int i = 0; i < length; i++) {
                    object leftValue = left[i];
                    object rightValue = right[i];
                    result = ColumnKeySerializer.ValueComparer.Instance.Compare(leftValue, rightValue);
                    if (result != 0) {
                        break;
                    }
                }
                return result;
            }
        }
        /// <summary>
        /// Like ArrayComparer, but a slot holding Wildcard on either side compares equal, so {1,
        /// Wildcard} matches both {1, 5} and {1, 7}, while {2, Wildcard} still orders after them.
        /// </summary>
        public sealed class WildcardArrayComparer : System.Collections.IComparer {
            private readonly int length;
            /// <summary>
            /// True only when every slot is the Wildcard object; an empty array also returns true.
            /// </summary>
            public static bool AreAllWildcards(object[] values) {
                for (int i = 0; i < values.Length; i++) {
                    if (values[i] != Wildcard) {
                        return false;
                    }
                }
                return true;
            }
            /// <summary>
            /// Wildcard is detected by reference, so only the shared Wildcard instance counts,
            /// never another object that looks the same.
            /// </summary>
            public static int CompareWithWildcard(object left, object right) {
                if (right == Wildcard) {
                    return 0;
                }
                if (left == Wildcard) {
                    return 0;
                }
                return ColumnKeySerializer.ValueComparer.Instance.Compare(left, right);
            }
            public WildcardArrayComparer(int length) {
                this.length = length;
            }
            public int Compare(object x, object y) {
                object[] left = (object[])x;
                object[] right = (object[])y;
                int result = 0;
                for (int i = 0; i < length; i++) {
                    object leftValue = left[i];
                    object rightValue = right[i];
                    result = CompareWithWildcard(leftValue, rightValue);
                    if (result != 0) {
                        break;
                    }
                }
                return result;
            }
            /// <summary>
            /// A private Sentinel instance that no outside code can create, which keeps the
            /// reference checks against Wildcard unambiguous.
            /// </summary>
            public static readonly object Wildcard = new ColumnKeySerializer.WildcardArrayComparer.Sentinel("Equals");
            private class Sentinel {
                private readonly string name;
                public Sentinel(string name) {
                    this.name = name;
                }
            }
        }
        /// <summary>
        /// Writes and reads an object[] key as each part's bytes in column order with no count or
        /// separator; the reader depends on the part list having the same length and order as when
        /// written.
        /// </summary>
        private sealed class CompositeSerializer : Serializer {
            private readonly Serializer[] parts;
            public CompositeSerializer(Serializer[] parts) {
                this.parts = parts;
            }
            public override void WriteObject(ByteArrayWriter writer, object value) {
                object[] values = (object[])value;
                for (int i = 0; i < parts.Length; i++) {
                    parts[i].WriteObject(writer, values[i]);
                }
            }
            public override object ReadObject(ByteArrayReader reader) {
                object[] values = new object[parts.Length];
                for (int i = 0; i < parts.Length; i++) {
                    values[i] = parts[i].ReadObject(reader);
                }
                return values;
            }
        }
    }
    /// <summary>
    /// Serializes index entries as a FileAddress followed by the column key, and orders them by
    /// key; entry width is the address size plus the key width.
    /// </summary>
    internal sealed class IndexKeySerializer : KeySerializerBase, System.Collections.Generic.IComparer<IndexRow> {
        internal readonly ColumnKeySerializer Keys;
        private readonly int size;
        private readonly bool unique;
        public IndexKeySerializer(IndexDescriptor index) {
            Keys = new ColumnKeySerializer(index.KeyColumns);
            if (Keys.GetSize() <= 0) {
                ExceptionHelper.Throw(null, null);
            }
            // For example a key width of 12 gives 12 + 12 = 24 bytes per entry.
            size = FileAddress.Size + Keys.GetSize();
            unique = index.IsUnique;
        }
        public override void WriteObject(ByteArrayWriter writer, object value) {
            IndexRow entry = (IndexRow)value;
            writer.WriteFileAddress(entry.GetFileAddress());
            Keys.WriteObject(writer, entry.GetRowKey());
        }
        public override object ReadObject(ByteArrayReader reader) {
            FileAddress address = reader.ReadFileAddress();
            object key = Keys.ReadObject(reader);
            return new IndexRow(address, key);
        }
        public override int GetSize() {
            return size;
        }
        private static long ToSortKey(long id) {
            return id;
        }
        /// <summary>
        /// Orders by key; for non-unique indexes equal keys are then ordered by row position, so
        /// duplicate keys still fall into one total order, while unique indexes treat equal keys as
        /// the same entry.
        /// </summary>
        public int Compare(IndexRow x, IndexRow y) {
            int result = Keys.Compare(x.GetRowKey(), y.GetRowKey());
            if (result == 0 && !unique) {
                result = ToSortKey(x.GetPosition()).CompareTo(ToSortKey(y.GetPosition()));
            }
            return result;
        }
        /// <summary>
        /// Wildcard-aware key match, always tied on position, even for unique indexes.
        /// </summary>
        public int CompareMatch(IndexRow x, IndexRow y) {
            int result = Keys.CompareMatch(x.GetRowKey(), y.GetRowKey());
            if (result == 0) {
                result = x.GetPosition().CompareTo(y.GetPosition());
            }
            return result;
        }
    }
    /// <summary>
    /// Fixed 12-byte serializer for FileAddress values; the byte layout is left to the writer's and
    /// reader's FileAddress methods.
    /// </summary>
    internal sealed class AddressSerializer : AddressSerializerBase {
        public const int Size = 12;
        public override int GetSize() {
            return Size;
        }
        public override void WriteObject(ByteArrayWriter writer, object value) {
            writer.WriteFileAddress((FileAddress)value);
        }
        public override object ReadObject(ByteArrayReader reader) {
            return reader.ReadFileAddress();
        }
    }
    /// <summary>
    /// Writes a replication Socket as its Guid ID, source and destination as longs, Actions as an
    /// int, then the tag as an int length (-1 for null) plus its bytes. Size 40 = 16 + 8 + 8 + 4 +
    /// 4, the fixed part before the tag bytes.
    /// </summary>
    internal sealed class ReplicationSocketSerializer : Serializer {
        internal const int Size = 40;
        public override void WriteObject(ByteArrayWriter writer, object value) {
            lanlaNix.LocalServer.Replication.Socket socket = (lanlaNix.LocalServer.Replication.Socket)value;
            writer.WriteGuid(socket.ID);
            writer.Write(socket.SourceAddress);
            writer.Write(socket.DestAddress);
            writer.Write(socket.Actions);
            if (socket.Tag == null) {
                writer.Write(-1);
                return;
            }
            writer.Write(socket.Tag.Length);
            writer.Write(socket.Tag, 0, socket.Tag.Length);
        }
        public override object ReadObject(ByteArrayReader reader) {
            // Reads the fields in the order WriteObject wrote them; the tag is passed as null at
            // creation and set afterwards.
            lanlaNix.LocalServer.Replication.Socket socket = lanlaNix.LocalServer.Replication.Socket.CreateSocket(reader.ReadGuid(), reader.ReadInt64(), reader.ReadInt64(), null);
            socket.Actions = reader.ReadInt32();
            int tagLength = reader.ReadInt32();
            if (tagLength == -1) {
                socket.Tag = null;
            } else if (tagLength == 0) {
                socket.Tag = EmptyTag;
            } else {
                socket.Tag = reader.ReadBytes(tagLength);
            }
            return socket;
        }
        private static readonly byte[] EmptyTag = new byte[0];
    }
    /// <summary>
    /// Container class; the private constructor keeps outside code from deriving from it.
    /// </summary>
    internal abstract class Regions {
        private Regions() {
        }
        /// <summary>
        /// Covers a fixed number of bytes starting at the reader's position when constructed;
        /// callers read inside it and then skip what they did not consume.
        /// </summary>
        public sealed class FixedRegion {
            private readonly int start;
            private readonly int length;
            private readonly ByteArrayReader stream;
            public FixedRegion(ByteArrayReader stream, int length) {
                if (length < 1) {
                    ExceptionHelper.Throw(null, null);
                }
                this.stream = stream;
                start = stream.Position;
                this.length = length;
            }
            /// <summary>
            /// Moves the reader to the region's end, e.g. length 10 with 4 bytes read advances
            /// Position by 6.
            /// </summary>
            public void SkipToEnd() {
                int remaining = GetRemaining();
                if (remaining != 0) {
                    stream.Position += remaining;
                }
            }
            /// <summary>
            /// Remaining bytes are length minus bytes consumed since start; reading past the end
            /// raises OverLimitedException with length and used count, e.g. length 10 after 12
            /// bytes read.
            /// </summary>
            public int GetRemaining() {
                if (length > 0) {
                    int used = stream.Position - start;
                    int remaining = length - used;
                    if (remaining > 0) {
                        return remaining;
                    }
                    if (remaining < 0) {
                        throw new lanlaNix.E.OverLimitedException(MessageTemplate.LengthOverLimit.Format(new object[]{length, used}));
                    }
                    return remaining;
                }
                return 0;
            }
        }
    }
    /// <summary>
    /// Fixed-width wrapper for nullable value types; a null still writes a full default value so
    /// every slot keeps the same width.
    /// </summary>
    internal sealed class NullableSerializers {
        /// <summary>
        /// Nullable width is the underlying width plus 2, e.g. an int of 4 gives 6; non-positive
        /// sizes fail.
        /// </summary>
        public static int GetNullableSize(int size) {
            if (size <= 0) {
                ExceptionHelper.Throw(null, null);
            }
            return size + 2;
        }
        public static NullableSerializers.NullableSerializer Create(Serializer inner, object defaultValue) {
            return new NullableSerializers.NullableSerializer(inner, defaultValue);
        }
        public sealed class NullableSerializer : Serializer {
            private readonly Serializer inner;
            private readonly object defaultValue;
            public NullableSerializer(Serializer inner, object defaultValue) {
                this.inner = inner;
                this.defaultValue = defaultValue;
            }
            /// <summary>
            /// The null flag is written first and decides the branch; for null the wrapped
            /// serializer writes defaultValue, such as 0 for int, in place of the missing value.
            /// </summary>
            public override void WriteObject(ByteArrayWriter writer, object value) {
                if (writer.WriteBit(value == null)) {
                    inner.WriteObject(writer, defaultValue);
                    return;
                }
                inner.WriteObject(writer, value);
            }
            /// <summary>
            /// For null the placeholder is still read and discarded, keeping the reader aligned
            /// with the next field.
            /// </summary>
            public override object ReadObject(ByteArrayReader reader) {
                if (reader.ReadBit()) {
                    inner.ReadObject(reader);
                    return null;
                }
                return inner.ReadObject(reader);
            }
        }
    }
    /// <summary>
    /// Wraps a record serializer with start and end markers, and for types carrying
    /// BoxReadableAttribute appends a text rendering of the object after the end marker.
    /// </summary>
    internal sealed class ReadableRecordSerializer<T> : RecordSerializerBase<T> where T : class {
        private readonly bool writeText;
        private readonly TrackingSerializer inner;
        public ReadableRecordSerializer(TrackingSerializer inner) {
            this.inner = inner;
            // Decided once per serializer instance when it is constructed.
            writeText = lanlaNix.LocalServer.BoxReadableAttribute.Haved<T>();
        }
        public override void Write(ByteArrayWriter writer, object value, IncrementTracker tracker) {
            writer.WriteStartMarker();
            inner.Write(writer, value, tracker);
            writer.WriteEndMarker();
            if (writeText) {
                string text = lanlaNix.LocalServer.Helper.DictionaryHelper.ObjectFormat<T>((T)value, true);
                writer.Write(text.ToCharArray());
            }
        }
        public override void WriteObject(ByteArrayWriter writer, object value) {
            Write(writer, value, null);
        }
        /// <summary>
        /// Skips the start marker and decodes the body; the end marker and any appended text are
        /// not consumed here.
        /// </summary>
        public override object ReadObject(ByteArrayReader reader) {
            reader.SkipStartMarker();
            return inner.ReadObject(reader);
        }
    }
    /// <summary>
    /// Heterogeneous array: int count, then for each element its FieldType tag and the value
    /// written by that type's serializer; null elements are tagged FieldType.Null.
    /// </summary>
    internal sealed class ObjectArraySerializer : Serializer {
        private Serializer GetSerializer(FieldType type) {
            return FieldTypeRegistry.GetSerializer(type);
        }
        public override void WriteObject(ByteArrayWriter writer, object value) {
            object[] items = (object[])value;
            int count = items.Length;
            writer.Write(count);
            for (int i = 0; i < count; i++) {
                object item = items[i];
                FieldType type = FieldTypeRegistry.GetFieldTypeOf(item);
                writer.WriteFieldType(type);
                GetSerializer(type).WriteObject(writer, item);
            }
        }
        /// <summary>
        /// Reads the tag before each element, so elements may be of different types; an
        /// unregistered tag fails in GetSerializer.
        /// </summary>
        public override object ReadObject(ByteArrayReader reader) {
            int count = reader.ReadInt32();
            object[] items = new object[count];
            for (int i = 0; i < count; i++) {
                FieldType type = reader.ReadFieldType();
                items[i] = GetSerializer(type).ReadObject(reader);
            }
            return items;
        }
    }
    /// <summary>
    /// Base contract: ReadObject must consume exactly the bytes WriteObject produced, because
    /// composite serializers read their parts back to back.
    /// </summary>
    internal abstract class Serializer {
        public abstract void WriteObject(ByteArrayWriter writer, object value);
        public abstract object ReadObject(ByteArrayReader reader);
    }
    /// <summary>
    /// Asks for the write offset of one named long field; Offset stays -1 unless MapSerializer
    /// finds that field.
    /// </summary>
    internal sealed class IncrementTracker {
        public string FieldName;
        public int Offset;
        public byte[] Data;
        public IncrementTracker(string fieldName) {
            FieldName = fieldName;
            Offset = -1;
        }
    }
    /// <summary>
    /// Serializer that can report a field's offset through an IncrementTracker while writing.
    /// </summary>
    internal abstract class TrackingSerializer : Serializer {
        public abstract void Write(ByteArrayWriter writer, object value, IncrementTracker tracker);
    }
    internal abstract class ObjectSerializerBase : TrackingSerializer {
    }
    internal abstract class MapSerializerBase<D> : TrackingSerializer where D : class {
    }
    /// <summary>
    /// Serializer whose encoded width is constant and reported by GetSize.
    /// </summary>
    internal abstract class FixedSizeSerializer : Serializer {
        public abstract int GetSize();
    }
    internal abstract class KeySerializerBase : FixedSizeSerializer {
    }
    internal abstract class AddressSerializerBase : FixedSizeSerializer {
    }
    internal abstract class SlotSerializerBase : FixedSizeSerializer {
    }
    internal abstract class RecordSerializerBase<T> : TrackingSerializer where T : class {
    }
    internal abstract class ArraySerializerBase : Serializer {
    }
    /// <summary>
    /// Maps CLR types to FieldType codes and codes to serializer instances. Each fixed type
    /// occupies three codes: its own, its nullable form at code + 20, and its array form at code +
    /// 40; the serializers array is indexed by the numeric code.
    /// </summary>
    internal sealed class FieldTypeRegistry {
        public static readonly int DefaultStringByteSize;
        private const int InitialCapacity = 512;
        private const int NullableOffset = 20;
        private const int ArrayOffset = 40;
        private static readonly System.Collections.Generic.Dictionary<System.Type, FieldTypeInfo> typeMap;
        private static readonly Serializer[] serializers;
        static FieldTypeRegistry() {
            // A 4-byte length prefix plus 2 bytes per char for 32 chars: 4 + 32 * 2 = 68.
            DefaultStringByteSize = StringSerializer.GetEncodedSize(32);
            C6.CheckRuntime();
            typeMap = new System.Collections.Generic.Dictionary<System.Type, FieldTypeInfo>(InitialCapacity);
            // One slot per numeric code; codes with no registered serializer stay null and
            // GetSerializer rejects them.
            serializers = new Serializer[214];
            // Visits every code from Bool through Guid; codes in that range without a case in
            // RegisterBuiltIn are skipped.
            for (FieldType type = FieldType.Bool; type <= FieldType.Guid; type++) {
                RegisterBuiltIn(type);
            }
            // Reference and special types are registered one by one; string is added to typeMap
            // before the string[] serializer is built, because ArraySerializer's constructor looks
            // its element type up.
            typeMap.Add(typeof(string), FieldTypeInfo.Create(FieldType.String));
            serializers[(int)FieldType.String] = new StringSerializer();
            typeMap.Add(typeof(string[]), FieldTypeInfo.Create(FieldType.StringArray));
            serializers[(int)FieldType.StringArray] = ArraySerializers.For<string>(new StringSerializer());
            typeMap.Add(typeof(lanlaNix.LocalServer.UString), FieldTypeInfo.Create(FieldType.UString));
            serializers[(int)FieldType.UString] = new UStringSerializer();
            typeMap.Add(typeof(System.IO.MemoryStream), FieldTypeInfo.Create(FieldType.MemoryStream));
            serializers[(int)FieldType.MemoryStream] = new MemoryStreamSerializer();
            typeMap.Add(typeof(System.Collections.Generic.Dictionary<string, object>), FieldTypeInfo.Create(FieldType.Dictionary));
            serializers[(int)FieldType.Dictionary] = new MapSerializer<System.Collections.Generic.Dictionary<string, object>>();
            typeMap.Add(typeof(lanlaNix.LocalServer.FNone), FieldTypeInfo.Create(FieldType.NoneValue));
            serializers[(int)FieldType.NoneValue] = new NoneSerializer();
            typeMap.Add(typeof(object[]), FieldTypeInfo.Create(FieldType.ObjectArray));
            serializers[(int)FieldType.ObjectArray] = new ObjectArraySerializer();
            // Null values are typed through C6, so a null element or dictionary entry resolves to
            // FieldType.Null and the NullFlagSerializer.
            typeMap.Add(typeof(C6), FieldTypeInfo.Create(FieldType.Null));
            serializers[(int)FieldType.Null] = new NullFlagSerializer();
        }
        public static bool IsFixedType(FieldType type) {
            if (type >= FieldType.Bool && type <= FieldType.Guid) {
                return true;
            }
            return false;
        }
        public static bool IsNullableType(FieldType type) {
            // Nullable codes are the fixed codes shifted by 20, e.g. the nullable form of Int has
            // code Int + 20.
            if ((int)type >= (int)FieldType.Bool + NullableOffset && (int)type <= (int)FieldType.Guid + NullableOffset) {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Undoes the 20 offset for nullable codes; any other code yields FieldType.None.
        /// </summary>
        public static FieldType GetUnderlyingType(FieldType type) {
            if (IsNullableType(type)) {
                return (FieldType)((int)type - NullableOffset);
            }
            return FieldType.None;
        }
        /// <summary>
        /// True for codes from Bool through Double.
        /// </summary>
        public static bool IsBlockCopyable(FieldType type) {
            return type >= FieldType.Bool && !(type > FieldType.Double);
        }
        public static bool IsArrayType(FieldType type) {
            // Array codes are fixed codes shifted by 40, plus the separately registered
            // StringArray; ObjectArray does not count.
            if ((int)type >= (int)FieldType.Bool + ArrayOffset && (int)type <= (int)FieldType.Guid + ArrayOffset) {
                return true;
            }
            return type == FieldType.StringArray;
        }
        /// <summary>
        /// Accepts every code from Bool up to Guid + 20, a span that covers the fixed and nullable
        /// codes and whatever is numbered between them, plus String.
        /// </summary>
        public static bool IsKeyColumnType(FieldType type) {
            if ((int)type >= (int)FieldType.Bool && (int)type <= (int)FieldType.Guid + NullableOffset) {
                return true;
            }
            return type == FieldType.String;
        }
        /// <summary>
        /// Indexable types are the key column types plus UString.
        /// </summary>
        public static bool IsIndexableType(FieldType type) {
            if (IsKeyColumnType(type)) {
                return true;
            }
            return type == FieldType.UString;
        }
        /// <summary>
        /// Unregistered codes fail with TypeNotSupported and an empty detail.
        /// </summary>
        public static Serializer GetSerializer(FieldType type) {
            Serializer serializer = serializers[(int)type];
            if (serializer != null) {
                return serializer;
            }
            return MessageTemplate.TypeNotSupported.ThrowError<Serializer>(new object[]{""});
        }
        /// <summary>
        /// Registers T, T? and T[] together: the nullable serializer wraps the base one with the
        /// type's default value, and the array serializer is created after typeof(T) is in typeMap
        /// because its constructor looks T up to decide on block copying.
        /// </summary>
        private static System.Type Register<T>(FieldType type, Serializer serializer) where T : struct {
            typeMap.Add(typeof(T), FieldTypeInfo.Create(type));
            serializers[(int)type] = serializer;
            FieldType nullableType = (FieldType)((int)type + NullableOffset);
            typeMap.Add(typeof(System.Nullable<T>), FieldTypeInfo.Create(nullableType));
            serializers[(int)nullableType] = NullableSerializers.Create(serializer, GetDefaultValue(type));
            FieldType arrayType = (FieldType)((int)type + ArrayOffset);
            typeMap.Add(typeof(T[]), FieldTypeInfo.Create(arrayType));
            serializers[(int)arrayType] = ArraySerializers.For<T>(serializer);
            return typeof(T);
        }
        private static System.Type RegisterBuiltIn(FieldType type) {
            switch (type) {
            case FieldType.None:
                return null;
            case FieldType.Bool:
                return Register<bool>(type, new BooleanSerializer());
            case FieldType.Byte:
                return Register<byte>(type, new ByteSerializer());
            case FieldType.SByte:
                return Register<sbyte>(type, new SByteSerializer());
            case FieldType.Char:
                return Register<char>(type, new CharSerializer());
            case FieldType.Short:
                return Register<short>(type, new Int16Serializer());
            case FieldType.UShort:
                return Register<ushort>(type, new UInt16Serializer());
            case FieldType.Int:
                return Register<int>(type, new Int32Serializer());
            case FieldType.UInt:
                return Register<uint>(type, new UInt32Serializer());
            case FieldType.Long:
                return Register<long>(type, new Int64Serializer());
            case FieldType.ULong:
                return Register<ulong>(type, new UInt64Serializer());
            case FieldType.Float:
                return Register<float>(type, new SingleSerializer());
            case FieldType.Double:
                return Register<double>(type, new DoubleSerializer());
            case FieldType.Decimal:
                return Register<decimal>(type, new DecimalSerializer());
            case FieldType.DateTime:
                return Register<System.DateTime>(type, new DateTimeSerializer());
            case FieldType.Guid:
                return Register<System.Guid>(type, new GuidSerializer());
            default:
                return null;
            }
        }
        /// <summary>
        /// Exact-type checks with no numeric widening, so a boxed int is not accepted for a Long
        /// column. Nullable codes accept null or a value of the underlying type.
        /// </summary>
        public static bool IsInstanceOf(FieldType type, object value) {
            switch (type) {
            case FieldType.Bool:
                return value is bool;
            case FieldType.Byte:
                return value is byte;
            case FieldType.SByte:
                return value is sbyte;
            case FieldType.Char:
                return value is char;
            case FieldType.Short:
                return value is short;
            case FieldType.UShort:
                return value is ushort;
            case FieldType.Int:
                return value is int;
            case FieldType.UInt:
                return value is uint;
            case FieldType.Long:
                return value is long;
            case FieldType.ULong:
                return value is ulong;
            case FieldType.Float:
                return value is float;
            case FieldType.Double:
                return value is double;
            case FieldType.Decimal:
                return value is decimal;
            case FieldType.DateTime:
                return value is System.DateTime;
            case FieldType.Guid:
                return value is System.Guid;
            case FieldType.String:
                return value is string || value == null;
            default:
                if (IsNullableType(type)) {
                    if (value == null) {
                        return true;
                    }
                    return IsInstanceOf(GetUnderlyingType(type), value);
                }
                return false;
            }
        }
        /// <summary>
        /// Encoded width per code, e.g. DateTime 12 and Null 2; nullable codes add 2 to the
        /// underlying width, so nullable Double is 8 + 2 = 10; variable-length types return -1.
        /// </summary>
        public static int GetSize(FieldType type) {
            switch (type) {
            case FieldType.Bool:
                return 1;
            case FieldType.Byte:
                return 1;
            case FieldType.SByte:
                return 1;
            case FieldType.Char:
                return 2;
            case FieldType.Short:
                return 2;
            case FieldType.UShort:
                return 2;
            case FieldType.Int:
                return 4;
            case FieldType.UInt:
                return 4;
            case FieldType.Long:
                return 8;
            case FieldType.ULong:
                return 8;
            case FieldType.Float:
                return 4;
            case FieldType.Double:
                return 8;
            case FieldType.Decimal:
                return 16;
            case FieldType.DateTime:
                return 12;
            case FieldType.Guid:
                return 16;
            case FieldType.Null:
                return 2;
            default:
                if (IsNullableType(type)) {
                    return NullableSerializers.GetNullableSize(GetSize(GetUnderlyingType(type)));
                }
                return -1;
            }
        }
        /// <summary>
        /// The placeholder written for a null nullable value; only the fixed codes have one, and
        /// any other code fails.
        /// </summary>
        public static object GetDefaultValue(FieldType type) {
            switch (type) {
            case FieldType.Bool:
                return false;
            case FieldType.Byte:
                return (byte)0;
            case FieldType.SByte:
                return (sbyte)0;
            case FieldType.Char:
                return '\0';
            case FieldType.Short:
                return (short)0;
            case FieldType.UShort:
                return (ushort)0;
            case FieldType.Int:
                return 0;
            case FieldType.UInt:
                return 0u;
            case FieldType.Long:
                return 0L;
            case FieldType.ULong:
                return 0ul;
            case FieldType.Float:
                return 0f;
            case FieldType.Double:
                return 0d;
            case FieldType.Decimal:
                return decimal.Zero;
            case FieldType.DateTime:
                return System.DateTime.MinValue;
            case FieldType.Guid:
                return System.Guid.Empty;
            default:
                return ExceptionHelper.Throw<object>(null, null);
            }
        }
        /// <summary>
        /// Exact type lookup with no base-type or interface matching; unknown types give
        /// FieldType.Unsupported.
        /// </summary>
        public static FieldType LookupFieldType(System.Type type) {
            FieldTypeInfo info;
            if (typeMap.TryGetValue(type, out info)) {
                return info.Type;
            }
            return FieldType.Unsupported;
        }
        /// <summary>
        /// Self-describing value: FieldType tag then body; ReadValue reads the tag and picks the
        /// matching serializer.
        /// </summary>
        public static void WriteValue(ByteArrayWriter writer, object value) {
            FieldType type = GetFieldTypeOf(value);
            writer.WriteFieldType(type);
            GetSerializer(type).WriteObject(writer, value);
        }
        public static object ReadValue(ByteArrayReader reader) {
            return GetSerializer(reader.ReadFieldType()).ReadObject(reader);
        }
        /// <summary>
        /// Null maps to FieldType.Null; anything else is looked up by its runtime type.
        /// </summary>
        internal static FieldType GetFieldTypeOf(object value) {
            if (value == null) {
                return FieldType.Null;
            }
            return LookupFieldType(value.GetType());
        }
    }
    /// <summary>
    /// Shared serializer instances used for catalog and system records.
    /// </summary>
    internal sealed class StandardSerializers {
        public static readonly NullFlagSerializer Null = new NullFlagSerializer();
        public static readonly KeyColumnDefinitionSerializer KeyColumns = new KeyColumnDefinitionSerializer();
        public static readonly TableDefinitionSerializer TableDefinitions = new TableDefinitionSerializer();
        public static readonly IndexDefinitionSerializer IndexDefinitions = new IndexDefinitionSerializer();
        public static readonly TableEntrySerializer CatalogEntries = new TableEntrySerializer();
        public static readonly AddressSerializer FileAddresses = new AddressSerializer();
        public static readonly NoneSerializer NoneValues = new NoneSerializer();
        public static readonly ReplicationSocketSerializer ReplicationSockets = new ReplicationSocketSerializer();
    }
    internal sealed class SerializerCatalog {
    }
    /// <summary>
    /// Writes a Guid as 16 bytes through the writer's Guid method.
    /// </summary>
    internal sealed class GuidSerializer : Serializer {
        public const int Size = 16;
        public override void WriteObject(ByteArrayWriter writer, object value) {
            writer.WriteGuid((System.Guid)value);
        }
        public override object ReadObject(ByteArrayReader reader) {
            return reader.ReadGuid();
        }
    }
    internal sealed class StringSerializer : Serializer {
        public override void WriteObject(ByteArrayWriter writer, object value) {
            writer.WriteString((string)value);
        }
        public override object ReadObject(ByteArrayReader reader) {
            return reader.ReadString();
        }
        /// <summary>
        /// Byte estimate for a string of a given char length: a 4-byte prefix plus 2 bytes per
        /// char, e.g. 10 chars give 24; with no length only the prefix, 4.
        /// </summary>
        public static int GetEncodedSize(System.Nullable<int> length) {
            if (length.HasValue) {
                return 4 + length.Value * 2;
            }
            return 4;
        }
    }
    /// <summary>
    /// Stores the text as UTF-8 bytes behind an int length: -1 for null and 0 for empty, which
    /// reads back as this serializer's shared empty instance.
    /// </summary>
    internal sealed class UStringSerializer : Serializer {
        public override void WriteObject(ByteArrayWriter writer, object value) {
            lanlaNix.LocalServer.UString text = (lanlaNix.LocalServer.UString)value;
            int length = -1;
            byte[] bytes = null;
            if (text != (lanlaNix.LocalServer.UString)null) {
                bytes = System.Text.Encoding.UTF8.GetBytes(text.ToString());
                length = bytes.Length;
            }
            writer.Write(length);
            // Zero-length text writes only the length.
            if (length > 0) {
                writer.Write(bytes);
            }
        }
        public override object ReadObject(ByteArrayReader reader) {
            int length = reader.ReadInt32();
            if (length == -1) {
                return null;
            }
            if (length == 0) {
                return empty;
            }
            // Any other length reads exactly that many bytes and decodes them as UTF-8.
            byte[] bytes = reader.ReadBytes(length);
            return new lanlaNix.LocalServer.UString(System.Text.Encoding.UTF8.GetString(bytes, 0, bytes.Length));
        }
        private readonly lanlaNix.LocalServer.UString empty = new lanlaNix.LocalServer.UString("");
    }
    /// <summary>
    /// Unboxes with (int), which needs exactly a boxed int; a boxed long or short raises
    /// InvalidCastException.
    /// </summary>
    internal sealed class Int32Serializer : Serializer {
        public override void WriteObject(ByteArrayWriter writer, object value) {
            writer.Write((int)value);
        }
        public override object ReadObject(ByteArrayReader reader) {
            return reader.ReadInt32();
        }
    }
    /// <summary>
    /// Same exact-unboxing rule for long; reads back a boxed long.
    /// </summary>
    internal sealed class Int64Serializer : Serializer {
        public override void WriteObject(ByteArrayWriter writer, object value) {
            writer.Write((long)value);
        }
        public override object ReadObject(ByteArrayReader reader) {
            return reader.ReadInt64();
        }
    }
    /// <summary>
    /// Same rule for ulong; reads back a boxed ulong.
    /// </summary>
    internal sealed class UInt64Serializer : Serializer {
        public override void WriteObject(ByteArrayWriter writer, object value) {
            writer.Write((ulong)value);
        }
        public override object ReadObject(ByteArrayReader reader) {
            return reader.ReadUInt64();
        }
    }
}
