using System;
using System.Collections.Generic;
using System.IO;
using lanlaNix.ByteCodes;
using lanlaNix.LocalServer;
using lanlaNix.LocalServer.Replication;

namespace lanlaNix.ByteCodes
{
    internal sealed class CommitRecord
    {
        private static readonly System.Guid Buf = new System.Guid("{A9BD3659-D43A-434F-9690-E597373DB6D5}");
        private static readonly ReplicationSocketSerializer SoleIO = StandardSerializers.ReplicationSockets;
        public string ErrorMessage;

        public volatile bool IsFlushed = false;

        public byte[] Buffer;
        public Socket ReplicationSocket;
        public bool HasSchemaChange;
        internal List<VEntity<object, FileAddress>> LoggedActions;

        public Dictionary<FileAddress, PageEntry> ChangedPages = new Dictionary<FileAddress, PageEntry>();
        public CommitRecord(Socket so)
        {
            HasSchemaChange = false;
            ReplicationSocket = so;
        }

        internal void Add(string table, ActionType type, IndexRow w)
        {
            if (LoggedActions == null)
            {
                LoggedActions = new List<VEntity<object, FileAddress>>();
                LoggedActions.Add(new VEntity<object, FileAddress>()
                {
                    TableName = string.Empty,
                    ActionType = ActionType.Begin,
                    Key = ReplicationSocket.ID,
                    Value = FileAddress.Empty
                });
            }
            LoggedActions.Add(new VEntity<object, FileAddress>()
            {
                TableName = table,
                ActionType = type,
                Key = w.GetRowKey(),
                Value = w.GetFileAddress()
            });
        }
        internal static CommitRecord Load(byte[] Buffer, bool includeBoxes)
        {
            CommitRecord tmp = new CommitRecord(Socket.Empty);
            tmp.Buffer = Buffer;
            using (ByteArrayBuffer ms = new ByteArrayBuffer(Buffer))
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

                tmp.ReplicationSocket = (Socket)SoleIO.ReadObject(ms);
                tmp.HasSchemaChange = ms.ReadBoolean();
                ReadHelper(ms, tmp.ChangedPages);

                if (ms.ReadGuid() != tmp.ReplicationSocket.ID)
                {
                    return null;
                }

                if (includeBoxes)
                {
                    if (!ms.ReadBit())
                    {
                        int c = ms.ReadInt32();
                        tmp.LoggedActions = new List<VEntity<object, FileAddress>>();
                        for (int i = 0; i < c; i++)
                        {
                            VEntity<object, FileAddress> ve = new VEntity<object, FileAddress>()
                            {
                                TableName = ms.ReadString(),
                                ActionType = ms.ReadActionType(),
                                Key = FieldTypeRegistry.ReadValue(ms),
                                Value = ms.ReadFileAddress(),
                            };
                            tmp.LoggedActions.Add(ve);
                        }
                    }
                    if (ms.ReadGuid() != tmp.ReplicationSocket.ID)
                    {
                        return null;
                    }
                }
            }
            return tmp;
        }

        internal void ToStream(ByteArrayBuffer ms)
        {
            ByteArrayBuffer ms2 = ms;
            ms2.Position = 0;
            if (Buffer != null)
            {
                ms2.Write(Buffer);
                return;
            }

            ms2.Write(-1);
            ms2.WriteGuid(Buf);
            SoleIO.WriteObject(ms2, ReplicationSocket);
            ms2.Write(HasSchemaChange);
            WriteHelper(ChangedPages, ms2);
            ms2.WriteGuid(ReplicationSocket.ID);

            if (!ms2.WriteBit(LoggedActions == null))
            {
                ms2.Write(LoggedActions.Count);
                foreach (VEntity<object, FileAddress> ve in LoggedActions)
                {
                    ms2.WriteString(ve.TableName);
                    ms2.WriteActionType(ve.ActionType);
                    FieldTypeRegistry.WriteValue(ms2, ve.Key);
                    ms2.WriteFileAddress(ve.Value);
                }
            }
            ms2.WriteGuid(ReplicationSocket.ID);

            var eFlag = ms2.Length;
            ms2.Position = 0;
            ms2.Write(eFlag);
            ms2.Position = eFlag;
        }
        public static void WriteHelper(Dictionary<FileAddress, PageEntry> CCallMap, ByteArrayWriter ms)
        {
            ByteWriterAdapter tIO = new ByteWriterAdapter(ms);
            foreach (var kv in CCallMap)
            {
                ms.WriteFileAddress(kv.Key);
                kv.Value.GetView(null).WriteInto(tIO);
                ms.Write(-1L);
            }
            ms.WriteFileAddress(FileAddress.Empty);
        }


        public static void ReadHelper(ByteArrayReader ms, Dictionary<FileAddress, PageEntry> CCallMap)
        {
            while (true)
            {
                FileAddress len = ms.ReadFileAddress();
                if (len.IsEmpty())
                {
                    break;
                }
                CommitRecord.SlotContent block = new SlotContent(ms.GetBuffer());
                while (true)
                {
                    var address = ms.ReadInt64();
                    if (address == -1)
                    {
                        break;
                    }
                    int count = ms.ReadInt32();
                    block.Write(address, count, ms.Position);
                    ms.Position += count;
                }
                PageEntry cc = new PageEntry(len, (IPageContent)block);
                CCallMap.Add(len, cc);
            }
        }

        public void Dispose()
        {
        }

        private sealed class ByteWriterAdapter : IRandomAccessWriter
        {
            private ByteArrayWriter ms;

            public ByteWriterAdapter(ByteArrayWriter m)
            {
                ms = m;
            }

            void IRandomAccessWriter.Write(Int64 address, byte[] buf, int off, int count)
            {
                ms.Write(address);
                ms.Write(count);
                ms.Write(buf, off, count);
            }
        }

        public sealed class SlotContent : IPageContent
        {
            private List<Slot> slots;
            public readonly byte[] Buffer;

            public SlotContent(byte[] buffer)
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
                slots.Add(Slot.Create(FileAddress.Create(address, count), offset));
            }

            public void WriteInto(IRandomAccessWriter writer)
            {
                if (slots != null)
                {
                    foreach (var slot in slots)
                    {
                        writer.Write(slot.Builder.Start, Buffer, slot.Offset, slot.Builder.Length);
                    }
                }
            }

            private sealed class Slot
            {
                public readonly FileAddress Builder;
                public readonly int Offset;

                public static Slot Create(FileAddress builder, int offset)
                {
                    return new Slot(builder, offset);
                }

                private Slot(FileAddress builder, int offset)
                {
                    Builder = builder;
                    Offset = offset;
                }
            }
        }
    }
}
