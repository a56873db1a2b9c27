/*
 * Journals each commit record to a companion stream named path plus ".swp" before its pages are
 * written to the main page file, then overwrites the start of that stream with four zero bytes
 * once the page save and the replication hand-off are done. On construction, a record left in the
 * swap stream is loaded and replayed into the page file and the recycler, after which the stream
 * is reset. The volatile m_Ready flag is false during construction and while a WriteLog is in
 * progress, and WriteLog refuses to start while it is false.
 */
using System;
using System.IO;
using lanlaNix.LocalServer.IO;
using lanlaNix.LocalServer.Replication;

namespace lanlaNix.ByteCodes
{
    class LastSwapFile : SwapFileBase
    {
        IRandomAccessReader[] m_ReadStreams;
        PageFile m_File;
        IBStream m_SwapStream;
        IBoxRecycler2 m_Recycler2;
   
        volatile bool m_Ready;
        static readonly byte[] s_Empty =  new byte[4];

        public static string MakeSwapFileName(string path)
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
            m_SwapStream = config.CreateStream(MakeSwapFileName(path), lanlaNix.LocalServer.StreamAccess.ReadWrite);
            m_File = new PageFile(config.CreateStream(path, lanlaNix.LocalServer.StreamAccess.ReadWrite), config.FileIncSize);
            m_ReadStreams = new ReadOnlyPageFile[config.ReadStreamCount];
            for (int i = 0; i < m_ReadStreams.Length; i++)
            {
                m_ReadStreams[i] = new ReadOnlyPageFile(config.CreateStream(path, lanlaNix.LocalServer.StreamAccess.Read));
            }
            ByteArrayBuffer buffer = GetBuffer();
            buffer.Position = 0;
            bool recovered = true;
            // Replay is attempted only when buffer.Read reports success and a nonzero Len at
            // offset 0. recovered is set false first, so a short read or a record that fails to
            // load ends in the Ignore message below.
            if (m_SwapStream.Length > 0)
            {
                try
                {
                    int Len;
                    if (buffer.Read(m_SwapStream, 0, out Len) && Len != 0)
                    {
                        MessageTemplate.TryingRepair.Log("Begin");

                        recovered = false;
                        byte[] Bs = new byte[Len];
                        // Reads Len bytes from offset 0 for CommitRecord.Load; if fewer bytes come
                        // back, recovered stays false.
                        if (m_SwapStream.Read(0, Bs, 0, Bs.Length) == Bs.Length)
                        {
                            CommitRecord log = CommitRecord.Load(Bs, true);
                            if (log != null)
                            {
                                try
                                {
                                    m_File.Save(log.ChangedPages);
                                    if (recycler != null)
                                    {
                                        if (recycler is IBoxRecycler3 ? ((IBoxRecycler3)recycler).Enabled() : true)
                                        {
                                            // Replayed records pass false as the last argument,
                                            // whereas live writes in WriteLog pass true.
                                            recycler.OnReceived(log.ReplicationSocket, BoxData.Create(log.Buffer), false);
                                        }
                                    }
                                    MessageTemplate.TryingRepair.Log("Fixed");

                                    recovered = true;
                                }
                                catch (Exception Er)
                                {
                                    MessageTemplate.SwapFileBroken.Log(Er.Message);
                                    // A failed replay returns from the constructor here. The swap
                                    // contents are not reset, m_Recycler2 is not assigned and
                                    // m_Ready stays false, so later WriteLog calls with changed
                                    // pages throw.
                                    return;
                                }
                            }
                        }
                    }
                }
                catch (Exception Er)
                {
                    MessageTemplate.SwapFileBroken.Log(Er.Message);
                }
            }
            if (!recovered)
            {
                MessageTemplate.SwapFileBroken.Log("Ignore");
            }
            // Whatever the outcome of replay, the pending record is discarded by writing s_Empty
            // at offset 0 and flushing, the same reset WriteLog performs after each commit.
            m_SwapStream.BeginWrite(0, 0);
            m_SwapStream.Write(0, s_Empty, 0, s_Empty.Length);
            m_SwapStream.EndWrite();
            m_SwapStream.Flush();
            // Pre-extends the swap stream to at least the size of the buffer's backing array.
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
                    m_ReadStreams[i] = DisposeHelper.SafeDispose((ReadOnlyPageFile)m_ReadStreams[i]);
                }
            }
            m_ReadStreams = null;
            m_File = DisposeHelper.SafeDispose(m_File);
            m_SwapStream = DisposeHelper.SafeDispose(m_SwapStream);
        }

        public override bool TryRead(FileAddress key)
        {
            return m_File.TryRead(key);
        }

        public override IRandomAccessReader[] GetReadStreams()
        {
            return m_ReadStreams;
        }

        public override bool IsEmpty
        {
            get { return m_File.Stream.Length == 0; }
        }

        public override void WriteLog(CommitRecord log)
        {
            // A record with no changed pages is skipped entirely, including the recycler
            // notifications.
            if (log.ChangedPages.Count >0)
            {
                // m_Ready is false until the constructor finishes and for the span of another
                // WriteLog, including one that threw before reaching its end, so this call throws
                // SwapFileBroken in those states.
                if (!m_Ready)
                {
                    MessageTemplate.SwapFileBroken.ThrowError("DBFile");
                }
                m_Ready = false;

                if (log.LoggedActions != null)
                {
                    log.ReplicationSocket.Actions = log.LoggedActions.Count;
                }
                if (m_Recycler2 != null)
                {
                    m_Recycler2.OnReceiving(log.ReplicationSocket);
                }
                                
                ByteArrayBuffer buffer = GetBuffer();
                log.ToStream(buffer);
                // The record is written and flushed to the swap stream before Save touches the
                // page file, so an interrupted Save leaves a complete record for the constructor
                // to replay.
                m_SwapStream.BeginWrite(0, 0);
                m_SwapStream.Write(0, buffer.GetBuffer(), 0, buffer.Length);
                m_SwapStream.EndWrite();
                m_SwapStream.Flush();
                
                m_File.Save(log.ChangedPages);

                lanlaNix.LocalServer.Replication.IBoxRecycler recycler = GetRecycler();
                lanlaNix.LocalServer.Replication.BoxData boxData = null;
                if (recycler != null)
                {
                    if (recycler is lanlaNix.LocalServer.Replication.IBoxRecycler3 ? ((lanlaNix.LocalServer.Replication.IBoxRecycler3)recycler).Enabled() : true)
                    {
                        byte[] data = log.Buffer;
                        // Copies the first buffer.Length bytes when the record has no byte array
                        // of its own, because the shared buffer is reused by the next call.
                        if (data == null)
                        {
                            data = new byte[buffer.Length];
                            Buffer.BlockCopy(buffer.GetBuffer(), 0, data, 0, data.Length);
                        }
                        boxData = lanlaNix.LocalServer.Replication.BoxData.Create(data);
                        recycler.OnReceived(log.ReplicationSocket, boxData, true);
                    }
                }
                
                // The swap is cleared only after the recycler has the record. An interruption
                // before this point makes the next open replay both the page save and the
                // OnReceived call.
                m_SwapStream.BeginWrite(0, 0);
                m_SwapStream.Write(0, s_Empty, 0, s_Empty.Length);
                m_SwapStream.EndWrite();
                m_SwapStream.Flush();


                if (m_Recycler2 != null)
                {
                    m_Recycler2.OnFlushed(log.ReplicationSocket);
                }

                m_Ready = true;
            }
        }

    }

}
