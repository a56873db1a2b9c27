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
            if (ret < 0)
            {
                return 0;
            }
            return ret;
        }

        public BEntity Read(DirectRef dref)
        {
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
            this.Read(C62.C63.f189 - HeaderInfo.MaxLength, buffer, 0, buffer.Length);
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
            this.defstream = C34.m128(this.defstream);
        }


        public void Close()
        {
            this.Dispose();
        }

    }
    public sealed class HeaderInfo
    {
        public static readonly int MaxLength = 64;
        public static readonly int Start = C62.C63.f189 - MaxLength;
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
            var tree = new C19(Socket.Empty);
            C23.Write(tree, C62.C63.f189 - HeaderInfo.MaxLength, HeaderInfo.MaxLength, this.Buffer, 0);
            var buf = new C174(512);
            tree.ToStream(buf);
            var buffer = new byte[buf.Length];
            System.Buffer.BlockCopy(buf.GetBuffer(), 0, buffer, 0, buffer.Length);
            return new BoxData(buffer);
        }

        public void WriteLong(int pos, long value)
        {
            if (pos < 0)
            {
                pos = MaxLength + pos;
            }
            new C174(this.Buffer) { Position = pos }.m80(value);
        }

        public long ReadLong(int pos)
        {
            if (pos < 0)
            {
                pos = MaxLength + pos;
            }
            return new C174(this.Buffer) { Position = pos }.m319();
        }

    }
}
