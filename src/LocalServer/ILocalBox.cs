using System;
using System.Collections.Generic;
using lanlaNix.LocalServer.Helper;
using lanlaNix.ByteCodes;

namespace lanlaNix.LocalServer
{
    public interface IBox : IDisposable
    {
        Binder this[string tableName] { get; }
        Binder this[string tableName, object k] { get; }
        Binder this[string tableName, params object[] ks] { get; }
        CommitResult Commit(OnCommit commitEvent = null);
        IBEnumerable<Local> Select(string QL, params object[] arguments);
        IBEnumerable<V> Select<V>(string QL, params object[] arguments) where V : class, new();
        long SelectCount(string QL, params object[] arguments);
        long NewId(byte name = 0, long step = 1);
    }

    public interface ILocalDatabase
    {
    }

    public class ILocalBox : Box
    {
        private List<ResultCallback<string>> entities;

        internal ILocalBox(LocalDatabaseServer p, BoxContext v)
            : base(p, v)
        {
        }

        public V SelectByKey<K, V>(string tableName, bool keep, K key) where K : class where V : class, new()
        {
            V value = null;
            this.Core.SelectByKey<K, V>(tableName, keep, key, ref value);
            return value;
        }

        public V CreateObjectFromKey<V>(string tableName, object key) where V : class, new()
        {
            return this.Core.LoadByKey<V>(tableName, key);
        }

        public DirectRef Insert<V>(string tableName, V value, int length = 0) where V : class
        {
            return Log(tableName, ActionType.Insert, this.Core.Insert<V>(tableName, value, length));
        }

        public DirectRef Update<K, V>(string tableName, K key, V value) where K : class where V : class
        {
            return Log(tableName, ActionType.Update, this.Core.UpdateRecord<K, V>(tableName, key, value));
        }

        public DirectRef Delete<K>(string tableName, K key) where K : class
        {
            return Log(tableName, ActionType.Delete, this.Core.Delete<K>(tableName, key));
        }

        private DirectRef Log(string tableName, ActionType type, IndexRow row)
        {
            if (row == null)
            {
                return DirectRef.Default;
            }
            if (this.Core.HasRecycler())
            {
                this.Core.GetCommitLog().Add(tableName, type, row);
            }
            FileAddress pos = row.GetFileAddress();
            return new DirectRef(pos.Start, pos.Length);
        }

        public void SubmitBEntity<V>(BEntityAntecedent<V> entity) where V : class
        {
            if (entities == null)
            {
                entities = new List<ResultCallback<string>>();
            }
            entities.Add(delegate()
            {
                if (entity.Run(this))
                {
                    return null;
                }
                return entity.ActionType + " " + entity.TableName + " " + ObjectStringHelper.ToObjectString(entity.Key);
            });
        }

        protected override string BeforeCommit()
        {
            if (entities == null)
            {
                return null;
            }
            var list = entities;
            entities = null;
            foreach (var entity in list)
            {
                string error = entity();
                if (error != null)
                {
                    return error;
                }
            }
            return null;
        }

        public CommitResult Commit(byte[][] data)
        {
            return CommitResultConverter.FromStatus(this.Core.ApplyLog(CommitLogHelper.Write(data)));
        }
    }
}
