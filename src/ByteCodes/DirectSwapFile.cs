/*
 * Persists each commit record by writing its changed pages straight into the page file, with no
 * side journal, and hands the serialized record to the replication recycler when one is present.
 * The constructor opens one read-write PageFile plus a clamped number of read-only streams on the
 * same path. WriteLog brackets the page save with the optional IBoxRecycler2 receiving and flushed
 * notifications.
 */
using System;
using System.IO;
using lanlaNix.LocalServer.IO;

namespace lanlaNix.ByteCodes
{
    sealed class DirectSwapFile : SwapFileBase
    {
        IRandomAccessReader[] m_ReadStreams;
        PageFile m_File;
        lanlaNix.LocalServer.Replication.IBoxRecycler2 m_Recycler2;
        public DirectSwapFile(string path, lanlaNix.LocalServer.DatabaseConfig config, lanlaNix.LocalServer.Replication.IBoxRecycler recycler)
            : base(config, recycler)
        {
            // A swap stream beside the path marks a file last opened in the journaled mode, so
            // opening it in this mode is refused with a type mismatch.
            if (config.ExistsStream(LastSwapFile.MakeSwapFileName(path)))
            {
                MessageTemplate.DatabaseTypeMismatch.ThrowError(lanlaNix.LocalServer.SwapType.Last, LastSwapFile.MakeSwapFileName(path));
            }
            // Clamps the configured count into 0..99 and writes it back into config, so later
            // readers of the config see the clamped value; for example 150 becomes 99.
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
                    m_ReadStreams[i] = DisposeHelper.SafeDispose((ReadOnlyPageFile)m_ReadStreams[i]);
                }
            }
            m_ReadStreams = null;
            m_File = DisposeHelper.SafeDispose(m_File);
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
            if (log.LoggedActions != null)
            {
                log.ReplicationSocket.Actions = log.LoggedActions.Count;
            }
            if (m_Recycler2 != null)
            {
                m_Recycler2.OnReceiving(log.ReplicationSocket);
            }
            lanlaNix.LocalServer.Replication.IBoxRecycler recycler = GetRecycler();
            ByteArrayBuffer buffer = GetBuffer();
            // The record is serialized into the shared buffer only when a recycler will consume
            // it; without one the buffer is left untouched.
            if (recycler != null)
            {
                log.ToStream(buffer);
            }
            m_File.Save(log.ChangedPages);
            lanlaNix.LocalServer.Replication.BoxData boxData = null;
            if (recycler != null)
            {
                // A recycler that is not an IBoxRecycler3 counts as enabled.
                if (recycler is lanlaNix.LocalServer.Replication.IBoxRecycler3 ? ((lanlaNix.LocalServer.Replication.IBoxRecycler3)recycler).Enabled() : true)
                {
                    byte[] data = log.Buffer;
                    // When the record carries no byte array of its own, the first buffer.Length
                    // bytes are copied out, because the shared buffer is overwritten by the next
                    // serialization.
                    if (data == null)
                    {
                        data = new byte[buffer.Length];
                        Buffer.BlockCopy(buffer.GetBuffer(), 0, data, 0, data.Length);
                    }
                    boxData = lanlaNix.LocalServer.Replication.BoxData.Create(data);
                    recycler.OnReceived(log.ReplicationSocket, boxData, true);
                }
            }
            if (m_Recycler2 != null)
            {
                m_Recycler2.OnFlushed(log.ReplicationSocket);
            }
        }
    }
}
