/*
 * Binds a box, a table name and a key so that rows can be read and written without repeating them.
 * FNone.Value as the key means "no key". Insert then creates a fresh object, Update takes its key
 * from the value, and Update, Delete and Replace that take no value return null. Parameterless
 * Insert, Update and Delete build a BEntityAntecedent record and hand it to the box. The overloads
 * that take a value call the box's own insert, update and delete methods, which return a
 * DirectRef.
 */
using lanlaNix.LocalServer.Helper;
using lanlaNix.LocalServer.Replication;

namespace lanlaNix.LocalServer
{
    /// <summary>
    /// The same binder with the key type fixed to object.
    /// </summary>
    public class Binder : Binder<object>
    {
        public Binder(ILocalBox s, string tableName, object k)
            : base(s, tableName, k)
        {
        }
    }

    public class Binder<K> where K : class
    {
        public readonly ILocalBox Box;
        public readonly K Key;
        public readonly string TableName;

        public Binder(ILocalBox s, string tableName, K k)
        {
            Box = s;
            Key = k;
            TableName = tableName;
        }

        /// <summary>
        /// Returns null rather than an empty text when no row is found.
        /// </summary>
        public override string ToString()
        {
            Local v = Select(false);
            if (v == null)
            {
                return null;
            }
            return ObjectStringHelper.ToObjectString(v);
        }

        public Local Select(bool keep = false)
        {
            return Select<Local>(keep);
        }

        public V Select<V>(bool keep = false) where V : class, new()
        {
            return Box.SelectByKey<K, V>(TableName, keep, Key);
        }

        /// <summary>
        /// Key-only tables get null and nothing is submitted. The record is submitted with a null
        /// Key, so the new row's key is not taken from the binder.
        /// </summary>
        public V Insert<V>(int fixedLength = 0) where V : class, new()
        {
            if (BoxData.IsKeyOnlyTable(TableName))
            {
                return null;
            }

            V v;
            if ((object)Key == FNone.Value)
            {
                v = new V();
            }
            else
            {
                // With a real key the new object is built from that key, so its key fields already
                // match.
                v = Box.CreateObjectFromKey<V>(TableName, Key);
            }

            if (v != null)
            {
                BEntityAntecedent<V> vr = new BEntityAntecedent<V> { TableName = TableName, Key = null, Value = v, ActionType = ActionType.Insert, Length = fixedLength };
                Box.SubmitBEntity(vr);
            }

            return v;
        }

        public V Update<V>() where V : class, new()
        {
            return UpdateOrDelete<V>(true);
        }

        public V Delete<V>() where V : class, new()
        {
            return UpdateOrDelete<V>(false);
        }

        /// <summary>
        /// Reads the current row first, so a missing row means nothing is submitted and null is
        /// returned. On update, the record carries the same object that is returned to the caller.
        /// On delete, the record has no Value.
        /// </summary>
        private V UpdateOrDelete<V>(bool update) where V : class, new()
        {
            if (BoxData.IsKeyOnlyTable(TableName))
            {
                return null;
            }
            if ((object)Key == FNone.Value)
            {
                return null;
            }

            V v = Select<V>(false);
            if (v != null)
            {
                BEntityAntecedent<V> vr = new BEntityAntecedent<V> { TableName = TableName, Key = Key };
                if (update)
                {
                    vr.Value = v; vr.ActionType = ActionType.Update;
                }
                else
                {
                    vr.ActionType = ActionType.Delete;
                }

                Box.SubmitBEntity(vr);
            }
            return v;
        }

        /// <summary>
        /// Inserts only when no existing row was updated. The insert builds the object from the
        /// same key.
        /// </summary>
        public V Replace<V>() where V : class, new()
        {
            if ((object)Key == FNone.Value)
            {
                return null;
            }
            V ret = Update<V>();
            if (ret == null)
            {
                return Insert<V>();
            }

            return ret;
        }

        public DirectRef Insert<V>(V v, int fixedLength = 0) where V : class
        {
            return Box.Insert<V>(TableName, v, fixedLength);
        }

        /// <summary>
        /// With no key bound, the value is passed as both key and value, so the box reads the key
        /// from the object.
        /// </summary>
        public DirectRef Update<V>(V v) where V : class
        {
            if ((object)Key == FNone.Value)
            {
                return UpdateByValue<V>(v);
            }
            return Box.Update<K, V>(TableName, Key, v);
        }

        private DirectRef UpdateByValue<V>(V v) where V : class
        {
            return Box.Update<V, V>(TableName, v, v);
        }

        /// <summary>
        /// Falls back to Insert only when Update's DirectRef reports no result.
        /// </summary>
        public DirectRef Replace<V>(V value) where V : class
        {
            DirectRef r = Update<V>(value);
            if (!r.Has())
            {
                r = Insert<V>(value);
            }
            return r;
        }

        public DirectRef Delete()
        {
            return Box.Delete<K>(TableName, Key);
        }
    }
}
