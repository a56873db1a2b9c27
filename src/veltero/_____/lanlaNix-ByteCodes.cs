namespace lanlaNix.ByteCodes {
    internal sealed class C71 {
        private volatile C48 tables;
        private C72 root = C72.f207;
        private C102<C54> tableSerializer = new ReadableRecordSerializer<C54>(C107.f317);
        public C48 m93() {
            return tables;
        }
        public void m179() {
            tables = null;
        }
        internal C72 m140(C270.C272 transaction) {
            C144<C67> newRoot = C133.m221(transaction).m224().m169();
            root = C72.m186<C67>(newRoot);
            return root;
        }
        internal void m168(C270.C272 transaction, C72 address) {
            root = address;
            m185(transaction);
        }
        public C61 m180(C270.C272 transaction) {
            C61 result = new C61();
            C143<C67> index = OpenTableIndex(transaction);
            C276 storage = transaction.f682;
            foreach (C67 entry in index.m250(false)) {
                C54 table = storage.m504<C54>(entry.f198, tableSerializer);
                result.m164(table);
            }
            return result;
        }
        private void CreateIndexRoot(C270.C272 transaction, C57 index) {
            C72 address = C72.m186<C138>(C133.m219(new C84(index), transaction, index.f171).m224().m169());
            if (index.f176.m187()) {
                index.f176 = address;
                return;
            }
            C281.m514(null, null);
        }
        internal void m182(C270.C272 transaction, string name, C54 table) {
            if (!name.Equals(table.f161)) {
                C281.m514(null, null);
            }
            C72 address;
            foreach (C57 index in table.f166) {
                index.f176 = C72.f207;
                CreateIndexRoot(transaction, index);
            }
            C143<C67> tableIndex = OpenTableIndex(transaction);
            address = transaction.f682.m505<C54>(table, tableSerializer, null, 0);
            if (tableIndex.m237(new C67(){f197 = name, f198 = address}) != E131.f329) {
                C281.m514(null, null);
            }
        }
        private C143<C67> OpenTableIndex(C270.C272 transaction) {
            return C133.m222<C67>(C133.m221(transaction).m224(), root, C67.__CMP__);
        }
        public bool m184(C270.C272 transaction, string name) {
            C67 entry;
            if (OpenTableIndex(transaction).m238(new C67(){f197 = name, f198 = C72.f207}, out entry)) {
                C276 storage = transaction.f682;
                foreach (C57 index in storage.m504<C54>(entry.f198, tableSerializer).f166) {
                    storage.m177(index.f176);
                }
                storage.m177(entry.f198);
                return true;
            }
            return false;
        }
        internal void m185(C270.C272 transaction) {
            C48 set = new C48();
            foreach (C54 table in m180(transaction).Values) {
                set.m71(table);
            }
            set.m140();
            tables = set;
        }
    }
    internal sealed class C72 : System.IEquatable<C72> {
        public const int Size = 12;
        public readonly long f209;
        public readonly int f210;
        public C72(long start, int length) {
            f209 = start;
            f210 = length;
        }
        public static C72 m186<T>(C144<T> indexRoot) where T : class {
            return indexRoot.m81();
        }
        public bool m187() {
            return f209 == f207.f209 && f210 == f207.f210;
        }
        public long p2 {
            get {
                return checked(f209 + f210 - 1L);
            }
        }
        public long p3 {
            get {
                return f209 + f210;
            }
        }
        internal static C72 m55(long start, int length) {
            return new C72(start, length);
        }
        public bool Equals(C72 other) {
            if (f209 == other.f209) {
                if (f210 == other.f210) {
                    return true;
                }
                return C281.m514<bool>(string.Concat(new object[]{f209, ":", f210, " != ", other.f210}), null);
            }
            return false;
        }
        public override bool Equals(object obj) {
            return Equals((C72)obj);
        }
        public override int GetHashCode() {
            return f209.GetHashCode();
        }
        public static readonly C72 f207 = m55(0L, 0);
        public static readonly C72 f208 = m55(1L, 1);
        public static readonly System.Comparison<C72> f211 = (newer, older) => newer.f209.CompareTo(older.f209);
    }
    internal abstract class ArraySerializers {
        public static ArraySerializers.ArraySerializer<T> For<T>(C93 elementSerializer) {
            return new ArraySerializers.ArraySerializer<T>(elementSerializer);
        }
        public sealed class ArraySerializer<T> : ArraySerializerBase {
            private C93 elementSerializer;
            private readonly int elementSize;
            public ArraySerializer(C93 elementSerializer) {
                if (elementSerializer == null) {
                    C281.m514(null, null);
                }
                this.elementSerializer = elementSerializer;
                E105 type = C106.m213(typeof(T));
                if (C106.IsBlockCopyable(type)) {
                    elementSize = C106.m211(type);
                    return;
                }
                elementSize = -1;
            }
            public override void m161(C173 writer, object value) {
                T[] items = (T[])value;
                if (items == null) {
                    writer.m80(-1);
                    return;
                }
                int count = items.Length;
                writer.m80(count);
                if (elementSize > 0) {
                    int byteCount = count * elementSize;
                    writer.Seek(byteCount);
                    System.Buffer.BlockCopy(items, 0, writer.GetBuffer(), writer.Position, byteCount);
                    writer.Position += byteCount;
                    return;
                }
                for (int i = 0; i < count; i++) {
                    elementSerializer.m161(writer, items[i]);
                }
            }
            public override object m162(C172 reader) {
                int count = reader.m317();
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
                        items[i] = (T)elementSerializer.m162(reader);
                    }
                }
                return items;
            }
        }
    }
    internal sealed class MapSerializer<D> : MapSerializerBase<D> where D : class {
        private static readonly C185<D> Accessor = C185<D>.f438;
        private static readonly bool IsDictionary = typeof(D) == typeof(System.Collections.Generic.Dictionary<string, object>);
        private static readonly bool IsLocal = typeof(D) == typeof(lanlaNix.LocalServer.Local);
        private readonly byte[] header;
        private readonly MapSerializer<D>.Field[] fixedFields;
        public MapSerializer() {
            if (C185<D>.IsDictionary) {
                header = null;
                fixedFields = null;
                return;
            }
            C174 buffer = new C174(8192);
            fixedFields = BuildFields(buffer);
            header = new byte[buffer.Length];
            System.Buffer.BlockCopy(buffer.GetBuffer(), 0, header, 0, header.Length);
        }
        private static MapSerializer<D>.Field[] BuildFields(C173 writer) {
            System.Collections.Generic.ICollection<string> names = Accessor.GetNames(null);
            MapSerializer<D>.Field[] fields = new MapSerializer<D>.Field[names.Count];
            int index = 0;
            writer.m80(names.Count);
            foreach (string name in names) {
                System.Type memberType = Accessor.GetMemberType(null, name);
                E105 type = C106.m213(memberType);
                if (type == E105.f310) {
                    fields = null;
                    C280.f737.m509(new object[]{memberType.ToString()});
                }
                writer.m329(name);
                writer.m327(type);
                MemberValue getter = Accessor.GetAccessor(null, name);
                if (getter == null) {
                    C281.m514(null, null);
                }
                fields[index++] = new MapSerializer<D>.Field(name, C106.GetSerializer(type), type == E105.f265, getter, lanlaNix.LocalServer.FNone.Value);
            }
            return fields;
        }
        private static MapSerializer<D>.Field[] WriteDictionaryFields(C173 writer, System.Collections.Generic.IDictionary<string, object> values) {
            MapSerializer<D>.Field[] fields = new MapSerializer<D>.Field[values.Count];
            int index = 0;
            writer.m80(values.Count);
            foreach (System.Collections.Generic.KeyValuePair<string, object> pair in values) {
                E105 type = C106.m213(pair.Value == null ? typeof(C6) : pair.Value.GetType());
                if (type == E105.f310) {
                    return C280.f737.m509<MapSerializer<D>.Field[]>(new object[]{pair.Key + "|" + pair.Value + ", use new Dictionary<string,object>( obj )"});
                }
                writer.m329(pair.Key);
                writer.m327(type);
                fields[index++] = new MapSerializer<D>.Field(pair.Key, C106.GetSerializer(type), type == E105.f265, null, pair.Value);
            }
            return fields;
        }
        private static MapSerializer<D>.Field[] ReadFields(C172 reader) {
            int count = reader.m317();
            MapSerializer<D>.Field[] fields = new MapSerializer<D>.Field[count];
            for (int i = 0; i < count; i++) {
                fields[i] = new MapSerializer<D>.Field(reader.m330(), C106.GetSerializer(reader.m328()), false, null, null);
            }
            return fields;
        }
        public override void m161(C173 writer, object value) {
            m161(writer, value, null);
        }
        public override void m161(C173 writer, object value, C94 tracker) {
            if (!writer.WriteBit(value == null)) {
                MapSerializer<D>.Field[] fields = null;
                if (header != null) {
                    writer.m80(header);
                    fields = fixedFields;
                } else {
                    fields = WriteDictionaryFields(writer, (System.Collections.Generic.IDictionary<string, object>)value);
                }
                object source = value;
                for (int i = 0; i < fields.Length; i++) {
                    MapSerializer<D>.Field field = fields[i];
                    object fieldValue = field.Getter == null ? field.Value : field.Getter.GetValue(source);
                    if (field.IsLong && tracker != null && field.Name.Equals(tracker.FieldName)) {
                        tracker.f250 = writer.Position;
                        tracker = null;
                    }
                    field.Serializer.m161(writer, fieldValue);
                }
            }
        }
        public override object m162(C172 reader) {
            if (reader.ReadBit()) {
                return null;
            }
            object result = CreateInstance();
            foreach (MapSerializer<D>.Field field in ReadFields(reader)) {
                object fieldValue = field.Serializer.m162(reader);
                Accessor.SetValue(result, field.Name, fieldValue);
            }
            return (D)result;
        }
        private static object CreateInstance() {
            if (IsDictionary) {
                return new System.Collections.Generic.Dictionary<string, object>(32);
            }
            if (IsLocal) {
                return new lanlaNix.LocalServer.Local();
            }
            return System.Activator.CreateInstance<D>();
        }
        private sealed class Field {
            public readonly C93 Serializer;
            public readonly string Name;
            public readonly bool IsLong;
            public readonly MemberValue Getter;
            public readonly object Value;
            public Field(string name, C93 serializer, bool isLong, MemberValue getter, object value) {
                Name = name;
                Serializer = serializer;
                IsLong = isLong;
                Getter = getter;
                Value = value;
            }
        }
    }
    internal sealed class C78 : C93 {
        private C56[] columns;
        private int totalSize;
        private C93 serializer;
        private System.Collections.IComparer comparer;
        private System.Collections.IComparer matchComparer;
        public C78(C56[] columns) {
            for (int i = 0; i < columns.Length; i++) {
                C56 column = columns[i];
                if (!C106.m208(column.f169)) {
                    C280.f732.m509(new object[]{column.f168.ToString(), column.f169});
                }
            }
            this.columns = columns;
            totalSize = 0;
            foreach (C56 column in this.columns) {
                int size = column.f170;
                if (size > 0) {
                    totalSize += size;
                } else {
                    C281.m514(null, null);
                }
            }
            if (totalSize < 1) {
                C281.m514(null, null);
            }
            if (this.columns.Length < 1) {
                C281.m514(null, null);
            }
            if (this.columns.Length == 1) {
                serializer = C106.GetSerializer(this.columns[0].f169);
                comparer = C78.ValueComparer.Instance;
                matchComparer = comparer;
                return;
            }
            {
                C93[] parts = new C93[this.columns.Length];
                for (int i = 0; i < parts.Length; i++) {
                    parts[i] = C106.GetSerializer(this.columns[i].f169);
                }
                serializer = new C78.CompositeSerializer(parts);
                comparer = new C78.ArrayComparer(this.columns.Length);
                matchComparer = new C78.C81(this.columns.Length);
            }
        }
        public override void m161(C173 writer, object value) {
            serializer.m161(writer, value);
        }
        public override object m162(C172 reader) {
            return serializer.m162(reader);
        }
        public bool m192(object key) {
            if (columns.Length == 1) {
                return C106.IsInstanceOf(columns[0].f169, key);
            }
            object[] values = (object[])key;
            for (int i = 0; i < columns.Length; i++) {
                if (!C106.IsInstanceOf(columns[i].f169, values[i])) {
                    return false;
                }
            }
            return true;
        }
        public int GetSize() {
            return totalSize;
        }
        public int Compare(object x, object y) {
            return comparer.Compare(x, y);
        }
        public int CompareMatch(object x, object y) {
            return matchComparer.Compare(x, y);
        }
        private sealed class ValueComparer : System.Collections.IComparer {
            public int Compare(object x, object y) {
                return C220.m408(x, y);
            }
            public static readonly C78.ValueComparer Instance = new C78.ValueComparer();
        }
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
                    result = C78.ValueComparer.Instance.Compare(leftValue, rightValue);
                    if (result != 0) {
                        break;
                    }
                }
                return result;
            }
        }
        public sealed class C81 : System.Collections.IComparer {
            private readonly int length;
            public static bool m195(object[] values) {
                for (int i = 0; i < values.Length; i++) {
                    if (values[i] != f232) {
                        return false;
                    }
                }
                return true;
            }
            public static int CompareWithWildcard(object left, object right) {
                if (right == f232) {
                    return 0;
                }
                if (left == f232) {
                    return 0;
                }
                return C78.ValueComparer.Instance.Compare(left, right);
            }
            public C81(int length) {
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
            public static readonly object f232 = new C78.C81.Sentinel("Equals");
            private class Sentinel {
                private readonly string name;
                public Sentinel(string name) {
                    this.name = name;
                }
            }
        }
        private sealed class CompositeSerializer : C93 {
            private readonly C93[] parts;
            public CompositeSerializer(C93[] parts) {
                this.parts = parts;
            }
            public override void m161(C173 writer, object value) {
                object[] values = (object[])value;
                for (int i = 0; i < parts.Length; i++) {
                    parts[i].m161(writer, values[i]);
                }
            }
            public override object m162(C172 reader) {
                object[] values = new object[parts.Length];
                for (int i = 0; i < parts.Length; i++) {
                    values[i] = parts[i].m162(reader);
                }
                return values;
            }
        }
    }
    internal sealed class C84 : KeySerializerBase, System.Collections.Generic.IComparer<C138> {
        internal readonly C78 f236;
        private readonly int size;
        private readonly bool unique;
        public C84(C57 index) {
            f236 = new C78(index.f174);
            if (f236.GetSize() <= 0) {
                C281.m514(null, null);
            }
            size = C72.Size + f236.GetSize();
            unique = index.f173;
        }
        public override void m161(C173 writer, object value) {
            C138 entry = (C138)value;
            writer.m321(entry.m81());
            f236.m161(writer, entry.m229());
        }
        public override object m162(C172 reader) {
            C72 address = reader.m322();
            object key = f236.m162(reader);
            return new C138(address, key);
        }
        public override int m175() {
            return size;
        }
        private static long ToSortKey(long id) {
            return id;
        }
        public int Compare(C138 x, C138 y) {
            int result = f236.Compare(x.m229(), y.m229());
            if (result == 0 && !unique) {
                result = ToSortKey(x.m228()).CompareTo(ToSortKey(y.m228()));
            }
            return result;
        }
        public int m198(C138 x, C138 y) {
            int result = f236.CompareMatch(x.m229(), y.m229());
            if (result == 0) {
                result = x.m228().CompareTo(y.m228());
            }
            return result;
        }
    }
    internal sealed class AddressSerializer : AddressSerializerBase {
        public const int Size = 12;
        public override int m175() {
            return Size;
        }
        public override void m161(C173 writer, object value) {
            writer.m321((C72)value);
        }
        public override object m162(C172 reader) {
            return reader.m322();
        }
    }
    internal sealed class C86 : C93 {
        internal const int Size = 40;
        public override void m161(C173 writer, object value) {
            lanlaNix.LocalServer.Replication.Socket socket = (lanlaNix.LocalServer.Replication.Socket)value;
            writer.WriteGuid(socket.ID);
            writer.m80(socket.SourceAddress);
            writer.m80(socket.DestAddress);
            writer.m80(socket.Actions);
            if (socket.Tag == null) {
                writer.m80(-1);
                return;
            }
            writer.m80(socket.Tag.Length);
            writer.m80(socket.Tag, 0, socket.Tag.Length);
        }
        public override object m162(C172 reader) {
            lanlaNix.LocalServer.Replication.Socket socket = lanlaNix.LocalServer.Replication.Socket.m55(reader.ReadGuid(), reader.m319(), reader.m319(), null);
            socket.Actions = reader.m317();
            int tagLength = reader.m317();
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
    internal abstract class Regions {
        private Regions() {
        }
        public sealed class FixedRegion {
            private readonly int start;
            private readonly int length;
            private readonly C172 stream;
            public FixedRegion(C172 stream, int length) {
                if (length < 1) {
                    C281.m514(null, null);
                }
                this.stream = stream;
                start = stream.Position;
                this.length = length;
            }
            public void SkipToEnd() {
                int remaining = GetRemaining();
                if (remaining != 0) {
                    stream.Position += remaining;
                }
            }
            public int GetRemaining() {
                if (length > 0) {
                    int used = stream.Position - start;
                    int remaining = length - used;
                    if (remaining > 0) {
                        return remaining;
                    }
                    if (remaining < 0) {
                        throw new lanlaNix.E.OverLimitedException(C280.f736.m510(new object[]{length, used}));
                    }
                    return remaining;
                }
                return 0;
            }
        }
    }
    internal sealed class NullableSerializers {
        public static int GetNullableSize(int size) {
            if (size <= 0) {
                C281.m514(null, null);
            }
            return size + 2;
        }
        public static NullableSerializers.NullableSerializer Create(C93 inner, object defaultValue) {
            return new NullableSerializers.NullableSerializer(inner, defaultValue);
        }
        public sealed class NullableSerializer : C93 {
            private readonly C93 inner;
            private readonly object defaultValue;
            public NullableSerializer(C93 inner, object defaultValue) {
                this.inner = inner;
                this.defaultValue = defaultValue;
            }
            public override void m161(C173 writer, object value) {
                if (writer.WriteBit(value == null)) {
                    inner.m161(writer, defaultValue);
                    return;
                }
                inner.m161(writer, value);
            }
            public override object m162(C172 reader) {
                if (reader.ReadBit()) {
                    inner.m162(reader);
                    return null;
                }
                return inner.m162(reader);
            }
        }
    }
    internal sealed class ReadableRecordSerializer<T> : C102<T> where T : class {
        private readonly bool writeText;
        private readonly TrackingSerializer inner;
        public ReadableRecordSerializer(TrackingSerializer inner) {
            this.inner = inner;
            writeText = lanlaNix.LocalServer.BoxReadableAttribute.Haved<T>();
        }
        public override void m161(C173 writer, object value, C94 tracker) {
            writer.m340();
            inner.m161(writer, value, tracker);
            writer.m341();
            if (writeText) {
                string text = lanlaNix.LocalServer.Helper.DictionaryHelper.ObjectFormat<T>((T)value, true);
                writer.m80(text.ToCharArray());
            }
        }
        public override void m161(C173 writer, object value) {
            m161(writer, value, null);
        }
        public override object m162(C172 reader) {
            reader.m342();
            return inner.m162(reader);
        }
    }
    internal sealed class ObjectArraySerializer : C93 {
        private C93 GetSerializer(E105 type) {
            return C106.GetSerializer(type);
        }
        public override void m161(C173 writer, object value) {
            object[] items = (object[])value;
            int count = items.Length;
            writer.m80(count);
            for (int i = 0; i < count; i++) {
                object item = items[i];
                E105 type = C106.GetFieldTypeOf(item);
                writer.m327(type);
                GetSerializer(type).m161(writer, item);
            }
        }
        public override object m162(C172 reader) {
            int count = reader.m317();
            object[] items = new object[count];
            for (int i = 0; i < count; i++) {
                E105 type = reader.m328();
                items[i] = GetSerializer(type).m162(reader);
            }
            return items;
        }
    }
    internal abstract class C93 {
        public abstract void m161(C173 writer, object value);
        public abstract object m162(C172 reader);
    }
    internal sealed class C94 {
        public string FieldName;
        public int f250;
        public byte[] f251;
        public C94(string fieldName) {
            FieldName = fieldName;
            f250 = -1;
        }
    }
    internal abstract class TrackingSerializer : C93 {
        public abstract void m161(C173 writer, object value, C94 tracker);
    }
    internal abstract class C96 : TrackingSerializer {
    }
    internal abstract class MapSerializerBase<D> : TrackingSerializer where D : class {
    }
    internal abstract class FixedSizeSerializer : C93 {
        public abstract int m175();
    }
    internal abstract class KeySerializerBase : FixedSizeSerializer {
    }
    internal abstract class AddressSerializerBase : FixedSizeSerializer {
    }
    internal abstract class C101 : FixedSizeSerializer {
    }
    internal abstract class C102<T> : TrackingSerializer where T : class {
    }
    internal abstract class ArraySerializerBase : C93 {
    }
    internal sealed class C106 {
        public static readonly int f311;
        private const int InitialCapacity = 512;
        private const int NullableOffset = 20;
        private const int ArrayOffset = 40;
        private static readonly System.Collections.Generic.Dictionary<System.Type, FieldTypeInfo> typeMap;
        private static readonly C93[] serializers;
        static C106() {
            f311 = C110.m201(32);
            C6.CheckRuntime();
            typeMap = new System.Collections.Generic.Dictionary<System.Type, FieldTypeInfo>(InitialCapacity);
            serializers = new C93[214];
            for (E105 type = E105.f257; type <= E105.f271; type++) {
                RegisterBuiltIn(type);
            }
            typeMap.Add(typeof(string), FieldTypeInfo.Create(E105.f302));
            serializers[(int)E105.f302] = new C110();
            typeMap.Add(typeof(string[]), FieldTypeInfo.Create(E105.f303));
            serializers[(int)E105.f303] = ArraySerializers.For<string>(new C110());
            typeMap.Add(typeof(lanlaNix.LocalServer.UString), FieldTypeInfo.Create(E105.f304));
            serializers[(int)E105.f304] = new UStringSerializer();
            typeMap.Add(typeof(System.IO.MemoryStream), FieldTypeInfo.Create(E105.f305));
            serializers[(int)E105.f305] = new MemoryStreamSerializer();
            typeMap.Add(typeof(System.Collections.Generic.Dictionary<string, object>), FieldTypeInfo.Create(E105.f306));
            serializers[(int)E105.f306] = new MapSerializer<System.Collections.Generic.Dictionary<string, object>>();
            typeMap.Add(typeof(lanlaNix.LocalServer.FNone), FieldTypeInfo.Create(E105.f307));
            serializers[(int)E105.f307] = new NoneSerializer();
            typeMap.Add(typeof(object[]), FieldTypeInfo.Create(E105.f308));
            serializers[(int)E105.f308] = new ObjectArraySerializer();
            typeMap.Add(typeof(C6), FieldTypeInfo.Create(E105.f309));
            serializers[(int)E105.f309] = new NullFlagSerializer();
        }
        public static bool IsFixedType(E105 type) {
            if (type >= E105.f257 && type <= E105.f271) {
                return true;
            }
            return false;
        }
        public static bool IsNullableType(E105 type) {
            if ((int)type >= (int)E105.f257 + NullableOffset && (int)type <= (int)E105.f271 + NullableOffset) {
                return true;
            }
            return false;
        }
        public static E105 GetUnderlyingType(E105 type) {
            if (IsNullableType(type)) {
                return (E105)((int)type - NullableOffset);
            }
            return E105.f256;
        }
        public static bool IsBlockCopyable(E105 type) {
            return type >= E105.f257 && !(type > E105.f268);
        }
        public static bool IsArrayType(E105 type) {
            if ((int)type >= (int)E105.f257 + ArrayOffset && (int)type <= (int)E105.f271 + ArrayOffset) {
                return true;
            }
            return type == E105.f303;
        }
        public static bool m208(E105 type) {
            if ((int)type >= (int)E105.f257 && (int)type <= (int)E105.f271 + NullableOffset) {
                return true;
            }
            return type == E105.f302;
        }
        public static bool IsIndexableType(E105 type) {
            if (m208(type)) {
                return true;
            }
            return type == E105.f304;
        }
        public static C93 GetSerializer(E105 type) {
            C93 serializer = serializers[(int)type];
            if (serializer != null) {
                return serializer;
            }
            return C280.f737.m509<C93>(new object[]{""});
        }
        private static System.Type Register<T>(E105 type, C93 serializer) where T : struct {
            typeMap.Add(typeof(T), FieldTypeInfo.Create(type));
            serializers[(int)type] = serializer;
            E105 nullableType = (E105)((int)type + NullableOffset);
            typeMap.Add(typeof(System.Nullable<T>), FieldTypeInfo.Create(nullableType));
            serializers[(int)nullableType] = NullableSerializers.Create(serializer, GetDefaultValue(type));
            E105 arrayType = (E105)((int)type + ArrayOffset);
            typeMap.Add(typeof(T[]), FieldTypeInfo.Create(arrayType));
            serializers[(int)arrayType] = ArraySerializers.For<T>(serializer);
            return typeof(T);
        }
        private static System.Type RegisterBuiltIn(E105 type) {
            switch (type) {
            case E105.f256:
                return null;
            case E105.f257:
                return Register<bool>(type, new BooleanSerializer());
            case E105.f258:
                return Register<byte>(type, new ByteSerializer());
            case E105.f259:
                return Register<sbyte>(type, new SByteSerializer());
            case E105.f260:
                return Register<char>(type, new CharSerializer());
            case E105.f261:
                return Register<short>(type, new Int16Serializer());
            case E105.f262:
                return Register<ushort>(type, new UInt16Serializer());
            case E105.f263:
                return Register<int>(type, new Int32Serializer());
            case E105.f264:
                return Register<uint>(type, new UInt32Serializer());
            case E105.f265:
                return Register<long>(type, new Int64Serializer());
            case E105.f266:
                return Register<ulong>(type, new UInt64Serializer());
            case E105.f267:
                return Register<float>(type, new SingleSerializer());
            case E105.f268:
                return Register<double>(type, new DoubleSerializer());
            case E105.f269:
                return Register<decimal>(type, new DecimalSerializer());
            case E105.f270:
                return Register<System.DateTime>(type, new DateTimeSerializer());
            case E105.f271:
                return Register<System.Guid>(type, new GuidSerializer());
            default:
                return null;
            }
        }
        public static bool IsInstanceOf(E105 type, object value) {
            switch (type) {
            case E105.f257:
                return value is bool;
            case E105.f258:
                return value is byte;
            case E105.f259:
                return value is sbyte;
            case E105.f260:
                return value is char;
            case E105.f261:
                return value is short;
            case E105.f262:
                return value is ushort;
            case E105.f263:
                return value is int;
            case E105.f264:
                return value is uint;
            case E105.f265:
                return value is long;
            case E105.f266:
                return value is ulong;
            case E105.f267:
                return value is float;
            case E105.f268:
                return value is double;
            case E105.f269:
                return value is decimal;
            case E105.f270:
                return value is System.DateTime;
            case E105.f271:
                return value is System.Guid;
            case E105.f302:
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
        public static int m211(E105 type) {
            switch (type) {
            case E105.f257:
                return 1;
            case E105.f258:
                return 1;
            case E105.f259:
                return 1;
            case E105.f260:
                return 2;
            case E105.f261:
                return 2;
            case E105.f262:
                return 2;
            case E105.f263:
                return 4;
            case E105.f264:
                return 4;
            case E105.f265:
                return 8;
            case E105.f266:
                return 8;
            case E105.f267:
                return 4;
            case E105.f268:
                return 8;
            case E105.f269:
                return 16;
            case E105.f270:
                return 12;
            case E105.f271:
                return 16;
            case E105.f309:
                return 2;
            default:
                if (IsNullableType(type)) {
                    return NullableSerializers.GetNullableSize(m211(GetUnderlyingType(type)));
                }
                return -1;
            }
        }
        public static object GetDefaultValue(E105 type) {
            switch (type) {
            case E105.f257:
                return false;
            case E105.f258:
                return (byte)0;
            case E105.f259:
                return (sbyte)0;
            case E105.f260:
                return '\0';
            case E105.f261:
                return (short)0;
            case E105.f262:
                return (ushort)0;
            case E105.f263:
                return 0;
            case E105.f264:
                return 0u;
            case E105.f265:
                return 0L;
            case E105.f266:
                return 0ul;
            case E105.f267:
                return 0f;
            case E105.f268:
                return 0d;
            case E105.f269:
                return decimal.Zero;
            case E105.f270:
                return System.DateTime.MinValue;
            case E105.f271:
                return System.Guid.Empty;
            default:
                return C281.m514<object>(null, null);
            }
        }
        public static E105 m213(System.Type type) {
            FieldTypeInfo info;
            if (typeMap.TryGetValue(type, out info)) {
                return info.Type;
            }
            return E105.f310;
        }
        public static void WriteValue(C173 writer, object value) {
            E105 type = GetFieldTypeOf(value);
            writer.m327(type);
            GetSerializer(type).m161(writer, value);
        }
        public static object ReadValue(C172 reader) {
            return GetSerializer(reader.m328()).m162(reader);
        }
        internal static E105 GetFieldTypeOf(object value) {
            if (value == null) {
                return E105.f309;
            }
            return m213(value.GetType());
        }
    }
    internal sealed class C107 {
        public static readonly NullFlagSerializer f315 = new NullFlagSerializer();
        public static readonly C59 f316 = new C59();
        public static readonly C58 f317 = new C58();
        public static readonly C60 f318 = new C60();
        public static readonly C69 f319 = new C69();
        public static readonly AddressSerializer f320 = new AddressSerializer();
        public static readonly NoneSerializer f321 = new NoneSerializer();
        public static readonly C86 f322 = new C86();
    }
    internal sealed class SerializerCatalog {
    }
    internal sealed class GuidSerializer : C93 {
        public const int Size = 16;
        public override void m161(C173 writer, object value) {
            writer.WriteGuid((System.Guid)value);
        }
        public override object m162(C172 reader) {
            return reader.ReadGuid();
        }
    }
    internal sealed class C110 : C93 {
        public override void m161(C173 writer, object value) {
            writer.m329((string)value);
        }
        public override object m162(C172 reader) {
            return reader.m330();
        }
        public static int m201(System.Nullable<int> length) {
            if (length.HasValue) {
                return 4 + length.Value * 2;
            }
            return 4;
        }
    }
    internal sealed class UStringSerializer : C93 {
        public override void m161(C173 writer, object value) {
            lanlaNix.LocalServer.UString text = (lanlaNix.LocalServer.UString)value;
            int length = -1;
            byte[] bytes = null;
            if (text != (lanlaNix.LocalServer.UString)null) {
                bytes = System.Text.Encoding.UTF8.GetBytes(text.ToString());
                length = bytes.Length;
            }
            writer.m80(length);
            if (length > 0) {
                writer.m80(bytes);
            }
        }
        public override object m162(C172 reader) {
            int length = reader.m317();
            if (length == -1) {
                return null;
            }
            if (length == 0) {
                return empty;
            }
            byte[] bytes = reader.ReadBytes(length);
            return new lanlaNix.LocalServer.UString(System.Text.Encoding.UTF8.GetString(bytes, 0, bytes.Length));
        }
        private readonly lanlaNix.LocalServer.UString empty = new lanlaNix.LocalServer.UString("");
    }
    internal sealed class Int32Serializer : C93 {
        public override void m161(C173 writer, object value) {
            writer.m80((int)value);
        }
        public override object m162(C172 reader) {
            return reader.m317();
        }
    }
    internal sealed class Int64Serializer : C93 {
        public override void m161(C173 writer, object value) {
            writer.m80((long)value);
        }
        public override object m162(C172 reader) {
            return reader.m319();
        }
    }
    internal sealed class UInt64Serializer : C93 {
        public override void m161(C173 writer, object value) {
            writer.m80((ulong)value);
        }
        public override object m162(C172 reader) {
            return reader.ReadUInt64();
        }
    }
}
