using System;
using lanlaNix.LocalServer.IO;

namespace lanlaNix.ByteCodes
{
    abstract class SwapFile : IDisposable
    {
        ByteBuffer m_Buffer;
        lanlaNix.LocalServer.Replication.IBoxRecycler m_Recycler;
        public abstract bool IsEmpty { get; }
        public abstract IPageReader[] CGetReadStreams();
        public abstract bool CTryRead(PageKey key);
        public abstract void CWriteLog(CommitLog log);

        public SwapFile(lanlaNix.LocalServer.DatabaseConfig config, lanlaNix.LocalServer.Replication.IBoxRecycler recycler)
        {
            m_Buffer = BufferPool.CAlloc(config.SwapFileBuffer);
            m_Recycler = recycler;
        }

        protected ByteBuffer CGetBuffer()
        {
            return m_Buffer;
        }

        protected lanlaNix.LocalServer.Replication.IBoxRecycler CGetRecycler()
        {
            return m_Recycler;
        }
        
        public virtual void Dispose()
        {
            m_Buffer = Disposer.CDispose(m_Buffer);
            m_Recycler = null;
        }
     
        public IPageReader CGetFirstReadStream()
        {
            return CGetReadStreams()[0];
        }

        public static SwapFile CCreate(lanlaNix.LocalServer.DatabaseConfig config, string path, lanlaNix.LocalServer.Replication.IBoxRecycler recycler)
        {
            SwapFile swap;
            if (config.GetSwapType() == lanlaNix.LocalServer.SwapType.Last)
            {
                swap = new LastSwapFile(path, config, recycler);
            }
            else
            {
                swap = new DirectSwapFile(path, config, recycler);
            }
            return swap;
        }
    }
}
