/*
 * Keeps decoded pages in a PageCache keyed by FileAddress, loading misses from a pool of read-only
 * streams chosen round-robin, and tracks the commit records whose pages were placed in the cache
 * but not yet removed. AddLog saves each touched page's prior entry into a transaction snapshot
 * before installing the new entries. RemoveLogs drops records from the front of the list in the
 * order they were added. Each AddLog calls m_Cache.Enter once and RemoveLogs calls Exit with the
 * number of records removed, while GetPage brackets its unlocked disk read with Enter and Exit(1).
 */
using System;
using lanlaNix.LocalServer.IO;

namespace lanlaNix.ByteCodes
{
    sealed class ConstParsedPage : IParsedPage
    {
        readonly IPageContent m_View;
        /// <summary>
        /// Shared instance whose view is EmptyView, whose WriteInto writes nothing; RemovedPage
        /// entries use it.
        /// </summary>
        public static readonly ConstParsedPage Default = new ConstParsedPage(EmptyView.Instance);

        public ConstParsedPage(IPageContent view)
        {
            m_View = view;
        }

        /// <summary>
        /// Ignores the page and buffer and returns the same view for every page.
        /// </summary>
        public IPageContent CreateView(PageEntry page, ByteArrayBuffer buffer)
        {
            return m_View;
        }

        public class EmptyView : IPageContent
        {
            public static readonly EmptyView Instance = new EmptyView();

            public void WriteInto(IRandomAccessWriter writer)
            {

            }
        }
    }

    class PageEntry : IRandomAccessWriter
    {
        public bool IsProcessed = false;
        public bool ReleaseBytes = false;
        public PageStatus Status;

        /// <summary>
        /// Volatile so the unlocked first check in GetParsed sees a value published by another
        /// thread.
        /// </summary>
        volatile IParsedPage m_Parsed;
        IPageContent m_View;

        public void SetView(IPageContent view)
        {
            m_View = view;
        }

        public void SetParsed(IParsedPage parsed)
        {
            m_Parsed = parsed;
        }

        readonly FileAddress m_Key;
        byte[] m_Bytes;

        public IParsedPage GetParsed(IPageDecoder parser)
        {
            if (m_Parsed != null)
            {
                return m_Parsed;
            }

            // Double-checked, so only one thread per entry runs DecodePage. The bytes are dropped
            // only after decoding, and only when ReadPage set ReleaseBytes.
            lock (this)
            {
                if (m_Parsed != null)
                {
                    return m_Parsed;
                }

                m_Parsed = parser.DecodePage(this);
                if (ReleaseBytes)
                {
                    m_Bytes = null;            
                }
            }
            return m_Parsed;
        }

        /// <summary>
        /// m_Parsed must already be set, by GetParsed, SetParsed or the IParsedPage constructor.
        /// The view is built once and reused until ResetView.
        /// </summary>
        public IPageContent GetView(ByteArrayBuffer buffer)
        {
            if (m_View == null)
            {
                m_View = m_Parsed.CreateView(this, buffer);
            }
            return m_View;
        }

        public void ResetView()
        {
            m_View = null;
        }

        /// <summary>
        /// Entries built from a decoded page carry no bytes, so ToBuffer on them throws.
        /// </summary>
        public PageEntry(FileAddress key, IParsedPage parsed)
        {
            m_Key = key;
            m_Bytes = null;
            m_Parsed = parsed;
        }

        /// <summary>
        /// Allocates key.Length bytes for the disk read or for writes through IRandomAccessWriter;
        /// m_Parsed stays null until GetParsed or SetParsed.
        /// </summary>
        public PageEntry(FileAddress key, IPageContent view)
        {
            m_Key = key;
            m_View = view;
            m_Bytes = new byte[key.Length];
        }

        public byte[] GetBytes()
        {
            return m_Bytes;
        }

        public ByteArrayBuffer ToBuffer()
        {
            if (m_Bytes == null)
            {
                ExceptionHelper.Throw();
            }
            return new ByteArrayBuffer(m_Bytes);
        }

        public long Address
        {
            get { return m_Key.Start; }
        }

        public FileAddress GetFileAddress()
        {
            return m_Key;
        }

        void IRandomAccessWriter.Write(long address, byte[] _buffer, int offset, int count)
        {
            // Converts the absolute file address into an offset within this page: with Start 4096,
            // a write at 4106 lands at index 10.
            int ID = ((int)(address - m_Key.Start));
            Buffer.BlockCopy(_buffer, offset, m_Bytes, ID, count);
        }
    }

    sealed class RemovedPage : PageEntry
    {
        public RemovedPage(FileAddress key)
            : base(key, ConstParsedPage.Default)
        {
        }
    }

    sealed class FreshPage : PageEntry
    {
        public FreshPage(FileAddress key)
            : base(key, (IPageContent)null)
        {
        }
    }

    class PageStatus
    {
        protected PageStatus(string name)
        {
            m_ToString = name;
        }

        public static readonly PageStatus Loaded = new PageStatus("Load");
        public static readonly PageStatus Applied = new PageStatus("Update_BK");
        public static readonly PageStatus Deleted = new PageStatus("Call_De");
        public static readonly PageStatus Updated = new PageStatus("Call_Update");
        /// <summary>
        /// Only these three statuses use NewPageState, which AddLog tests to treat a page as having
        /// no prior content.
        /// </summary>
        public static readonly PageStatus ReusedCommitted = new NewPageState("NewM_End");
        public static readonly PageStatus Reused = new NewPageState("NewM");
        public static readonly PageStatus Appended = new NewPageState("MewC");
        readonly string m_ToString;
    }

