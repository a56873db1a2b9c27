/*
 * Opens or creates one database at a given address. The constructor registers the config and name
 * with C253, then creates the table, fragment and redo-log maps and the C267 replication object. A
 * new database gets fresh roots written and committed by BuildRootAddress; an existing one has its
 * roots read back in a single transaction. BeginTrans hands out C28 transactions bound to this
 * object until closeAndRegister sets the volatile shutdown flag and releases the owned parts.
 * Dispose is the same as closeAndRegister.
 */
using System;
using lanlaNix.LocalServer;
using Replication = lanlaNix.LocalServer.Replication;

namespace lanlaNix.ByteCodes
{
    internal sealed class C31 : IDisposable
    {
        string dbName;
        DatabaseConfig dbConfig;
        C69 redoLogs;
        C60 tablesMap;
        C68 fragmentsMap;
        C267 repl;
        internal readonly bool writeseq;
        readonly long address;
        internal Replication.IBoxRecycler recycler;
        internal long SLowAddress;
        volatile bool shutdown;

        public C31(long addr, string name, DatabaseConfig config, Replication.IBoxRecycler iBoxRecycler)
        {
            // A zero address is fatal; the sign of a nonzero address decides writeseq below.
            if (addr == 0)
            {
                AMessage.Die(null);
            }

            address = addr;
            // Only positive addresses get writeseq, which makes BuildRootAddress assert its root
            // commit.
            writeseq = (addr > 0);
            recycler = iBoxRecycler;
            dbName = name;
            dbConfig = config;
            C253 s = C253.reg(config, name, iBoxRecycler);

            var noDB = s.newDB;
            tablesMap = new C60();
            fragmentsMap = new C68();
            redoLogs = new C69();
            repl = new C267(s, this);

            // A fresh database skips the read path, because there are no roots to load yet.
            if (noDB)
            {
                BuildRootAddress();
                return;
            }
            using (var trans = repl.init(Replication.Socket.InitID(Guid.NewGuid(), address, 0)))
            {
                // The table root record is read first because its IDRoot and RedoLogsRoot locate
                // the other two structures; SLowAddress receives the count of fragment ids that
                // fragmentsMap.read loads into its pool.
                C60.C61 tbs = tablesMap.read(trans);
                SLowAddress = fragmentsMap.read(trans, tbs.IDRoot);
                redoLogs.read(trans, tbs.RedoLogsRoot);
            }
        }

        void BuildRootAddress()
        {
            // build must run before write, since it creates the dictionary that fragmentsMap and
            // redoLogs lock on later.
            fragmentsMap.build();
            redoLogs.build();
            using (var trans = repl.init(Replication.Socket.InitID(Guid.NewGuid(), address, 0)))
            {
                // The returned root record is filled with the roots of the two new structures and
                // an empty version before commit.
                C60.C61 dbRoot = tablesMap.write(trans, dbConfig.GetDatabaseCreater());
                dbRoot.IDRoot = fragmentsMap.write(trans);
                dbRoot.RedoLogsRoot = redoLogs.write(trans);
                dbRoot.Ver = C70.Empty;

                C18 args = trans.readArgs();
                // saveINDEX is switched on so that this first commit also stores the index.
                args.saveINDEX = true;
                E129 rb = trans.commit(args, null, null);
                if (writeseq) {
                    C10.ToCommitResult(rb).Assert("");
                }
            }
        }

        public void closeAndRegister()
        {
            if (!shutdown)
            {
                // The flag is set first, so a second call, including one from Dispose, does
                // nothing and BeginTrans starts refusing.
                shutdown = true;
                // C32.reset disposes each non-null object and returns null, clearing the field in
                // one step.
                repl = C32.reset(repl);
                recycler = C32.reset(recycler);
                dbConfig = C32.reset(dbConfig);

                tablesMap = C32.reset(tablesMap);

                // These two maps are dropped, not disposed.
                redoLogs = null;
                fragmentsMap = null;
            }
        }

        public void Dispose()
        {
            closeAndRegister();
        }

        public long DataSource
        {
            get { return address; }
        }
        public string DataBaseName
        {
            get { return dbName; }
        }

        public C69 RedoLogMap()
        {
            return redoLogs;
        }
        internal C60 TablesMap()
        {
            return tablesMap;
        }
        internal C68 FragmentsMap()
        {
            return fragmentsMap;
        }
        internal DatabaseConfig Config()
        {
            return dbConfig;
        }
        public Replication.IBoxRecycler Recycler()
        {
            return recycler;
        }

        public C28 BeginTrans(Replication.Socket sock)
        {
            if (shutdown)
            {
                return AMessage.DisposedException<C28>();
            }

            // A socket without a source address gets this database's address, keeping its ID and
            // DestAddress.
            if (sock.SourceAddress == 0)
            {
                sock = Replication.Socket.InitID(sock.ID, address, sock.DestAddress);
            }

            C267.C269 trans = repl.init(sock);
            return new C28(this, trans);

        }
    }
}
