using System;
using System.IO;
using lanlaNix.LocalServer;
using lanlaNix.LocalServer.IO;
using System.Collections.Generic;
using lanlaNix.LocalServer.Replication;
using lanlaNix.ByteCodes;

namespace lanlaNix.ByteCodes
{
    internal sealed class C23
    {
        public static void Write(C19 data, long address, int len, byte[] buffer, int offset)
        {
            if (buffer.Length < offset + len)
            {
                C281.m514("Buffer.Length", null);
            }
            var bi = C72.m55(address, len);
            var wb = new CBlock(bi, buffer, offset);
            data.f80.Add(bi, new C263(bi, (I259)wb));
        }

        private static C19 AppendCC(C19[] list, bool allData)
        {
            if (list.Length == 1)
            {
                return list[0];
            }
            var firstCC = list[list.Length - 1];
            var tmp = new C19(firstCC.f78);
            tmp.f79 = firstCC.f79;
            if (firstCC.f81 != null)
            {
                tmp.f81 = new List<VEntity<object, C72>>(firstCC.f81);
            }
            tmp.f80 = new Dictionary<C72, C263>(firstCC.f80);

            for (var i = list.Length - 2; i >= 0; i--)
            {
                var cur = list[i];
                if (cur.f79) { tmp.f79 = true; }
                if (allData && cur.f81 != null && cur.f81.Count > 0)
                {
                    var items = new List<VEntity<object, C72>>(cur.f81);
                    if (tmp.f81 != null)
                    {
                        items.AddRange(tmp.f81);
                    }
                    tmp.f81 = items;
                }

                foreach (var kv in cur.f80)
                {
                    C263 mtmp;
                    if (tmp.f80.TryGetValue(kv.Key, out mtmp))
                    {
                        I259 v = mtmp.m474(null);
                        if (!(v is CCStreamSlim))
                        {
                            v = new CCStreamSlim(kv.Key, v);
                            mtmp.CSetView(v);
                        }
                        var kvv = kv.Value.m474(null);
                        ((CCStreamSlim)v).AppendTop(kvv);
                    }
                    else
                    {
                        tmp.f80.Add(kv.Key, kv.Value);
                    }
                }
            }
            tmp.f77 = null;
            if (!allData)
            {
                tmp.f81 = null;
            }

            return tmp;
        }

        public static C19 Write(byte[][] bb)
        {
            C19[] data = new C19[bb.Length];
            for (int i = 0; i < bb.Length; i++)
            {
                data[i] = C19.Load(bb[i], false);
                if (data[i] == null)
                {
                    C281.m514("BoxData", null);
                }
            }
            return AppendCC(data, false);
        }

        public static C19 m76(C19[] list)
        {
            return AppendCC(list, true);
        }

        public class CCStreamSlim : I253, I259
        {
            private C72 range;
            private List<Segment> segments = new List<Segment>(32);

            public CCStreamSlim(C72 range)
            {
                this.range = range;
            }

            public CCStreamSlim(C72 range, I259 data)
                : this(range)
            {
                AppendTop(data);
            }

            public void AppendTop(I259 data)
            {
                data.m72(this);
            }

            void I259.m72(I253 mainstream)
            {
                foreach (var seg in segments)
                {
                    mainstream.m80(seg.Address, seg.Buffer, 0, seg.Buffer.Length);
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

            public void m80(long address, byte[] buffer, int offset, int count)
            {
                if (count == 0)
                {
                    return;
                }
                if (count < 0)
                {
                    C281.m514(null, null);
                }
                if (address < range.f209)
                {
                    C281.m514(null, null);
                }
                if (address + count > range.p3)
                {
                    C281.m514(null, null);
                }
                var block = C72.m55(address, count);
                var lastIndex = segments.Count - 1;
                if (segments.Count == 0 || block.f209 > segments[lastIndex].End)
                {
                    segments.Add(NewSegment(address, buffer, offset, count));
                    return;
                }
                if (segments[lastIndex].End == block.f209)
                {
                    JoinAfter(segments[lastIndex], buffer, offset, count);
                    return;
                }
                if (block.p3 < segments[0].Address)
                {
                    segments.Insert(0, NewSegment(address, buffer, offset, count));
                    return;
                }
                for (var i = 0; i < segments.Count; i++)
                {
                    var seg = segments[i];
                    if (block.f209 >= seg.End)
                    {
                        continue;
                    }
                    if (block.p3 < seg.Address)
                    {
                        if (segments[i - 1].End == block.f209)
                        {
                            JoinAfter(segments[i - 1], buffer, offset, count);
                        }
                        else
                        {
                            segments.Insert(i, NewSegment(address, buffer, offset, count));
                        }
                        return;
                    }
                    if (block.p3 == seg.Address)
                    {
                        JoinBefore(seg, address, buffer, offset, count);
                        return;
                    }
                    long head = seg.Address - block.f209;
                    if (head > 0)
                    {
                        m80(block.f209, buffer, offset, (int)head);
                    }
                    long tail = block.p3 - seg.End;
                    if (tail > 0)
                    {
                        m80(seg.End, buffer, (int)(offset + count - tail), (int)tail);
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

        private sealed class CBlock : I259
        {
            private C72 builder;
            private byte[] buffer;
            private int offset;

            public CBlock(C72 builder, byte[] buffer, int offset)
            {
                this.builder = builder;
                this.buffer = buffer;
                this.offset = offset;
            }

            public void m72(I253 writer)
            {
                writer.m80(builder.f209, buffer, offset, builder.f210);
            }

            public C72 GetBuilder()
            {
                return builder;
            }
        }
    }

}
