/*
 * Holds record payloads in memory and moves them between serialized values, byte arrays and
 * allocated regions of storage. For one allocated region (C70), C260 caches its raw bytes, a
 * lazily created record object and a schema that can write that object back. C273 wraps a cache
 * (C267.C269) to allocate, overwrite, free and read regions, serializing values through the
 * cache's shared stream and choosing region sizes. C274 is the record object over a byte array,
 * and its FieldSchema writes those bytes to a target at the region's start address.
 */
namespace lanlaNix.ByteCodes
{
    using lanlaNix.LocalServer;
    using lanlaNix.LocalServer.Helper;
    using lanlaNix.LocalServer.IO;
    using System;

    class C260 : I250
    {
        public bool f628, f629;
        public C263 f630;
        /// <summary>
        /// Volatile, so the unlocked first check in m476 sees an object that another thread
        /// published under the lock.
        /// </summary>
        private volatile I255 cachedObj;
        private I256 cachedSchema;
        private readonly C70 entryLimit;

        private byte[] data;

        public C260(C70 entry, I255 obj)
        {
            entryLimit = entry;
            data = null;
            cachedObj = obj;
        }

        public C260(C70 entry, I256 schema)
        {
            entryLimit = entry;
            cachedSchema = schema;
            // Buffer sized to the region's length; I250.m82 fills it at offsets relative to the
            // region's start.
            data = new byte[entry.f198];
        }


        public void m474(I256 schema)
        {
            cachedSchema = schema;
        }

        public void m475(I255 obj)
        {
            cachedObj = obj;
        }

        /// <summary>
        /// Double-checked creation: callers that find cachedObj already set skip the lock, and only
        /// one creator call runs per holder. When f629 is set, the byte buffer is released once the
        /// object is built, so a later m30 returns null and m479 throws.
        /// </summary>
        public I255 m476(I257 creater)
        {
            if (cachedObj != null)
            {
                return cachedObj;
            }
            lock (this)
            {
                if (cachedObj != null)
                {
                    return cachedObj;
                }
                cachedObj = creater.m167(this);

                if (f629)
                {
                    data = null;
                }
            }
            return cachedObj;
        }

        /// <summary>
        /// Needs cachedObj to be set first, by the constructor, m475 or m476. The schema is built
        /// once and reused until m478 clears it.
        /// </summary>
        public I256 m477(C173 stream)
        {
            if (cachedSchema == null)
            {
                cachedSchema = cachedObj.m173(this, stream);
            }
            return cachedSchema;
        }

        public void m478()
        {
            cachedSchema = null;
        }

        public byte[] m30()
        {
            return data;
        }

        public C173 m479()
        {
            if (data == null)
            {
                C278.m517();
            }
            return new C173(data);
        }

        public C70 m83()
        {
            return entryLimit;
        }

        void I250.m82(long address, byte[] _buffer, int offset, int count)
        {
            // Turns an absolute address into an offset in data. With region start 4096, address
            // 4100 and count 8, the bytes land in data[4] to data[11].
            int position = (int)(address - entryLimit.f197);
            System.Buffer.BlockCopy(_buffer, offset, data, position, count);
        }
    }

    sealed class C273
    {

        internal readonly C267.C269 f680;

        public C273(C267.C269 cache)
        {
            f680 = cache;
        }


        public static I256 m505(C260 holder, C173 stream)
        {
            // Copies only the first p20 bytes, because the stream's buffer can be longer than the
            // content written to it.
            byte[] bytes = new byte[stream.p20];
            System.Buffer.BlockCopy(stream.m30(), 0, bytes, 0, bytes.Length);
            var fs = new C274(bytes);
            return fs.m173(holder, null);
        }

        /// <summary>
        /// Allocates a region of length bytes whose content is the count bytes at offset; a count
        /// larger than length throws. A null byte array allocates the region with C258.f625 as its
        /// content.
        /// </summary>
        public C70 m50(int length, byte[] bytes, int offset, int count)
        {

            if (count > length)
            {
                C278.m517();
            }
            if (bytes == null)
            {
                return f680.m175(length, C258.f625).m83();
            }
            // The bytes are copied, so the new C274 does not share the caller's buffer, which for
            // m508 and m510 is the cache's reusable stream.
            var bbb = new byte[count];
            System.Buffer.BlockCopy(bytes, offset, bbb, 0, bbb.Length);

            var fs = new C274(bbb);

            return f680.m175(length, fs).m83();
        }

