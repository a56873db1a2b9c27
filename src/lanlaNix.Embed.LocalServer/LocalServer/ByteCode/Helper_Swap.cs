using System;
using lanlaNix.LocalServer.IO;

namespace lanlaNix.ByteCodes
{
    abstract class C256 : IDisposable
    {
        C174 m_Buffer;
        lanlaNix.LocalServer.Replication.IBoxRecycler m_Recycler;
        public abstract bool p26 { get; }
        public abstract I254[] CGetReadStreams();
        public abstract bool m463(C72 key);
        public abstract void m466(C19 log);

        public C256(lanlaNix.LocalServer.DatabaseConfig config, lanlaNix.LocalServer.Replication.IBoxRecycler recycler)
        {
            m_Buffer = C47.m134(config.SwapFileBuffer);
            m_Recycler = recycler;
        }

        protected C174 CGetBuffer()
        {
            return m_Buffer;
        }

        protected lanlaNix.LocalServer.Replication.IBoxRecycler CGetRecycler()
        {
            return m_Recycler;
        }
        
        public virtual void Dispose()
        {
            m_Buffer = C34.m128(m_Buffer);
            m_Recycler = null;
        }
     
        public I254 CGetFirstReadStream()
        {
            return CGetReadStreams()[0];
        }

        public static C256 m191(lanlaNix.LocalServer.DatabaseConfig config, string path, lanlaNix.LocalServer.Replication.IBoxRecycler recycler)
        {
            C256 swap;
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

        public ReadOnlyPageFile Setup()
        {
            return (ReadOnlyPageFile)CGetFirstReadStream();
        }
    }
}
