/*
 * Holds a stored record as raw bytes plus an application id. It turns the record into typed
 * objects on request, and its identity comes from that id alone.
 */
using System;
using System.Collections.Generic;
using System.Text;
using lanlaNix.ByteCodes;
using lanlaNix.LocalServer.Replication;

namespace lanlaNix.LocalServer
{

    public sealed class BEntity : BEntityAntecedent<byte[]>, IEquatable<BEntity>
    {
        /// <summary>
        /// When set, objects are built from Key instead of from Value.
        /// </summary>
        internal KeyMapper Selector;

        public long AppID;

        public volatile Object Tag;

        /// <summary>
        /// Uses the first case that applies. For T == object it returns Key itself. With a Selector
        /// it builds T from Key. With no Value it returns null. Otherwise it deserializes the bytes
        /// in Value from offset 0.
        /// </summary>
        public T Select<T>() where T : class, new()
        {
            if (typeof(T) == typeof(object))
            {
                return Key as T;
            }
            if (Selector != null)
            {
                return Selector.CreateFromKey<T>(Key);
            }
            if (Value == null)
            {
                return null;
            }
            return Helper.ByteTool.Convert<T>(Value, 0);
        }

        public Dictionary<String, Object> Select()
        {
            return Select<Dictionary<String, Object>>();
        }

        /// <summary>
        /// Pairs the application id with the stored Length.
        /// </summary>
        public DirectRef AsDirectRef()
        {
            return new DirectRef(AppID, Length);
        }

        /// <summary>
        /// Hashing and equality use only AppID, so two entities with the same id are equal whatever
        /// their key or bytes.
        /// </summary>
        public override int GetHashCode()
        {
            return AppID.GetHashCode();
        }

        public override bool Equals(Object obj)
        {
            return ((IEquatable<BEntity>)this).Equals(obj as BEntity);
        }

        bool IEquatable<BEntity>.Equals(BEntity other)
        {
            return other != null && AppID == other.AppID;
        }

    }
}
