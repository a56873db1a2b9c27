/*
 * Stores variable-length records as pages inside one page transaction. A write serializes a value
 * into the transaction's shared byte buffer, copies the used bytes into a new RecordData, and
 * registers that with the transaction through Allocate or PutPage. A read fetches the page through
 * the transaction and decodes it with RecordData.Parser. Each record sits at a FileAddress whose
 * Length is its capacity. Insert chooses that capacity, Update must fit inside it, and Replace
 * moves the record to a new slot when it no longer fits.
 */
using System;
using lanlaNix.LocalServer;
using lanlaNix.LocalServer.IO;

namespace lanlaNix.ByteCodes
{
    internal sealed class RecordStorage
    {
        /// <summary>
        /// Every allocation, write and read goes through this transaction, so changes stay private
        /// to it until it commits.
        /// </summary>
        internal readonly TransactionManager.PageTransaction OwningTransaction;
        /// <summary>
        /// Copies the buffer's first Length bytes into a new array, so later reuse of the buffer
        /// cannot alter the returned view.
        /// </summary>
        public static IPageContent CreateView(PageEntry entry, ByteArrayBuffer buffer)
        {
            var bs = new byte[buffer.Length];
            Buffer.BlockCopy(buffer.GetBuffer(), 0, bs, 0, bs.Length);
            var ws = new RecordData(bs);
            return ws.CreateView(entry, null);
        }
        public RecordStorage(TransactionManager.PageTransaction session)
        {
            this.OwningTransaction = session;
        }
        /// <summary>
        /// size is the slot capacity and count is the number of bytes actually stored. A count
        /// larger than size throws. With null data, the slot is allocated holding
        /// ConstParsedPage.Default instead of a record.
        /// </summary>
        public FileAddress AllocateAndWrite(int size, byte[] data, int offset, int count)
        {
            if (count > size)
            {
                ExceptionHelper.Throw();
            }
            if (data == null)
            {
                return this.OwningTransaction.Allocate(size, ConstParsedPage.Default).GetFileAddress();
            }
            // The bytes are copied because callers usually pass the transaction's shared buffer,
            // which the next serialization overwrites.
            byte[] bytes = new byte[count];
            System.Buffer.BlockCopy(data, offset, bytes, 0, bytes.Length);
            var value = new RecordData(bytes);
            return this.OwningTransaction.Allocate(size, value).GetFileAddress();
        }
        /// <summary>
        /// The byte count must not exceed the slot's Length. PutPage replaces the content of a page
        /// this transaction already changed, or otherwise records the page as updated.
        /// </summary>
        public void WriteBytes(FileAddress address, byte[] data, int offset, int count)
        {
            if (count > address.Length)
            {
                ExceptionHelper.Throw();
            }
            byte[] bytes = new byte[count];
            System.Buffer.BlockCopy(data, offset, bytes, 0, bytes.Length);
            var value = new RecordData(bytes);
            this.OwningTransaction.PutPage(address, value);
        }
        public void Deallocate(FileAddress address)
        {
            this.OwningTransaction.Deallocate(address);
        }
        /// <summary>
        /// Goes through the transaction's Get, so this transaction's own uncommitted writes are
        /// seen before the committed state.
        /// </summary>
        public RecordData GetRecord(FileAddress address)
        {
            return (RecordData)this.OwningTransaction.Get(address).GetParsed(RecordData.Parser.Instance);
        }
        public byte[] ReadBytes(FileAddress address)
        {
            return this.GetRecord(address).GetData();
        }
        /// <summary>
        /// The serializer rebuilds the object from the stored bytes, and its result is cast to V.
        /// </summary>
        internal V Read<V>(FileAddress address, RecordSerializerBase<V> serializer) where V : class
        {
            var buffer = new ByteArrayBuffer(this.ReadBytes(address));
            return (V)serializer.ReadObject(buffer);
        }

        /// <summary>
        /// A positive size acts as a minimum capacity. A size of zero or less rounds the serialized
        /// length with RoundUpToPowerOfTwo.
        /// </summary>
        public FileAddress Insert<V>(V value, RecordSerializerBase<V> serializer, IncrementTracker context, int size) where V : class
        {
            var buffer = OwningTransaction.GetByteBuffer();
            // Serialization restarts at the beginning of the shared buffer, and the buffer's
            // Length afterwards is taken as the record's byte count.
            buffer.Position = 0;//start
            ByteArrayWriter after = buffer;
            serializer.Write(after, value, context);
            var capacity = after.Length;

            if (size > 0)
            {
                // If 40 bytes are serialized and size is 100, the slot capacity is 100. If size is
                // 30, the capacity stays 40, because a size below the data length is ignored.
                if (size > capacity)
                {
                    capacity = size;
                }
            }
            else
            {
                capacity = FileHeader.RoundUpToPowerOfTwo(capacity);
            }
            // Only after.Length bytes are copied from the shared buffer into the new record.
            return this.AllocateAndWrite(capacity, after.GetBuffer(), 0, after.Length);
        }

