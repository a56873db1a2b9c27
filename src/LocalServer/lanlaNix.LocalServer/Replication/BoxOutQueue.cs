using lanlaNix.ByteCodes;
using lanlaNix.LocalServer.IO;
using System;
using System.Collections.Generic;
namespace lanlaNix.LocalServer.Replication
{
    public class QBuffer : IDisposable
    {
        static readonly C86 soc = C107.f322;

        const long FreeLength = long.MaxValue - 12;
        const int ItemHeaderLength = 40;

        C72 ar2, lar2;
        Guid lar2S = Guid.Empty;
        List<Zone> udp = new List<Zone>() { Zone.Create(12, FreeLength) };
        C174 lbuf;
        C256 mirror;

        public static string GetBufferName(string name)
        {
            return name + ".buf";
        }

        public QBuffer(string name, DatabaseConfig config)
        {
            config.ReadStreamCount = 1;
            this.mirror = C256.m191(config, name, null);
            this.ar2 = C72.f207;
            this.lar2 = C72.f207;

            lbuf = C47.m134(32);
            if (!this.mirror.p26)
            {
                this.mirror.Setup();
                lbuf.Position = 0;
                lbuf.Seek(28);
                this.mirror.Setup().Read(0, lbuf.GetBuffer(), 0, 12);

                this.ar2 = lbuf.m322();
                var x = this.ar2;
                while (!x.m187())
                {
                    lar2 = x;
                    this.niCollect(lar2);
                    this.mirror.Setup().Read(lar2.f209, lbuf.GetBuffer(), 0, 16);

                    lbuf.Position = 0;
                    this.lar2S = lbuf.ReadGuid();

                    lbuf.Position = 0;
                    this.mirror.Setup().Read(lar2.f209 + lar2.f210 - 12, lbuf.GetBuffer(), 0, 12);

                    x = lbuf.m322();
                }
            }

        }

        C72 niCalloc(int size)
        {
            for (int i = 0; i < this.udp.Count; i++)
            {
                var x = this.udp[i];
                if (x.Length == size)
                {
                    this.udp.RemoveAt(i);
                    return C72.m55(x.Address, (int)x.Length);
                }
                if (x.Length > size)
                {
                    var ret = C72.m55(x.Address, size);
                    x = Zone.Create(x.Address + size, x.Length - size);
                    this.udp[i] = x;
                    return ret;
                }
            }
            return C281.m514<C72>();

        }
        void niCollect(C72 p)
        {
            for (int i = 0; i < this.udp.Count; i++)
            {
                var x = this.udp[i];
                if (p.f209 >= x.Address && p.p2 <= x.Last)
                {
                    var a = Zone.Create(x.Address, p.f209 - x.Address);
                    var b = Zone.Create(p.p3, x.Last - p.p2);
                    if (b.Length > 0)
                    {
                        this.udp[i] = b;
                    }
                    else
                    {
                        this.udp.RemoveAt(i);
                    }
                    if (a.Length > 0)
                    {
                        this.udp.Insert(i, a);
                    }
                    return;
                }
            }
            C280.f708.m509("AC");
        }


        void niLink(C72 p)
        {
            for (int i = 0; i < this.udp.Count; i++)
            {
                var x = this.udp[i];

                if (p.p3 == x.Address)
                {
                    x = Zone.Create(p.f209, x.Length + p.f210);
                    this.udp[i] = x;
                    return;
                }
                else if (x.End == p.f209)
                {
                    x = Zone.Create(x.Address, x.Length + p.f210);
                    this.udp[i] = x;
                    var next = this.udp[i + 1];
                    if (x.End == next.Address)
                    {
                        next = Zone.Create(x.Address, next.Length + x.Length);
                        this.udp[i + 1] = next;
                        this.udp.RemoveAt(i);
                    }
                    return;
                }
                else if (p.p3 < x.Address)
                {
                    this.udp.Insert(i, Zone.Create(p.f209, p.f210));
                    return;
                }

            }
            C280.f708.m509("DA");
        }

        public bool Enqueue(Socket socket, byte[] item)
        {
            lock (this)
            {
                if (item == null)
                {
                    return false;
                }
                if (socket.ID != Guid.Empty && lar2S == socket.ID)
                {
                    return false;
                }
                if (item.Length < 1)
                {
                    return false;
                }

                this.lar2S = socket.ID;


                int length = ItemHeaderLength + item.Length + 12;
                var v = this.niCalloc(length);
                var tems = new C19(Socket.Empty);

                lbuf.Position = 0;
                lbuf.m321(v);
                soc.m161(lbuf, socket);
                lbuf.m80(item);
                lbuf.m321(C72.f207);
                if (!this.lar2.m187())
                {
                    long off = this.lar2.f209 + this.lar2.f210 - 12;

                    C23.Write(tems, off, 12, lbuf.GetBuffer(), 0);
                }

                this.lar2 = v;

                C23.Write(tems, v.f209, v.f210, lbuf.GetBuffer(), 12);

                if (this.ar2.m187())
                {
                    this.ar2 = v;
                    C23.Write(tems, 0, 12, lbuf.GetBuffer(), 0);
                }
                this.mirror.m466(tems);

                return true;


            }
        }

        public bool Peek(out Socket socket, out byte[] item)
        {
            lock (this)
            {
                if (this.ar2.m187())
                {
                    item = null;
                    socket = Socket.Empty;
                    return false;
                }

                lbuf.Position = 0;
                lbuf.Seek(this.ar2.f210);
                this.mirror.Setup().Read(this.ar2.f209, lbuf.GetBuffer(), 0, this.ar2.f210);

                socket = (Socket)soc.m162(lbuf);
                item = new byte[this.ar2.f210 - 12 - ItemHeaderLength];
                lbuf.ReadBytes(item, 0, item.Length);

                return true;
            }
        }

        public bool Dequeue()
        {
            lock (this)
            {
                if (this.ar2.m187())
                {
                    return false;
                }


                this.niLink(this.ar2);

                var off = this.ar2.f209 + this.ar2.f210 - 12;
                lbuf.Position = 0;
                this.mirror.Setup().Read(off, lbuf.GetBuffer(), 0, 12);

                this.ar2 = lbuf.m322();
                if (this.ar2.m187())
                {
                    this.lar2 = C72.f207;
                }

                var tems = new C19(Socket.Empty);
                C23.Write(tems, 0, 12, lbuf.GetBuffer(), 0);
                this.mirror.m466(tems);

                return true;
            }
        }

        public void Dispose()
        {
            lock (this)
            {
                if (this.lbuf != null)
                {
                    if (this.ar2.m187())
                    {
                        if (this.udp.Count != 1 || this.udp[0].Length != FreeLength || this.udp[0].Address != 12)
                        {
                            C281.m514();
                        }
                    }
                    this.mirror = C34.m128(this.mirror);
                    this.lbuf = C34.m128(this.lbuf);
                }
            }
        }

        private sealed class Zone
        {
            public readonly long Address;
            public readonly long Length;

            public static Zone Create(long address, long length)
            {
                return new Zone(address, length);
            }

            private Zone(long address, long length)
            {
                this.Address = address;
                this.Length = length;
            }

            public long Last
            {
                get { return checked(this.Address + this.Length - 1); }
            }

            public long End
            {
                get { return this.Address + this.Length; }
            }
        }

    }
}
