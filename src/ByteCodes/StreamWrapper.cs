/*
 * Adapts an ordinary Stream to the positioned IBStream interface. StreamWrapper's factories build
 * a WrappedStream that seeks to the given position before every read or write. It can also flush
 * before reads and run a callback once when disposed.
 */
using System;
using System.IO;
using lanlaNix.LocalServer.IO;
namespace lanlaNix.ByteCodes
{
    internal sealed class StreamWrapper
    {
        /// <summary>
        /// Shortcut for a wrapper that never flushes before reads and has no dispose callback.
        /// </summary>
        public static WrappedStream<S> Wrap<S>(S stream) where S : Stream
        {
            return new WrappedStream<S>(false, null, stream);

        }
        public static WrappedStream<S> Wrap<S>(bool v, ActionCallback endo, S stream) where S : Stream
        {
            return new WrappedStream<S>(v, endo, stream);
        }
    }

    internal sealed class WrappedStream<S> : IDisposable, IBStream where S : Stream
    {
        S stream;
        readonly bool flush;
        ActionCallback endo;

        public WrappedStream(bool v, ActionCallback endo, S stream)
        {
            this.stream = stream;
            this.flush = v;
            this.endo = endo;
        }


        public void Flush()
        {
            this.stream.Flush();
        }

        public void SetLength(long value)
        {
            this.stream.SetLength(value);
        }

        /// <summary>
        /// With the flush flag set, pending writes reach the stream before repositioning, so the
        /// read sees them. A single Stream.Read may return fewer than count bytes, and that count
        /// is passed back as is.
        /// </summary>
        public int Read(long position, byte[] buffer, int offset, int count)
        {
            if (this.flush)
            {
                this.stream.Flush();
            }
            this.stream.Position = position;
            return this.stream.Read(buffer, offset, count);
        }


        public void Write(long position, byte[] buffer, int offset, int count)
        {
            this.stream.Position = position;
            this.stream.Write(buffer, offset, count);
        }



        public long Length
        {
            get { return this.stream.Length; }
        }

        /// <summary>
        /// The callback runs after the stream is disposed and is then cleared, so a second Dispose
        /// does not run it again.
        /// </summary>
        public void Dispose()
        {
            this.stream = DisposeHelper.SafeDispose(this.stream);
            if (this.endo != null)
            {
                this.endo();
                this.endo = null;
            }
        }

        /// <summary>
        /// Beginning and ending a write batch do nothing here; each Write goes straight to the
        /// stream.
        /// </summary>
        public void BeginWrite(long appID, int maxLen)
        {
        }
        public void EndWrite()
        {

        }

    }





}
