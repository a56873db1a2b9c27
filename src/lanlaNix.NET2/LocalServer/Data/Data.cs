using System;
using System.Collections.Generic;
using System.IO;
using lanlaNix.ByteCodes;
using lanlaNix.LocalServer;
using lanlaNix.LocalServer.Replication;

namespace lanlaNix.ByteCodes
{
    internal sealed class Data
    {
        private static readonly System.Guid Buf = new System.Guid("{A9BD3659-D43A-434F-9690-E597373DB6D5}");
        private static readonly SerialHelper SoleIO = BPool.Instance;
        public string obj_table_name;

        public volatile bool IsCompleted = false;

        public byte[] Buffer;
        public Socket Socket;
        public bool HasTimestamp;
        internal List<VEntity<object, CBuilder>> BufferArray;

        public Dictionary<CBuilder, CC> CCallMap = new Dictionary<CBuilder, CC>();
        public Data(Socket so)
        {
            HasTimestamp = false;
            Socket = so;
        }

        internal void Add(string table, ActionType type, RefMemory w)
        {
            if (BufferArray == null)
            {
                BufferArray = new List<VEntity<object, CBuilder>>();
                BufferArray.Add(new VEntity<object, CBuilder>()
                {
                    TableName = string.Empty,
                    ActionType = ActionType.Begin,
                    Key = Socket.ID,
                    Value = CBuilder.Empty
                });
            }
            BufferArray.Add(new VEntity<object, CBuilder>()
            {
                TableName = table,
                ActionType = type,
                Key = w.GetKey(),
                Value = w.getValue()
            });
        }
        internal static Data Load(byte[] Buffer, bool includeBoxes)
        {
            Data tmp = new Data(Socket.Empty);
            tmp.Buffer = Buffer;
            using (BPack ms = new BPack(Buffer))
            {
                if (ms.ReadInt32() != Buffer.Length)
                {
                    return null;
                }
                Guid id = ms.ReadGuid();
                if (Buf != id)
                {
                    return null;
                }

                tmp.Socket = (Socket)SoleIO.Instance(ms);
                tmp.HasTimestamp = ms.ReadBoolean();
                ReadHelper(ms, tmp.CCallMap);

                if (ms.ReadGuid() != tmp.Socket.ID)
                {
                    return null;
                }

                if (includeBoxes)
                {
                    if (!ms.TestEnd())
                    {
                        int c = ms.ReadInt32();
                        tmp.BufferArray = new List<VEntity<object, CBuilder>>();
                        for (int i = 0; i < c; i++)
                        {
                            VEntity<object, CBuilder> ve = new VEntity<object, CBuilder>()
                            {
                                TableName = ms.ReadString(),
                                ActionType = ms.ReadActionType(),
                                Key = BinarySerializer.DeSerialize(ms),
                                Value = ms.ReadBuilder(),
                            };
                            tmp.BufferArray.Add(ve);
                        }
                    }
                    if (ms.ReadGuid() != tmp.Socket.ID)
                    {
                        return null;
                    }
                }
            }
            return tmp;
        }

        internal void ToStream(BPack ms)
        {
            BPack ms2 = ms;
            ms2.offset = 0;
            if (Buffer != null)
            {
                ms2.WriteBuffer(Buffer);
                return;
            }

            ms2.WriteInt32(-1);
            ms2.WriteGuid(Buf);
            SoleIO.Instance(ms2, Socket);
            ms2.WriteBoolean(HasTimestamp);
            WriteHelper(CCallMap, ms2);
            ms2.WriteGuid(Socket.ID);

            if (!ms2.WriteFlag(BufferArray == null))
            {
                ms2.WriteInt32(BufferArray.Count);
                foreach (VEntity<object, CBuilder> ve in BufferArray)
                {
                    ms2.WriteString(ve.TableName);
                    ms2.WriteActionType(ve.ActionType);
                    BinarySerializer.Serialize(ms2, ve.Key);
                    ms2.WriteBuilder(ve.Value);
                }
            }
            ms2.WriteGuid(Socket.ID);

            var eFlag = ms2.length;
            ms2.offset = 0;
            ms2.WriteInt32(eFlag);
            ms2.offset = eFlag;
        }
        public static void WriteHelper(Dictionary<CBuilder, CC> CCallMap, BWriter ms)
        {
            Cbuild tIO = new Cbuild(ms);
            foreach (var kv in CCallMap)
            {
                ms.WriteBuilder(kv.Key);
                kv.Value.GetValue(null).Write(tIO);
                ms.WriteLong(-1);
            }
            ms.WriteBuilder(CBuilder.Empty);
        }


        public static void ReadHelper(BReader ms, Dictionary<CBuilder, CC> CCallMap)
        {
            while (true)
            {
                CBuilder len = ms.ReadBuilder();
                if (len.IsEmpty())
                {
                    break;
                }
                Data.CCBlock block = new CCBlock(ms.GetBuffer());
                while (true)
                {
                    var address = ms.ReadLong();
                    if (address == -1)
                    {
                        break;
                    }
                    int count = ms.ReadInt32();
                    block.Write(address, count, ms.offset);
                    ms.offset += count;
                }
                CC cc = new CC(len, (IData)block);
                CCallMap.Add(len, cc);
            }
        }

        public void Dispose()
        {
        }

        private sealed class Cbuild : IBlockWriter
        {
            private BWriter ms;

            public Cbuild(BWriter m)
            {
                ms = m;
            }

            void IBlockWriter.Add(Int64 address, byte[] buf, int off, int count)
            {
                ms.WriteLong(address);
                ms.WriteInt32(count);
                ms.WriteBuffer(buf, off, count);
            }
        }

        public sealed class CCBlock : IData
        {
            private List<Slot> slots;
            public readonly byte[] Buffer;

            public CCBlock(byte[] buffer)
            {
                Buffer = buffer;
            }

            public byte[] ToBytes()
            {
                if (slots != null && slots.Count == 1)
                {
                    var slot = slots[0];
                    var result = new byte[slot.Builder.Length];
                    System.Buffer.BlockCopy(Buffer, slot.Offset, result, 0, slot.Builder.Length);
                    return result;
                }
                return null;
            }

            public void Write(long address, int count, int offset)
            {
                if (slots == null)
                {
                    slots = new List<Slot>();
                }
                slots.Add(Slot.Create(CBuilder.Create(address, count), offset));
            }

            public void Write(IBlockWriter writer)
            {
                if (slots != null)
                {
                    foreach (var slot in slots)
                    {
                        writer.Add(slot.Builder.Address, Buffer, slot.Offset, slot.Builder.Length);
                    }
                }
            }

            private sealed class Slot
            {
                public readonly CBuilder Builder;
                public readonly int Offset;

                public static Slot Create(CBuilder builder, int offset)
                {
                    return new Slot(builder, offset);
                }

                private Slot(CBuilder builder, int offset)
                {
                    Builder = builder;
                    Offset = offset;
                }
            }
        }
    }
}
