using lanlaNix.LocalServer;
using lanlaNix.LocalServer.Helper;
using lanlaNix.LocalServer.IO;
using lanlaNix.LocalServer.Replication;
using System;
using System.Collections;
using System.Collections.Generic;

namespace lanlaNix.ByteCodes
{
    internal sealed class C29 : IDisposable
    {
        private bool valid = true;
        internal volatile bool f99;
        private volatile int changeCount;
        private C48 schema;
        private readonly bool isLocal;
        private C19 state;
        internal C33 f105;
        internal C270.C272 f106;
        private readonly bool hasRecycler;
        private List<C94> increments;
        private Dictionary<string, C198> indexes;
        public C29(C33 database, C270.C272 transaction)
        {
            f105 = database;
            f106 = transaction;
            schema = database.m122().m93();
            isLocal = database.f124;
            state = transaction.m490();
            hasRecycler = (database.m126() != null);
        }
        public bool m90()
        {
            return hasRecycler;
        }
        public C19 m91()
        {
            return state;
        }
        private bool SchemaChanged()
        {
            return !object.ReferenceEquals(schema, f105.m122().m93());
        }
        public void Dispose()
        {
            f99 = true;
            f106 = C34.m128(f106);
            f105 = null;
            state.f80 = null;
            state.f81 = null;
            state.f77 = null;
            schema = null;
            indexes = null;
        }
        public C48 m93()
        {
            return schema;
        }
        public C61 m41()
        {
            return new C61((Dictionary<string, C54>)f105.m122().m180(f106));
        }
        public void m94(string name, C54 table)
        {
            f105.m122().m182(f106, name, table);
            state.f79 = true;
        }
        public void m95(string name)
        {
            f105.m122().m184(f106, name);
            state.f79 = true;
        }
        private void AddIncrement(C94 increment)
        {
            if (increments == null)
            {
                increments = new List<C94>();
            }
            increments.Add(increment);
        }
        public C198 m97(string name)
        {
            if (indexes == null)
            {
                indexes = new Dictionary<string, C198>();
            }
            if (indexes.TryGetValue(name, out C198 result))
            {
                return result;
            }
            C198 index;
            var factory = schema.m141(name);
            if (factory == null)
            {
                return null;
            }
            index = factory(f106);
            indexes.Add(name, index);
            return index;
        }
        private E131 Validate()
        {
            if (SchemaChanged())
            {
                return E131.f328;
            }
            if (increments != null)
            {
                foreach (var increment in increments)
                {
                    C175.m80(f106.f680, increment.f251, increment.f250);
                }
            }
            if (indexes != null)
            {
                foreach (var index in indexes.Values)
                {
                    var result = index.m379();
                    if (result != E131.f329)
                    {
                        state.f75 = index.m364() + ": " + ObjectStringHelper.ToObjectString<object>(index.m380());
                        return result;
                    }
                }
            }
            return E131.f329;
        }
        private void RefreshIndexes()
        {
            if (indexes != null)
            {
                foreach (var index in indexes.Values)
                {
                    if (index.m376())
                    {
                        changeCount++;
                        index.m374();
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
                    index.m378();
                }
            }
        }
        public E131 m101(D1 callback)
        {
            Touch();
            if (f99)
            {
                C280.f724.m509();
            }
            if (!valid)
            {
                Dispose();
                return E131.f328;
            }
            f99 = true;
            E131 result;
            try
            {
                if (callback != null)
                {
                    ResetIndexes();
                }
                result = f106.m101(state, new C270.D271(Validate), callback);
            }
            finally
            {
                Dispose();
            }
            return result;
        }
        public E131 m102(C19 remoteState)
        {
            if (f99)
            {
                C280.f724.m509();
            }
            f99 = true;
            E131 result;
            try
            {
                result = f106.m102(remoteState);
            }
            finally
            {
                f106 = C34.m128(f106);
            }
            return result;
        }
        public IBEnumerable<V> m103<V>(C204<V> query, bool flagA, bool flagB) where V : class, new()
        {
            RefreshIndexes();
            var source = C190.m360(this, query, flagA, flagB);
            return new QueryResult<V>(this, source, query);
        }
        public V m104<V>(string tableName, object key) where V : class, new()
        {
            if (!schema.m137(tableName, out C54 table))
            {
                return default(V);
            }
            string b = table.m151().f171;
            return m97(b).f498.m147<V>(key);
        }
        public bool m105<K, V>(string tableName, bool option, K key, ref V value) where K : class where V : class, new()
        {
            if (!schema.m137(tableName, out C54 table))
            {
                return C280.f733.m509<bool>(tableName.ToString());
            }
            RefreshIndexes();
            string b = table.m151().f171;
            C198 index = m97(b);
            C138 found = index.m382(key);
            if (found != null)
            {
                value = found.m233<V>(index, option);
                return true;
            }
            value = default(V);
            return false;
        }
        private void Touch()
        {
            changeCount++;
            if (!isLocal)
            {
                C280.f726.m509();
            }
        }
        private C72 WriteValue<VN>(C54 table, VN value, C138 existing, int length) where VN : class
        {
            C94 increment = null;
            if (table.f162 != null)
            {
                increment = new C94(table.f162);
            }
            C102<VN> valueTransfer = C139.m202<VN>();
            C72 result;
            if (existing != null)
            {
                result = f106.f682.m507(existing.m81(), value, valueTransfer, increment);
            }            
            else
            {
                result = f106.f682.m505(value, valueTransfer, increment, length);
            }
            if (increment != null && increment.f250 > 0)
            {
                f106.f681 = true;
                increment.f251 = f106.f682.m28(result);
                AddIncrement(increment);
            }
            return result;
        }
        public C138 m108<K, VN>(string tableName, K key, VN value) where K : class where VN : class
        {
            Touch();
            if (C61.m165(tableName))
            {
                return null;
            }
            if (schema.m137(tableName, out C54 currentTab))
            {
                try
                {
                    var storage = currentTab.m151();
                    var index = m97(storage.f171);
                    var existing = index.m382(key);
                    if (existing != null)
                    {
                        var oldValue = existing.m28(index);
                        var position = WriteValue(currentTab, value, existing, 0);
                        UpdateIndexes(currentTab, existing, oldValue, value, position);
                        return C138.m55(position, existing.m229());
                    }
                }
                catch (System.Exception e)
                {
                    valid = false;
                    throw e;
                }
                return null;
            }
            return C280.f733.m509<C138>(tableName.ToString());
        }
        public C138 m109<V>(string tableName, V value, int length) where V : class
        {
            Touch();
            C54 currentTab;
            if (schema.m137(tableName, out currentTab))
            {
                try
                {
                    C72 position = C61.m165(tableName) ? C72.f208 : WriteValue(currentTab, value, null, length);
                    object newIndex = InsertIndexes(currentTab, position, value);
                    return C138.m55(position, newIndex);
                }
                catch (System.Exception e)
                {
                    valid = false;
                    throw e;
                }
            }
            return C280.f733.m509<C138>(tableName.ToString());
        }
        public C138 m110<K>(string tableName, K key) where K : class
        {
            Touch();
            C54 currentTab;
            if (schema.m137(tableName, out currentTab))
            {
                try
                {
                    var storage = currentTab.m151();
                    var index = m97(storage.f171);
                    var existing = index.m382(key);
                    if (existing != null)
                    {
                        var position = existing.m81();
                        if (index.f499)
                        {
                            DeleteIndexes(currentTab, existing, null);
                        }
                        else
                        {
                            DeleteIndexes(currentTab, existing, existing.m28(index));
                            f106.f682.m177(position);
                        }
                        return C138.m55(C72.m55(position.f209, 0 - position.f210), existing.m229());
                    }
                    return null;
                }
                catch (System.Exception e)
                {
                    valid = false;
                    throw e;
                }
            }
            return C280.f733.m509<C138>(tableName.ToString());
        }
        private object InsertIndexes<V>(C54 table, C72 position, V value) where V : class
        {
            object newIndex = FNone.Value;
            bool isByteArray = typeof(V) == typeof(byte[]);
            Dictionary<string, object> bytebuilder = isByteArray ? ByteTool.Convert<Dictionary<string, object>>((byte[])(object)value, 0) : null;
            foreach (var st in table.m152())
            {
                var index = m97(st.f171);
                object obj;
                if (isByteArray)
                {
                    obj = index.m71(bytebuilder, position);
                }
                else
                {
                    obj = index.m71(value, position);
                }
                if (st.m157())
                {
                    newIndex = obj;
                }
            }
            return newIndex;
        }
        private void DeleteIndexes(C54 table, C138 existing, byte[] oldBytes)
        {
            var position = existing.m81();
            var storages = table.m152();
            if (storages.Length == 1)
            {
                var st = storages[0];
                m97(st.f171).m268<object>(existing.m229(), position);
                return;
            }
            var v = ByteTool.Convert<Dictionary<string, object>>(oldBytes, 0);
            for (int i = 0; i < storages.Length; i++)
            {
                var st = storages[i];
                m97(st.f171).m268<Dictionary<string, object>>(v, position);
            }
        }
        private void UpdateIndexes<VN>(C54 table, C138 existing, byte[] oldBytes, VN value, C72 position) where VN : class
        {
            if (!position.Equals(existing.m81()))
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
            var storages = table.m152();
            foreach (var st in storages)
            {
                var index = m97(st.f171);
                object oldValue;
                if (storages.Length == 1)
                {
                    oldValue = existing.m229();
                }
                else
                {
                    if (v == null)
                    {
                        v = ByteTool.Convert<Dictionary<string, object>>(oldBytes, 0);
                    }
                    oldValue = index.m381(v);
                }
                object newValue;
                if (v2 == null)
                {
                    newValue = index.m381(value);
                }
                else
                {
                    newValue = index.m381(v2);
                }
                if (st.m158() || !C220.m407(oldValue, newValue))
                {
                    index.m108(oldValue, newValue, position);
                }
            }
        }
        public long m114(byte slot, long value)
        {
            if (isLocal)
            {
                return f105.m123().m170(slot, value);
            }
            return f105.m123().m170(f106, slot, value);
        }
        public static long m115(C33 database, byte slot, long value)
        {
            if (database.f124)
            {
                return database.m123().m170(slot, value);
            }
            return C281.m514<long>(null, null);
        }
        private sealed class QueryResult<V> : IEnumerable<V>, IBEnumerable<V>, IEnumerable where V : class
        {
            private readonly C29 owner;
            private readonly IEnumerable<V> source;
            private readonly C204<V> query;
            public QueryResult(C29 owner, IEnumerable<V> source, C204<V> query)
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
                return new C7<V>(this);
            }
            private sealed class QueryEnumerator : IEnumerator<V>, IDisposable, IEnumerator
            {
                private readonly int expectedChanges;
                private C29 owner;
                private IEnumerator<V> inner;
                private C204<V> query;
                public QueryEnumerator(C29 owner, IEnumerable<V> source, C204<V> query)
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
                        C281.m514(DescribeQuery("GET", ex), ex);
                    }
                }
                public void Dispose()
                {
                    inner = C34.m128(inner);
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
                        return C280.f725.m509<bool>();
                    }
                    return inner.MoveNext();
                }
                public void Reset()
                {
                    inner.Reset();
                }
                private string DescribeQuery(string action, Exception error)
                {
                    List<string> list = new List<string>();
                    while (error != null)
                    {
                        list.Add(error.Message);
                        error = error.InnerException;
                    }
                    list.Add("QL::");
                    list.Add(C193.m364(query));
                    C193.m362(query, delegate (C203 node)
                    {
                        if (node.p22 == E195.f462)
                        {
                            list.Add(new C213(node).f537);
                        }
                        return true;
                    });
                    if (!C183.C184.m358(typeof(V)))
                    {
                        list.Add("::Reference::");
                        list.AddRange((IEnumerable<string>)C185<V>.f438.GetNames(null));
                    }
                    string text = ObjectStringHelper.ToObjectString(list);
                    return action + " " + text;
                }
            }
        }
    }
}
