using System;
using System.Collections.Generic;
using System.IO;
using lanlaNix.ByteCodes;
using lanlaNix.LocalServer;
using lanlaNix.LocalServer.Replication;

namespace lanlaNix.ByteCodes
{
    internal sealed class C19
    {
        private static readonly System.Guid Buf = new System.Guid("{A9BD3659-D43A-434F-9690-E597373DB6D5}");
        private static readonly C86 SoleIO = C107.f322;
        public string f75;

        public volatile bool f76 = false;

        public byte[] f77;
        public Socket f78;
        public bool f79;
        internal List<VEntity<object, C72>> f81;

        public Dictionary<C72, C263> f80 = new Dictionary<C72, C263>();
        public C19(Socket so)
        {
            f79 = false;
            f78 = so;
        }

        internal void Add(string table, ActionType type, C138 w)
        {
            if (f81 == null)
            {
                f81 = new List<VEntity<object, C72>>();
                f81.Add(new VEntity<object, C72>()
                {
                    TableName = string.Empty,
                    ActionType = ActionType.Begin,
                    Key = f78.ID,
                    Value = C72.f207
                });
            }
            f81.Add(new VEntity<object, C72>()
            {
                TableName = table,
                ActionType = type,
                Key = w.m229(),
                Value = w.m81()
            });
        }
        internal static C19 Load(byte[] Buffer, bool includeBoxes)
        {
            C19 tmp = new C19(Socket.Empty);
            tmp.f77 = Buffer;
            using (C174 ms = new C174(Buffer))
            {
                if (ms.m317() != Buffer.Length)
                {
                    return null;
                }
                Guid id = ms.ReadGuid();
                if (Buf != id)
                {
                    return null;
                }

                tmp.f78 = (Socket)SoleIO.m162(ms);
                tmp.f79 = ms.m307();
                ReadHelper(ms, tmp.f80);

                if (ms.ReadGuid() != tmp.f78.ID)
                {
                    return null;
                }

                if (includeBoxes)
                {
                    if (!ms.ReadBit())
                    {
                        int c = ms.m317();
                        tmp.f81 = new List<VEntity<object, C72>>();
                        for (int i = 0; i < c; i++)
                        {
                            VEntity<object, C72> ve = new VEntity<object, C72>()
                            {
                                TableName = ms.m330(),
                                ActionType = ms.ReadActionType(),
                                Key = C106.ReadValue(ms),
                                Value = ms.m322(),
                            };
                            tmp.f81.Add(ve);
                        }
                    }
                    if (ms.ReadGuid() != tmp.f78.ID)
                    {
                        return null;
                    }
                }
            }
            return tmp;
        }

        internal void ToStream(C174 ms)
        {
            C174 ms2 = ms;
            ms2.Position = 0;
            if (f77 != null)
            {
                ms2.m80(f77);
                return;
            }

            ms2.m80(-1);
            ms2.WriteGuid(Buf);
            SoleIO.m161(ms2, f78);
            ms2.m80(f79);
            WriteHelper(f80, ms2);
            ms2.WriteGuid(f78.ID);

            if (!ms2.WriteBit(f81 == null))
            {
                ms2.m80(f81.Count);
                foreach (VEntity<object, C72> ve in f81)
                {
                    ms2.m329(ve.TableName);
                    ms2.WriteActionType(ve.ActionType);
                    C106.WriteValue(ms2, ve.Key);
                    ms2.m321(ve.Value);
                }
            }
            ms2.WriteGuid(f78.ID);

            var eFlag = ms2.Length;
            ms2.Position = 0;
            ms2.m80(eFlag);
            ms2.Position = eFlag;
        }
        public static void WriteHelper(Dictionary<C72, C263> CCallMap, C173 ms)
        {
            Cbuild tIO = new Cbuild(ms);
            foreach (var kv in CCallMap)
            {
                ms.m321(kv.Key);
                kv.Value.m474(null).m72(tIO);
                ms.m80(-1L);
            }
            ms.m321(C72.f207);
        }


        public static void ReadHelper(C172 ms, Dictionary<C72, C263> CCallMap)
        {
            while (true)
            {
                C72 len = ms.m322();
                if (len.m187())
                {
                    break;
                }
                C19.CCBlock block = new CCBlock(ms.GetBuffer());
                while (true)
                {
                    var address = ms.m319();
                    if (address == -1)
                    {
                        break;
                    }
                    int count = ms.m317();
                    block.Write(address, count, ms.Position);
                    ms.Position += count;
                }
                C263 cc = new C263(len, (I259)block);
                CCallMap.Add(len, cc);
            }
        }

        public void Dispose()
        {
        }

        private sealed class Cbuild : I253
        {
            private C173 ms;

            public Cbuild(C173 m)
            {
                ms = m;
            }

            void I253.m80(Int64 address, byte[] buf, int off, int count)
            {
                ms.m80(address);
                ms.m80(count);
                ms.m80(buf, off, count);
            }
        }

        public sealed class CCBlock : I259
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
                    var result = new byte[slot.Builder.f210];
                    System.Buffer.BlockCopy(Buffer, slot.Offset, result, 0, slot.Builder.f210);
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
                slots.Add(Slot.Create(C72.m55(address, count), offset));
            }

            public void m72(I253 writer)
            {
                if (slots != null)
                {
                    foreach (var slot in slots)
                    {
                        writer.m80(slot.Builder.f209, Buffer, slot.Offset, slot.Builder.f210);
                    }
                }
            }

            private sealed class Slot
            {
                public readonly C72 Builder;
                public readonly int Offset;

                public static Slot Create(C72 builder, int offset)
                {
                    return new Slot(builder, offset);
                }

                private Slot(C72 builder, int offset)
                {
                    Builder = builder;
                    Offset = offset;
                }
            }
        }
    }
}
