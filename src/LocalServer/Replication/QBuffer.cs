/*
 * Persistent FIFO queue of socket-tagged byte items stored in a swap file. Each record holds a
 * serialized socket, the item bytes and a trailing address of the next record, forming a linked
 * list whose head address sits at file offset 0. An in-memory list of free zones tracks unused
 * file space; the constructor rebuilds it by walking the chain, Enqueue allocates from it and
 * Dequeue returns to it. Writes go through commit records logged to the mirror, reads go straight
 * to its first page file, and Enqueue, Peek, Dequeue and Dispose lock on the instance.
 */
using lanlaNix.ByteCodes;
using lanlaNix.LocalServer.IO;
using System;
using System.Collections.Generic;
namespace lanlaNix.LocalServer.Replication
{
    public class QBuffer : IDisposable
    {
        static readonly ReplicationSocketSerializer socketSerializer = StandardSerializers.ReplicationSockets;

        /// <summary>
        /// Free space starts right after the head pointer and ends at long.MaxValue, so offsets
        /// below FileAddress.Size are never allocated.
        /// </summary>
        const long FreeLength = long.MaxValue - FileAddress.Size;
        /// <summary>
        /// Bytes per record taken by the serialized socket; Peek subtracts it to size the item.
        /// </summary>
        const int ItemHeaderLength = 40;

        FileAddress head, tail;
        /// <summary>
        /// Socket ID of the last enqueued item, used to reject a second consecutive item from the
        /// same non-empty socket.
        /// </summary>
        Guid tailSocketId = Guid.Empty;
        List<Zone> freeZones = new List<Zone>() { Zone.Create(FileAddress.Size, FreeLength) };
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
            this.head = FileAddress.Empty;
            this.tail = FileAddress.Empty;

            lbuf = SwapFileBufferFactory.Create(32);
            if (!this.mirror.IsEmpty)
            {
                this.mirror.GetFirstPageFile();
                lbuf.Position = 0;
                lbuf.Seek(28);
                this.mirror.GetFirstPageFile().Read(0, lbuf.GetBuffer(), 0, FileAddress.Size);

                this.head = lbuf.ReadFileAddress();
                var x = this.head;
                // Walks the chain from head, reserving each record's zone in the free list. For
                // each record it reads the first 16 bytes as the socket Guid and follows the
                // trailing address to the next record; the last record visited becomes the tail.
                while (!x.IsEmpty())
                {
                    tail = x;
                    this.ReserveZone(tail);
                    this.mirror.GetFirstPageFile().Read(tail.Start, lbuf.GetBuffer(), 0, 16);

                    lbuf.Position = 0;
                    this.tailSocketId = lbuf.ReadGuid();

                    lbuf.Position = 0;
                    this.mirror.GetFirstPageFile().Read(tail.Start + tail.Length - FileAddress.Size, lbuf.GetBuffer(), 0, FileAddress.Size);

                    x = lbuf.ReadFileAddress();
                }
            }

        }

        /// <summary>
        /// First fit: an exact match removes the zone, a larger one is split from its front. With
        /// free zones (100,50) and (300,1000), a request of 80 skips the first and returns
        /// (300,80), leaving (380,920); no fit throws.
        /// </summary>
        FileAddress AllocateZone(int size)
        {
            for (int i = 0; i < this.freeZones.Count; i++)
            {
                var x = this.freeZones[i];
                if (x.Length == size)
                {
                    this.freeZones.RemoveAt(i);
                    return FileAddress.Create(x.Address, (int)x.Length);
                }
                if (x.Length > size)
                {
                    var ret = FileAddress.Create(x.Address, size);
                    x = Zone.Create(x.Address + size, x.Length - size);
                    this.freeZones[i] = x;
                    return ret;
                }
            }
            return ExceptionHelper.Throw<FileAddress>();

        }
        /// <summary>
        /// Cuts an occupied range out of the zone containing it, keeping the pieces before and
        /// after. Zone (100,100) and range 120..149 give a=(100,20) and b=(150,50); b replaces the
        /// zone and a is inserted before it, keeping address order. A range inside no free zone is
        /// reported as a file format error.
        /// </summary>
        void ReserveZone(FileAddress p)
        {
            for (int i = 0; i < this.freeZones.Count; i++)
            {
                var x = this.freeZones[i];
                if (p.Start >= x.Address && p.Last <= x.Last)
                {
                    var a = Zone.Create(x.Address, p.Start - x.Address);
                    var b = Zone.Create(p.End, x.Last - p.Last);
                    if (b.Length > 0)
                    {
                        this.freeZones[i] = b;
                    }
                    else
                    {
                        this.freeZones.RemoveAt(i);
                    }
                    if (a.Length > 0)
                    {
                        this.freeZones.Insert(i, a);
                    }
                    return;
                }
            }
            MessageTemplate.StreamQueueFileFormatError.ThrowError("AC");
        }


