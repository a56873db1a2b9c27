/*
 * Reads and writes the 64-byte header-info area that ends at the header page's HeaderSize.
 * IBStreamReader reads ranges from an IBStream, including that area and ranges named by a
 * DirectRef. HeaderInfo holds the area's bytes, reads and writes longs in it, and turns it into
 * BoxData as a commit record that writes those bytes back at Start, so the area can be replicated
 * like any other commit.
 */
using lanlaNix.ByteCodes;
using System;
using lanlaNix.LocalServer.IO;
namespace lanlaNix.LocalServer.Replication
{
    public sealed class IBStreamReader : IDisposable
    {
        IBStream defstream;
        public IBStreamReader(IBStream _stream)
        {
            this.defstream = _stream;
        }

        public int Read(long position, byte[] buffer, int offset, int count)
        {
            int ret = this.defstream.Read(position, buffer, offset, count);
            // A negative count from the stream is reported as 0 bytes read.
            if (ret < 0)
            {
                return 0;
            }
            return ret;
        }

        public BEntity Read(DirectRef dref)
        {
            // A null reference, or one with a length below 1, yields null. Otherwise the entity's
            // AppID and Length are the reference's address and length, and Value is filled from
            // that range.
            if (dref == null || dref.Length < 1)
            {
                return null;
            }
            var ret = new BEntity();
            ret.AppID = dref.Address;
            ret.Length = dref.Length;
            ret.Value = new byte[ret.Length];
            this.Read(ret.AppID, ret.Value, 0, ret.Length);
            return ret;
        }

        public HeaderInfo ReadHeaderInfo()
        {
            var buffer = new byte[HeaderInfo.MaxLength];
            this.Read(FileHeader.HeaderPage.HeaderSize - HeaderInfo.MaxLength, buffer, 0, buffer.Length);
            return new HeaderInfo(buffer);
        }


        public long Length
        {
            get
            {
                return this.defstream.Length;
            }
        }

        public void Dispose()
        {
            this.defstream = DisposeHelper.SafeDispose(this.defstream);
        }


        public void Close()
        {
            this.Dispose();
        }

    }
    public sealed class HeaderInfo
    {
        public static readonly int MaxLength = 64;
        public static readonly int Start = FileHeader.HeaderPage.HeaderSize - MaxLength;
        public readonly byte[] Buffer;
        public HeaderInfo(byte[] bs)
        {
            this.Buffer = bs;
        }
        public HeaderInfo()
            : this(new byte[MaxLength])
        { }
        public BoxData AsBoxData()
        {
            var tree = new CommitRecord(Socket.Empty);
            CommitLogHelper.Write(tree, FileHeader.HeaderPage.HeaderSize - HeaderInfo.MaxLength, HeaderInfo.MaxLength, this.Buffer, 0);
            var buf = new ByteArrayBuffer(512);
            tree.ToStream(buf);
            // Only buf.Length bytes are copied out of GetBuffer() into the returned record.
            var buffer = new byte[buf.Length];
            System.Buffer.BlockCopy(buf.GetBuffer(), 0, buffer, 0, buffer.Length);
            return new BoxData(buffer);
        }

        public void WriteLong(int pos, long value)
        {
            // Negative positions count back from the end of the 64-byte area, so pos -8 becomes
            // 56, the last eight bytes.
            if (pos < 0)
            {
                pos = MaxLength + pos;
            }
            new ByteArrayBuffer(this.Buffer) { Position = pos }.Write(value);
        }

        public long ReadLong(int pos)
        {
            if (pos < 0)
            {
                pos = MaxLength + pos;
            }
            return new ByteArrayBuffer(this.Buffer) { Position = pos }.ReadInt64();
        }

    }
}
