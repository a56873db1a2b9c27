using lanlaNix.ByteCodes;
using lanlaNix.LocalServer.IO;
using System;
using System.Collections.Generic;
namespace lanlaNix.LocalServer.Replication
{
    public class QBuffer : IDisposable
    {
        static readonly ReplicationSocketSerializer soc = StandardSerializers.ReplicationSockets;

        const long FreeLength = long.MaxValue - 12;
        const int ItemHeaderLength = 40;

        FileAddress ar2, lar2;
        Guid lar2S = Guid.Empty;
        List<Zone> udp = new List<Zone>() { Zone.Create(12, FreeLength) };
        ByteArrayBuffer lbuf;
        SwapFileBase mirror;

        public static string GetBufferName(string name)
        {
            return name + ".buf";
        }

        public QBuffer(string name, DatabaseConfig config)
        {
            config.ReadStreamCount = 1;
            this.mirror = SwapFileBase.Create(config, name, null);
            this.ar2 = FileAddress.Empty;
            this.lar2 = FileAddress.Empty;

            lbuf = SwapFileBufferFactory.Create(32);
            if (!this.mirror.IsEmpty)
            {
                this.mirror.Setup();
                lbuf.Position = 0;
                lbuf.Seek(28);
                this.mirror.Setup().Read(0, lbuf.GetBuffer(), 0, 12);

                this.ar2 = lbuf.ReadFileAddress();
                var x = this.ar2;
                while (!x.IsEmpty())
                {
                    lar2 = x;
                    this.niCollect(lar2);
                    this.mirror.Setup().Read(lar2.Start, lbuf.GetBuffer(), 0, 16);

                    lbuf.Position = 0;
                    this.lar2S = lbuf.ReadGuid();

                    lbuf.Position = 0;
                    this.mirror.Setup().Read(lar2.Start + lar2.Length - 12, lbuf.GetBuffer(), 0, 12);

                    x = lbuf.ReadFileAddress();
                }
            }

        }

        FileAddress niCalloc(int size)
        {
            for (int i = 0; i < this.udp.Count; i++)
            {
                var x = this.udp[i];
                if (x.Length == size)
                {
                    this.udp.RemoveAt(i);
                    return FileAddress.Create(x.Address, (int)x.Length);
                }
                if (x.Length > size)
                {
                    var ret = FileAddress.Create(x.Address, size);
                    x = Zone.Create(x.Address + size, x.Length - size);
                    this.udp[i] = x;
                    return ret;
                }
            }
            return ExceptionHelper.Throw<FileAddress>();

        }
        void niCollect(FileAddress p)
        {
            for (int i = 0; i < this.udp.Count; i++)
            {
                var x = this.udp[i];
                if (p.Start >= x.Address && p.Last <= x.Last)
                {
                    var a = Zone.Create(x.Address, p.Start - x.Address);
                    var b = Zone.Create(p.End, x.Last - p.Last);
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
            MessageTemplate.StreamQueueFileFormatError.ThrowError("AC");
        }


        void niLink(FileAddress p)
        {
            for (int i = 0; i < this.udp.Count; i++)
            {
                var x = this.udp[i];

                if (p.End == x.Address)
                {
                    x = Zone.Create(p.Start, x.Length + p.Length);
                    this.udp[i] = x;
                    return;
                }
                else if (x.End == p.Start)
                {
                    x = Zone.Create(x.Address, x.Length + p.Length);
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
                else if (p.End < x.Address)
                {
                    this.udp.Insert(i, Zone.Create(p.Start, p.Length));
                    return;
                }

            }
            MessageTemplate.StreamQueueFileFormatError.ThrowError("DA");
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
                var tems = new CommitRecord(Socket.Empty);

                lbuf.Position = 0;
                lbuf.WriteFileAddress(v);
                soc.WriteObject(lbuf, socket);
                lbuf.Write(item);
                lbuf.WriteFileAddress(FileAddress.Empty);
                if (!this.lar2.IsEmpty())
                {
                    long off = this.lar2.Start + this.lar2.Length - 12;

                    CommitLogHelper.Write(tems, off, 12, lbuf.GetBuffer(), 0);
                }

                this.lar2 = v;

                CommitLogHelper.Write(tems, v.Start, v.Length, lbuf.GetBuffer(), 12);

                if (this.ar2.IsEmpty())
                {
                    this.ar2 = v;
                    CommitLogHelper.Write(tems, 0, 12, lbuf.GetBuffer(), 0);
                }
                this.mirror.WriteLog(tems);

                return true;


            }
        }

        public bool Peek(out Socket socket, out byte[] item)
        {
            lock (this)
            {
                if (this.ar2.IsEmpty())
                {
                    item = null;
                    socket = Socket.Empty;
                    return false;
                }

                lbuf.Position = 0;
                lbuf.Seek(this.ar2.Length);
                this.mirror.Setup().Read(this.ar2.Start, lbuf.GetBuffer(), 0, this.ar2.Length);

                socket = (Socket)soc.ReadObject(lbuf);
                item = new byte[this.ar2.Length - 12 - ItemHeaderLength];
                lbuf.ReadBytes(item, 0, item.Length);

                return true;
            }
        }

        public bool Dequeue()
        {
            lock (this)
            {
                if (this.ar2.IsEmpty())
                {
                    return false;
                }


                this.niLink(this.ar2);

                var off = this.ar2.Start + this.ar2.Length - 12;
                lbuf.Position = 0;
                this.mirror.Setup().Read(off, lbuf.GetBuffer(), 0, 12);

                this.ar2 = lbuf.ReadFileAddress();
                if (this.ar2.IsEmpty())
                {
                    this.lar2 = FileAddress.Empty;
                }

                var tems = new CommitRecord(Socket.Empty);
                CommitLogHelper.Write(tems, 0, 12, lbuf.GetBuffer(), 0);
                this.mirror.WriteLog(tems);

                return true;
            }
        }

        public void Dispose()
        {
            lock (this)
            {
                if (this.lbuf != null)
                {
                    if (this.ar2.IsEmpty())
                    {
                        if (this.udp.Count != 1 || this.udp[0].Length != FreeLength || this.udp[0].Address != 12)
                        {
                            ExceptionHelper.Throw();
                        }
                    }
                    this.mirror = DisposeHelper.SafeDispose(this.mirror);
                    this.lbuf = DisposeHelper.SafeDispose(this.lbuf);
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
