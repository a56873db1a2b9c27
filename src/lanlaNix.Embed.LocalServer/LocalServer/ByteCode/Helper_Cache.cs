using System;
using lanlaNix.LocalServer.IO;

namespace lanlaNix.ByteCodes
{
    sealed class ConstParsedPage : IPageParsed
    {
        readonly IPageView m_View;
        public static readonly ConstParsedPage Default = new ConstParsedPage(EmptyView.Instance);

        public ConstParsedPage(IPageView view)
        {
            m_View = view;
        }

        public IPageView CCreateView(CachePage page, ByteBuffer buffer)
        {
            return m_View;
        }

        public class EmptyView : IPageView
        {
            public static readonly EmptyView Instance = new EmptyView();

            public void CWriteTo(IPageWriter writer)
            {

            }
        }
    }

    class CachePage : IPageWriter
    {
        public bool Changed = false;
        public bool ReleaseBytes = false;
        public PageState State;

        volatile IPageParsed m_Parsed;
        IPageView m_View;

        public void CSetView(IPageView view)
        {
            m_View = view;
        }

        public void CSetParsed(IPageParsed parsed)
        {
            m_Parsed = parsed;
        }

        readonly PageKey m_Key;
        byte[] m_Bytes;

        public IPageParsed CGetParsed(IPageParser parser)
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

                m_Parsed = parser.CCreateParsed(this);
                if (ReleaseBytes)
                {
                    m_Bytes = null;            
                }
            }
            return m_Parsed;
        }

        public IPageView CGetView(ByteBuffer buffer)
        {
            if (m_View == null)
            {
                m_View = m_Parsed.CCreateView(this, buffer);
            }
            return m_View;
        }

        public void CResetView()
        {
            m_View = null;
        }

        public CachePage(PageKey key, IPageParsed parsed)
        {
            m_Key = key;
            m_Bytes = null;
            m_Parsed = parsed;
        }

        public CachePage(PageKey key, IPageView view)
        {
            m_Key = key;
            m_View = view;
            m_Bytes = new byte[key.Length];
        }

        public byte[] GetBytes()
        {
            return m_Bytes;
        }

        public ByteBuffer CToBuffer()
        {
            if (m_Bytes == null)
            {
                Errors.CThrow();
            }
            return new ByteBuffer(m_Bytes);
        }

        public long Address
        {
            get { return m_Key.Address; }
        }

        public PageKey CGetKey()
        {
            return m_Key;
        }

        void IPageWriter.Write(long address, byte[] _buffer, int offset, int count)
        {
            int ID = ((int)(address - m_Key.Address));
            Buffer.BlockCopy(_buffer, offset, m_Bytes, ID, count);
        }
    }

    sealed class BlankPage : CachePage
    {
        public BlankPage(PageKey key)
            : base(key, ConstParsedPage.Default)
        {
        }
    }

    class PageState
    {
        protected PageState(string name)
        {
            m_ToString = name;
        }

        public static readonly PageState Load = new PageState("Load");
        public static readonly PageState UpdateBK = new PageState("Update_BK");
        public static readonly PageState CallDe = new PageState("Call_De");
        public static readonly PageState CallUpdate = new PageState("Call_Update");
        public static readonly PageState NewMEnd = new NewPageState("NewM_End");
        public static readonly PageState NewM = new NewPageState("NewM");
        public static readonly PageState MewC = new NewPageState("MewC");
        readonly string m_ToString;
    }

    sealed class NewPageState : PageState
    {
        public NewPageState(string name)
            : base(name)
        {

        }
    }

    sealed class PageCacheManager : IDisposable
    {
        SwapFile m_Swap;
        IPageReader[] m_ReadStreams;
        PageCache m_Cache;
        readonly bool m_ReleaseBytes;
        readonly CacheLimit m_CacheLimit;
        volatile CommitLog[] m_Logs;
        volatile byte m_NextStream;
        public PageCacheManager(SwapFile swap, long cacheLength, bool releaseBytes)
        {
            m_ReleaseBytes = releaseBytes;
            m_Logs = new CommitLog[0];
            m_Swap = swap;
            m_ReadStreams = swap.CGetReadStreams();
            m_CacheLimit = new CacheLimit(cacheLength, "DatabaseConfig.CacheLength");
            m_Cache = new PageCache(cacheLength);
            m_CacheLimit.CRegister(m_Cache);
        }

        public void Dispose()
        {
            m_Swap = Disposer.CDispose(m_Swap);
            m_ReadStreams = null;
            m_Cache = null;
            m_Logs = null;
        }

        public CommitLog[] CGetLogs()
        {
            return m_Logs;
        }

        public SwapFile CGetSwap()
        {
            return m_Swap;
        }

        CachePage CReadPage(PageKey key)
        {
            if (key.Length < 0)
            {
                return Errors.CThrow<CachePage>();
            }
            CachePage page = new CachePage(key, (IPageView)null);
            return CReadPage(page);
        }

        CachePage CReadPage(CachePage page)
        {
            PageKey key = page.CGetKey();
            IPageReader Sel = m_ReadStreams[CNextStream()];
            lock (Sel)
            {
                Sel.CSeek_Read(key.Address, page.GetBytes(), 0, key.Length);
            }
            page.ReleaseBytes = m_ReleaseBytes;
            return page;
        }

        int CNextStream()
        {
            return ++m_NextStream % m_ReadStreams.Length;
        }

        public void CAddLog(CommitLog log, System.Collections.Generic.List<KeyValue<PageKey, CachePage>> pages, PageManager.UpdateBatch batch)
        {
            System.Collections.Generic.Dictionary<PageKey, CachePage> m_List = new System.Collections.Generic.Dictionary<PageKey, CachePage>(pages.Count + 1);
            lock (m_Cache)
            {
                foreach (KeyValue<PageKey, CachePage> pair in pages)
                {
                    CachePage page;
                    if (pair.Value.State is NewPageState)
                    {
                        page = new NewPage(pair.Key);
                    }
                    else
                    {
                        page = CGetPage(pair.Key);
                    }
                    page.State = PageState.UpdateBK;
                    m_List.Add(pair.Key, page);
                }
                batch.CApply(m_List);
                m_Cache.CPrepare();
                m_Logs = ArrayUtil.CConcat(m_Logs, new CommitLog[] { log });
                foreach (KeyValue<PageKey, CachePage> pair in pages)
                {
                    m_Cache.CPut(pair.Key, pair.Value);
                }
            }
        }

        internal void CRemoveLogs(CommitLog[] logs)
        {
            for (int I = 0; I < logs.Length; I++)
            {
                if (!Object.ReferenceEquals(logs[I], m_Logs[I]))
                {
                    Errors.CThrow();
                }
            }
            lock (m_Cache)
            {
                m_Logs = ArrayUtil.CRemoveFirst(m_Logs, logs.Length);
                m_Cache.CCommit(logs.Length);
            }
        }

        public CachePage CGetPage(PageKey key)
        {
            CachePage page = null;
            lock (m_Cache)
            {
                page = m_Cache.CGet(key);
                if (page != null)
                {
                    return page;
                }
                m_Cache.CPrepare();
            }
            page = CReadPage(key);

            lock (m_Cache)
            {
                page.State = PageState.Load;
                page = m_Cache.CAdd(key, page);
                m_Cache.CCommit(1);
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

            public void CRegister(ISizeLimited target)
            {
                ConfigRegistry.CAdd(target, m_Name, m_MaxLength, null);
            }
        }
    }
}
