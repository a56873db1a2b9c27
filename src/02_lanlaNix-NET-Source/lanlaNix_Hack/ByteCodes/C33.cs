using lanlaNix.LocalServer;
using lanlaNix.LocalServer.IO;
using lanlaNix.LocalServer.Replication;
using System;

namespace lanlaNix.ByteCodes
{
    internal sealed class C33 : IDisposable
    {
        private string filePath;
        private DatabaseConfig databaseConfig;
        private C71 tableStore;
        private C62 headerStore;
        private C70 recordStore;
        private C270 transactionManager;
        internal readonly bool f124;
        private readonly long localAddress;
        internal IBoxRecycler f126;
        internal long f127;
        private volatile bool isDisposed;
        public C33(long address, string path, DatabaseConfig config, IBoxRecycler recycler)
        {
            if (address == 0)
            {
                C281.m514(null, null);
            }
            localAddress = address;
            f124 = (address > 0);
            f126 = recycler;
            filePath = path;
            databaseConfig = config;
            var storage = C256.m191(config, path, recycler);
            var isNew = storage.p26;
            headerStore = new C62();
            recordStore = new C70();
            tableStore = new C71();
            transactionManager = new C270(storage, this);
            if (isNew)
            {
                CreateNew();
                return;
            }
            using (var transaction = transactionManager.m486(Socket.m55(Guid.NewGuid(), localAddress, 0L, null)))
            {
                var head = headerStore.m168(transaction);
                f127 = recordStore.m168(transaction, head.f191);
                tableStore.m168(transaction, head.f193);
            }
        }
        private void CreateNew()
        {
            recordStore.m178();
            tableStore.m179();
            using (var transaction = transactionManager.m486(Socket.m55(Guid.NewGuid(), localAddress, 0L, null)))
            {
                var head = headerStore.m140(transaction, databaseConfig.GetDatabaseCreater());
                head.f191 = recordStore.m140(transaction);
                head.f193 = tableStore.m140(transaction);
                head.f192 = C72.f207;
                var state = transaction.m490();
                state.f79 = true;
                var result = transaction.m101(state, null, null);
                if (f124)
                {
                    C12.m38(result).Assert("");
                }
            }
        }
        public void m24()
        {
            if (!isDisposed)
            {
                isDisposed = true;
                transactionManager = C34.m128(transactionManager);
                f126 = C34.m128(f126);
                databaseConfig = C34.m128(databaseConfig);
                headerStore = C34.m128(headerStore);
                tableStore = null;
                recordStore = null;
            }
        }
        public void Dispose()
        {
            m24();
        }
        public IBStreamReader m119()
        {
            return new IBStreamReader(databaseConfig.CreateStream(filePath, StreamAccess.Read));
        }
        public long p4
        {
            get
            {
                return localAddress;
            }
        }
        public string p1
        {
            get
            {
                return filePath;
            }
        }
        public C270 m121()
        {
            return transactionManager;
        }
        public C71 m122()
        {
            return tableStore;
        }
        internal C62 m123()
        {
            return headerStore;
        }
        internal C70 m124()
        {
            return recordStore;
        }
        internal DatabaseConfig m125()
        {
            return databaseConfig;
        }
        public IBoxRecycler m126()
        {
            return f126;
        }
        public C29 m127(Socket socket)
        {
            if (isDisposed)
            {
                return C280.f727.m509<C29>();
            }
            if (socket.SourceAddress == 0)
            {
                socket = Socket.m55(socket.ID, localAddress, socket.DestAddress, socket.Tag);
            }
            var transaction = transactionManager.m486(socket);
            return new C29(this, transaction);
        }
    }
}
