/*
 * Serves a fixed set of caller-supplied streams as the database's read streams. Any read-write
 * request gets a CacheStream that discards writes.
 */
using lanlaNix.ByteCodes;
using System;
using System.IO;

namespace lanlaNix.LocalServer.IO
{
    public class ReadonlyStreamConfig : DatabaseConfig
    {
        Stream[] readStreams;

        int count;

        public ReadonlyStreamConfig(params Stream[] readStreams)
        {
            SwapFileBuffer = 1;
            this.readStreams = readStreams;
            ReadStreamCount = (SByte)readStreams.Length;
            count = readStreams.Length;

        }

        public override SwapType GetSwapType()
        {
            return SwapType.None;
        }

        public override bool ExistsStream(string path)
        {
            return false;
        }

        public override IBStream CreateStream(string path, StreamAccess access)
        {
            if (access == StreamAccess.ReadWrite)
            {
                return new CacheStreamConfig.CacheStream(32, null);
            }
            // Streams are handed out from the end of the array: with three streams, the first call
            // gets index 2, the next 1, then 0.
            count--;
            return StreamWrapper.Wrap<Stream>(this.readStreams[count]);
        }
    }
}
