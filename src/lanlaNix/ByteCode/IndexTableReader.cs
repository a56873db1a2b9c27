using lanlaNix.LocalServer.IO;
using System;

namespace lanlaNix.ByteCodes
{

    internal sealed class IndexTableReader : IDisposable, ICacheReader
    {
        IBStream stream;

        public IndexTableReader(IBStream stream)
        {
            this.stream = stream;
        }

        public int Read(long position, byte[] buffer, int offset, int count)
        {
            int had = stream.Read(position, buffer, offset, count);
            if (had < count)
            {
                if (had < 0)
                {
                    had = 0;
                }
                Array.Clear(buffer, offset + had, count - had);
            }
            return count;
        }

        public void Dispose()
        {
            stream = DisposeUtil.TryDispose(stream);
        }
    }
}
