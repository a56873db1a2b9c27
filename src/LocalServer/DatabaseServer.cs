/*
 * Hosts an embedded database server that keeps one DatabaseInstance per address and builds each
 * one from a DatabaseConfig supplied by a subclass. Table, index and update-increment-index
 * definitions are registered on that config before the first GetInstance call for the address.
 * GetInstance then creates the engine, runs a schema update when needed and caches the instance.
 * DatabaseInstance gives access to boxes, sockets, schema dumps and status, and removes itself
 * from the server cache when disposed. Around this sit process-wide settings and helpers, commit
 * result values, a dictionary-backed record type (Local/LLocal) and a small address/length
 * reference.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using lanlaNix.LocalServer.IO;
using lanlaNix.LocalServer.Replication;
using lanlaNix.LocalServer;
using lanlaNix.ByteCodes;

namespace lanlaNix.LocalServer
{
    public sealed class BoxSystem
    {
        /// <summary>
        /// Process-wide value with no default; nothing here reads or writes it besides this
        /// initializer.
        /// </summary>
        public static string FileStreamInfo = null;
        /// <summary>
        /// Replaceable formatting hook; by default it forwards to string.Format, so callers can
        /// swap in their own formatter without touching call sites.
        /// </summary>
        public static MessageFormatHandler MessageFormat = (input, args) =>
        {
            return string.Format(input, args);
        };

        /// <summary>
        /// Timing output switch: assigning a non-null Print handler turns Enable on, and assigning
        /// null turns it off again, so the flag always tracks whether a handler exists.
        /// </summary>
        public sealed class Performance
        {
            public delegate void PrintHandler(string msg);

            private static PrintHandler m_P;
            private static bool m_Enable = false;

            internal static bool Enable
            {
                get { return m_Enable; }
            }

            public static PrintHandler Print
            {
                get { return m_P; }
                set { m_P = value; m_Enable = m_P != null; }
            }
        }

        public sealed class DBDebug
        {
            /// <summary>
            /// Single static start time shared by every caller, so overlapping StartWatch calls
            /// from different threads overwrite each other's starting point.
            /// </summary>
            static DateTime watch;

            public static DateTime StartWatch()
            {
                watch = DateTime.Now;
                return watch;
            }
            /// <summary>
            /// Returns the time since the most recent StartWatch; before any start the field holds
            /// default(DateTime), so the span counts from year 1.
            /// </summary>
            public static TimeSpan StopWatch()
            {
                return DateTime.Now - watch;
            }

            /// <summary>
            /// Delete AutoBox instance DB Files
            /// </summary>
            public static void DeleteDBFiles(long[] address, string root = null)
            {
                foreach (var addr in address)
                {
                    DeleteDBFiles(addr, root);
                }
            }
            /// <summary>
            /// Maps the address through the default naming rule, e.g. address 7 gives "db7.box",
            /// and deletes that database's files.
            /// </summary>
            public static void DeleteDBFiles(long address, string root = null)
            {
                DeleteDBFiles(DatabaseConfig.GetNameByAddrDefault(address), root);
            }
            /// <summary>
            /// Root is joined by plain string concatenation, so it must already end with a path
            /// separator; when null, the configured BoxFileStreamConfig.RootPath is used instead.
            /// </summary>
            public static void DeleteDBFiles(string DBName, string root = null)
            {
                if (root == null)
                {
                    root = BoxFileStreamConfig.RootPath;
                }
                // Removes, in order, the fragment file, the main file's lock, the main file, the
                // buffer file's lock and the buffer file; System.IO.File.Delete does not complain
                // about a missing file, so partially created databases are also cleaned up.
                MS.File.Delete(root + DatabaseMaintenance.GetFragmentPath(DBName));
                MS.File.Delete(root + BoxLock.GetLockName(DBName));
                MS.File.Delete(root + DBName);
                string buName = QBuffer.GetBufferName(DBName);
                MS.File.Delete(root + BoxLock.GetLockName(buName));
                MS.File.Delete(root + buName);
            }
        }


        internal sealed class MS
        {
            public static class File
            {
                public static void Delete(string path)
                {
                    System.IO.File.Delete(path);
                }

                public static bool Exists(string path)
                {
                    return System.IO.File.Exists(path);
                }

                /// <summary>
                /// Cached result of the one-time probe in CheckWriteShareSafe; null means the probe
                /// has not run yet, and once set the value is reused for every stream.
                /// </summary>
                internal static bool? IsWriteShareSafe;

                /// <summary>
                /// Runs the probe only once per process: it calls MTable.WriteFS and
                /// MTable.ReadWriteFS on the single byte just before position, and caches true if
                /// neither throws and false if either does.
                /// </summary>
                private static bool CheckWriteShareSafe(FileStream fs, long position)
                {
                    if (IsWriteShareSafe != null)
                    {
                        return IsWriteShareSafe.Value;
                    }
                    try
                    {
                        MTable.WriteFS(fs, position - 1, 1);
                        MTable.ReadWriteFS(fs, position - 1, 1);
                        IsWriteShareSafe = true;
                    }
                    catch
                    {
                        IsWriteShareSafe = false;

                    }
                    return IsWriteShareSafe.Value;
                }

                /// <summary>
                /// Retries MTable.WriteFS on the given range until it succeeds or more than delay
                /// milliseconds pass. A negative delay counts as 0. When the probe failed, it
                /// returns true only if delay is 0, and false otherwise.
                /// </summary>
                public static bool Space(FileStream fs, long position, long len, long delay)
                {
                    if (delay < 0)
                    {
                        delay = 0;
                    }
                    if (!CheckWriteShareSafe(fs, position))
                    {
                        if (delay == 0)
                        {
                            return true;
                        }
                        return false;
                    }
                    DateTime st = DateTime.Now;

                    bool res;
                    do
                    {
                        try
                        {
                            MTable.WriteFS(fs, position, len);
                            res = true;
                        }
                        catch
                        {
                            // Yields the thread between attempts; the elapsed time is measured
                            // from st, taken before the first try, so delay bounds the whole retry
                            // loop and not a single attempt.
                            MS.File.Flush();
                            TimeSpan t = DateTime.Now - st;
                            if (t.TotalMilliseconds > delay)
                            {
                                return false;
                            }
                            continue;
                        }
                        break;

                    } while (true);
                    return res;
                }

                /// <summary>
                /// Falls back to the unchanged input path if MTable.FullPath throws for any reason,
                /// so callers always get a string back.
                /// </summary>
                public static string FullPath(string path)
                {
                    try
                    {
                        return MTable.FullPath(path);
                    }
                    catch
                    {
                        return path;
                    }
                }

                /// <summary>
                /// Any exception from the sleep call is swallowed, so this helper never fails.
                /// </summary>
                public static void Flush()
                {
                    try
                    {
                        MTable.Sleep(0);
                    }
                    catch
                    { }
                }
            }
        }

        public delegate string MessageFormatHandler(string input, object[] args);
    }

    [System.AttributeUsage(AttributeTargets.All, Inherited = false, AllowMultiple = false)]
    public class APIAttribute : Attribute
    {
        public APIAttribute()
        { }
        public APIAttribute(string[] val)
        {
            this.Value = val;
        }
        /// <summary>
        /// Free-form string values carried by the attribute; the parameterless constructor leaves
        /// this null.
        /// </summary>
        public string[] Value { get; set; }
    }

    [System.AttributeUsage(AttributeTargets.Class |
                      AttributeTargets.Method|
                    AttributeTargets.Property |
                       AttributeTargets.Field,
     AllowMultiple = false, Inherited = false)]
    public class NotColumnAttribute : Attribute
    {
        internal static bool IsNotColumn(MemberInfo field)
        {
            return MTable.Haved<NotColumnAttribute>(field);
        }
        internal static bool IsNotColumn(System.Type field)
        {
            return MTable.Haved<NotColumnAttribute>(field);
        }
    }

    [System.AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class BoxReadableAttribute : Attribute
    {
        /// <summary>
        /// Length limit taken from the constructor; the parameterless form stores -1.
        /// </summary>
        internal int max;
        public delegate string ObjectFormatHandler(Type type, object obj, ICollection<string> names);
        /// <summary>
        /// Static hook for formatting an object together with a set of member names; nothing here
        /// assigns it, so it stays null until set from outside.
        /// </summary>
        public static ObjectFormatHandler ObjectFormat;

        internal static bool Haved<T>()
        {
            return MTable.Haved<BoxReadableAttribute>(typeof(T));
        }

        internal static BoxReadableAttribute Get<T>()
        {
            return MTable.Get<BoxReadableAttribute>(typeof(T));
        }

        public BoxReadableAttribute(int len)
        {
            this.max = len;
        }

        public BoxReadableAttribute() : this(-1) { }
    }
    public sealed class CommitResult : IEquatable<CommitResult>
    {
        /// <summary>
        /// Numeric code used for equality: OK is 1, Conflict 0, Duplicate 2, IndexConstraint 3.
        /// </summary>
        public readonly int Ord;
        public readonly String name;

        private CommitResult(int order, string name)
        {
            this.Ord = order;
            this.name = name;
        }

        public override string ToString()
        {
            return this.name;
        }

        /// <summary>
        /// With the default empty message, any non-OK result throws a CommitException whose text is
        /// the message, a space and the result name, e.g. " Conflict". Only an explicit null
        /// message makes it return false instead of throwing.
        /// </summary>
        public bool Assert(string message = "")
        {
            bool hasMsg = message != null;
            if (!this.Equals(OK))
            {
                message = message == null ? "" : message;
                string msg = message + " " + this.ToString();
                if (hasMsg)
                {
                    throw new lanlaNix.E.CommitException(msg);
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Prefers the error text from the box's commit log; when that is null or empty it returns
        /// "E-" plus the name, e.g. "E-Duplicate".
        /// </summary>
        public string GetErrorMsg(Box getMessageBox)
        {
            string msg = getMessageBox.Core.GetCommitLog().ErrorMessage;
            if (msg != null && msg.Length > 0)
            {
                return msg;
            }
            return "E-" + ToString();
        }

        /// <summary>
        /// OK yields just "OK"; any other result appends " , " and the error text, e.g. "Conflict ,
        /// E-Conflict" when the commit log has no message.
        /// </summary>
        public string ToString(Box box)
        {
            var str = this.ToString();
            if (Equals(OK))
            {
                return str;
            }
            return str + " , " + GetErrorMsg(box);
        }

        /// <summary>
        /// Casts the integer to CommitStatus and maps it through CommitResultConverter, so an order
        /// with no matching status comes back as Conflict.
        /// </summary>
        public static CommitResult FromOrder(int order)
        {
            return CommitResultConverter.FromStatus((CommitStatus)order);
        }

        /// <summary>
        /// Compares only Ord, so two results with the same code are equal whatever their names.
        /// </summary>
        public bool Equals(CommitResult other)
        {
            return this.Ord == other.Ord;
        }

        public static CommitResult OK = new CommitResult(1, "OK");
        public static CommitResult Conflict = new CommitResult(0, "Conflict");
        public static CommitResult Duplicate = new CommitResult(2, "Duplicate");
        public static CommitResult IndexConstraint = new CommitResult(3, "IndexConstraint");
    }
}

namespace lanlaNix.ByteCodes
{
    sealed class CommitResultConverter
    {
        /// <summary>
        /// Translates engine commit statuses into the public result objects; every unrecognized
        /// status is reported as Conflict.
        /// </summary>
        public static CommitResult FromStatus(CommitStatus p)
        {
            switch (p)
            {
                case CommitStatus.Conflict: return CommitResult.Conflict;
                case CommitStatus.Success: return CommitResult.OK;
                case CommitStatus.DuplicateKey: return CommitResult.Duplicate;
                case CommitStatus.IndexConstraint: return CommitResult.IndexConstraint;
                default: return CommitResult.Conflict;
            }
        }
    }
}

namespace lanlaNix.LocalServer
{
    public sealed class Local : LLocal, IEquatable<Local>
    {
        /// <summary>
        /// Free slot for caller data, marked volatile so writes from one thread are seen by reads
        /// on another.
        /// </summary>
        public volatile object Tag;
        public BEntity Entity;

        /// <summary>
        /// Read-only flag set by SetReadOnly; once true, every mutation routed through AR throws.
        /// </summary>
        bool IsR;

        /// <summary>
        /// Pre-sizes the backing dictionary for 32 entries.
        /// </summary>
        public Local() : base(32) { }
        public Local(IDictionary<string, object> self)
            : base(self)
        {
        }

        public Ason Select()
        {
            return Select<Ason>();
        }

        public T Select<T>() where T : class, new()
        {
            return this.Entity.Select<T>();
        }

        /// <summary>
        /// Two Local values are equal when their Entity values are equal; the dictionary contents
        /// are not compared, and GetHashCode likewise uses only Entity.
        /// </summary>
        bool IEquatable<Local>.Equals(Local other)
        {
            return ((IEquatable<BEntity>)Entity).Equals(other.Entity);
        }

        public override bool Equals(object obj)
        {
            return obj is Local && ((IEquatable<Local>)this).Equals((Local)obj);
        }

        public override int GetHashCode()
        {
            return Entity.GetHashCode();
        }

        internal void SetReadOnly()
        {
            IsR = true;
        }

        /// <summary>
        /// Guard used by every mutating member of LLocal: on a read-only instance it throws and
        /// tells the caller to use Select() for a writable copy.
        /// </summary>
        protected override Dictionary<string, object> AR()
        {
            if (IsR)
            {
                throw new Exception("Readonly, use This.Select()");
            }
            return base.AR();
        }

        /// <summary>
        /// Interns keys on insert so that many records sharing field names can share one string
        /// instance per name.
        /// </summary>
        protected override string StringIntern(string key)
        {
            return PlatformHelper.InternString(key);
        }

        public override bool IsReadOnly
        {
            get { return this.IsR; }
        }
    }

    public class LLocal : IDictionary<string, object>
    {
        /// <summary>
        /// Backing store for every dictionary operation; reads go to it directly, writes go through
        /// AR so subclasses can block them.
        /// </summary>
        readonly Dictionary<string, object> self;
        public LLocal()
        {
            self = new Dictionary<string, object>();
        }
        public LLocal(int capacity)
        {
            self = new Dictionary<string, object>(capacity);
        }

        /// <summary>
        /// Copies the entries into a new dictionary, so later changes to the source do not show up
        /// here.
        /// </summary>
        public LLocal(IDictionary<string, object> self)
        {
            this.self = new Dictionary<string, object>(self);
        }

        protected virtual Dictionary<string, object> AR()
        {
            return self;
        }

        protected virtual string StringIntern(string key)
        {
            return key;
        }

        public virtual bool IsReadOnly
        {
            get { return false; }
        }

        private IDictionary<string, object> Self
        {
            get { return self; }
        }

        /// <summary>
        /// AR is called only for its read-only check before adding; unlike Add(string, object),
        /// this path does not intern the key.
        /// </summary>
        void ICollection<KeyValuePair<string, object>>.Add(KeyValuePair<string, object> item)
        {
            AR();
            this.Self.Add(item);
        }

        void ICollection<KeyValuePair<string, object>>.Clear()
        {
            AR().Clear();
        }

        bool ICollection<KeyValuePair<string, object>>.Remove(KeyValuePair<string, object> item)
        {
            AR();
            return this.Self.Remove(item);
        }

        bool ICollection<KeyValuePair<string, object>>.Contains(KeyValuePair<string, object> item)
        {
            return this.Self.Contains(item);
        }

        void ICollection<KeyValuePair<string, object>>.CopyTo(KeyValuePair<string, object>[] array, int arrayIndex)
        {
            this.Self.CopyTo(array, arrayIndex);
        }

        public void Add(string key, object value)
        {
            AR().Add(StringIntern(key), value);
        }

        public bool Remove(string key)
        {
            return AR().Remove(key);
        }

        public object this[string key]
        {
            get
            {
                return Get(key);
            }
            set
            {
                // Assignment adds or overwrites the entry under the interned key, and fails on a
                // read-only Local because it goes through AR.
                AR()[StringIntern(key)] = value;
            }
        }

        public bool ContainsKey(string key)
        {
            return self.ContainsKey(key);
        }

        public ICollection<string> Keys
        {
            get { return self.Keys; }
        }

        public bool TryGetValue(string key, out object value)
        {
            return self.TryGetValue(key, out value);
        }

        public ICollection<object> Values
        {
            get { return self.Values; }
        }

        public int Count
        {
            get { return self.Count; }
        }

        IEnumerator<KeyValuePair<string, object>> IEnumerable<KeyValuePair<string, object>>.GetEnumerator()
        {
            return this.self.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.self.GetEnumerator();
        }

        /// <summary>
        /// Returns null both for a missing key and for a key stored with a null value; use
        /// ContainsKey to tell them apart.
        /// </summary>
        public object Get(string key)
        {
            object ret;
            if (self.TryGetValue(key, out ret))
            {
                return ret;
            }
            return null;
        }

        public override string ToString()
        {
            return Helper.ObjectStringHelper.ToObjectString(self);
        }

        public object o(string field)
        {
            return Get(field);
        }

        /// <summary>
        /// The typed getters below unbox the stored value, so the boxed type must match exactly (an
        /// int stored under the key makes l throw InvalidCastException), and a missing key makes
        /// the value-type getters throw NullReferenceException.
        /// </summary>
        public byte b(string field)
        {
            return (byte)o(field);
        }

        public char c(string field)
        {
            return (char)o(field);
        }

        public short s(string field)
        {
            return (short)o(field);
        }

        public int i(string field)
        {
            return (int)o(field);
        }

        public long l(string field)
        {
            return (long)o(field);
        }

        public float f(string field)
        {
            return (float)o(field);
        }

        public double d(string field)
        {
            return (double)o(field);
        }

        /// <summary>
        /// Unlike the value-type getters, a missing key or null value simply returns null here.
        /// </summary>
        public string str(string field)
        {
            return (string)o(field);
        }

        public decimal dec(string field)
        {
            return (decimal)o(field);
        }

        /// <summary>
        /// Reports the runtime type of the stored value, or typeof(object) when the key is missing
        /// or its value is null.
        /// </summary>
        public Type Type(string field)
        {
            var value = o(field);
            if (value != null)
            {
                return value.GetType();
            }
            return typeof(object);
        }
    }

    public sealed class DirectRef
    {
        /// <summary>
        /// Shared empty reference: address 0 makes Has() false.
        /// </summary>
        internal static readonly DirectRef Default = new DirectRef(0, 0);

        public readonly long Address;
        public readonly int Length;

        public DirectRef(long addr, int len)
        {
            this.Address = addr; this.Length = len;
        }

        /// <summary>
        /// Address 0 means no reference; the length is not consulted.
        /// </summary>
        public bool Has()
        {
            return Address != 0;
        }

        /// <summary>
        /// Prints "True" or "False" according to Has(), not the address or length.
        /// </summary>
        public override string ToString()
        {
            return this.Has().ToString();
        }

        public override bool Equals(object obj)
        {
            var s = obj as DirectRef;
            return s != null && this.Address == s.Address && this.Length == s.Length;
        }

        /// <summary>
        /// Hashes only the address, which stays consistent with Equals because equal references
        /// always share an address.
        /// </summary>
        public override int GetHashCode()
        {
            return Address.GetHashCode();
        }
    }
    public sealed class GlobalDatabaseConfig
    {
        public sealed class C
        {
            /// <summary>
            /// Public copy of the internal 32-character table name limit.
            /// </summary>
            public static readonly int MaxTableNameLength = C.TableNameLength;
            public static readonly string lanlaNix = "lanlaNix";
            internal const int TableNameLength = 32;
            internal const int IndexNameLength = 32;
            internal const long HashPrime = 37;
            /// <summary>
            /// Byte value 255 named as the empty marker.
            /// </summary>
            internal const byte EmptyByte = (byte)255;
            /// <summary>
            /// Page size of 8 * 1024 = 8192 bytes.
            /// </summary>
            internal const long PageSize = 8 * 1024;
        }

        public static CultureInfo DefaultCultureInfo = null;
        /// <summary>
        /// Replaceable comparer: with no DefaultCultureInfo it compares ordinally, otherwise it
        /// uses that culture's CompareInfo, so setting the culture changes string ordering
        /// process-wide.
        /// </summary>
        public static Comparison<string> StringComparison = (str1, str2) =>
        {
            if (DefaultCultureInfo == null)
            {
                return string.CompareOrdinal(str1, str2);
            }
            return DefaultCultureInfo.CompareInfo.Compare(str1, str2);
        };
    }
    public abstract class DatabaseConfig : IDisposable
    {
        /// <summary>
        /// Table definitions registered through the Ensure* methods; GetInstance reads them to
        /// decide whether a schema update is needed.
        /// </summary>
        private TableMap tables = new TableMap();

        internal TableMap GetTableDefinitions()
        {
            return tables;
        }
        internal void SetTableDefinitions(TableMap value)
        {
            tables = value;
        }

        /// <summary>
        /// Defaults: 128 KB file growth step, a 32 MB cache (33,554,432 bytes), one read stream, no
        /// flush before reads, a 512 KB swap file buffer and a 16 KB swap memory buffer.
        /// </summary>
        protected DatabaseConfig()
        {
            FileIncSize = 128 * 1024; CacheLength = MB(32);
            ReadStreamCount = 1; FlushBeforeRead = false;
            SwapFileBuffer = 1024 * 512;
            SwapMemoryBuffer = 1024 * 16;
        }

        /// <summary>
        /// Converts megabytes to bytes and treats values below 1 as 1, so MB(0) and MB(-3) both
        /// give 1,048,576.
        /// </summary>
        public long MB(long mbValue)
        {
            if (mbValue < 1)
            {
                mbValue = 1;
            }
            return (1024 * 1024) * mbValue;
        }

        protected bool FlushBeforeRead;
        public int FileIncSize;
        public long CacheLength;
        public sbyte ReadStreamCount;
        public int SwapFileBuffer, SwapMemoryBuffer;

        /// <summary>
        /// Any positive SwapFileBuffer selects SwapType.Last, so the 512 KB default does; setting
        /// it to 0 or below turns swapping off.
        /// </summary>
        public virtual SwapType GetSwapType()
        {
            if (this.SwapFileBuffer >= 1)
            {
                return SwapType.Last;
            }
            return SwapType.None;
        }

        public abstract IBStream CreateStream(string path, StreamAccess access);
        public abstract bool ExistsStream(string path);
        /// <summary>
        /// Returns a new random GUID string on every call unless overridden.
        /// </summary>
        public virtual string GetDatabaseCreater()
        {
            return Guid.NewGuid().ToString();
        }

        public virtual void Dispose()
        {
        }

        /// <summary>
        /// Registers a table for type T with its key columns and returns this config so calls can
        /// be chained.
        /// </summary>
        public DatabaseConfig EnsureTable<T>(string tableName, params string[] key) where T : class
        {
            TableDescriptor info = TableDescriptor.DefineTable<T>(tableName, key);
            this.tables.RegisterTable(info);
            return this;
        }

        /// <summary>
        /// The table must already be registered through EnsureTable under the same name; otherwise
        /// ExceptionHelper.Throw is called with "NO " plus the table name before the index is
        /// added.
        /// </summary>
        public DatabaseConfig EnsureIndex<T>(string tableName, bool isUnique, params string[] names) where T : class
        {
            if (!this.tables.ContainsKey(tableName))
            {
                ExceptionHelper.Throw("NO " + tableName, null);
            }
            this.tables[tableName].AddIndex<T>(isUnique, names);
            return this;
        }

        public DatabaseConfig EnsureIndex<T>(string tableName, params string[] names) where T : class
        {
            this.EnsureIndex<T>(tableName, false, names);
            return this;
        }

        public DatabaseConfig EnsureUpdateIncrementIndex<T>(string tableName, params string[] names) where T : class
        {
            if (!this.tables.ContainsKey(tableName))
            {
                ExceptionHelper.Throw("NO " + tableName, null);
            }
            this.tables[tableName].DefineUpdateIncrementIndex<T>(names);
            return this;
        }

        /// <summary>
        /// Builds the default file name from the address, replacing a minus sign with an
        /// underscore, e.g. 1 gives "db1.box" and -5 gives "db_5.box".
        /// </summary>
        public static string GetNameByAddrDefault(long address)
        {
            return "db" + address.ToString().Replace('-', '_') + ".box";
        }

        /// <summary>
        /// Probes the storage with a read-write stream and two read streams on one file. A read 1
        /// MiB past the start must return no bytes, or it throws. It then writes 5,5, reads byte 0,
        /// overwrites with 6,6 and expects both byte 1 and the already-read byte 0 to show 6. Only
        /// then does it return true.
        /// </summary>
        public virtual bool IsSupported(string fileName = "_DB_RW_Test_")
        {
            using (var ws = this.CreateStream(fileName, StreamAccess.ReadWrite))
            {
                using (var rs = this.CreateStream(fileName, StreamAccess.Read))
                {
                    if (rs.Read(1024 * 1024, new byte[1], 0, 1) > 0)
                    {
                        throw new Exception("NNN-");
                    }
                }
                using (var rs = this.CreateStream(fileName, StreamAccess.Read))
                {
                    ws.Write(0, new byte[] { 5, 5 }, 0, 2); ws.Flush();
                    rs.Read(0, new byte[1], 0, 1);
                    ws.Write(0, new byte[] { 6, 6 }, 0, 2); ws.Flush();
                    var b = new byte[1];
                    rs.Read(1, b, 0, 1);
                    if (b[0] == (byte)6)
                    {
                        b = new byte[1];
                        rs.Read(0, b, 0, 1);
                        return b[0] == (byte)6;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Replaces the current prototype in TemplateTypes with a copy whose keys are interned,
        /// matching the interned keys Local uses.
        /// </summary>
        private void FormatLocalPrototype()
        {
            var pfields = DictionaryMembers<Local>.TemplateTypes;
            var clocal = new Dictionary<string, object>();
            foreach (var item in pfields)
            {
                clocal.Add(PlatformHelper.InternString(item.Key), item.Value);
            }
            DictionaryMembers<Local>.TemplateTypes = clocal;
        }

        /// <summary>
        /// Static, so one lock covers every DatabaseConfig instance; this matters because
        /// TemplateTypes is a single static slot shared by all of them.
        /// </summary>
        static readonly object DBLock = new object();
        /// <summary>
        /// Registers a dictionary-shaped table: the prototype is published in
        /// DictionaryMembers&lt;Local&gt;.TemplateTypes only while the Local table is defined, and
        /// the finally block resets it to null even when registration throws.
        /// </summary>
        public DatabaseConfig EnsureTable(IDictionary<string, object> protoType, string tableName, params string[] key)
        {
            lock (DBLock)
            {
                DictionaryMembers<Local>.TemplateTypes = protoType;
                try
                {
                    // With no usable key list, an Ason prototype supplies its _repeated_ names,
                    // and any other dictionary makes all of its keys the key columns, in
                    // enumeration order.
                    if (key == null || key.Length < 1 || key[0] == null)
                    {
                        if (protoType is Ason)
                        {
                            key = ((Ason)protoType)._repeated_.ToArray();
                        }
                        else
                        {
                            key = new string[protoType.Count];
                            protoType.Keys.CopyTo(key, 0);
                        }
                    }
                    FormatLocalPrototype();
                    return this.EnsureTable<Local>(tableName, key);
                }
                finally
                {
                    DictionaryMembers<Local>.TemplateTypes = null;
                }
            }
        }

        /// <summary>
        /// Passes null names, so the index covers every key of the prototype, or the _repeated_
        /// names of an Ason.
        /// </summary>
        public DatabaseConfig EnsureIndex(IDictionary<string, object> protoType, string tableName)
        {
            return EnsureIndex(protoType, tableName, null);
        }

        public DatabaseConfig EnsureIndex(IDictionary<string, object> protoType, string tableName, params string[] name)
        {
            return EnsureIndex(protoType, tableName, false, name);
        }

        /// <summary>
        /// Same flow as the prototype form of EnsureTable: it publishes the prototype under DBLock,
        /// picks default column names when none are given, defines the index and then clears
        /// TemplateTypes.
        /// </summary>
        public DatabaseConfig EnsureIndex(IDictionary<string, object> protoType, string tableName, bool isUnique, params string[] names)
        {
            lock (DBLock)
            {
                DictionaryMembers<Local>.TemplateTypes = protoType;
                try
                {
                    if (names == null || names.Length < 1 || names[0] == null)
                    {
                        if (protoType is Ason)
                        {
                            names = ((Ason)protoType)._repeated_.ToArray();
                        }
                        else
                        {
                            names = new string[protoType.Count];
                            protoType.Keys.CopyTo(names, 0);
                        }
                    }
                    FormatLocalPrototype();
                    return this.EnsureIndex<Local>(tableName, isUnique, names);
                }
                finally
                {
                    DictionaryMembers<Local>.TemplateTypes = null;
                }
            }
        }

        /// <summary>
        /// Same prototype handling as EnsureIndex, but defines an update-increment index; the table
        /// must already be registered under tableName.
        /// </summary>
        public DatabaseConfig EnsureUpdateIncrementIndex(IDictionary<string, object> protoType, string tableName, params string[] names)
        {
            lock (DBLock)
            {
                DictionaryMembers<Local>.TemplateTypes = protoType;
                try
                {
                    if (names == null || names.Length < 1 || names[0] == null)
                    {
                        if (protoType is Ason)
                        {
                            names = ((Ason)protoType)._repeated_.ToArray();
                        }
                        else
                        {
                            names = new string[protoType.Count];
                            protoType.Keys.CopyTo(names, 0);
                        }
                    }
                    FormatLocalPrototype();
                    return this.EnsureUpdateIncrementIndex<Local>(tableName, names);
                }
                finally
                {
                    DictionaryMembers<Local>.TemplateTypes = null;
                }
            }
        }
    }

    public abstract class LocalDatabaseServer : IDisposable, IDatabaseServer
    {
        /// <summary>
        /// Cache of open instances keyed by address; it also serves as the lock object, and Dispose
        /// sets it to null.
        /// </summary>
        Dictionary<AddressKey, DatabaseInstance> database = new Dictionary<AddressKey, DatabaseInstance>();
        static bool initBoxMark;
        public LocalDatabaseServer()
        {
            // The runtime check runs only on the first construction in the process; later servers
            // skip it.
            if (!initBoxMark)
            {
                C6.CheckRuntime();
                initBoxMark = true;
            }
        }

        protected abstract DatabaseConfig BuildDatabaseConfig(long address);
        public virtual void Dispose()
        {
            if (database != null)
            {
                lock (database)
                {
                    // Iterates over a copy because each instance's Dispose calls Close, which
                    // removes it from this dictionary; the lock is re-entrant on the same thread,
                    // so Close can take it again.
                    foreach (var db in new List<DatabaseInstance>(database.Values))
                    {
                        db.Dispose();
                    }
                    database = null;
                }
            }
        }

        internal void Close(long address)
        {
            lock (database)
            {
                database.Remove(AddressKey.From(address));
            }
        }

        /// <summary>
        /// Address 1 is the default database; the name comes from GetNameByAddr, so a subclass can
        /// change file naming.
        /// </summary>
        public virtual IDatabase GetInstance(long address = 1)
        {
            return GetInstance(GetNameByAddr(address), address);
        }

        /// <summary>
        /// Returns the cached instance for the address or builds one: config, recycler, then
        /// engine. A master engine runs UpdateSchema when tables are defined or a fragment file
        /// already exists. Address 0 is rejected with ArgumentNullException.
        /// </summary>
        IDatabase GetInstance(string name, long address)
        {
            DatabaseInstance inst;
            lock (database)
            {
                if (!database.TryGetValue(AddressKey.From(address), out inst))
                {
                    if (address == 0)
                    {
                        throw new ArgumentNullException("Address==0");
                    }
                    var dbc = BuildDatabaseConfig(address);
                    var BoxRecycler = BuildBoxRecycler(address, dbc);
                    var box = new DatabaseEngine(address, name, dbc, BoxRecycler);
                    string updateError = null;
                    if (box.IsMaster && (dbc.GetTableDefinitions().Count > 0 || dbc.ExistsStream(DatabaseMaintenance.GetFragmentPath(name))))
                    {
                        updateError = DatabaseMaintenance.UpdateSchema(box);
                    }
                    inst = new DatabaseInstance(this, box);
                    // The instance is cached before a schema error is raised, so the
                    // UpdateException carries a usable instance, and a later GetInstance for the
                    // address returns it without updating the schema again.
                    database.Add(AddressKey.From(address), inst);
                    if (updateError != null)
                    {
                        throw new lanlaNix.E.UpdateException(inst, updateError);
                    }
                }
            }
            return inst;
        }

        /// <summary>
        /// No recycler unless a subclass supplies one.
        /// </summary>
        protected virtual IBoxRecycler BuildBoxRecycler(long address, DatabaseConfig config)
        {
            return null;
        }

        protected virtual string GetNameByAddr(long address)
        {
            return DatabaseConfig.GetNameByAddrDefault(address);
        }
    }
}

namespace lanlaNix.ByteCodes
{
    sealed class DatabaseInstance : IDisposable, IDatabase, ILocalDatabase
    {
        internal DatabaseEngine box;

        LocalDatabaseServer server;

        internal DatabaseInstance(LocalDatabaseServer srv, DatabaseEngine box)
        {
            this.box = box; this.server = srv;
        }

        /// <summary>
        /// Removes this instance from the server cache and disposes the engine; clearing server
        /// makes any later Dispose call do nothing.
        /// </summary>
        public void Dispose()
        {
            if (server != null)
            {
                server.Close(box.LocalAddress);
                box = DisposeHelper.SafeDispose<DatabaseEngine>(box);
                server = null;
            }
        }

        /// <summary>
        /// Each call wraps this database in a new AutoBox aimed at the destination address.
        /// </summary>
        public AutoBox Get(long destAddress)
        {
            return new AutoBox(this, destAddress);
        }

        /// <summary>
        /// Creates a socket with a fresh GUID from this database's address to destAddress, carrying
        /// tag, and opens a box on it.
        /// </summary>
        public IBox Cube(long destAddress, byte[] tag)
        {
            var s = Socket.CreateSocket(Guid.NewGuid(), box.LocalAddress, destAddress, tag);
            return new ILocalBox(this.server, box.NewBox(s));
        }

        public string Name
        {
            get { return box.Name; }
        }

        public long LocalAddress
        {
            get { return box.LocalAddress; }
        }

        public IBoxRecycler GetBoxRecycler()
        {
            return box.GetBoxRecycler();
        }

        public IBStreamReader CreateFileReader()
        {
            return box.CreateFileReader();
        }

        public Dictionary<string, object> GetSchemata()
        {
            return DatabaseInstance.GetSchemata(box);
        }

        /// <summary>
        /// Builds a nested description: table name → {TableName, Indexes}, each index → {TableName,
        /// IndexName, IsKey, IsUnique, Columns}, each column → {Name, Type as its numeric enum
        /// value in text, Length}. tbinfo is reused as a cursor, and entries added earlier keep the
        /// dictionaries they were given.
        /// </summary>
        static Dictionary<string, object> GetSchemata(DatabaseEngine box)
        {
            var cow = box.GetTableStore().GetCatalog();
            var dic = new Dictionary<string, object>();
            foreach (var table in cow.Tables)
            {
                var tbinfo = new Dictionary<string, object>();
                dic.Add(table.Name, tbinfo);
                tbinfo.Add("TableName", table.Name);
                var tbIndex = new List<object>();
                tbinfo.Add("Indexes", tbIndex);
                foreach (var idx in table.IndexList)
                {
                    tbinfo = new Dictionary<string, object>();
                    tbIndex.Add(tbinfo);
                    tbinfo.Add("TableName", idx.OwnerTableName.ToString());
                    tbinfo.Add("IndexName", idx.Name.ToString());
                    tbinfo.Add("IsKey", idx.IsPrimaryKey());
                    tbinfo.Add("IsUnique", idx.IsUnique);
                    var idxCols = new List<object>();
                    tbinfo.Add("Columns", idxCols);
                    foreach (var col in idx.KeyColumns)
                    {
                        tbinfo = new Dictionary<string, object>();
                        idxCols.Add(tbinfo);
                        tbinfo.Add("Name", col.Name.ToString());
                        tbinfo.Add("Type", ((int)col.Type).ToString());
                        tbinfo.Add("Length", col.ColumnLength);
                    }
                }
            }
            // Cached queries are split by their index markers. Codes carrying OpenFullIndex or
            // CloseNotFullIndex go to "__NotFullIndexQL", the rest to "__FullIndexQL". Each entry
            // is the cache key, the index text and the hit count as text.
            var idxQLNotFull = new List<string[]>();
            var idxQLFull = new List<string[]>();
            dic.Add("__NotFullIndexQL", idxQLNotFull);
            dic.Add("__FullIndexQL", idxQLFull);
            foreach (var item in cow.GetQueryCache().Entries)
            {
                var idx = IndexNames.AsString(item.Value.QueryCode);
                if (IndexNames.GetValue(item.Value.QueryCode, SNChars.OpenFullIndex) != null
                    || IndexNames.GetValue(item.Value.QueryCode, SNChars.CloseNotFullIndex) != null)
                {
                    idxQLNotFull.Add(new string[] { item.Key, idx, item.Value.HitCount.ToString() });
                }
                else
                {
                    idxQLFull.Add(new string[] { item.Key, idx, item.Value.HitCount.ToString() });
                }
            }
            return dic;
        }

        /// <summary>
        /// Adding zero leaves the open transaction count unchanged; the call serves to read it
        /// atomically, alongside the engine's shutdown error.
        /// </summary>
        public DBStatus GetStatus()
        {
            return new DBStatus() { BoxCount = PlatformHelper.AtomicAdd(ref box.GetTransactionManager().OpenTransactionCount, 0), Shutdown = box.GetTransactionManager().ShutdownError };
        }
    }
}