        /// <summary>
        /// update : limited by keyaddress.Size
        /// </summary>
        public void Update<V>(FileAddress address, V value, RecordSerializerBase<V> serializer) where V : class
        {
            // Writing to an empty address throws. Unlike Insert and Replace, this method
            // serializes with WriteObject and no IncrementTracker.
            if (address.IsEmpty())
            {
                ExceptionHelper.Throw();
            }
            var buffer = OwningTransaction.GetByteBuffer();
            buffer.Position = 0;//start
            ByteArrayWriter after = buffer;
            serializer.WriteObject(after, value);
            // The record never grows or moves here. Data longer than the slot raises
            // OverAllocatedSpace with the capacity first and the length second.
            if (after.Length > address.Length)
            {
                MessageTemplate.OverAllocatedSpace.ThrowError(address.Length, after.Length);
            }
            this.WriteBytes(address, after.GetBuffer(), 0, after.Length);
        }

        /// <summary>
        /// return oldAddress, or a new one when the value no longer fits
        /// </summary>
        internal FileAddress Replace<V>(FileAddress address, V value, RecordSerializerBase<V> serializer, IncrementTracker context) where V : class
        {
            // An empty address throws. Callers must keep the returned address, because the old
            // address may have been freed within this transaction.
            if (address.IsEmpty())
            {
                return ExceptionHelper.Throw<FileAddress>();
            }
            var buffer = OwningTransaction.GetByteBuffer();
            buffer.Position = 0;//start
            ByteArrayWriter after = buffer;
            serializer.Write(after, value, context);

            // If the record still fits, it is overwritten in place. For example, 50 bytes in a
            // 64-byte slot keeps the same address.
            if (after.Length <= address.Length)
            {
                WriteBytes(address, after.GetBuffer(), 0, after.Length);
                return address;//old address
            }
            else
            {
                // If it does not fit, the old slot is freed before the new one is taken. For
                // example, 70 bytes for a 64-byte slot frees that slot and allocates
                // RoundUpToPowerOfTwo(70) bytes.
                Deallocate(address);
                var size = FileHeader.RoundUpToPowerOfTwo(after.Length);
                return AllocateAndWrite(size, after.GetBuffer(), 0, after.Length);
            }
        }

        /// <summary>
        /// The decoded form of a record page: just its bytes, plus public slots Accessed,
        /// CachedLocal and CachedFields, which nothing in this class reads or writes.
        /// </summary>
        internal sealed class RecordData : IParsedPage
        {
            private byte[] data;
            public bool Accessed;
            public lanlaNix.LocalServer.Local CachedLocal;
            public object[] CachedFields;
            public RecordData(byte[] bytes)
            {
                this.data = bytes;
            }
            public byte[] GetData()
            {
                return this.data;
            }
            /// <summary>
            /// The buffer argument is ignored. The view is tied only to this record and the entry's
            /// address.
            /// </summary>
            public IPageContent CreateView(PageEntry entry, ByteArrayBuffer buffer)
            {
                return new Writer(this, entry.GetFileAddress());
            }
            /// <summary>
            /// Decodes a page by wrapping its raw bytes. Callers share the single Instance created
            /// by the static constructor.
            /// </summary>
            public sealed class Parser : IPageDecoder
            {
                public IParsedPage DecodePage(PageEntry entry)
                {
                    return new RecordData(entry.GetBytes());
                }
                public static readonly Parser Instance;
                static Parser()
                {
                    Instance = new Parser();
                }
            }
            private sealed class Writer : IPageContent
            {
                private RecordData owner;
                private FileAddress address;
                public Writer(RecordData value, FileAddress target)
                {
                    this.owner = value;
                    this.address = target;
                }
                public void WriteInto(IRandomAccessWriter output)
                {
                    // At most address.Length bytes are written, so the write never runs past the
                    // slot. For example, 70 bytes of data at a 64-byte address write 64 bytes.
                    var len = Math.Min(this.owner.data.Length, this.address.Length);
                    output.Write(this.address.Start, this.owner.data, 0, len);
                }
            }
        }
    }
}
