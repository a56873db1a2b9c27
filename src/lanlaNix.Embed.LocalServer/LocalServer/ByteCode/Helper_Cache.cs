using System;
using lanlaNix.LocalServer.IO;

namespace lanlaNix.ByteCodes
{
    sealed class C261 : I258
    {
        readonly I259 m_View;
        public static readonly C261 f642 = new C261(EmptyView.Instance);

        public C261(I259 view)
        {
            m_View = view;
        }

        public I259 m174(C263 page, C174 buffer)
        {
            return m_View;
        }

        public class EmptyView : I259
        {
            public static readonly EmptyView Instance = new EmptyView();

            public void m72(I253 writer)
            {

            }
        }
    }

    class C263 : I253
    {
        public bool f645 = false;
        public bool f646 = false;
        public C266 f647;

        volatile I258 m_Parsed;
        I259 m_View;

        public void CSetView(I259 view)
        {
            m_View = view;
        }

        public void m472(I258 parsed)
        {
            m_Parsed = parsed;
        }

        readonly C72 m_Key;
        byte[] m_Bytes;

        public I258 m473(I260 parser)
        {
            if (m_Parsed != null)
            {
                return m_Parsed;
            }

            lock (this)
            {
                if (m_Parsed != null)
                {
                    return m_Parsed;
                }

                m_Parsed = parser.m168(this);
                if (f646)
                {
                    m_Bytes = null;            
                }
            }
            return m_Parsed;
        }

        public I259 m474(C174 buffer)
        {
            if (m_View == null)
            {
                m_View = m_Parsed.m174(this, buffer);
            }
            return m_View;
        }

        public void CResetView()
        {
            m_View = null;
        }

        public C263(C72 key, I258 parsed)
        {
            m_Key = key;
            m_Bytes = null;
            m_Parsed = parsed;
        }

        public C263(C72 key, I259 view)
        {
            m_Key = key;
            m_View = view;
            m_Bytes = new byte[key.f210];
        }

        public byte[] m28()
        {
            return m_Bytes;
        }

        public C174 m476()
        {
            if (m_Bytes == null)
            {
                C281.m514();
            }
            return new C174(m_Bytes);
        }

        public long Address
        {
            get { return m_Key.f209; }
        }

        public C72 m81()
        {
            return m_Key;
        }

        void I253.m80(long address, byte[] _buffer, int offset, int count)
        {
            int ID = ((int)(address - m_Key.f209));
            Buffer.BlockCopy(_buffer, offset, m_Bytes, ID, count);
        }
    }

    sealed class C264 : C263
    {
        public C264(C72 key)
            : base(key, C261.f642)
        {
        }
    }

    sealed class C265 : C263
    {
        public C265(C72 key)
            : base(key, (I259)null)
        {
        }
    }

    class C266
    {
        protected C266(string name)
        {
            m_ToString = name;
        }

        public static readonly C266 f652 = new C266("Load");
        public static readonly C266 f653 = new C266("Update_BK");
        public static readonly C266 f654 = new C266("Call_De");
        public static readonly C266 f655 = new C266("Call_Update");
        public static readonly C266 f656 = new C267("NewM_End");
        public static readonly C266 f657 = new C267("NewM");
        public static readonly C266 f658 = new C267("MewC");
        readonly string m_ToString;
    }

    sealed class C267 : C266
    {
        public C267(string name)
            : base(name)
        {

        }
    }

    sealed class C268 : IDisposable
    {
        C256 m_Swap;
        I254[] m_ReadStreams;
        PageCache m_Cache;
        readonly bool m_ReleaseBytes;
        readonly CacheLimit m_CacheLimit;
        volatile C19[] m_Logs;
        volatile byte m_NextStream;
        public C268(C256 swap, long cacheLength, bool releaseBytes)
        {
            m_ReleaseBytes = releaseBytes;
            m_Logs = new C19[0];
            m_Swap = swap;
            m_ReadStreams = swap.CGetReadStreams();
            m_CacheLimit = new CacheLimit(cacheLength, "DatabaseConfig.CacheLength");
            m_Cache = new PageCache(cacheLength);
            m_CacheLimit.CRegister(m_Cache);
        }

        public void Dispose()
        {
            m_Swap = C34.m128(m_Swap);
            m_ReadStreams = null;
            m_Cache = null;
            m_Logs = null;
        }

        public C19[] m477()
        {
            return m_Logs;
        }

        public C256 m478()
        {
            return m_Swap;
        }

        C263 CReadPage(C72 key)
        {
            if (key.f210 < 0)
            {
                return C281.m514<C263>();
            }
            C263 page = new C263(key, (I259)null);
            return CReadPage(page);
        }

        C263 CReadPage(C263 page)
        {
            C72 key = page.m81();
            I254 Sel = m_ReadStreams[CNextStream()];
            lock (Sel)
            {
                Sel.m294(key.f209, page.m28(), 0, key.f210);
            }
            page.f646 = m_ReleaseBytes;
            return page;
        }

        int CNextStream()
        {
            return ++m_NextStream % m_ReadStreams.Length;
        }

        public void m481(C19 log, System.Collections.Generic.List<C40<C72, C263>> pages, C270.C275 batch)
        {
            System.Collections.Generic.Dictionary<C72, C263> m_List = new System.Collections.Generic.Dictionary<C72, C263>(pages.Count + 1);
            lock (m_Cache)
            {
                foreach (C40<C72, C263> pair in pages)
                {
                    C263 page;
                    if (pair.f138.f647 is C267)
                    {
                        page = new C265(pair.f137);
                    }
                    else
                    {
                        page = m483(pair.f137);
                    }
                    page.f647 = C266.f653;
                    m_List.Add(pair.f137, page);
                }
                batch.m500(m_List);
                m_Cache.Enter();
                m_Logs = C177.m347(m_Logs, new C19[] { log });
                foreach (C40<C72, C263> pair in pages)
                {
                    m_Cache.Set(pair.f137, pair.f138);
                }
            }
        }

        internal void m482(C19[] logs)
        {
            for (int I = 0; I < logs.Length; I++)
            {
                if (!Object.ReferenceEquals(logs[I], m_Logs[I]))
                {
                    C281.m514();
                }
            }
            lock (m_Cache)
            {
                m_Logs = CRemoveFirst(m_Logs, logs.Length);
                m_Cache.Exit(logs.Length);
            }
        }

        static T[] CRemoveFirst<T>(T[] array, int count)
        {
            T[] result = new T[array.Length - count];
            Array.Copy(array, count, result, 0, result.Length);
            return result;
        }

        public C263 m483(C72 key)
        {
            C263 page = null;
            lock (m_Cache)
            {
                page = m_Cache.Get(key);
                if (page != null)
                {
                    return page;
                }
                m_Cache.Enter();
            }
            page = CReadPage(key);

            lock (m_Cache)
            {
                page.f647 = C266.f652;
                page = m_Cache.GetOrAdd(key, page);
                m_Cache.Exit(1);
                return page;
            }
        }


        class CacheLimit
        {
            long m_MaxLength;
            string m_Name;
            public CacheLimit(long maxLength, string name)
            {
                m_MaxLength = maxLength;
                m_Name = name;
            }

            public void CRegister(I42 target)
            {
                C44.m131(target, m_Name, m_MaxLength, null);
            }
        }
    }
}
