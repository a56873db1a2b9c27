using System;
using System.Collections.Generic;

namespace lanlaNix.ByteCodes
{
    sealed class PageCache : ILimitWriter
    {
        private int refCount;
        private Dictionary<FileRange, CachedPage> oldPages;
        private Dictionary<FileRange, CachedPage> pages;
        private readonly long maxSize;
        private long size;
        private ActionBox aBox;

        public PageCache(long maxSize)
        {
            maxSize /= 2;
            if (maxSize < 1)
            {
                maxSize = 1;
            }
            this.maxSize = maxSize;
            size = 0;
            oldPages = new Dictionary<FileRange, CachedPage>(1024);
            pages = new Dictionary<FileRange, CachedPage>(1024);
            refCount = 0;
        }

        public void Enter()
        {
            Helper.Add(ref refCount, 1);
        }

        public void Exit(int count)
        {
            Helper.Add(ref refCount, -count);
            Shrink();
        }

        public CachedPage GetOrAdd(FileRange key, CachedPage page)
        {
            CachedPage cached;
            if (pages.TryGetValue(key, out cached))
            {
                return cached;
            }
            page = Set(key, page);
            return page;
        }

        public CachedPage Set(FileRange key, CachedPage page)
        {
            if (!pages.ContainsKey(key))
            {
                size += key.FSize;
            }
            pages[key] = page;
            return page;
        }

        public CachedPage Get(FileRange key)
        {
            CachedPage cached;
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
            if (Helper.Add(ref refCount, 0) != 0)
            {
                return;
            }
            if (size > maxSize)
            {
                ActionBox action = aBox;
                if (action != null)
                {
                    ActionBoxValue value = new ActionBoxValue() { OldSize = maxSize * 2, NewSize = size };
                    action(this, value, null);
                    aBox = null;
                }
                oldPages = pages;
                pages = new Dictionary<FileRange, CachedPage>(Math.Abs(oldPages.Count * 2));
                size = 0;
            }
        }

        public void RegActionBox(ActionBox action)
        {
            if (aBox == null)
            {
                aBox = action;
                return;
            }
            ErrorHelper.AssertError(null, null);
        }
    }
}
