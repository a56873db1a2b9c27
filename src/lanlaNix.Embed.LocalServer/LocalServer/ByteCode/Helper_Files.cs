using System;
using System.IO;
using lanlaNix.LocalServer.IO;

namespace lanlaNix.ByteCodes
{
    sealed class DirectSwapFile : SwapFile
    {
        IPageReader[] m_ReadStreams;
        PageFile m_File;
        lanlaNix.LocalServer.Replication.IBoxRecycler2 m_Recycler2;
        public DirectSwapFile(string path, lanlaNix.LocalServer.DatabaseConfig config, lanlaNix.LocalServer.Replication.IBoxRecycler recycler)
            : base(config, recycler)
        {
            if (config.ExistsStream(LastSwapFile.CMakeSwapFileName(path)))
            {
                Msg.SwapFileExists.Raise(lanlaNix.LocalServer.SwapType.Last, LastSwapFile.CMakeSwapFileName(path));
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
                    m_ReadStreams[i] = Disposer.CDispose((ReadOnlyPageFile)m_ReadStreams[i]);
                }
            }
            m_ReadStreams = null;
            m_File = Disposer.CDispose(m_File);
        }

        public override bool CTryRead(PageKey key)
        {
            return m_File.CTryRead(key);
        }

        public override IPageReader[] CGetReadStreams()
        {
            return m_ReadStreams;
        }

        public override bool IsEmpty
        {
            get { return m_File.Stream.Length == 0; }
        }

        public override void CWriteLog(CommitLog log)
        {
            if (log.Actions != null)
            {
                log.Header.Actions = log.Actions.Count;
            }
            if (m_Recycler2 != null)
            {
                m_Recycler2.OnReceiving(log.Header);
            }
            lanlaNix.LocalServer.Replication.IBoxRecycler recycler = CGetRecycler();
            ByteBuffer buffer = CGetBuffer();
            if (recycler != null)
            {
                log.CWriteTo(buffer);
            }
            m_File.CWriteAll(log.Pages);
            lanlaNix.LocalServer.Replication.BoxData boxData = null;
            if (recycler != null)
            {
                if (recycler is lanlaNix.LocalServer.Replication.IBoxRecycler3 ? ((lanlaNix.LocalServer.Replication.IBoxRecycler3)recycler).Enabled() : true)
                {
                    byte[] data = log.Data;
                    if (data == null)
                    {
                        data = new byte[buffer.Length];
                        Buffer.BlockCopy(buffer.GetBytes(), 0, data, 0, data.Length);
                    }
                    boxData = lanlaNix.LocalServer.Replication.BoxData.Create(data);
                    recycler.OnReceived(log.Header, boxData, true);
                }
            }
            if (m_Recycler2 != null)
            {
                m_Recycler2.OnFlushed(log.Header);
            }
        }
    }
}
