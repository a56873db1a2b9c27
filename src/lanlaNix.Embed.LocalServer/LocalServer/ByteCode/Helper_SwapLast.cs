using System;
using System.IO;
using lanlaNix.LocalServer.IO;
using lanlaNix.LocalServer.Replication;

namespace lanlaNix.ByteCodes
{
    class LastSwapFile : SwapFile
    {
        IPageReader[] m_ReadStreams;
        PageFile m_File;
        IBStream m_SwapStream;
        IBoxRecycler2 m_Recycler2;
   
        volatile bool m_Ready;
        static readonly byte[] s_Empty =  new byte[4];

        public static string CMakeSwapFileName(string path)
        {
            return path + ".swp";
        }

        public LastSwapFile(string path, lanlaNix.LocalServer.DatabaseConfig config, IBoxRecycler recycler)
            : base(config, recycler)
        {
            m_Ready = false;
            if (config.ReadStreamCount < 0)
            {
                config.ReadStreamCount = 0;
            }
            if (config.ReadStreamCount > 99)
            {
                config.ReadStreamCount = 99;
            }
            m_SwapStream = config.CreateStream(CMakeSwapFileName(path), lanlaNix.LocalServer.StreamAccess.ReadWrite);
            m_File = new PageFile(config.CreateStream(path, lanlaNix.LocalServer.StreamAccess.ReadWrite), config.FileIncSize);
            m_ReadStreams = new ReadOnlyPageFile[config.ReadStreamCount];
            for (int i = 0; i < m_ReadStreams.Length; i++)
            {
                m_ReadStreams[i] = new ReadOnlyPageFile(config.CreateStream(path, lanlaNix.LocalServer.StreamAccess.Read));
            }
            ByteBuffer buffer = CGetBuffer();
            buffer.Position = 0;
            bool recovered = true;
            if (m_SwapStream.Length > 0)
            {
                try
                {
                    int Len;
                    if (buffer.CReadLength(m_SwapStream, 0, out Len) && Len != 0)
                    {
                        Msg.Trace.Log("Begin");

                        recovered = false;
                        byte[] Bs = new byte[Len];
                        if (m_SwapStream.Read(0, Bs, 0, Bs.Length) == Bs.Length)
                        {
                            CommitLog log = CommitLog.CParse(Bs, true);
                            if (log != null)
                            {
                                try
                                {
                                    m_File.CWriteAll(log.Pages);
                                    if (recycler != null)
                                    {
                                        if (recycler is IBoxRecycler3 ? ((IBoxRecycler3)recycler).Enabled() : true)
                                        {
                                            recycler.OnReceived(log.Header, BoxData.Create(log.Data), false);
                                        }
                                    }
                                    Msg.Trace.Log("Fixed");

                                    recovered = true;
                                }
                                catch (Exception Er)
                                {
                                    Msg.Fatal.Log(Er.Message);
                                    return;
                                }
                            }
                        }
                    }
                }
                catch (Exception Er)
                {
                    Msg.Fatal.Log(Er.Message);
                }
            }
            if (!recovered)
            {
                Msg.Fatal.Log("Ignore");
            }
            m_SwapStream.BeginWrite(0, 0);
            m_SwapStream.Write(0, s_Empty, 0, s_Empty.Length);
            m_SwapStream.EndWrite();
            m_SwapStream.Flush();
            if (m_SwapStream.Length < buffer.GetBytes().Length)
            {
                m_SwapStream.SetLength(buffer.GetBytes().Length);
            }

            m_Recycler2 = recycler as IBoxRecycler2;

            m_Ready = true;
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
            m_SwapStream = Disposer.CDispose(m_SwapStream);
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
            if (log.Pages.Count >0)
            {
                if (!m_Ready)
                {
                    Msg.Fatal.Raise("DBFile");
                }
                m_Ready = false;

                if (log.Actions != null)
                {
                    log.Header.Actions = log.Actions.Count;
                }
                if (m_Recycler2 != null)
                {
                    m_Recycler2.OnReceiving(log.Header);
                }
                                
                ByteBuffer buffer = CGetBuffer();
                log.CWriteTo(buffer);
                m_SwapStream.BeginWrite(0, 0);
                m_SwapStream.Write(0, buffer.GetBytes(), 0, buffer.Length);
                m_SwapStream.EndWrite();
                m_SwapStream.Flush();
                
                m_File.CWriteAll(log.Pages);

                lanlaNix.LocalServer.Replication.IBoxRecycler recycler = CGetRecycler();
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
                
                m_SwapStream.BeginWrite(0, 0);
                m_SwapStream.Write(0, s_Empty, 0, s_Empty.Length);
                m_SwapStream.EndWrite();
                m_SwapStream.Flush();


                if (m_Recycler2 != null)
                {
                    m_Recycler2.OnFlushed(log.Header);
                }

                m_Ready = true;
            }
        }

    }

}
