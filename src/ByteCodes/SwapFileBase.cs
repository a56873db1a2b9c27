/*
 * Base for the two page-file writers. It owns the serialization buffer, sized from
 * config.SwapFileBuffer, and the replication recycler, which subclasses reach through GetBuffer
 * and GetRecycler. Create picks the journaled LastSwapFile when the configured swap type is Last
 * and DirectSwapFile otherwise.
 */
using System;
using lanlaNix.LocalServer.IO;

namespace lanlaNix.ByteCodes
{
    abstract class SwapFileBase : IDisposable
    {
        ByteArrayBuffer m_Buffer;
        lanlaNix.LocalServer.Replication.IBoxRecycler m_Recycler;
        public abstract bool IsEmpty { get; }
        public abstract IRandomAccessReader[] GetReadStreams();
        public abstract bool TryRead(FileAddress key);
        public abstract void WriteLog(CommitRecord log);

        public SwapFileBase(lanlaNix.LocalServer.DatabaseConfig config, lanlaNix.LocalServer.Replication.IBoxRecycler recycler)
        {
            m_Buffer = SwapFileBufferFactory.Create(config.SwapFileBuffer);
            m_Recycler = recycler;
        }

        protected ByteArrayBuffer GetBuffer()
        {
            return m_Buffer;
        }

        protected lanlaNix.LocalServer.Replication.IBoxRecycler GetRecycler()
        {
            return m_Recycler;
        }
        
        /// <summary>
        /// Subclasses call this first, then release their own streams.
        /// </summary>
        public virtual void Dispose()
        {
            m_Buffer = DisposeHelper.SafeDispose(m_Buffer);
            m_Recycler = null;
        }
     
        /// <summary>
        /// Needs at least one read stream; a ReadStreamCount of 0 leaves the array empty and
        /// indexing it throws.
        /// </summary>
        public IRandomAccessReader GetFirstReadStream()
        {
            return GetReadStreams()[0];
        }

        public static SwapFileBase Create(lanlaNix.LocalServer.DatabaseConfig config, string path, lanlaNix.LocalServer.Replication.IBoxRecycler recycler)
        {
            SwapFileBase swap;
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

        /// <summary>
        /// The cast holds for both subclasses, which fill their read stream arrays with
        /// ReadOnlyPageFile.
        /// </summary>
        public ReadOnlyPageFile GetFirstPageFile()
        {
            return (ReadOnlyPageFile)GetFirstReadStream();
        }
    }
}
