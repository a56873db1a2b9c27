/*
 * Database configuration whose streams hold no data. Every CreateStream returns a CacheStream that
 * ignores writes and refuses reads. The stream reports length changes back into the config's
 * public Length field instead of storing anything.
 */
using System;

namespace lanlaNix.LocalServer.IO
{
    public class CacheStreamConfig : DatabaseConfig
    {
        /// <summary>
        /// Holds the last value passed to SetLength on any stream created from this config; it
        /// starts at 0.
        /// </summary>
        public long Length = 0;

        public CacheStreamConfig()
        {
            this.ReadStreamCount = 1;
            this.SwapFileBuffer = 1;
            base.CacheLength = long.MaxValue - 1024;
            this.FileIncSize = 1;
        }

        public override SwapType GetSwapType()
        {
            return SwapType.None;
        }

        public override bool ExistsStream(string path)
        {
            return false;
        }

        /// <summary>
        /// Path and access are ignored; each call builds a new stream of length 0 tied to this
        /// config.
        /// </summary>
        public override IBStream CreateStream(string path, StreamAccess access)
        {
            return new CacheStream(0, this);
        }

        internal sealed class CacheStream : IDisposable, IBStream
        {
            readonly private long len;
            readonly private CacheStreamConfig conf;

            public CacheStream(long len, CacheStreamConfig conf)
            {
                this.len = len;
                this.conf = conf;
            }


            /// <summary>
            /// Fixed at construction; SetLength does not change it.
            /// </summary>
            public long Length
            {
                get { return len; }
            }

            public void BeginWrite(long appID, int maxLen)
            {
                
            }

            public void Dispose()
            {
                
            }

            public void EndWrite()
            {
                
            }

            public void Flush()
            {
               
            }

            /// <summary>
            /// With a null config, as ReadonlyStreamConfig passes for read-write requests, the new
            /// length is discarded.
            /// </summary>
            public void SetLength(long value)
            {
                if (this.conf != null)
                {
                    this.conf.Length = value;
                }
            }

            public void Write(long position, byte[] buffer, int offset, int count)
            {
               
            }

            /// <summary>
            /// Reading is not supported at all, so nothing written through this stream can be read
            /// back.
            /// </summary>
            public int Read(long position, byte[] buffer, int offset, int count)
            {
                throw new NotSupportedException();
            }
        }



    }
}
