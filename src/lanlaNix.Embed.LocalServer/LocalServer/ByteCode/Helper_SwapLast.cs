using System;
using System.IO;
using lanlaNix.LocalServer.IO;
using lanlaNix.LocalServer.Replication;

namespace lanlaNix.ByteCodes
{
    class LastSwapFile : C256
    {
        I254[] m_ReadStreams;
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
            C174 buffer = CGetBuffer();
            buffer.Position = 0;
            bool recovered = true;
            if (m_SwapStream.Length > 0)
            {
                try
                {
                    int Len;
                    if (buffer.Read(m_SwapStream, 0, out Len) && Len != 0)
                    {
                        C280.f711.m511("Begin");

                        recovered = false;
                        byte[] Bs = new byte[Len];
                        if (m_SwapStream.Read(0, Bs, 0, Bs.Length) == Bs.Length)
                        {
                            C19 log = C19.Load(Bs, true);
                            if (log != null)
                            {
                                try
                                {
                                    m_File.Save(log.f80);
                                    if (recycler != null)
                                    {
                                        if (recycler is IBoxRecycler3 ? ((IBoxRecycler3)recycler).Enabled() : true)
                                        {
                                            recycler.OnReceived(log.f78, BoxData.Create(log.f77), false);
                                        }
                                    }
                                    C280.f711.m511("Fixed");

                                    recovered = true;
                                }
                                catch (Exception Er)
                                {
                                    C280.f713.m511(Er.Message);
                                    return;
                                }
                            }
                        }
                    }
                }
                catch (Exception Er)
                {
                    C280.f713.m511(Er.Message);
                }
            }
            if (!recovered)
            {
                C280.f713.m511("Ignore");
            }
            m_SwapStream.BeginWrite(0, 0);
            m_SwapStream.Write(0, s_Empty, 0, s_Empty.Length);
            m_SwapStream.EndWrite();
            m_SwapStream.Flush();
            if (m_SwapStream.Length < buffer.GetBuffer().Length)
            {
                m_SwapStream.SetLength(buffer.GetBuffer().Length);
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
                    m_ReadStreams[i] = C34.m128((ReadOnlyPageFile)m_ReadStreams[i]);
                }
            }
            m_ReadStreams = null;
            m_File = C34.m128(m_File);
            m_SwapStream = C34.m128(m_SwapStream);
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
            if (log.f80.Count >0)
            {
                if (!m_Ready)
                {
                    C280.f713.m509("DBFile");
                }
                m_Ready = false;

                if (log.f81 != null)
                {
                    log.f78.Actions = log.f81.Count;
                }
                if (m_Recycler2 != null)
                {
                    m_Recycler2.OnReceiving(log.f78);
                }
                                
                C174 buffer = CGetBuffer();
                log.ToStream(buffer);
                m_SwapStream.BeginWrite(0, 0);
                m_SwapStream.Write(0, buffer.GetBuffer(), 0, buffer.Length);
                m_SwapStream.EndWrite();
                m_SwapStream.Flush();
                
                m_File.Save(log.f80);

                lanlaNix.LocalServer.Replication.IBoxRecycler recycler = CGetRecycler();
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
                
                m_SwapStream.BeginWrite(0, 0);
                m_SwapStream.Write(0, s_Empty, 0, s_Empty.Length);
                m_SwapStream.EndWrite();
                m_SwapStream.Flush();


                if (m_Recycler2 != null)
                {
                    m_Recycler2.OnFlushed(log.f78);
                }

                m_Ready = true;
            }
        }

    }

}
