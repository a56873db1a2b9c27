using System;
using System.IO;
using lanlaNix.LocalServer;
using lanlaNix.LocalServer.IO;
using System.Collections.Generic;
using lanlaNix.LocalServer.Replication;
using lanlaNix.ByteCodes;

namespace lanlaNix.ByteCodes
{
    internal sealed class DataHelper
    {
        public static void WriteTables(Data data, long address, int len, byte[] buffer, int offset)
        {
            if (buffer.Length < offset + len)
            {
                ErrorHelper.Throw("Buffer.Length", null);
            }
            var bi = CBuilder.Create(address, len);
            var wb = new CBlock(bi, buffer, offset);
            data.CCallMap.Add(bi, new CC(bi, (IDataHolder)new DataHolder(wb)));
        }

        private static Data AppendCC(Data[] list, bool allData)
        {
            if (list.Length == 1)
            {
                return list[0];
            }
            var firstCC = list[list.Length - 1];
            var tmp = new Data(firstCC.Socket);
            tmp.HasTimestamp = firstCC.HasTimestamp;
            if (firstCC.BufferArray != null)
            {
                tmp.BufferArray = new List<VEntity<object, CBuilder>>(firstCC.BufferArray);
            }
            tmp.CCallMap = new Dictionary<CBuilder, CC>(firstCC.CCallMap);

            for (var i = list.Length - 2; i >= 0; i--)
            {
                var cur = list[i];
                if (cur.HasTimestamp) { tmp.HasTimestamp = true; }
                if (allData && cur.BufferArray != null && cur.BufferArray.Count > 0)
                {
                    var items = new List<VEntity<object, CBuilder>>(cur.BufferArray);
                    if (tmp.BufferArray != null)
                    {
                        items.AddRange(tmp.BufferArray);
                    }
                    tmp.BufferArray = items;
                }

                foreach (var kv in cur.CCallMap)
                {
                    CC mtmp;
                    if (tmp.CCallMap.TryGetValue(kv.Key, out mtmp))
                    {
                        IData v = mtmp.GetValue(null);
                        if (!(v is CCStreamSlim))
                        {
                            v = new CCStreamSlim(kv.Key, v);
                            mtmp.SetValue(v);
                        }
                        var kvv = kv.Value.GetValue(null);
                        ((CCStreamSlim)v).AppendTop(kvv);
                    }
                    else
                    {
                        tmp.CCallMap.Add(kv.Key, kv.Value);
                    }
                }
            }
            tmp.Buffer = null;
            if (!allData)
            {
                tmp.BufferArray = null;
            }

            return tmp;
        }

        public static Data Load(byte[][] bb)
        {
            Data[] data = new Data[bb.Length];
            for (int i = 0; i < bb.Length; i++)
            {
                data[i] = Data.Load(bb[i], false);
            }
            return AppendCC(data, false);
        }

        public static Data Append(Data[] list)
        {
            return AppendCC(list, true);
        }

        public class CCStreamSlim : IBlockWriter, IData
        {
            private CBuilder range;
            private List<Segment> segments = new List<Segment>(32);

            public CCStreamSlim(CBuilder range)
            {
                this.range = range;
            }

            public CCStreamSlim(CBuilder range, IData data)
                : this(range)
            {
                AppendTop(data);
            }

            public void AppendTop(IData data)
            {
                data.Write(this);
            }

            void IData.Write(IBlockWriter mainstream)
            {
                foreach (var seg in segments)
                {
                    mainstream.Add(seg.Address, seg.Buffer, 0, seg.Buffer.Length);
                }
            }

            private Segment NewSegment(long address, byte[] buffer, int offset, int count)
            {
                var seg = new Segment();
                seg.Address = address;
                seg.Buffer = new byte[count];
                System.Buffer.BlockCopy(buffer, offset, seg.Buffer, 0, count);
                return seg;
            }

            private void JoinBefore(Segment seg, long address, byte[] buffer, int offset, int count)
            {
                seg.Address = address;
                var old = seg.Buffer;
                seg.Buffer = new byte[count + old.Length];
                System.Buffer.BlockCopy(buffer, offset, seg.Buffer, 0, count);
                System.Buffer.BlockCopy(old, 0, seg.Buffer, count, old.Length);
            }

            private void JoinAfter(Segment seg, byte[] buffer, int offset, int count)
            {
                var old = seg.Buffer;
                seg.Buffer = new byte[count + old.Length];
                System.Buffer.BlockCopy(old, 0, seg.Buffer, 0, old.Length);
                System.Buffer.BlockCopy(buffer, offset, seg.Buffer, old.Length, count);
            }

            public void Add(long address, byte[] buffer, int offset, int count)
            {
                if (count == 0)
                {
                    return;
                }
                if (count < 0)
                {
                    ErrorHelper.Throw(null, null);
                }
                if (address < range.Address)
                {
                    ErrorHelper.Throw(null, null);
                }
                if (address + count > range.End)
                {
                    ErrorHelper.Throw(null, null);
                }
                var block = CBuilder.Create(address, count);
                var lastIndex = segments.Count - 1;
                if (segments.Count == 0 || block.Address > segments[lastIndex].End)
                {
                    segments.Add(NewSegment(address, buffer, offset, count));
                    return;
                }
                if (segments[lastIndex].End == block.Address)
                {
                    JoinAfter(segments[lastIndex], buffer, offset, count);
                    return;
                }
                if (block.End < segments[0].Address)
                {
                    segments.Insert(0, NewSegment(address, buffer, offset, count));
                    return;
                }
                for (var i = 0; i < segments.Count; i++)
                {
                    var seg = segments[i];
                    if (block.Address >= seg.End)
                    {
                        continue;
                    }
                    if (block.End < seg.Address)
                    {
                        if (segments[i - 1].End == block.Address)
                        {
                            JoinAfter(segments[i - 1], buffer, offset, count);
                        }
                        else
                        {
                            segments.Insert(i, NewSegment(address, buffer, offset, count));
                        }
                        return;
                    }
                    if (block.End == seg.Address)
                    {
                        JoinBefore(seg, address, buffer, offset, count);
                        return;
                    }
                    long head = seg.Address - block.Address;
                    if (head > 0)
                    {
                        Add(block.Address, buffer, offset, (int)head);
                    }
                    long tail = block.End - seg.End;
                    if (tail > 0)
                    {
                        Add(seg.End, buffer, (int)(offset + count - tail), (int)tail);
                    }
                    return;
                }
            }

            private sealed class Segment
            {
                public long Address;
                public byte[] Buffer;

                public long End
                {
                    get { return Address + Buffer.Length; }
                }
            }
        }

        private sealed class CBlock : IData
        {
            private CBuilder builder;
            private byte[] buffer;
            private int offset;

            public CBlock(CBuilder builder, byte[] buffer, int offset)
            {
                this.builder = builder;
                this.buffer = buffer;
                this.offset = offset;
            }

            public void Write(IBlockWriter writer)
            {
                writer.Add(builder.Address, buffer, offset, builder.Length);
            }

            public CBuilder GetBuilder()
            {
                return builder;
            }
        }
    }

}
