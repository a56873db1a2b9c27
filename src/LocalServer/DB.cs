/*
 * Sets up a database from a file path, a byte array or a set of streams, and hands out boxes on it
 * through Open. Open creates the shared IDatabase lazily under a lock, using the stored config and
 * box recycler, so both should be set before the first Open. When a file config has a positive
 * AppTimeout, set by WaitAnotherApp, each Open builds a new database instance and each returned
 * AutoBox disposes it. Otherwise one instance is shared until Dispose. Static helpers convert
 * objects to documents, strings and memory streams.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.IO;

using lanlaNix.LocalServer.Replication;
using lanlaNix.LocalServer.Helper;
using lanlaNix.LocalServer.IO;
using lanlaNix.ByteCodes;

namespace lanlaNix.LocalServer
{
    public sealed class DB
    {
        public static volatile object Tag;

        private static readonly object Lock0 = new object();

        /// <summary>
        /// Runs the function while holding the monitor, passing it one argument: the locked object.
        /// With no object given, every caller shares one process-wide lock. The finally block
        /// releases the monitor even when the function throws.
        /// </summary>
        public static object Lock(IFunction run, object lockedObject = null)
        {
            if (lockedObject == null)
            {
                lockedObject = Lock0;
            }
            object lockObj = lockedObject;
            System.Threading.Monitor.Enter(lockObj);
            try
            {
                return run.Execute(1, new object[] { lockedObject });
            }
            finally
            {
                System.Threading.Monitor.Exit(lockObj);
            }
        }

        public byte[] GetBuffer()
        {
            return (Config as BoxMemoryStreamConfig).GetStream();
        }
        public DB(byte[] readStream)
        {
            Address = 1;
            Config = new BoxMemoryStreamConfig(readStream);
        }


        /// <summary>
        /// Passing this empty array selects the cache-only configuration in the streams
        /// constructor.
        /// </summary>
        public static readonly Stream[] CacheOnlyArg = new Stream[] { };
        public DB(params Stream[] readOnlyStreams)
        {
            Address = 1;
            // Null or no streams gives a cache-only config; any streams give a read-only config
            // over them.
            if (readOnlyStreams == null || readOnlyStreams.Length == 0)
            {
                Config = new CacheStreamConfig();
            }
            else
            {
                Config = new ReadonlyStreamConfig(readOnlyStreams);
            }
        }

        public DB(long localAddress = 1, String path = "")
        {
            Address = localAddress;
            Config = new BoxFileStreamConfig();
            // A null or blank path keeps the config's default root.
            if (path != null && path.Trim().Length != 0)
            {
                ((BoxFileStreamConfig)Config).LocalRootPath = BoxFileStreamConfig.RutRoot(path);
            }
        }
        public DB(string path)
            : this(1, path)
        {
        }

        private volatile IDatabase database;

        private readonly DatabaseConfig Config;
        private readonly long Address;

        private IBoxRecycler boxRecycler;


        /// <summary>
        /// Server that returns the DB's own config and recycler for every address, instead of
        /// building new ones.
        /// </summary>
        private sealed class InternalDatabaseServer : LocalDatabaseServer
        {
            private readonly DatabaseConfig config;
            private readonly IBoxRecycler boxRecycler;

            public InternalDatabaseServer(DatabaseConfig Config, IBoxRecycler recycler)
            {
                config = Config;
                boxRecycler = recycler;
            }

            protected override DatabaseConfig BuildDatabaseConfig(long address)
            {
                return config;
            }

            protected override IBoxRecycler BuildBoxRecycler(long address, DatabaseConfig config)
            {
                return boxRecycler;
            }
        }

        public static String ToString<T>(T obj) where T : class
        {
            return ObjectStringHelper.ToObjectString<T>(obj);
        }

        public static Dictionary<String, Object> ToDocument<T>(T value) where T : class
        {
            IDictionary<String, Object> doc = value as IDictionary<String, Object>;
            if (doc == null)
            {
                if (value is IDictionary)
                {
                    doc = DictionaryHelper.Convert((IDictionary)value);
                }
                else
                {
                    doc = DictionaryHelper.ToDictionary<T>(value);
                }
            }
            return new Dictionary<String, Object>(doc);
        }

        public static String Root(string SYS_ApplicationData_LocalFolder)
        {
            return BoxFileStreamConfig.Root(SYS_ApplicationData_LocalFolder);
        }

        public static MemoryStream From<T>(T value) where T : class
        {
            if (value == null)
            {
                return null;
            }
            ByteArrayBuffer byteBuffer = new ByteArrayBuffer(1024);
            ByteTool.Serialize<T>(value, byteBuffer);
            return new MemoryStream(byteBuffer.GetBuffer(), 0, byteBuffer.Length, false);
        }


        /// <summary>
        /// Reverses From. A null stream gives null, and an empty stream gives a fresh default T
        /// instead of a deserialize call.
        /// </summary>
        public static T To<T>(MemoryStream ms) where T : class, new()
        {
            if (ms == null)
            {
                return null;
            }
            if (ms.Length == 0)
            {
                return new T();
            }
            return ByteTool.Convert<T>(ms.ToArray(), 0);
        }


        public static List<T> ToList<T>(IEnumerable<T> src) where T : class
        {
            return new ResultList<T>(src);
        }

        public AutoBox Open(long destAddr = 0)
        {
            lock (this)
            {
                // Recreates the instance when none exists or when a file config has a positive
                // AppTimeout, so in that mode each Open gets its own instance.
                if (database == null || Config is BoxFileStreamConfig && ((BoxFileStreamConfig)Config).AppTimeout > 0)
                {
                    try
                    {
                        database = new InternalDatabaseServer(Config, boxRecycler).GetInstance(Address);
                    }
                    catch (lanlaNix.E.UpdateException e)
                    {
                        // When GetInstance fails with an UpdateException, the database carried by
                        // the exception is kept before the exception is thrown again.
                        database = e.Database;
                        throw e;
                    }
                }
                return new AutoBox(database, destAddr, Config, this);
            }
        }

        public delegate void OnReceived(Socket socket, BoxData outBox, bool normal);

        public sealed class AutoBox : lanlaNix.LocalServer.AutoBox, IDisposable
        {
            private DatabaseConfig Config;
            private DB DB;

            public AutoBox(IDatabase database, long destAddress, DatabaseConfig _config, DB _db)
                : base(database, destAddress)
            {
                Config = _config;
                DB = _db;
            }

            /// <summary>
            /// Only in the AppTimeout mode does disposing a box close the database, matching the
            /// new instance Open made for it; otherwise this does nothing.
            /// </summary>
            public void Dispose()
            {
                if (Config is BoxFileStreamConfig && ((BoxFileStreamConfig)Config).AppTimeout > 0)
                {
                    GetDatabase().Dispose();
                }
            }
        }

        private void DBDispose()
        {
            Dispose();
        }

        /// <summary>
        /// Clears the field so that a later Open builds a new instance.
        /// </summary>
        public void Dispose()
        {
            lock (this)
            {
                if (database != null)
                {
                    database.Dispose(); database = null;
                }
            }
        }

        public DatabaseConfig GetConfig()
        {
            return Config;
        }

        /// <summary>
        /// Only databases created by later Open calls receive the new recycler.
        /// </summary>
        public void SetBoxRecycler(IBoxRecycler _recycler)
        {
            boxRecycler = _recycler;
        }

        public void SetBoxRecycler(OnReceived _recycler)
        {
            SetBoxRecycler(new IBoxRecyclerAction(_recycler));
        }

        private class IBoxRecyclerAction : IBoxRecycler
        {
            OnReceived Action;
            public IBoxRecyclerAction(OnReceived _recycler)
            {
                Action = _recycler;
            }

            public void Dispose()
            {
            }

            public void OnReceived(Socket socket, BoxData outBox, bool normal)
            {
                if (Action != null)
                {
                    Action(socket, outBox, normal);
                }
            }
        }

        /// <summary>
        /// Shrinks the swap buffers to 65536 and 8192 bytes, the cache to 8 MB, the file growth
        /// step to 65536, and uses one read stream. It changes the config object that the database
        /// is built from and returns that same object.
        /// </summary>
        public DatabaseConfig MinConfig()
        {
            Config.SwapFileBuffer = 65536;
            Config.SwapMemoryBuffer = 65536 / 8;
            Config.CacheLength = Config.MB(8);
            Config.FileIncSize = 65536;
            Config.ReadStreamCount = 1;
            return Config;
        }

        /// <summary>
        /// Does nothing unless the config is file-based. A positive timeout also forces a single
        /// read stream. Any timeout above zero switches Open and AutoBox.Dispose to per-box
        /// instances.
        /// </summary>
        public void WaitAnotherApp(long timeout = 0)
        {
            if (Config is BoxFileStreamConfig)
            {
                if (timeout > 0)
                {
                    Config.ReadStreamCount = 1;
                }
                ((BoxFileStreamConfig)Config).AppTimeout = timeout;
            }
        }

    }
}