        /// <summary>
        /// Returns a range to the address-ordered free list, merging with neighbours. With free
        /// zones (100,50) and (200,50), releasing (150,50) first grows (100,50) to (100,100). That
        /// zone now ends at 200, so it merges with the next into (100,150) and the first entry is
        /// removed.
        /// </summary>
        void ReleaseZone(FileAddress p)
        {
            for (int i = 0; i < this.freeZones.Count; i++)
            {
                var x = this.freeZones[i];

                if (p.End == x.Address)
                {
                    x = Zone.Create(p.Start, x.Length + p.Length);
                    this.freeZones[i] = x;
                    return;
                }
                else if (x.End == p.Start)
                {
                    x = Zone.Create(x.Address, x.Length + p.Length);
                    this.freeZones[i] = x;
                    var next = this.freeZones[i + 1];
                    if (x.End == next.Address)
                    {
                        next = Zone.Create(x.Address, next.Length + x.Length);
                        this.freeZones[i + 1] = next;
                        this.freeZones.RemoveAt(i);
                    }
                    return;
                }
                else if (p.End < x.Address)
                {
                    this.freeZones.Insert(i, Zone.Create(p.Start, p.Length));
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
                if (socket.ID != Guid.Empty && tailSocketId == socket.ID)
                {
                    return false;
                }
                if (item.Length < 1)
                {
                    return false;
                }

                this.tailSocketId = socket.ID;


                // Record size is the socket header plus the item plus the trailing next-record
                // address.
                int length = ItemHeaderLength + item.Length + FileAddress.Size;
                var v = this.AllocateZone(length);
                var tems = new CommitRecord(Socket.Empty);

                // The buffer starts with the new record's own address, which serves as the old
                // tail's next pointer and, for an empty queue, the head pointer. The record itself
                // starts at buffer offset FileAddress.Size and ends with an empty next pointer.
                lbuf.Position = 0;
                lbuf.WriteFileAddress(v);
                socketSerializer.WriteObject(lbuf, socket);
                lbuf.Write(item);
                lbuf.WriteFileAddress(FileAddress.Empty);
                if (!this.tail.IsEmpty())
                {
                    long off = this.tail.Start + this.tail.Length - FileAddress.Size;

                    CommitLogHelper.Write(tems, off, FileAddress.Size, lbuf.GetBuffer(), 0);
                }

                this.tail = v;

                CommitLogHelper.Write(tems, v.Start, v.Length, lbuf.GetBuffer(), FileAddress.Size);

                if (this.head.IsEmpty())
                {
                    this.head = v;
                    CommitLogHelper.Write(tems, 0, FileAddress.Size, lbuf.GetBuffer(), 0);
                }
                this.mirror.WriteLog(tems);

                return true;


            }
        }

        public bool Peek(out Socket socket, out byte[] item)
        {
            lock (this)
            {
                if (this.head.IsEmpty())
                {
                    item = null;
                    socket = Socket.Empty;
                    return false;
                }

                lbuf.Position = 0;
                lbuf.Seek(this.head.Length);
                this.mirror.GetFirstPageFile().Read(this.head.Start, lbuf.GetBuffer(), 0, this.head.Length);

                socket = (Socket)socketSerializer.ReadObject(lbuf);
                item = new byte[this.head.Length - FileAddress.Size - ItemHeaderLength];
                lbuf.ReadBytes(item, 0, item.Length);

                return true;
            }
        }

        public bool Dequeue()
        {
            lock (this)
            {
                if (this.head.IsEmpty())
                {
                    return false;
                }


                // The zone can be freed before its trailing address is read, because the read goes
                // to the file and not to the free list.
                this.ReleaseZone(this.head);

                var off = this.head.Start + this.head.Length - FileAddress.Size;
                lbuf.Position = 0;
                this.mirror.GetFirstPageFile().Read(off, lbuf.GetBuffer(), 0, FileAddress.Size);

                this.head = lbuf.ReadFileAddress();
                if (this.head.IsEmpty())
                {
                    this.tail = FileAddress.Empty;
                }

                var tems = new CommitRecord(Socket.Empty);
                // The buffer's first bytes now hold the new head address, possibly empty, which
                // overwrites the head pointer at offset 0.
                CommitLogHelper.Write(tems, 0, FileAddress.Size, lbuf.GetBuffer(), 0);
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
                    // An empty queue must have returned every zone, leaving exactly the initial
                    // free range; anything else throws.
                    if (this.head.IsEmpty())
                    {
                        if (this.freeZones.Count != 1 || this.freeZones[0].Length != FreeLength || this.freeZones[0].Address != FileAddress.Size)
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
                // Checked arithmetic: an overflowing end throws OverflowException instead of
                // wrapping.
                get { return checked(this.Address + this.Length - 1); }
            }

            public long End
            {
                get { return this.Address + this.Length; }
            }
        }

    }
}
