/*
 * Opens or creates one database file and owns its header, free-space, table-catalog and
 * transaction components. A positive address makes the engine the master, a negative one makes it
 * a non-master, and zero throws. An empty storage file is initialised in one committed
 * transaction; an existing one is loaded by reading the header and following its free-space and
 * table roots. NewBox is the entry point for work: each call starts a transaction and wraps it in
 * a BoxContext.
 */
using lanlaNix.LocalServer;
using lanlaNix.LocalServer.IO;
using lanlaNix.LocalServer.Replication;
using System;

namespace lanlaNix.ByteCodes
{
    internal sealed class DatabaseEngine : IDisposable
    {
        private string filePath;
        private DatabaseConfig databaseConfig;
        private TableCatalogStore tableStore;
        private FileHeader headerStore;
        private FreeSpaceManager recordStore;
        private TransactionManager transactionManager;
        internal readonly bool IsMaster;
        private readonly long localAddress;
        internal IBoxRecycler RecyclerCallback;
        /// <summary>
        /// Count returned by LoadFreeSpaces when an existing file is opened; it stays unset for a
        /// new file.
        /// </summary>
        internal long FreeSpaceCount;
        private volatile bool isDisposed;
        public DatabaseEngine(long address, string path, DatabaseConfig config, IBoxRecycler recycler)
        {
            if (address == 0)
            {
                ExceptionHelper.Throw(null, null);
            }
            localAddress = address;
            IsMaster = (address > 0);
            RecyclerCallback = recycler;
            filePath = path;
            databaseConfig = config;
            var storage = SwapFileBase.Create(config, path, recycler);
            var isNew = storage.IsEmpty;
            headerStore = new FileHeader();
            recordStore = new FreeSpaceManager();
            tableStore = new TableCatalogStore();
            transactionManager = new TransactionManager(storage, this);
            // The components must be constructed before either branch, because CreateNew and the
            // load path both write their roots through them.
            if (isNew)
            {
                CreateNew();
                return;
            }
            // Loading runs in a throwaway transaction under a fresh socket identity that carries
            // this engine's address.
            using (var transaction = transactionManager.BeginTransaction(Socket.CreateSocket(Guid.NewGuid(), localAddress, 0L, null)))
            {
                var head = headerStore.LoadHeader(transaction);
                FreeSpaceCount = recordStore.LoadFreeSpaces(transaction, head.FreeSpaceRoot);
                tableStore.AssignRoot(transaction, head.TableRoot);
            }
        }
        /// <summary>
        /// Builds a fresh header and root pages for the free-space list and table catalog, then
        /// commits with HasSchemaChange set. Only a master asserts that this commit succeeded.
        /// </summary>
        private void CreateNew()
        {
            recordStore.ClearFreeSpaces();
            tableStore.ClearCache();
            using (var transaction = transactionManager.BeginTransaction(Socket.CreateSocket(Guid.NewGuid(), localAddress, 0L, null)))
            {
                var head = headerStore.CreateHeader(transaction, databaseConfig.GetDatabaseCreater());
                head.FreeSpaceRoot = recordStore.CreateRootPage(transaction);
                head.TableRoot = tableStore.CreateRootPage(transaction);
                head.ReservedRoot = FileAddress.Empty;
                var state = transaction.CreateCommitLog();
                state.HasSchemaChange = true;
                var result = transaction.CommitChanges(state, null, null);
                if (IsMaster)
                {
                    CommitResultConverter.FromStatus(result).Assert("");
                }
            }
        }
        /// <summary>
        /// Idempotent through isDisposed. Later NewBox calls throw DatabaseIsClosed.
        /// </summary>
        public void Close()
        {
            if (!isDisposed)
            {
                isDisposed = true;
                transactionManager = DisposeHelper.SafeDispose(transactionManager);
                RecyclerCallback = DisposeHelper.SafeDispose(RecyclerCallback);
                databaseConfig = DisposeHelper.SafeDispose(databaseConfig);
                headerStore = DisposeHelper.SafeDispose(headerStore);
                tableStore = null;
                recordStore = null;
            }
        }
        public void Dispose()
        {
            Close();
        }
        public IBStreamReader CreateFileReader()
        {
            return new IBStreamReader(databaseConfig.CreateStream(filePath, StreamAccess.Read));
        }
        public long LocalAddress
        {
            get
            {
                return localAddress;
            }
        }
        public string Name
        {
            get
            {
                return filePath;
            }
        }
        public TransactionManager GetTransactionManager()
        {
            return transactionManager;
        }
        public TableCatalogStore GetTableStore()
        {
            return tableStore;
        }
        internal FileHeader GetHeaderStore()
        {
            return headerStore;
        }
        internal FreeSpaceManager GetFreeSpaceManager()
        {
            return recordStore;
        }
        internal DatabaseConfig GetConfig()
        {
            return databaseConfig;
        }
        public IBoxRecycler GetBoxRecycler()
        {
            return RecyclerCallback;
        }
        public BoxContext NewBox(Socket socket)
        {
            if (isDisposed)
            {
                return MessageTemplate.DatabaseIsClosed.ThrowError<BoxContext>();
            }
            // A socket without a source address is given this engine's address, keeping its ID,
            // destination and tag.
            if (socket.SourceAddress == 0)
            {
                socket = Socket.CreateSocket(socket.ID, localAddress, socket.DestAddress, socket.Tag);
            }
            var transaction = transactionManager.BeginTransaction(socket);
            return new BoxContext(this, transaction);
        }
    }
}
