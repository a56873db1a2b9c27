/*
 * Gives one-call-per-operation access to a database: every method opens a box on a fixed address,
 * does a single read or write, and disposes the box on leaving. Write methods commit only when the
 * operation's DirectRef reports a result. Otherwise they return false without committing. Read
 * methods return their values before the box is disposed, and query results are first copied into
 * a list. NewId skips the box when the underlying engine is the master.
 */
using System;
using System.Collections.Generic;
using lanlaNix.ByteCodes;

namespace lanlaNix.LocalServer
{
    public class AutoBox
    {
        /// <summary>
        /// The database and the address given to every Cube call are fixed at construction.
        /// </summary>
        private readonly IDatabase Database;
        private readonly long Address;

        internal AutoBox(IDatabase _db, long _address)
        {
            Database = _db;
            Address = _address;
        }

        /// <summary>
        /// Opens a new box on each call; the caller owns it and must dispose it.
        /// </summary>
        public IBox Cube()
        {
            return Database.Cube(Address, null);
        }

        public IDatabase GetDatabase()
        {
            return Database;
        }

        private IBox AutoCube()
        {
            return Cube();
        }

        public bool Insert<V>(string table, V value) where V : class
        {
            using (IBox box = AutoCube())
            {
                // A failed or empty operation returns before Commit, so the box is disposed with
                // nothing committed.
                if (!box[table].Insert<V>(value).Has())
                {
                    return false;
                }
                return box.Commit().Assert();
            }
        }

        public bool Update<V>(string table, object key, V value) where V : class
        {
            using (IBox box = AutoCube())
            {
                if (!box[table, key].Update<V>(value).Has())
                {
                    return false;
                }
                return box.Commit().Assert();
            }
        }

        /// <summary>
        /// Takes a key made of several parts, passed on as one array to the box indexer.
        /// </summary>
        public bool Update<V>(string table, object[] key, V value) where V : class
        {
            using (IBox box = AutoCube())
            {
                if (!box[table, key].Update<V>(value).Has())
                {
                    return false;
                }
                return box.Commit().Assert();
            }
        }

        /// <summary>
        /// Takes no key, so the box must find the record from the value itself.
        /// </summary>
        public bool Update<V>(string table, V value) where V : class
        {
            using (IBox box = AutoCube())
            {
                if (!box[table].Update<V>(value).Has())
                {
                    return false;
                }
                return box.Commit().Assert();
            }
        }

        /// <summary>
        /// Takes the key parts as params, so Delete("t", 1L) and Delete("t", 1L, "x") both work.
        /// </summary>
        public bool Delete(string table, params object[] key)
        {
            using (IBox box = AutoCube())
            {
                if (!box[table, key].Delete().Has())
                {
                    return false;
                }
                return box.Commit().Assert();
            }
        }

        public bool Replace<V>(string table, V value) where V : class
        {
            using (IBox box = AutoCube())
            {
                if (!box[table].Replace<V>(value).Has())
                {
                    return false;
                }
                return box.Commit().Assert();
            }
        }

        /// <summary>
        /// Returns the selected object, or whatever the box yields for a missing key, once the box
        /// has been disposed.
        /// </summary>
        public V SelectKey<V>(string table, params object[] key) where V : class, new()
        {
            using (IBox box = AutoCube())
            {
                return box[table, key].Select<V>();
            }
        }

        public V Get<V>(string table, params object[] key) where V : class, new()
        {
            return SelectKey<V>(table, key);
        }

        public Local SelectKey(string table, params object[] key)
        {
            return SelectKey<Local>(table, key);
        }

        public Local Get(string table, params object[] key)
        {
            return SelectKey(table, key);
        }

        public List<V> Select<V>(string QL, params object[] arguments) where V : class, new()
        {
            using (IBox box = AutoCube())
            {
                // ResultList enumerates the whole query inside the using, so every row is read
                // before the box is disposed.
                return new ResultList<V>(box.Select<V>(QL, arguments));
            }
        }

        public List<Local> Select(string QL, params object[] arguments)
        {
            return Select<Local>(QL, arguments);
        }

        public long SelectCount(string QL, params object[] arguments)
        {
            using (IBox box = AutoCube())
            {
                return box.SelectCount(QL, arguments);
            }
        }

        /// <summary>
        /// The cast requires Database to be a DatabaseInstance; any other IDatabase throws
        /// InvalidCastException. A master engine generates the id directly from its engine;
        /// otherwise the id comes through a box.
        /// </summary>
        public long NewId(byte name = 0, long step = 1)
        {
            DatabaseEngine config = ((DatabaseInstance)Database).box;

            if (config.IsMaster)
            {
                return BoxContext.NewId(config, name, step);
            }
            using (IBox box = AutoCube())
            {
                return box.NewId(name, step);
            }
        }

    }
}

namespace lanlaNix.ByteCodes
{
        /// <summary>
        /// List with a starting capacity of 64 that copies its source at once and prints itself
        /// with the shared object-string format.
        /// </summary>
        internal sealed class ResultList<T> : List<T> where T : class
        {
            public ResultList(IEnumerable<T> src)
                : base(64)
            {
                AddRange(src);
            }

            public override string ToString()
            {
                return LocalServer.DB.ToString(this);
            }
        }
}
