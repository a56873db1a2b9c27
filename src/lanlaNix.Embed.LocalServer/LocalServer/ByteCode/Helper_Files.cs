using System;
using System.IO;
using lanlaNix.LocalServer.IO;

namespace lanlaNix.ByteCodes
{
    sealed class DirectSwapFile : C256
    {
        I254[] m_ReadStreams;
        PageFile m_File;
        lanlaNix.LocalServer.Replication.IBoxRecycler2 m_Recycler2;
        public DirectSwapFile(string path, lanlaNix.LocalServer.DatabaseConfig config, lanlaNix.LocalServer.Replication.IBoxRecycler recycler)
            : base(config, recycler)
        {
            if (config.ExistsStream(LastSwapFile.CMakeSwapFileName(path)))
            {
                C280.f710.m509(lanlaNix.LocalServer.SwapType.Last, LastSwapFile.CMakeSwapFileName(path));
            }
            if (config.ReadStreamCount < 0)
            {
                config.ReadStreamCount = 0;
            }
            if (config.ReadStreamCount > 99)
            {
                config.ReadStreamCount = 99;
            }
            m_File = new PageFile(config.CreateStream(path, lanlaNix.LocalServer.StreamAccess.ReadWrite), config.FileIncSize);
            m_ReadStreams = new ReadOnlyPageFile[config.ReadStreamCount];
            for (int i = 0; i < m_ReadStreams.Length; i++)
            {
                m_ReadStreams[i] = new ReadOnlyPageFile(config.CreateStream(path, lanlaNix.LocalServer.StreamAccess.Read));
            }

            m_Recycler2 = recycler as lanlaNix.LocalServer.Replication.IBoxRecycler2;
        }
        
        public override void Dispose()
        {
            base.Dispose();
            if (m_ReadStreams != null)
            {
                for (int i = 0; i < m_ReadStreams.Length; i++)
                {
                    m_ReadStreams[i] = C34.m128((ReadOnlyPageFile)m_ReadStreams[i]);
                }
            }
            m_ReadStreams = null;
            m_File = C34.m128(m_File);
        }

        public override bool m463(C72 key)
        {
            return m_File.CTryRead(key);
        }

        public override I254[] CGetReadStreams()
        {
            return m_ReadStreams;
        }

        public override bool p26
        {
            get { return m_File.Stream.Length == 0; }
        }

        public override void m466(C19 log)
        {
            if (log.f81 != null)
            {
                log.f78.Actions = log.f81.Count;
            }
            if (m_Recycler2 != null)
            {
                m_Recycler2.OnReceiving(log.f78);
            }
            lanlaNix.LocalServer.Replication.IBoxRecycler recycler = CGetRecycler();
            C174 buffer = CGetBuffer();
            if (recycler != null)
            {
                log.ToStream(buffer);
            }
            m_File.Save(log.f80);
            lanlaNix.LocalServer.Replication.BoxData boxData = null;
            if (recycler != null)
            {
                if (recycler is lanlaNix.LocalServer.Replication.IBoxRecycler3 ? ((lanlaNix.LocalServer.Replication.IBoxRecycler3)recycler).Enabled() : true)
                {
                    byte[] data = log.f77;
                    if (data == null)
                    {
                        data = new byte[buffer.Length];
                        Buffer.BlockCopy(buffer.GetBuffer(), 0, data, 0, data.Length);
                    }
                    boxData = lanlaNix.LocalServer.Replication.BoxData.Create(data);
                    recycler.OnReceived(log.f78, boxData, true);
                }
            }
            if (m_Recycler2 != null)
            {
                m_Recycler2.OnFlushed(log.f78);
            }
        }
    }
}
