using System;
using System.Collections.Generic;

namespace lanlaNix.ByteCodes
{
    sealed class PageCache : I42
    {
        private int refCount;
        private Dictionary<C72, C263> oldPages;
        private Dictionary<C72, C263> pages;
        private readonly long maxSize;
        private long size;
        private D41 aBox;

        public PageCache(long maxSize)
        {
            maxSize /= 2;
            if (maxSize < 1)
            {
                maxSize = 1;
            }
            this.maxSize = maxSize;
            size = 0;
            oldPages = new Dictionary<C72, C263>(1024);
            pages = new Dictionary<C72, C263>(1024);
            refCount = 0;
        }

        public void Enter()
        {
            C170.m71(ref refCount, 1);
        }

        public void Exit(int count)
        {
            C170.m71(ref refCount, -count);
            Shrink();
        }

        public C263 GetOrAdd(C72 key, C263 page)
        {
            C263 cached;
            if (pages.TryGetValue(key, out cached))
            {
                return cached;
            }
            page = Set(key, page);
            return page;
        }

        public C263 Set(C72 key, C263 page)
        {
            if (!pages.ContainsKey(key))
            {
                size += key.f210;
            }
            pages[key] = page;
            return page;
        }

        public C263 Get(C72 key)
        {
            C263 cached;
            if (pages.TryGetValue(key, out cached))
            {
                return cached;
            }
            if (oldPages.TryGetValue(key, out cached))
            {
                return Set(key, cached);
            }
            return null;
        }

        private void Shrink()
        {
            if (C170.m71(ref refCount, 0) != 0)
            {
                return;
            }
            if (size > maxSize)
            {
                D41 action = aBox;
                if (action != null)
                {
                    C43 value = new C43() { f139 = maxSize * 2, f140 = size };
                    action(this, value, null);
                    aBox = null;
                }
                oldPages = pages;
                pages = new Dictionary<C72, C263>(Math.Abs(oldPages.Count * 2));
                size = 0;
            }
        }

        public void m130(D41 action)
        {
            if (aBox == null)
            {
                aBox = action;
                return;
            }
            C281.m514(null, null);
        }
    }
}
