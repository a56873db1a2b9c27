using lanlaNix.LocalServer.IO;
using System;

namespace lanlaNix.ByteCodes
{

    internal sealed class ReadOnlyPageFile : IDisposable, IRandomAccessReader
    {
        IBStream stream;

        public ReadOnlyPageFile(IBStream stream)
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

        int IRandomAccessReader.ReadAt(long position, byte[] buffer, int offset, int count)
        {
            return Read(position, buffer, offset, count);
        }

        public void Dispose()
        {
            stream = DisposeHelper.SafeDispose(stream);
        }
    }
}
