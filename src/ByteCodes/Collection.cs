/*
 * Caches pages by address in two generations so recently used pages survive one rotation. Lookups
 * search the new generation, then the old one, promoting old hits. Callers bracket use with Enter
 * and Exit; only when the count returns to zero and the new generation exceeds its limit does it
 * become the old one, dropping the previous old one.
 */
using System;
using System.Collections.Generic;
using lanlaNix.LocalServer;
using System.Runtime.CompilerServices;

namespace lanlaNix.ByteCodes
{
    internal sealed class PageCache : I40
    {
        int refCount;
        Dictionary<C70, C260> oldPages;
        Dictionary<C70, C260> newPages;
        readonly long maxSize;
        long newSize;
        D39 overflowHandler;

        /// <summary>
        /// The limit applies per generation, so half of maxSize is kept, at least 1; e.g. 1001
        /// gives 500, reported to the handler as 1000.
        /// </summary>
        public PageCache(long maxSize)
        {
            maxSize /= 2L;
            if (maxSize < 1L)
            {
                maxSize = 1L;
            }
            this.maxSize = maxSize;
            newSize = 0L;
            oldPages = new Dictionary<C70, C260>(1024);
            newPages = new Dictionary<C70, C260>(1024);
            refCount = 0;
        }

        public void Enter()
        {
            SyncHelper.Add(ref refCount, 1);
        }

        public void Exit(int count)
        {
            SyncHelper.Add(ref refCount, 0 - count);
            TryRotate();
        }

        /// <summary>
        /// An existing new-generation entry wins over the argument; the old generation is not
        /// consulted.
        /// </summary>
        public C260 Add(C70 address, C260 page)
        {
            C260 cached;
            if (newPages.TryGetValue(address, out cached))
            {
                return cached;
            }
            page = Set(address, page);
            return page;
        }

        /// <summary>
        /// Each address's Len is counted once; replacing an entry leaves newSize unchanged.
        /// </summary>
        public C260 Set(C70 address, C260 page)
        {
            if (!newPages.ContainsKey(address))
            {
                newSize += address.Len;
            }
            newPages[address] = page;
            return page;
        }

        public C260 Get(C70 address)
        {
            C260 cached;
            if (newPages.TryGetValue(address, out cached))
            {
                return cached;
            }
            if (oldPages.TryGetValue(address, out cached))
            {
                // Promotion counts toward newSize and can trigger the next rotation.
                return Set(address, cached);
            }
            return null;
        }

        void TryRotate()
        {
            // Rotation waits while any Enter is unmatched.
            if (SyncHelper.Add(ref refCount, 0) != 0)
            {
                return;
            }
            if (newSize > maxSize)
            {
                D39 handler = overflowHandler;
                if (handler != null)
                {
                    C41 info = new C41 { MaxSize = maxSize * 2L, Size = newSize };
                    handler.Invoke(this, info, null);
                    // The handler fires once; it must be registered again for later rotations.
                    overflowHandler = null;
                }
                oldPages = newPages;
                newPages = new Dictionary<C70, C260>(Math.Abs(oldPages.Count * 2));
                newSize = 0L;
            }
        }

        /// <summary>
        /// Only one handler may be pending; a second registration before it fires goes to
        /// ThrowHelper.RThrow.
        /// </summary>
        public void SetOverflowHandler(D39 handler)
        {
            if (overflowHandler == null)
            {
                overflowHandler = handler;
                return;
            }
            ThrowHelper.RThrow();
        }
    }
}
