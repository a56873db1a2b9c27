/*
 * Keeps a database's streams entirely in memory as byte arrays. The first path passed to
 * CreateStream becomes the main stream, backed by the array given to the constructor. Every later
 * path gets its own wrapper, created empty on first request and returned again on later requests.
 * GetStream hands back the main stream's current array, so the database contents can be taken out
 * after writing.
 */
using System;
using System.Collections.Generic;

namespace lanlaNix.LocalServer.IO
{
    public class BoxMemoryStreamConfig : DatabaseConfig
    {
        string mainPath;
        MSWrap mainMS;

        Dictionary<string, MSWrap> dic = new Dictionary<string, MSWrap>();

        public BoxMemoryStreamConfig(byte[] ms)
        {
            this.mainMS = new MSWrap(ms);
            this.FileIncSize = (int)MB(10);
            this.SwapFileBuffer = 1;
        }

        public BoxMemoryStreamConfig()
            : this(new byte[0])
        {
        }

        public override IBStream CreateStream(string path, StreamAccess access)
        {
            // The first call fixes the main path, and it stays set until Dispose. The order of the
            // first CreateStream calls therefore decides which file the constructor's bytes serve.
            if (this.mainPath == null)
            {
                this.mainPath = path;
            }
            if (this.mainPath == path)
            {
                return this.mainMS;
            }
            MSWrap ms;
            if (!this.dic.TryGetValue(path, out ms))
            {
                ms = new MSWrap(new byte[0]);
                this.dic.Add(path, ms);
            }
            return ms;
        }

        public override bool ExistsStream(string path)
        {
            return (path == this.mainPath || this.dic.ContainsKey(path));
        }





        public override SwapType GetSwapType()
        {
            return SwapType.None;
        }


        public override void Dispose()
        {
            base.Dispose();
            // The base config is disposed before the main wrapper, and the other paths' wrappers
            // are dropped along with the dictionary.
            this.mainMS = ByteCodes.DisposeHelper.SafeDispose(this.mainMS);
            this.dic = null;
            this.mainPath = null;
        }

        public byte[] GetStream()
        {
            return this.mainMS.bs;
        }

        sealed class MSWrap : IDisposable, IBStream
        {
            internal byte[] bs;

            public MSWrap(byte[] bs)
            {
                this.bs = bs;
            }

            public void Flush()
            {
            }

            public long Length
            {
                get { return this.bs.Length; }
            }

            /// <summary>
            /// Arrays only grow. Zero resets to an empty array, and a larger value copies into a
            /// new array of that size. A smaller nonzero value leaves the array as it is, so a
            /// 100-byte stream given SetLength(40) still reports Length 100.
            /// </summary>
            public void SetLength(long value)
            {
                if (value == 0)
                {
                    this.bs = new byte[0];
                }

                if (value > this.bs.Length)
                {
                    var tmp = new byte[value];
                    Buffer.BlockCopy(this.bs, 0, tmp, 0, this.bs.Length);
                    this.bs = tmp;
                }
            }

            public int Read(long position, byte[] buffer, int offset, int count)
            {
                // Read and Write never grow the array, so a range past its end makes
                // Buffer.BlockCopy throw and writers must call SetLength first. Positions above
                // int.MaxValue throw OverflowException from the checked cast.
                Buffer.BlockCopy(this.bs, checked((int)position), buffer, offset, count);
                return count;
            }

            public void Write(long position, byte[] buffer, int offset, int count)
            {
                Buffer.BlockCopy(buffer, offset, this.bs, checked((int)position), count);
            }



            public void Dispose()
            {
            }

            public void BeginWrite(long appID, int maxLen)
            {
            }

            public void EndWrite()
            {
            }
        }
    }
}