    sealed class NewPageState : PageStatus
    {
        public NewPageState(string name)
            : base(name)
        {

        }
    }

    sealed class PageCacheController : IDisposable
    {
        SwapFileBase m_Swap;
        IRandomAccessReader[] m_ReadStreams;
        PageCache m_Cache;
        readonly bool m_ReleaseBytes;
        readonly CacheLimit m_CacheLimit;
        volatile CommitRecord[] m_Logs;
        /// <summary>
        /// A byte counter, so the round-robin index wraps after 255.
        /// </summary>
        volatile byte m_NextStream;
        public PageCacheController(SwapFileBase swap, long cacheLength, bool releaseBytes)
        {
            m_ReleaseBytes = releaseBytes;
            m_Logs = new CommitRecord[0];
            m_Swap = swap;
            m_ReadStreams = swap.GetReadStreams();
            m_CacheLimit = new CacheLimit(cacheLength, "DatabaseConfig.CacheLength");
            m_Cache = new PageCache(cacheLength);
            m_CacheLimit.Register(m_Cache);
        }

        public void Dispose()
        {
            m_Swap = DisposeHelper.SafeDispose(m_Swap);
            m_ReadStreams = null;
            m_Cache = null;
            m_Logs = null;
        }

        public CommitRecord[] GetLogs()
        {
            return m_Logs;
        }

        public SwapFileBase GetSwap()
        {
            return m_Swap;
        }

        PageEntry ReadPage(FileAddress key)
        {
            if (key.Length < 0)
            {
                return ExceptionHelper.Throw<PageEntry>();
            }
            PageEntry page = new PageEntry(key, (IPageContent)null);
            return ReadPage(page);
        }

        PageEntry ReadPage(PageEntry page)
        {
            FileAddress key = page.GetFileAddress();
            IRandomAccessReader Sel = m_ReadStreams[NextStream()];
            // Each reader is shared by concurrent callers, so reads on one stream are serialized
            // by locking it.
            lock (Sel)
            {
                Sel.ReadAt(key.Start, page.GetBytes(), 0, key.Length);
            }
            page.ReleaseBytes = m_ReleaseBytes;
            return page;
        }

        int NextStream()
        {
            // Increments before taking the remainder: with three streams the first calls pick 1,
            // 2, 0, 1.
            return ++m_NextStream % m_ReadStreams.Length;
        }

        public void AddLog(CommitRecord log, System.Collections.Generic.List<KeyValueEntry<FileAddress, PageEntry>> pages, TransactionManager.Snapshot batch)
        {
            System.Collections.Generic.Dictionary<FileAddress, PageEntry> m_List = new System.Collections.Generic.Dictionary<FileAddress, PageEntry>(pages.Count + 1);
            lock (m_Cache)
            {
                foreach (KeyValueEntry<FileAddress, PageEntry> pair in pages)
                {
                    PageEntry page;
                    // Pages that are new in this commit have nothing on disk to preserve, so an
                    // empty FreshPage stands in for them. Other pages are fetched through GetPage,
                    // whose locks nest inside this one on the same thread.
                    if (pair.Value.Status is NewPageState)
                    {
                        page = new FreshPage(pair.Key);
                    }
                    else
                    {
                        page = GetPage(pair.Key);
                    }
                    page.Status = PageStatus.Applied;
                    m_List.Add(pair.Key, page);
                }
                // The snapshot receives the entries as they were before the loop below replaces
                // them in the cache.
                batch.PreserveOldPages(m_List);
                m_Cache.Enter();
                m_Logs = ArrayHelper.ConcatArrays(m_Logs, new CommitRecord[] { log });
                foreach (KeyValueEntry<FileAddress, PageEntry> pair in pages)
                {
                    m_Cache.Set(pair.Key, pair.Value);
                }
            }
        }

        internal void RemoveLogs(CommitRecord[] logs)
        {
            // logs must be exactly the oldest pending records, in order, compared by reference.
            // For m_Logs [A, B, C], passing [A, B] leaves [C] and calls Exit(2).
            for (int I = 0; I < logs.Length; I++)
            {
                if (!Object.ReferenceEquals(logs[I], m_Logs[I]))
                {
                    ExceptionHelper.Throw();
                }
            }
            lock (m_Cache)
            {
                m_Logs = RemoveFirst(m_Logs, logs.Length);
                m_Cache.Exit(logs.Length);
            }
        }

        static T[] RemoveFirst<T>(T[] array, int count)
        {
            T[] result = new T[array.Length - count];
            Array.Copy(array, count, result, 0, result.Length);
            return result;
        }

        public PageEntry GetPage(FileAddress key)
        {
            PageEntry page = null;
            lock (m_Cache)
            {
                page = m_Cache.Get(key);
                if (page != null)
                {
                    return page;
                }
                // The read below runs outside the lock; Enter here and Exit(1) after it bracket
                // that gap.
                m_Cache.Enter();
            }
            page = ReadPage(key);

            lock (m_Cache)
            {
                page.Status = PageStatus.Loaded;
                page = m_Cache.GetOrAdd(key, page);
                m_Cache.Exit(1);
                return page;
            }
        }


        /// <summary>
        /// Registers the cache with LimitReporter under the given name and maximum length.
        /// </summary>
        class CacheLimit
        {
            long m_MaxLength;
            string m_Name;
            public CacheLimit(long maxLength, string name)
            {
                m_MaxLength = maxLength;
                m_Name = name;
            }

            public void Register(ILimitNotifier target)
            {
                LimitReporter.AttachReporter(target, m_Name, m_MaxLength, null);
            }
        }
    }
}
