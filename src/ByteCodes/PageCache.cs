/*
 * Keeps pages keyed by file address in two generations, a current dictionary and an older one, and
 * tracks the current generation's size as the sum of its key lengths. Callers bracket work with
 * Enter and Exit. When the last caller exits and the size is over the limit, Shrink makes the
 * current generation the old one, discarding whatever the old one held, and starts an empty
 * current one. Get moves a page found only in the old generation back into the current one, so
 * pages used between rotations survive.
 */
using System;
using System.Collections.Generic;

namespace lanlaNix.ByteCodes
{
    sealed class PageCache : ILimitNotifier
    {
        private int refCount;
        private Dictionary<FileAddress, PageEntry> oldPages;
        private Dictionary<FileAddress, PageEntry> pages;
        private readonly long maxSize;
        private long size;
        private LimitExceededHandler aBox;

        public PageCache(long maxSize)
        {
            // Each generation gets half of the requested limit, with a minimum of 1; for example,
            // 1001 gives 500.
            maxSize /= 2;
            if (maxSize < 1)
            {
                maxSize = 1;
            }
            this.maxSize = maxSize;
            size = 0;
            oldPages = new Dictionary<FileAddress, PageEntry>(1024);
            pages = new Dictionary<FileAddress, PageEntry>(1024);
            refCount = 0;
        }

        public void Enter()
        {
            PlatformHelper.AtomicAdd(ref refCount, 1);
        }

        /// <summary>
        /// Removes count references at once, then tries to shrink.
        /// </summary>
        public void Exit(int count)
        {
            PlatformHelper.AtomicAdd(ref refCount, -count);
            Shrink();
        }

        public PageEntry GetOrAdd(FileAddress key, PageEntry page)
        {
            PageEntry cached;
            if (pages.TryGetValue(key, out cached))
            {
                return cached;
            }
            page = Set(key, page);
            return page;
        }

        public PageEntry Set(FileAddress key, PageEntry page)
        {
            if (!pages.ContainsKey(key))
            {
                // Size grows only for new keys; replacing the page of an existing key leaves it
                // unchanged.
                size += key.Length;
            }
            pages[key] = page;
            return page;
        }

        public PageEntry Get(FileAddress key)
        {
            PageEntry cached;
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
            if (PlatformHelper.AtomicAdd(ref refCount, 0) != 0)
            {
                return;
            }
            if (size > maxSize)
            {
                LimitExceededHandler action = aBox;
                if (action != null)
                {
                    // OldLength reports the halved limit doubled back, so 500 gives 1000.
                    ResizeArgs value = new ResizeArgs() { OldLength = maxSize * 2, NewLength = size };
                    action(this, value, null);
                    // The handler is cleared after one call, so it fires at most once per
                    // registration.
                    aBox = null;
                }
                oldPages = pages;
                pages = new Dictionary<FileAddress, PageEntry>(Math.Abs(oldPages.Count * 2));
                size = 0;
            }
        }

        public void RegisterLimitHandler(LimitExceededHandler action)
        {
            if (aBox == null)
            {
                aBox = action;
                return;
            }
            ExceptionHelper.Throw(null, null);
        }
    }
}