        /// <summary>
        /// Overwrites an existing region in place; content longer than the region's length throws.
        /// </summary>
        public void m109(C70 limit, byte[] data, int dataOffset, int count)
        {

            if (count > limit.f198)
            {
                C278.m517();
            }
            byte[] bbb = new byte[count];
            System.Buffer.BlockCopy(data, dataOffset, bbb, 0, bbb.Length);
            var fs = new C274(bbb);
            f680.m109(limit, fs);
        }

        public void m176(C70 limit)
        {
            f680.m176(limit);
        }

        public C274 m506(C70 limit)
        {
            // Returns the region's cached record object, creating a C274 over the holder's bytes
            // on first use.
            return (C274)f680.m33(limit).m476(C274.C275.f684);
        }

        public byte[] m30(C70 limit)
        {
            return m506(limit).m30();
        }

        internal V m507<V>(C70 limit, C100<V> serializer) where V : class
        {
            var stream = new C173(m30(limit));
            return (V)serializer.m162(stream);
        }

        /// <summary>
        /// Serializes value into the cache's shared stream from position 0 and allocates a new
        /// region for it. A positive limitLen can only raise the size: 40 serialized bytes with
        /// limitLen 64 get 64 bytes, with limitLen 16 they stay 40. A zero or negative limitLen
        /// sizes the region through C60.m172.
        /// </summary>
        public C70 m508<V>(V value, C100<V> serializer, C92 increment, int limitLen) where V : class
        {
            C173 newStream = f680.m491();
            newStream.p19 = 0;
            C172 stream = newStream;
            serializer.m161(stream, value, increment);

            int length = stream.p20;
            if (limitLen > 0)
            {
                if (limitLen > length)
                {
                    length = limitLen;
                }
            }
            else
            {
                length = C60.m172(length);
            }

            return m50(length, stream.m30(), 0, stream.p20);
        }

        /// <summary>
        /// Rewrites the region in place when the new serialization fits its length, and returns the
        /// same limit. Otherwise it frees the region and allocates a new one, so callers compare
        /// the returned limit with the old one to learn whether the record moved.
        /// </summary>
        internal C70 m510<V>(C70 limit, V value, C100<V> serializer, C92 increment) where V : class
        {
            if (limit.m186())
            {
                return C278.m517<C70>();
            }

            C173 newStream = f680.m491();
            newStream.p19 = 0;
            C172 stream = newStream;

            serializer.m161(stream, value, increment);

            if (stream.p20 <= limit.f198)
            {
                m109(limit, stream.m30(), 0, stream.p20);
                return limit;
            }


            // The old region is freed before the replacement is allocated.
            m176(limit);
           

            int nlen = C60.m172(stream.p20);


            return m50(nlen, stream.m30(), 0, stream.p20);
        }


        internal sealed class C274 : I255
        {

            private byte[] _fieldData;

            public lanlaNix.LocalServer.Local f682;
            public object[] f683;

            public C274(byte[] data)
            {       
                _fieldData = data;
            }



            public byte[] m30()
            {
                return _fieldData;
            }

            public I256 m173(C260 holder, C173 stream)
            {

                return new FieldSchema(this, holder.m83());
            }
            public sealed class C275 : I257
            {
                public C275() { }
                public static readonly C275 f684 = new C275();

                public I255 m167(C260 holder)
                {
                    // Wraps the holder's buffer directly, so the record object and the holder
                    // share one array.
                    return new C274(holder.m30());
                }
            }

            private sealed class FieldSchema : I256
            {
                private C274 outer;
                private C70 limit;
                public FieldSchema(C274 o, C70 l)
                {
                    outer = o;
                    limit = l;
                }

                public void m74(I250 target)
                {
                    // Writes at most the region's length, so a longer buffer is cut off: 100 bytes
                    // written to a 64-byte region write 64.
                    int count = Math.Min(outer._fieldData.Length, limit.f198);
                    target.m82(limit.f197, outer._fieldData, 0, count);
                }
            }
        }
    }
}
