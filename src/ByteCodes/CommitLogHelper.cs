using System;
using System.IO;
using lanlaNix.LocalServer;
using lanlaNix.LocalServer.IO;
using System.Collections.Generic;
using lanlaNix.LocalServer.Replication;
using lanlaNix.ByteCodes;

namespace lanlaNix.ByteCodes
{
    internal sealed class CommitLogHelper
    {
        public static void Write(CommitRecord data, long address, int len, byte[] buffer, int offset)
        {
            if (buffer.Length < offset + len)
            {
                ExceptionHelper.Throw("Buffer.Length", null);
            }
            var bi = FileAddress.Create(address, len);
            var wb = new BufferContent(bi, buffer, offset);
            data.ChangedPages.Add(bi, new PageEntry(bi, (IPageContent)wb));
        }

        private static CommitRecord AppendCC(CommitRecord[] list, bool allData)
        {
            if (list.Length == 1)
            {
                return list[0];
            }
            var firstCC = list[list.Length - 1];
            var tmp = new CommitRecord(firstCC.ReplicationSocket);
            tmp.HasSchemaChange = firstCC.HasSchemaChange;
            if (firstCC.LoggedActions != null)
            {
                tmp.LoggedActions = new List<VEntity<object, FileAddress>>(firstCC.LoggedActions);
            }
            tmp.ChangedPages = new Dictionary<FileAddress, PageEntry>(firstCC.ChangedPages);

            for (var i = list.Length - 2; i >= 0; i--)
            {
                var cur = list[i];
                if (cur.HasSchemaChange) { tmp.HasSchemaChange = true; }
                if (allData && cur.LoggedActions != null && cur.LoggedActions.Count > 0)
                {
                    var items = new List<VEntity<object, FileAddress>>(cur.LoggedActions);
                    if (tmp.LoggedActions != null)
                    {
                        items.AddRange(tmp.LoggedActions);
                    }
                    tmp.LoggedActions = items;
                }

                foreach (var kv in cur.ChangedPages)
                {
                    PageEntry mtmp;
                    if (tmp.ChangedPages.TryGetValue(kv.Key, out mtmp))
                    {
                        IPageContent v = mtmp.GetView(null);
                        if (!(v is SegmentedContent))
                        {
                            v = new SegmentedContent(kv.Key, v);
                            mtmp.SetView(v);
                        }
                        var kvv = kv.Value.GetView(null);
                        ((SegmentedContent)v).AppendTop(kvv);
                    }
                    else
                    {
                        tmp.ChangedPages.Add(kv.Key, kv.Value);
                    }
                }
            }
            tmp.Buffer = null;
            if (!allData)
            {
                tmp.LoggedActions = null;
            }

            return tmp;
        }

        public static CommitRecord Write(byte[][] bb)
        {
            CommitRecord[] data = new CommitRecord[bb.Length];
            for (int i = 0; i < bb.Length; i++)
            {
                data[i] = CommitRecord.Load(bb[i], false);
                if (data[i] == null)
                {
                    ExceptionHelper.Throw("BoxData", null);
                }
            }
            return AppendCC(data, false);
        }

        public static CommitRecord MergeRecords(CommitRecord[] list)
        {
            return AppendCC(list, true);
        }

        public class SegmentedContent : IRandomAccessWriter, IPageContent
        {
            private FileAddress range;
            private List<Segment> segments = new List<Segment>(32);

            public SegmentedContent(FileAddress range)
            {
                this.range = range;
            }

            public SegmentedContent(FileAddress range, IPageContent data)
                : this(range)
            {
                AppendTop(data);
            }

            public void AppendTop(IPageContent data)
            {
                data.WriteInto(this);
            }

            void IPageContent.WriteInto(IRandomAccessWriter mainstream)
            {
                foreach (var seg in segments)
                {
                    mainstream.Write(seg.Address, seg.Buffer, 0, seg.Buffer.Length);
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

            public void Write(long address, byte[] buffer, int offset, int count)
            {
                if (count == 0)
                {
                    return;
                }
                if (count < 0)
                {
                    ExceptionHelper.Throw(null, null);
                }
                if (address < range.Start)
                {
                    ExceptionHelper.Throw(null, null);
                }
                if (address + count > range.End)
                {
                    ExceptionHelper.Throw(null, null);
                }
                var block = FileAddress.Create(address, count);
                var lastIndex = segments.Count - 1;
                if (segments.Count == 0 || block.Start > segments[lastIndex].End)
                {
                    segments.Add(NewSegment(address, buffer, offset, count));
                    return;
                }
                if (segments[lastIndex].End == block.Start)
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
                    if (block.Start >= seg.End)
                    {
                        continue;
                    }
                    if (block.End < seg.Address)
                    {
                        if (segments[i - 1].End == block.Start)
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
                    long head = seg.Address - block.Start;
                    if (head > 0)
                    {
                        Write(block.Start, buffer, offset, (int)head);
                    }
                    long tail = block.End - seg.End;
                    if (tail > 0)
                    {
                        Write(seg.End, buffer, (int)(offset + count - tail), (int)tail);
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

        private sealed class BufferContent : IPageContent
        {
            private FileAddress builder;
            private byte[] buffer;
            private int offset;

            public BufferContent(FileAddress builder, byte[] buffer, int offset)
            {
                this.builder = builder;
                this.buffer = buffer;
                this.offset = offset;
            }

            public void WriteInto(IRandomAccessWriter writer)
            {
                writer.Write(builder.Start, buffer, offset, builder.Length);
            }

            public FileAddress GetBuilder()
            {
                return builder;
            }
        }
    }

}
