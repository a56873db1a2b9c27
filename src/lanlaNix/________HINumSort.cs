namespace lanlaNix.ByteCodes
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using lanlaNix.E;
    using lanlaNix.LocalServer;
    using lanlaNix.LocalServer.Helper;

    internal sealed class C44
    {
        public static D41 m131(I42 target, string name, long size, D1 onReport = null)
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
                D41 handler = new D41(state.Report);
                target.m130(handler);
                return handler;
            }
            return null;
        }

        public C44()
        {
        }

        private sealed class ReportState
        {
            public string Name;

            public long Size;

            public D1 Callback;

            public ReportState()
            {
            }

            internal void Report(I42 source, C43 info, string message)
            {
                C280.f728.m511(new object[]
				{
					this.Name,
					this.Size,
					info.f139,
					info.f140,
					message
				});
                if (this.Callback != null)
                {
                    this.Callback.Invoke();
                }
            }
        }
    }

    internal sealed class C46
    {

        public static C174 m134(int size)
        {
            if (size < 1)
            {
                size = 1;
            }
            C174 buffer = new C174(size);
            if (reportEnabled)
            {
                C44.m131(buffer, "DatabaseConfig.SwapMemoryBuffer", size, delegate
                {
                    reportEnabled = false;
                });
            }
            return buffer;
        }

        public C46()
        {
        }

        private static C46 instance = new C46();

        private static bool reportEnabled = BoxSystem.Performance.Enable;
    }

    internal class C47
    {
        public static C174 m134(int size)
        {
            if (size < 1)
            {
                size = 1;
            }
            C174 buffer = new C174(size);
            C44.m131(buffer, "DatabaseConfig.SwapFileBuffer", size, (D1)null);
            return buffer;
        }

        public C47()
        {
        }
    }

    internal sealed class C48
    {
        public sealed class C49
        {
            public readonly C203 f151;

            public long f152;

            public C49(C203 value)
            {
                this.f151 = value;
                this.f152 = 1L;
            }
        }

        public sealed class C50
        {
            internal volatile Dictionary<string, C49> f153;

            public C50()
            {
                this.f153 = new Dictionary<string, C49>();
            }

            public C203 m37(string key)
            {
                C49 entry;
                if (this.f153.TryGetValue(key, out entry))
                {
                    entry.f152 += 1L;
                    return entry.f151;
                }
                return null;
            }

            public void m108(string key, C203 value)
            {
                if (value == null)
                {
                    C281.m514(null, null);
                }
                C193.m362(value, delegate (C203 node)
                {
                    if (C196.m367(node.p22))
                    {
                        C212 pair = new C212(node);
                        if (pair.f534.p22 == E195.f462 && pair.f535.p22 == E195.f462)
                        {
                            string left = new C213(pair.f534).f537;
                            string right = new C213(pair.f535).f537;
                            if (left.Equals(right))
                            {
                                C281.m514(left + " N," + key, null);
                            }
                        }
                        if (pair.f534.p22 == E195.f463 && pair.f535.p22 == E195.f463)
                        {
                            int leftNumber = new C214(pair.f534).f539;
                            int rightNumber = new C214(pair.f535).f539;
                            if (leftNumber.Equals(rightNumber))
                            {
                                C281.m514(leftNumber + " I," + key, null);
                            }
                        }
                    }
                    return true;
                });
                Dictionary<string, C49> dictionary = new Dictionary<string, C49>(this.f153.Count * 2);
                foreach (KeyValuePair<string, C49> keyValuePair in this.f153)
                {
                    dictionary[keyValuePair.Key] = keyValuePair.Value;
                }
                dictionary[key] = new C49(value);
                this.f153 = dictionary;
            }

        }

        private const int InitialCapacity = 512;

        private readonly Dictionary<string, D4<C270.C272, C198>> builders;

        private readonly Dictionary<string, C54> tables;

        private readonly Dictionary<string, C54> lowerCaseTables;

        internal readonly C50 f150;

        public static D4<C270.C272, C198> m135(C57 index)
        {
            C84 indexHelper = new C84(index);
            C53 keyMapper = new C53(index);
            return (C270.C272 box) => new C198(box, index, indexHelper, keyMapper);
        }

        public C48()
        {
            this.builders = new Dictionary<string, D4<C270.C272, C198>>(2048);
            this.tables = new Dictionary<string, C54>(512);
            this.lowerCaseTables = new Dictionary<string, C54>(512);
            this.f150 = new C50();
        }

        public C50 m136()
        {
            return this.f150;
        }

        internal void m71(C54 table)
        {
            table.m151();
            string name = table.f161;
            this.tables.Add(name, table);
            this.lowerCaseTables.Add(C170.m7(name.ToLower()), table);
        }

        internal bool m137(string name, out C54 table)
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

        public Dictionary<string, C54>.ValueCollection p5
        {
            get
            {
                return this.tables.Values;
            }
        }

        internal int p6
        {
            get
            {
                return this.tables.Count;
            }
        }

        internal void m140()
        {
            foreach (C54 table in this.p5)
            {
                foreach (C57 index in table.f166)
                {
                    builders.Add(index.f171, m135(index));
                }
            }
        }

        public D4<C270.C272, C198> m141(string name)
        {
            D4<C270.C272, C198> result;
            if (this.builders.TryGetValue(name, out result))
            {
                return result;
            }
            return null;
        }
    }

    internal sealed class C53
    {
        private C57 index;

        private string singleField;

        private string[] fieldNames;

        public C53(C57 index)
        {
            if (index.f174.Length < 1)
            {
                C281.m514(null, null);
            }
            this.index = index;
            if (this.index.f174.Length == 1)
            {
                this.singleField = this.index.f174[0].f168;
                return;
            }
            this.fieldNames = new string[this.index.f174.Length];
            for (int i = 0; i < this.fieldNames.Length; i++)
            {
                this.fieldNames[i] = this.index.f174[i].f168;
            }
        }

        public object m144<V>(V value)where V:class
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
            return this.m145<V>(value);
        }

        private object m145<V>(V value)where V:class
        {
            if (this.fieldNames != null)
            {
                return this.m146<V>(C185<V>.f438, value, this.fieldNames);
            }
            return C185<V>.f438.GetValue(value, this.singleField);
        }

        private object m146<T>(C185<T> accessor, T value, params string[] names)where T:class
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

        public V m147<V>(object key)where V:class, new()
        {
            bool ok = true;
            V result = new V();
            C185<V> accessor = C185<V>.f438;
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

    internal sealed class C54:IEquatable<C54>
    {
        internal string f161;

        internal string f162;

        internal string[] f163;

        private C57 primaryKey;

        private C57[] indexArray;

        internal List<C57> f166 = new List<C57>();

        public static C54 m55<T>(string tableName, params string[] fieldNames) where T : class
        {
            if (tableName != null && tableName.Length > 0 && C61.m165(tableName))
            {
                C61.m166(tableName.Substring(1));
            }
            else
            {
                C61.m166(tableName);
            }
            if (tableName.Length > GlobalDatabaseConfig.C.MaxTableNameLength)
            {
                C280.f734.m509(new object[0]);
            }
            C56[] fields = C54.m155<T>(fieldNames).ToArray();
            return new C54
            {
                f161 = tableName
                ,
                f166 =
                {
                    C57.m55(tableName, true, fields, true)
                }
            };
        }

        public void m148<T>(bool unique, params string[] fieldNames)where T:class
        {
            if (C61.m165(this.f161))
            {
                C280.f720.m509(new object[]
				{
					this.f161
				});
            }
            foreach (var index in this.f166)
            {
                if (index.m158())
                {
                    string[] array = fieldNames;
                    for (int i = 0; i < array.Length; i++)
                    {
                        string fieldName = array[i];
                        if (index.f174[index.f174.Length - 1].f168.Equals(fieldName))
                        {
                            C280.f719.m509(new object[]
							{
								"Index2 " + fieldName
							});
                        }
                    }
                }
            }
            this.AddIndex<T>(unique, false, fieldNames);
        }

        public void m149<T>(params string[] fieldNames)where T:class
        {
            if (C61.m165(this.f161))
            {
                C280.f720.m509(new object[]
				{
					this.f161
				});
            }
            foreach (var index in this.f166)
            {
                if (index.m157() || index.m159())
                {
                    C56[] fields = index.f174;
                    for (int i = 0; i < fields.Length; i++)
                    {
                        var currentField = fields[i];
                        if (currentField.f168.Equals(fieldNames[fieldNames.Length - 1]))
                        {
                            C280.f719.m509(new object[]
							{
								"Index " + fieldNames[fieldNames.Length - 1]
							});
                        }
                    }
                }
                if (index.m158() && !index.f174[index.f174.Length - 1].f168.Equals(fieldNames[fieldNames.Length - 1]))
                {
                    C280.f719.m509(new object[]
					{
						"TwoIncFields(Last is incField) " + fieldNames[fieldNames.Length - 1] + "," + index.f174[index.f174.Length - 1].f168
					});
                }
            }
            if (!(C185<T>.f438.GetMemberType(null, fieldNames[fieldNames.Length - 1])).Equals(typeof(long)))
            {
                C280.f719.m509(new object[]
				{
					fieldNames[fieldNames.Length - 1] + " Not Int64(long) Type"
				});
            }
            this.AddIndex<T>(false, true, fieldNames);
        }

        private void AddIndex<T>(bool primary, bool isKey, params string[] fieldNames)where T:class
        {
            C56[] fields = C54.m155<T>(fieldNames).ToArray();
            C57 index = C57.m55(this.f161, primary, fields, isKey);
            if (this.m153(index.f171) != null)
            {
                C280.f731.m509(new object[]
				{
					index.f171.ToString()
				});
            }
            this.f166.Add(index);
        }

        internal C57 m151()
        {
            if (this.primaryKey == null)
            {
                this.f161 = C170.m7(this.f161);
                this.indexArray = this.f166.ToArray();
                foreach (var index in this.f166)
                {
                    if (index.m157())
                    {
                        if (this.primaryKey != null && this.primaryKey != index)
                        {
                            C281.m514(null, null);
                        }
                        this.primaryKey = index;
                    }
                    if (index.m158())
                    {
                        this.f162 = index.f174[index.f174.Length - 1].f168;
                    }
                }
                if (this.f162 != null)
                {
                    this.f162 = C170.m7(this.f162);
                }
                Dictionary<string, C6> dictionary = new Dictionary<string, C6>();
                C57[] array = this.indexArray;
                for (int i = 0; i < array.Length; i++)
                {
                    var item = array[i];
                    item.f171 = C170.m7(item.f171);
                    item.f172 = C170.m7(item.f172);
                    C56[] fields = item.f174;
                    for (int j = 0; j < fields.Length; j++)
                    {
                        var field = fields[j];
                        field.f168 = C170.m7(field.f168);
                        dictionary[field.f168] = C6.f3;
                    }
                }
                this.f163 = new string[dictionary.Count];
                dictionary.Keys.CopyTo(this.f163, 0);
            }
            return this.primaryKey;
        }

        internal C57[] m152()
        {
            return this.indexArray;
        }

        internal C57 m153(string name)
        {
            return C177.m153<C57>(this.f166, (C57 index) => index.f171.Equals(name));
        }

        public bool Equals(C54 other)
        {

            if (this.f161.Equals(other.f161) && this.f166.Count == other.f166.Count)
            {
                for (int i = 0; i < this.f166.Count; i++)
                {
                    if (!this.f166[i].Equals(other.f166[i]))
                    {
                        return false;
                    }
                }
                return true;
            }
            return false;
        }

        public static string m154(string fieldName)
        {
            int bracket = fieldName.IndexOf('(');
            if (bracket < 0)
            {
                return fieldName.Trim();
            }
            return fieldName.Substring(0, bracket).Trim();
        }

        private static List<C56> m155<T>(string[] fieldNames)where T:class
        {
            if (fieldNames == null || fieldNames.Length < 1)
            {
                throw new ArgumentNullException("fieldNames");
            }
            List<C56> list = new List<C56>();
            C185<T> accessor = C185<T>.f438;
            string[] array = fieldNames;
            for (int i = 0; i < array.Length; i++)
            {
                string fieldName = array[i];
                int length = -1;
                string name = C54.m154(fieldName);
                int bracket = fieldName.IndexOf('(');
                if (bracket > 0)
                {
                    length = Int32.Parse(fieldName.Substring(bracket + 1).Replace(')', ' ').Trim());
                }
                Type type = accessor.GetMemberType(null, name);
                if (type == null)
                {
                    return C280.f717.m509<List<C56>>(new object[]
					{
						name,
						accessor.GetNames(null).ToObjectString()
					});
                }
                E105 kind = C106.m213(type);
                if (C106.m208(kind))
                {
                    int fixedLength = C106.m211(kind);
                    if (fixedLength > 0)
                    {
                        length = fixedLength;
                    }
                    if (type == typeof(string) && length > 0)
                    {
                        length = C110.m201(new int?(length));
                    }
                }
                else
                {
                    return C280.f730.m509<List<C56>>(new object[]
					{
						name
					});
                }
                if (length < 1)
                {
                    length = C106.f311;
                }
                list.Add(C56.m55(name, kind, length));
            }
            return list;
        }
    }

    internal sealed class C56:IEquatable<C56>
    {
        internal string f168;

        internal E105 f169;

        internal int f170;

        internal static C56 m55(string name, E105 type, int length)
        {
            C61.m166(name);
            return new C56
            {
                f168 = name,
                f169 = type,
                f170 = length
            };
        }

        private C56()
        {
        }

        public bool Equals(C56 other)
        {

            if (this.f169 == other.f169 && this.f170 == other.f170 && this.f168.Equals(other.f168))
            {
                return true;
            }
            return false;
        }
    }

    internal sealed class C57 : IEquatable<C57>
    {
        internal string f171;

        internal string f172;

        internal bool f173;

        internal C56[] f174;

        internal bool f175;

        internal C72 f176;


        internal bool m157()
        {
            return this.f175 && this.f173;
        }

        internal bool m158()
        {
            return this.f175 && !this.f173;
        }

        internal bool m159()
        {
            return !this.f175;
        }

        internal C57()
        {
        }

        internal static C57 m55(string tableName, bool primary, C56[] fields, bool isKey)
        {
            if (fields.Length < 1)
            {
                C280.f738.m509(new object[0]);
            }
            return new C57
            {
                f172 = tableName,
                f173 = primary,
                f174 = fields,
                f171 = C61.m167(tableName, fields),
                f175 = isKey,
                f176 = C72.f207
            };
        }

        public bool Equals(C57 tobj)
        {

            if (GetType() == tobj.GetType() && f171.Equals(tobj.f171) && f173 == tobj.f173 && f175 == tobj.f175 && f174.Length == tobj.f174.Length)
            {
                for (int i = 0; i < f174.Length; i++)
                {
                    if (!f174[i].Equals(tobj.f174[i]))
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
            return C281.m514<bool>(null, null);
        }

        public override int GetHashCode()
        {
            return C281.m514<int>(null, null);
        }


    }

    internal sealed class C58 : C96
    {
        private static C60 IndexSerializer()
        {
            return C107.f318;
        }

        public override void m161(C173 writer, object value, C94 context)
        {
            C54 table = (C54)value;
            writer.m329(table.f161);
            writer.m80(table.f166.Count);
            foreach (C57 index in table.f166)
            {
                IndexSerializer().m161(writer, index);
            }
        }

        public override void m161(C173 writer, object value)
        {
            this.m161(writer, value, null);
        }

        public override object m162(C172 reader)
        {
            C54 table = new C54();
            table.f161 = reader.m330();
            int count = reader.m317();
            for (int i = 0; i < count; i++)
            {
                C57 index = (C57)IndexSerializer().m162(reader);
                table.f166.Add(index);
            }
            return table;
        }
    }

    internal sealed class C59 : C93
    {

        public override void m161(C173 writer, object value)
        {
            C56 field = (C56)value;
            writer.m329(field.f168);
            writer.m327(field.f169);
            writer.m80(field.f170);
        }

        public override object m162(C172 reader)
        {
            return C56.m55(reader.m330(), reader.m328(), reader.m317());
        }
    }

    internal sealed class C60 : C93
    {
        private static C59 FieldSerializer()
        {
            return C107.f316;
        }

        public override void m161(C173 writer, object value)
        {
            C57 index = (C57)value;
            writer.m329(index.f172);
            writer.m80(index.f175);
            writer.m80(index.f173);
            writer.m321(index.f176);
            writer.m80(index.f174.Length);
            for (int i = 0; i < index.f174.Length; i++)
            {
                C60.FieldSerializer().m161(writer, index.f174[i]);
            }
        }

        public override object m162(C172 reader)
        {
            C57 index = new C57();
            index.f172 = reader.m330();
            index.f175 = reader.m307();
            index.f173 = reader.m307();
            index.f176 = reader.m322();
            index.f174 = new C56[reader.m317()];
            for (int i = 0; i < index.f174.Length; i++)
            {
                index.f174[i] = (C56)C60.FieldSerializer().m162(reader);
            }
            index.f171 = C61.m167(index.f172, index.f174);
            return index;
        }
    }

    internal class C61 : Dictionary<string, C54>
    {
        public const string f177 = "@";

        public const char f178 = '#';

        public C61()
        {
        }

        public C61(Dictionary<string, C54> tables)
        {
            foreach (var table in tables.Values)
            {
                this.m164(table);
            }
        }

        public void m164(C54 table)
        {
            foreach (var name in base.Keys)
            {
                if (name.ToLower() == table.f161.ToLower())
                {
                    C280.f731.m509(new object[]
					{
						table.f161
					});
                }
            }
            base.Add(table.f161, table);
        }

        internal static bool m165(string name)
        {
            return name[0] == '/';
        }

        internal static void m166(string name)
        {
            if (name == null || name.Trim() == "")
            {
                C280.f729.m509(new object[]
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
                    C280.f729.m509(new object[]
					{
						name.ToString()
					});
                }
            }
        }

        internal static string m167(string tableName, C56[] fields)
        {
            List<string> list = new List<string>();
            C56[] array = fields;
            for (int i = 0; i < array.Length; i++)
            {
                C56 field = array[i];
                list.Add(field.f168);
            }
            return C61.m167(tableName, list.ToArray());
        }

        internal static string m167(string tableName, string[] fieldNames)
        {
            StringBuilder stringBuilder = new StringBuilder();
            string[] array = fieldNames;
            for (int i = 0; i < array.Length; i++)
            {
                string value = array[i];
                if (stringBuilder.Length > 0)
                {
                    stringBuilder.Append(C61.f178);
                }
                stringBuilder.Append(value);
            }
            return tableName + C61.f177 + stringBuilder.ToString();
        }
    }

    internal sealed class C62 : IDisposable
    {
        public sealed class C63 : I258
        {
            private const int NameLength = 128;

            public static readonly char[] f187 = "<html><head><title>lanlaNix</title></head><body>".ToCharArray();

            public static readonly int f188 = 2 * (f187.Length + 1) + 8 + 2 * 128;

            public static readonly int f189 = C62.C63.f188 + 8 + 16 + 6 + 16 + 4 + 36;

            public C72 f191;

            public C72 f192;

            public C72 f193;

            public char[] f190;

            public sealed class C64 : I260
            {
                public I258 m168(C263 page)
                {
                    C174 buffer = page.m476();
                    buffer.Position = C62.C63.f189 - 8 - 36 - 4;
                    int version = buffer.m317();
                    if (lanlaNixVersion.Version != version)
                    {
                        throw new BoxDBVersionException("DBFileIs " + version + " AssemblyIs " + lanlaNixVersion.Version);
                    }
                    return new C63(null)
                    {
                        f191 = buffer.m322(),
                        f193 = buffer.m322(),
                        f192 = buffer.m322()
                    };
                }
            }

            public C63(string name)
            {
                this.f190 = new char[128];
                if (name == null)
                {
                    name = "";
                }
                char[] array = name.ToCharArray();
                int count = Math.Min(array.Length, this.f190.Length);
                Buffer.BlockCopy(array, 0, this.f190, 0, count * 2);
            }

            public I259 m174(C263 page, C174 output)
            {
                C174 buffer = output;
                buffer.Position = 0;
                buffer.m80((ushort)65279);
                buffer.m80(C62.C63.f187);
                buffer.m340();
                buffer.m80(this.f190);
                buffer.m341();
                buffer.m340();
                buffer.m80(new char[]
				{
					'Y',
					'C',
					'L'
				});
                buffer.m341();
                buffer.m340();
                buffer.m80(lanlaNixVersion.Version);
                buffer.m321(this.f191);
                buffer.m321(this.f193);
                buffer.m321(this.f192);
                buffer.m341();
                if (buffer.Length != C62.C63.f189)
                {
                    C281.m514(null, null);
                }
                return C276.m502(page, buffer);
            }
        }

        public sealed class C65 : I258
        {
            public const int f194 = 257;

            public long[] f195 = new long[f194];

            public sealed class C66 : I260
            {
                public I258 m168(C263 page)
                {
                    C62.C65 counters = new C62.C65();
                    C174 buffer = page.m476();
                    buffer.m342();
                    for (int i = 0; i < counters.f195.Length; i++)
                    {
                        counters.f195[i] = buffer.m319();
                    }
                    return counters;
                }
            }

            public I259 m174(C263 page, C174 output)
            {
                C174 buffer = output;
                buffer.Position = 0;
                buffer.m340();
                for (int i = 0; i < f195.Length; i++)
                {
                    buffer.m80(this.f195[i]);
                }
                buffer.m341();
                if (buffer.Length != C65.f196)
                {
                    C281.m514(null, null);
                }
                return C276.m502(page, buffer);
            }

            public readonly static int f196 = 2072;


        }

        private const int CounterSize = 8;

        private long[] counters;

        private C176<C36> dirtySlots;

        private List<C36> pendingSlots;

        private readonly C72 headerAddress;

        private readonly C72 countersAddress;

        private bool justCreated;

        public C62()
        {
            this.headerAddress = C72.m55(0L, C62.m172(C62.C63.f189));
            this.countersAddress = C72.m55(this.headerAddress.p3, C62.m172(C62.C65.f196));
            this.dirtySlots = new C176<C36>();
            this.pendingSlots = new List<C36>();
            this.justCreated = false;
        }

        internal C62.C63 m140(C270.C272 box, string name)
        {
            C62.C63 header = new C62.C63(name);
            C62.C65 counterPage = new C62.C65();
            for (int i = 0; i < counterPage.f195.Length; i++)
            {
                counterPage.f195[i] = 0L;
            }
            this.counters = counterPage.f195;
            if (!box.m176(this.headerAddress.f210, header).m81().Equals(this.headerAddress))
            {
                C281.m514(null, null);
            }
            if (!box.m176(this.countersAddress.f210, counterPage).m81().Equals(this.countersAddress))
            {
                C281.m514(null, null);
            }
            this.justCreated = true;
            return header;
        }

        internal C62.C63 m168(C270.C272 box)
        {
            C62.C63 header = (C62.C63)box.m37(this.headerAddress).m473(new C62.C63.C64());
            C62.C65 counterPage = (C62.C65)box.m37(this.countersAddress).m473(new C62.C65.C66());
            this.counters = counterPage.f195;
            return header;
        }

        internal void m72(C270.C272 box)
        {
            this.pendingSlots.Clear();
            lock (this.dirtySlots)
            {
                if (this.dirtySlots.p6 > 0)
                {
                    this.pendingSlots.AddRange(this.dirtySlots);
                    this.dirtySlots.m278();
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
                    C179 writer = new C179(box.m488());
                    writer.m348(8);
                    int previous = -1;
                    for (int i = 0; i < count; i++)
                    {
                        int slot = this.pendingSlots[i].f133;
                        writer.m348((slot - previous - 1) * 8);
                        writer.f424.m80(C170.m71(ref this.counters[slot], 0L));
                        previous = slot;
                    }
                    box.m108(this.countersAddress, new C261(writer.m349(this.countersAddress)));
                }
            }
        }

        public C72 m169(int size)
        {
            return C72.m55(this.Add(0, size) - size, size);
        }

        public long m170(byte slot, long delta)
        {
            return this.Add((int)(slot + 1), delta);
        }

        private long Add(int slot, long delta)
        {
            long result = C170.m71(ref this.counters[slot], delta);
            if (delta != 0L)
            {
                lock (this.dirtySlots)
                {
                    this.dirtySlots.m71(C36.m129(slot));
                }
            }
            return result;
        }

        internal long m170(C270.C272 box, byte slot, long delta)
        {
            int index = (int)(slot + 1);
            return ((C62.C65)box.m37(this.countersAddress).m473(new C62.C65.C66())).f195[index] + delta;
        }

        public static int m172(int size)
        {
            return (size + 32 - 1) / 32 * 32;
        }

        public static int m173(int size)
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

    internal sealed class C67
    {
        public string f197;

        public C72 f198;

        public static readonly Comparison<C67> __CMP__ = (C67 left, C67 right) => string.CompareOrdinal(left.f197, right.f197);
    }


    internal sealed class C69 : C101
    {
        private readonly int maxSize;

        public C69()
        {
            this.maxSize = C110.m201(new int?(GlobalDatabaseConfig.C.MaxTableNameLength)) + 12;
        }

        public override void m161(C173 writer, object value)
        {
            C67 entry = (C67)value;
            writer.m321(entry.f198);
            writer.m329(entry.f197);
        }

        public override object m162(C172 reader)
        {
            return new C67
            {
                f198 = reader.m322(),
                f197 = reader.m330()
            };
        }

        public override int m175()
        {
            return this.maxSize;
        }
    }

    internal sealed class C70
    {
        private Dictionary<C36, List<C72>> freeSpaces;

        private C72 root = C72.f207;


        public C72 m176(int size)
        {
            lock (this.freeSpaces)
            {
                List<C72> list;
                this.freeSpaces.TryGetValue(C36.m129(size), out list);
                if (list != null)
                {
                    int count = list.Count;
                    if (count > 0)
                    {
                        C72 result = list[count - 1];
                        list.RemoveAt(count - 1);
                        return result;
                    }
                }
            }
            return C72.f207;
        }

        public long m177(IEnumerable<C72> addresses)
        {
            long count = 0L;
            if (addresses == null)
            {
                return count;
            }
            IList<C72> list = addresses as IList<C72>;
            if (list != null && list.Count == 0)
            {
                return count;
            }
            lock (this.freeSpaces)
            {
                foreach (var address in addresses)
                {
                    count += 1L;
                    List<C72> sameSize;
                    if (!this.freeSpaces.TryGetValue(C36.m129(address.f210), out sameSize))
                    {
                        sameSize = new List<C72>();
                        this.freeSpaces.Add(C36.m129(address.f210), sameSize);
                    }
                    sameSize.Add(address);
                }
            }
            return count;
        }

        internal void m108(C270.C272 box, bool committed, Dictionary<C72, C263> pages)
        {
            if (pages != null && pages.Count > 0)
            {
                C143<C72> tree = C133.m222<C72>(C133.m220(box).m224(), this.root, C72.f211);
                foreach (var entry in pages)
                {
                    if (committed)
                    {
                        if (entry.Value.f647 == C266.f657)
                        {
                            C72 removed;
                            if (!tree.m238(entry.Key, out removed))
                            {
                                C281.m514("FP1", null);
                            }
                            entry.Value.f647 = C266.f656;
                        }
                        if (entry.Value is C264)
                        {
                            E131 result = tree.m237(entry.Key);
                            if (result != E131.f329)
                            {
                                C281.m514("FP2 " + result, null);
                            }
                        }
                    }
                    else
                    {
                        if (entry.Value.f647 == C266.f658 && tree.m237(entry.Key) != E131.f329)
                        {
                            C281.m514("FP3", null);
                        }
                    }
                }
            }
        }

        internal C72 m140(C270.C272 box)
        {
            C144<C72> rootPage = C133.m220(box).m224().m169();
            this.root = C72.m186<C72>(rootPage);
            return this.root;
        }

        public void m178()
        {
            this.freeSpaces = new Dictionary<C36, List<C72>>(67);
        }

        internal long m168(C270.C272 box, C72 root)
        {
            this.m178();
            this.root = root;
            C143<C72> tree = C133.m222<C72>(C133.m220(box).m225(), this.root, null);
            return this.m177(tree.m250(false));
        }
    }
}
