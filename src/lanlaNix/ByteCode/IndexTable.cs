using lanlaNix.LocalServer.IO;
using System;
using System.Collections.Generic;

namespace lanlaNix.ByteCodes
{
    internal sealed class PageFile : IDisposable, IComparer<C40<C72, I259>>, I253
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

        public bool CTryRead(C72 address)
        {
            return !suitable || pStream.Suitable(address.f209, address.f210);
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
            stream = C34.m128(stream);
        }

        void Extend(long position)
        {
            if (position >= this.position && extendsize > 0)
            {
                this.position = position + extendsize;
                stream.SetLength(this.position);
            }
        }

        internal void Save(Dictionary<C72, C263> querys)
        {
            int count = querys.Count;
            if (count <= 0)
            {
                return;
            }
            List<C40<C72, I259>> list = new List<C40<C72, I259>>(count);
            foreach (KeyValuePair<C72, C263> q in querys)
            {
                list.Add(new C40<C72, I259>(q.Key, q.Value.m474(null)));
                q.Value.f645 = false;
            }

            list.Sort(this);

            C72 position = list[list.Count - 1].f137;
            long newPos = position.f209 + position.f210;
            Extend(newPos);

            foreach (C40<C72, I259> q in list)
            {
                stream.BeginWrite(q.f137.f209, q.f137.f210);
                q.f138.m72(this);
                stream.EndWrite();
            }

            stream.Flush();
            list = null;
        }

        public int Compare(C40<C72, I259> x, C40<C72, I259> y)
        {
            return x.f137.f209.CompareTo(y.f137.f209);
        }

        void I253.m80(long address, byte[] buffer, int offset, int count)
        {
            stream.Write(address, buffer, offset, count);
        }
    }
}
