using System;
using lanlaNix.LocalServer;
using lanlaNix.LocalServer.IO;

namespace lanlaNix.ByteCodes
{
    internal sealed class C276
    {
        internal readonly C270.C272 f697;
        public static I259 m502(C263 entry, C174 buffer)
        {
            var bs = new byte[buffer.Length];
            Buffer.BlockCopy(buffer.GetBuffer(), 0, bs, 0, bs.Length);
            var ws = new C277(bs);
            return ws.m174(entry, null);
        }
        public C276(C270.C272 session)
        {
            this.f697 = session;
        }
        public C72 m53(int size, byte[] data, int offset, int count)
        {
            if (count > size)
            {
                C281.m514();
            }
            if (data == null)
            {
                return this.f697.m176(size, C261.f642).m81();
            }
            byte[] bytes = new byte[count];
            System.Buffer.BlockCopy(data, offset, bytes, 0, bytes.Length);
            var value = new C277(bytes);
            return this.f697.m176(size, value).m81();
        }
        public void m108(C72 address, byte[] data, int offset, int count)
        {
            if (count > address.f210)
            {
                C281.m514();
            }
            byte[] bytes = new byte[count];
            System.Buffer.BlockCopy(data, offset, bytes, 0, bytes.Length);
            var value = new C277(bytes);
            this.f697.m108(address, value);
        }
        public void m177(C72 address)
        {
            this.f697.m177(address);
        }
        public C277 m503(C72 address)
        {
            return (C277)this.f697.m37(address).m473(C277.C278.f702);
        }
        public byte[] m28(C72 address)
        {
            return this.m503(address).m28();
        }
        internal V m504<V>(C72 address, C102<V> serializer) where V : class
        {
            var buffer = new C174(this.m28(address));
            return (V)serializer.m162(buffer);
        }

        public C72 m505<V>(V value, C102<V> serializer, C94 context, int size) where V : class
        {
            var buffer = f697.m488();
            buffer.Position = 0;//start
            C173 after = buffer;
            serializer.m161(after, value, context);
            var p20 = after.Length;

            if (size > 0)
            {
                if (size > p20)
                {
                    p20 = size;
                }
            }
            else
            {
                p20 = C62.m173(p20);
            }
            return this.m53(p20, after.GetBuffer(), 0, after.Length);
        }

        /// <summary>
        /// update : limited by keyaddress.Size
        /// </summary>
        public void m506<V>(C72 address, V value, C102<V> serializer) where V : class
        {
            if (address.m187())
            {
                C281.m514();
            }
            var buffer = f697.m488();
            buffer.Position = 0;//start
            C173 after = buffer;
            serializer.m161(after, value);
            if (after.Length > address.f210)
            {
                C280.f714.m509(address.f210, after.Length);
            }
            this.m108(address, after.GetBuffer(), 0, after.Length);
        }

        /// <summary>
        /// return oldAddress, or a new one when the value no longer fits
        /// </summary>
        internal C72 m507<V>(C72 address, V value, C102<V> serializer, C94 context) where V : class
        {
            if (address.m187())
            {
                return C281.m514<C72>();
            }
            var buffer = f697.m488();
            buffer.Position = 0;//start
            C173 after = buffer;
            serializer.m161(after, value, context);

            if (after.Length <= address.f210)
            {
                m108(address, after.GetBuffer(), 0, after.Length);
                return address;//old address
            }
            else
            {
                m177(address);
                var size = C62.m173(after.Length);
                return m53(size, after.GetBuffer(), 0, after.Length);
            }
        }

        internal sealed class C277 : I258
        {
            private byte[] data;
            public bool f699;
            public lanlaNix.LocalServer.Local f700;
            public object[] f701;
            public C277(byte[] bytes)
            {
                this.data = bytes;
            }
            public byte[] m28()
            {
                return this.data;
            }
            public I259 m174(C263 entry, C174 buffer)
            {
                return new Writer(this, entry.m81());
            }
            public sealed class C278 : I260
            {
                public I258 m168(C263 entry)
                {
                    return new C277(entry.m28());
                }
                public static readonly C278 f702;
                static C278()
                {
                    f702 = new C278();
                }
            }
            private sealed class Writer : I259
            {
                private C277 owner;
                private C72 address;
                public Writer(C277 value, C72 target)
                {
                    this.owner = value;
                    this.address = target;
                }
                public void m72(I253 output)
                {
                    var len = Math.Min(this.owner.data.Length, this.address.f210);
                    output.m80(this.address.f209, this.owner.data, 0, len);
                }
            }
        }
    }
}
