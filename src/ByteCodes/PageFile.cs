using lanlaNix.LocalServer.IO;
using System;
using System.Collections.Generic;

namespace lanlaNix.ByteCodes
{
    internal sealed class PageFile : IDisposable, IComparer<KeyValueEntry<FileAddress, IPageContent>>, IRandomAccessWriter
    {
        IBStream stream;
        IPartitionStream pStream = null;
        long position;
        private readonly int extendsize;
        private readonly bool suitable;

        public PageFile(IBStream stream, int esize)
        {
            if (esize < 0)
            {
                esize = 0;
            }
            this.stream = stream;
            this.extendsize = esize;
            this.position = stream.Length;
            this.pStream = stream as IPartitionStream;
            suitable = pStream != null;
        }

        public bool TryRead(FileAddress address)
        {
            return !suitable || pStream.Suitable(address.Start, address.Length);
        }

        public IBStream Stream
        {
            get
            {
                return stream;
            }
        }

        public void Dispose()
        {
            stream = DisposeHelper.SafeDispose(stream);
        }

        void Extend(long position)
        {
            if (position >= this.position && extendsize > 0)
            {
                this.position = position + extendsize;
                stream.SetLength(this.position);
            }
        }

        internal void Save(Dictionary<FileAddress, PageEntry> querys)
        {
            int count = querys.Count;
            if (count <= 0)
            {
                return;
            }
            List<KeyValueEntry<FileAddress, IPageContent>> list = new List<KeyValueEntry<FileAddress, IPageContent>>(count);
            foreach (KeyValuePair<FileAddress, PageEntry> q in querys)
            {
                list.Add(new KeyValueEntry<FileAddress, IPageContent>(q.Key, q.Value.GetView(null)));
                q.Value.IsProcessed = false;
            }

            list.Sort(this);

            FileAddress position = list[list.Count - 1].Key;
            long newPos = position.Start + position.Length;
            Extend(newPos);

            foreach (KeyValueEntry<FileAddress, IPageContent> q in list)
            {
                stream.BeginWrite(q.Key.Start, q.Key.Length);
                q.Value.WriteInto(this);
                stream.EndWrite();
            }

            stream.Flush();
            list = null;
        }

        public int Compare(KeyValueEntry<FileAddress, IPageContent> x, KeyValueEntry<FileAddress, IPageContent> y)
        {
            return x.Key.Start.CompareTo(y.Key.Start);
        }

        void IRandomAccessWriter.Write(long address, byte[] buffer, int offset, int count)
        {
            stream.Write(address, buffer, offset, count);
        }
    }
}
