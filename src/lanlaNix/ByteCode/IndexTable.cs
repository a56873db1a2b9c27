using lanlaNix.LocalServer.IO;
using System;
using System.Collections.Generic;

namespace lanlaNix.ByteCodes
{
    internal sealed class IndexTable : IDisposable, IComparer<KeyPair<CacheAddress, ICacheItem>>, ICacheWriter
    {
        IBStream stream;
        IPartitionStream pStream = null;
        long position;
        private readonly int extendsize;
        private readonly bool suitable;

        public IndexTable(IBStream stream, int esize)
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

        public bool Suitable(CacheAddress address)
        {
            return !suitable || pStream.Suitable(address.position, address.size);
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
            stream = DisposeUtil.TryDispose(stream);
        }

        void Extend(long position)
        {
            if (position >= this.position && extendsize > 0)
            {
                this.position = position + extendsize;
                stream.SetLength(this.position);
            }
        }

        internal void Save(Dictionary<CacheAddress, ICacheBlock> querys)
        {
            int count = querys.Count;
            if (count <= 0)
            {
                return;
            }
            List<KeyPair<CacheAddress, ICacheItem>> list = new List<KeyPair<CacheAddress, ICacheItem>>(count);
            foreach (KeyValuePair<CacheAddress, ICacheBlock> q in querys)
            {
                list.Add(new KeyPair<CacheAddress, ICacheItem>(q.Key, q.Value.Copy(null)));
                q.Value.UnsetChanged();
            }

            list.Sort(this);

            CacheAddress position = list[list.Count - 1].Key;
            long newPos = position.position + position.size;
            Extend(newPos);

            foreach (KeyPair<CacheAddress, ICacheItem> q in list)
            {
                stream.BeginWrite(q.Key.position, q.Key.size);
                q.Value.WriteTo(this);
                stream.EndWrite();
            }

            stream.Flush();
            list = null;
        }

        public int Compare(KeyPair<CacheAddress, ICacheItem> x, KeyPair<CacheAddress, ICacheItem> y)
        {
            return x.Key.position.CompareTo(y.Key.position);
        }

        void ICacheWriter.Write(long address, byte[] buffer, int offset, int count)
        {
            stream.Write(address, buffer, offset, count);
        }
    }
}
