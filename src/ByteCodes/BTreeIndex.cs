/*
 * Implements a paged B-tree index together with the byte-level serializers and the row and page
 * types it works with. Each TreePage holds up to 240 keys in fixed slots plus an order-byte table
 * that maps sorted positions to slots. The pointer stored with each key leads to the page of keys
 * between it and the previous key, and values above a page's last key stay in that page. BTree
 * inserts and deletes by walking down from a fixed root position, stacking the visited pages, then
 * repairing them on the way back up, and it must duplicate any frozen page through splitleft
 * before changing it. TreePage records which slots changed so that CreateView writes only those
 * bytes, in the same layout LoadFromBinaryReader reads back.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace lanlaNix.ByteCodes
{
	/// <summary>
	/// Stores a stream as an Int32 length prefix followed by its bytes, with -1 marking null.
	/// </summary>
	sealed class MemoryStreamSerializer : Serializer
	{
		/// <summary>
		/// Bytes needed for a stream of l bytes: the 4-byte length prefix plus the payload, or just
		/// the prefix for null. For example, l = 10 gives 14.
		/// </summary>
		public static Int32 SerialBytesCount(int? l)
		{
            if (l != null)
            {
                return 4 + l.Value;
            }
            else
            {
                return 4;
            }
		}

		public override void WriteObject(ByteArrayWriter s, object o)
		{
			MemoryStream v = (MemoryStream)o;
			if (v == null)
			{
				s.Write(-1);
				return;
			}
			// ToArray copies the stream's whole contents regardless of its current Position.
			byte[] bs = v.ToArray();
			var length = bs.Length;
			s.Write(length);
			s.Write(bs);
		}

		public override object ReadObject(ByteArrayReader s)
		{
			var length = s.ReadInt32();
			object result;
			if (length >= 0)
			{
				try
				{
					// The stream wraps the reader's own buffer at the current position without
					// copying the bytes, and it is created read-only.
					result = new MemoryStream(s.GetBuffer(), s.Position, length, false); 
				}
				finally
				{
					// The finally block advances past the payload even if the stream constructor
					// throws, so the reader stays aligned on the next field.
					s.Position += length;
				}
				return result; 
			}
			// Any negative length, including the -1 written for null, reads back as null.
			return null;
		}
	}

	sealed class Int16Serializer : Serializer
	{
		public override void WriteObject(ByteArrayWriter s, object o)
		{
			s.Write((Int16)o);
		}

		public override object ReadObject(ByteArrayReader s)
		{
			return s.ReadInt16();
		}
	}

	sealed class UInt32Serializer : Serializer
	{
		public override void WriteObject(ByteArrayWriter s, object o)
		{
			s.Write((UInt32)o);
		}

		public override object ReadObject(ByteArrayReader s)
		{
			return s.ReadUInt32();
		}
	}

	sealed class UInt16Serializer : Serializer
	{
		public override void WriteObject(ByteArrayWriter s, object o)
		{
			s.Write((UInt16)o);
		}

		public override object ReadObject(ByteArrayReader s)
		{
			return s.ReadUInt16();
		}
	}

	class SingleSerializer : Serializer
	{
		public override void WriteObject(ByteArrayWriter s, object o)
		{
			s.Write((Single)o);
		}

		public override object ReadObject(ByteArrayReader s)
		{
			return s.ReadSingle();
		}
	}

	sealed class DoubleSerializer : Serializer
	{
		public override void WriteObject(ByteArrayWriter s, object o)
		{
			s.Write((Double)o);
		}

		public override object ReadObject(ByteArrayReader s)
		{
			return s.ReadDouble();
		}
	}

	sealed class BooleanSerializer : Serializer
	{
		public override void WriteObject(ByteArrayWriter s, object o)
		{
			s.Write((Boolean)o);
		}

		public override object ReadObject(ByteArrayReader s)
		{
			return s.ReadBoolean();
		}
	}

	sealed class DecimalSerializer : Serializer
	{
		public override void WriteObject(ByteArrayWriter s, object o)
		{
			s.WriteDecimal((Decimal)o);
		}

		public override object ReadObject(ByteArrayReader s)
		{
			return s.ReadDecimal();
		}
	}

	sealed class CharSerializer : Serializer
	{
		public override void WriteObject(ByteArrayWriter s, object o)
		{
			s.Write((Char)o);
		}

		public override object ReadObject(ByteArrayReader s)
		{
			return s.ReadChar();
		}

		public Int32 SerialBytesCount()
		{
			return sizeof(Char);
		}
	}

	sealed class ByteSerializer : Serializer
	{
		public override void WriteObject(ByteArrayWriter s, object o)
		{
			s.Write((Byte)o);
		}

		public override object ReadObject(ByteArrayReader s)
		{
			return s.ReadByte();
		}
	}

	sealed class SByteSerializer : Serializer
	{
		public override void WriteObject(ByteArrayWriter s, object o)
		{
			s.Write((SByte)o);
		}

		public override object ReadObject(ByteArrayReader s)
		{
			return s.ReadSByte();
		}
	}

	sealed class DateTimeSerializer : Serializer
	{
		/// <summary>
		/// sizeof(Int64) + sizeof(int) = 12 bytes.
		/// </summary>
		public const int TotalBytes = sizeof(Int64) + sizeof(int);
		public override void WriteObject(ByteArrayWriter s, object o)
		{
			DateTime dt = (DateTime)o;
			s.WriteDateTime(dt);
		}

		public override object ReadObject(ByteArrayReader s)
		{
			return s.ReadDateTime();
		}
	}

	/// <summary>
	/// Writes a zero Int32 placeholder. On read it consumes those four bytes and returns
	/// LocalServer.FNone.Value whatever they held.
	/// </summary>
	sealed class NoneSerializer : Serializer 
	{
		public override void WriteObject(ByteArrayWriter s, object o)
		{
			s.Write(0);
		}

		public override object ReadObject(ByteArrayReader s)
		{
			s.ReadInt32();
			return LocalServer.FNone.Value;
		}
	}

	/// <summary>
	/// Keeps only whether the value was null. A set bit reads back as null and a clear bit as
	/// C6.Instance, so the non-null value itself is not restored.
	/// </summary>
	sealed class NullFlagSerializer : Serializer 
	{
		public const int TotalBytes = 2;
		public override void WriteObject(ByteArrayWriter s, object o)
		{
			s.WriteBit(o == null); 
		}

		public override object ReadObject(ByteArrayReader s)
		{
			return s.ReadBit() ? (object)null : C6.Instance;
		}
	}

	abstract class PageBase : IParsedPage
	{
		public const byte EMap = 240;

		public abstract IPageContent CreateView(PageEntry ic, ByteArrayBuffer context);

		/// <summary>
		/// Bytes for a page whose keys serialize to colsLen bytes: one count byte, 240 order bytes,
		/// 240 key slots, 240 eight-byte pointers and a fixed 28 more. For colsLen = 8 that is 1 +
		/// 240 + 1920 + 1920 + 28 = 4109. A non-positive size goes to ExceptionHelper.Throw.
		/// </summary>
		public static Int32 Length(FixedSizeSerializer si)
		{
			int colsLen = si.GetSize();
			if (colsLen <= 0)
			{
				ExceptionHelper.Throw();
			}
			return 1 + EMap
				+ colsLen * EMap + 8 * EMap
				+ 12 + 16;
		}
	}

	abstract class Page<T> : PageBase
		where T : class
	{ }

	class ResultConverter
	{
		/// <summary>
		/// Maps an insert result of true to Success and false to Conflict.
		/// </summary>
		public static CommitStatus Convert(bool b)
		{
			if (b)
			{
				return CommitStatus.Success;
			}
			return CommitStatus.Conflict;
		}
	}

	abstract class IndexTreeFactory 
	{
		public static IndexSpace<IndexRow> GetTableIndexSpace(KeySerializerBase si, TransactionManager.PageTransaction dbIdx, string tableName)
		{
			return new IndexSpace<IndexRow>(si, dbIdx, tableName);
		}

		/// <summary>
		/// Address and catalog spaces pass a null table name and use the standard fixed-size
		/// serializer for their entry type.
		/// </summary>
		public static IndexSpace<FileAddress> GetAddressSpace(TransactionManager.PageTransaction dbIdx)
		{
			string tableName = null;
			return new IndexSpace<FileAddress>(StandardSerializers.FileAddresses, dbIdx, tableName);
		}

		public static IndexSpace<TableLocation> GetCatalogSpace(TransactionManager.PageTransaction dbIdx)
		{
			string tableName = null;
			return new IndexSpace<TableLocation>(StandardSerializers.CatalogEntries, dbIdx, tableName);
		}

		public static BTreeIndex<T> OpenTree<T>(TypedPageManager<T> page, FileAddress dbIndex, System.Comparison<T> comparer) where T : class
		{
			return PTreeFactory<T>.Create(page, dbIndex, comparer);
		}
		
	}

	/// <summary>
	/// Thin wrapper over one PTreeFactory; the three getters differ only in the flag or the method
	/// they ask it for.
	/// </summary>
	sealed class IndexSpace<T>
		where T : class
	{
		PTreeFactory<T> mgr;
		public IndexSpace(FixedSizeSerializer si, TransactionManager.PageTransaction dbIdx, string tableName)
		{
			mgr = new PTreeFactory<T>(si, dbIdx, tableName);
		}

		public PTreeCache<T> GetPages()
		{
			return mgr.GetEnumerator(false);
		}

		/// <summary>
		/// Passing true asks GetEnumerator for the copy-on-write variant, whereas GetPages passes
		/// false.
		/// </summary>
		public PTreeCache<T> GetCopyOnWritePages()
		{
            return mgr.GetEnumerator(true);
		}

		public MemoryPageCache<T> GetMemoryPages()
		{
			return mgr.GetMovePageRun();
		}
	}

	abstract class PageManagerBase { }

	abstract class TypedPageManager<T> : PageManagerBase
		where T : class
	{ }

	abstract class PageStore<BT, T> : TypedPageManager<T>
		where BT : Page<T>
		where T : class
	{
		public abstract void SetCacheWillUpdate(Int64 pos); 

		public abstract BT MoveFrom(Int64 pos);

		public abstract BT AllocatePage();

        public abstract BT DuplicatePage(Int64 pos);
	}

	/// <summary>
	/// Pairs a record's file address with its index key. The key is also kept as object[] when it
	/// is one; otherwise isObjs is null.
	/// </summary>
	sealed class IndexRow
	{
		readonly FileAddress pos;
		readonly object key;
        public static IndexRow CreateRow(FileAddress pos, object key)
		{
			return new IndexRow(pos, key);
		}

		/// <summary>
		/// The parameterless constructor only calls ExceptionHelper.Throw; rows are built through
		/// the two-argument constructor or CreateRow.
		/// </summary>
		public IndexRow()
		{
			ExceptionHelper.Throw();
		}

		public IndexRow(FileAddress pos, object key)
		{
			this.pos = pos;
			this.key = key;
			this.isObjs = key as object[];
		}

		readonly object[] isObjs;

		public object[] GetKeyValues()
		{
			return isObjs;
		}

		public FileAddress GetFileAddress()
		{
			return pos;
		}

		public Int64 GetPosition()
		{
			return pos.Start;
		}

		public object GetRowKey()
		{
			return key;
		}

		/// <summary>
		/// Key-only indexes rebuild the object from the key alone. Otherwise the stored record is
		/// fetched, marked accessed and converted once. The result gets an entity, is made
		/// read-only and is cached on the record, so later calls return that same instance.
		/// </summary>
		internal LocalServer.Local GetLocal(TransactionIndex c)
		{
			LocalServer.Local table;
			if (c.IsKeyOnly)
			{
                return c.KeyMapper.CreateFromKey<LocalServer.Local>(this.key);
			}
			else
			{
				RecordStorage.RecordData cache = c.OwnerTransaction.RecordStorage.GetRecord(pos);
				cache.Accessed = true;
				table = cache.CachedLocal;
				if (table == null)
				{
                    table = LocalServer.Helper.ByteTool.Convert<LocalServer.Local>(cache.GetData(), 0);
					table.Entity = GetADBEntity(c);
					// The entity from GetADBEntity carries the real key; for the cached object
					// that key is replaced with FNone.Value.
					table.Entity.Key = LocalServer.FNone.Value;
					table.SetReadOnly();
					cache.CachedLocal = table;
				}
				else
				{
					return table;
				}
			}
			return table;
		}

		/// <summary>
		/// Describes this row as a select-by-key entity at its address and length. Key-only indexes
		/// get the key mapper as selector and no value; all others get the raw record bytes.
		/// </summary>
		LocalServer.BEntity GetADBEntity(TransactionIndex c)
		{
			LocalServer.BEntity BEntity = new LocalServer.BEntity();
			BEntity.AppID = pos.Start;
			BEntity.Length = pos.Length;
			BEntity.ActionType = LocalServer.ActionType.SelectByKey;
			BEntity.Key = key;
			if (c.IsKeyOnly)
			{
				BEntity.Value = null;
				BEntity.Selector = c.KeyMapper;
			}
			else
			{
				BEntity.Value = GetData(c);
			}
			return BEntity;
		}

		/// <summary>
		/// For simple types, the record's CachedFields moves through three states across calls.
		/// Null means never read. The shared empty sentinel means read once. A filled array ending
		/// in typeof(T) holds field values, which later reads copy into a new T instead of
		/// converting the bytes.
		/// </summary>
		T ReadRecord<T>(TransactionIndex c)
			where T : class, new()
		{
			if (c.IsKeyOnly)
			{
				return c.KeyMapper.CreateFromKey<T>(this.key);
			}
			else
			{
				var cache = c.OwnerTransaction.RecordStorage.GetRecord(pos);
				cache.Accessed = true;
				TypeMembers s = MembersOf<T>.Shared;
				if (s.IsSimple())
				{
					object[] fields = cache.CachedFields;
					if (fields == null)
					{
						// The first read only marks the record with the sentinel, so a field cache
						// is built only for records read at least twice.
						cache.CachedFields = FIELDS_TABLE_NULL_KEY;
                        return LocalServer.Helper.ByteTool.Convert<T>(cache.GetData(), 0);
					}

					string[] names = (String[])s.GetNames(null);
					if (fields == FIELDS_TABLE_NULL_KEY)
					{
						// One slot per member name plus a last slot that tags the array with T;
						// for three members the array has four entries and fields[3] is typeof(T).
						fields = new object[names.Length + 1];
						fields[fields.Length - 1] = typeof(T);
						var value = LocalServer.Helper.ByteTool.Convert<T>(cache.GetData(), 0);
						for (int i = 0; i < names.Length; i++)
						{
							fields[i] = s.GetValue(value, names[i]);
						}
						cache.CachedFields = fields;
						return value;
					}
					else if (fields[fields.Length - 1] == (object)typeof(T))
					{
						T table = new T();
						for (int i = 0; i < names.Length; i++)
						{
							s.SetValue(table, i, fields[i]);
						}
						return table;
					}
				}
                // Reached for non-simple types and when the cache was filled for a different type;
                // both fall back to converting the stored bytes.
                return LocalServer.Helper.ByteTool.Convert<T>(cache.GetData(), 0);
			}
		}

        public Byte[] GetData(TransactionIndex c)
        {
            return c.OwnerTransaction.RecordStorage.GetRecord(pos).GetData();
        }

        public bool WasAccessed(TransactionIndex c)
        {
            return c.OwnerTransaction.RecordStorage.GetRecord(pos).Accessed;
        }
 
		/// <summary>
		/// Watches the address first when syncPos is set, then picks the read path from T. Object
		/// returns the raw key, Local and BEntity use their own builders, and any other type goes
		/// through ReadRecord.
		/// </summary>
		public T ReadAs<T>(TransactionIndex c, bool syncPos)
			where T : class, new()
		{
            if (syncPos)
            {
                c.OwnerTransaction.Watch(pos);
            }
			Type t = typeof(T);
			if (t == typeof(Object))
			{
				return (T)key;
			}
			if (t == typeof(LocalServer.Local))
			{
				return (T)(Object)GetLocal(c);
			}
			if (t == typeof(LocalServer.BEntity))
			{
				return (T)(Object)GetADBEntity(c);
			}
			return this.ReadRecord<T>(c);
		}

        /// <summary>
        /// Identity sentinel for ReadRecord: it is compared by reference only and never read.
        /// </summary>
        readonly static object[] FIELDS_TABLE_NULL_KEY = new object[0];

    }

	/// <summary>
	/// Picks a record serializer per type: byte[] gets the single raw-bytes strategy, and every
	/// other type gets a map-based readable one cached per T.
	/// </summary>
	class RecordSerializers
	{
		public static RecordSerializerBase<T> ForType<T>() where T : class
		{
			if (typeof(T) == typeof(byte[]))
			{
				return (RecordSerializerBase<T>)(object)GetBinaryStrategy();
			}
			return GetMStrategy<T>();
		}
		private static ReadableRecordSerializer<T> GetMStrategy<T>()
	  		where T : class
		{  
			return Container<T>.mStrategy;
		}

		private static RecordSerializerBase<Byte[]> GetBinaryStrategy()
		{
			return BinaryStrategy.BStrategy;
		}

		/// <summary>
		/// Each closed Container&lt;T&gt; has its own static field, so the map serializer for a
		/// given T is created once, by the type initializer, on first use.
		/// </summary>
		private sealed class Container<T>
			where T : class
		{
			static ReadableRecordSerializer<T> MGetStrategy()
			{
				return new ReadableRecordSerializer<T>(new MapSerializer<T>());
			}

			public static readonly ReadableRecordSerializer<T> mStrategy = MGetStrategy();
		}

		/// <summary>
		/// Writes byte arrays straight through ByteArrayWriter. ReadObject only calls
		/// ExceptionHelper.Throw, so this strategy is used for writing.
		/// </summary>
		private sealed class BinaryStrategy : RecordSerializerBase<byte[]>
		{
			public override void Write(ByteArrayWriter s, object v, IncrementTracker keyInfo)
			{
                s.Write((Byte[])v);
			}

			public override void WriteObject(ByteArrayWriter s, object v)
			{
				Write(s, v, keyInfo: null);
			}

			public override object ReadObject(ByteArrayReader s)
			{
                return ExceptionHelper.Throw<object>();
			}

			private BinaryStrategy() { }

			public static readonly BinaryStrategy BStrategy = new BinaryStrategy();

		}
	}

	/// <summary>
	/// Insert and delete over TreePage nodes under a fixed root position. Sorted positions inside a
	/// page run from 1 to Count, and a stored pointer of 0 means the key has no child page.
	/// </summary>
	sealed class BTree<T>
	  where T : class
    {
        /// <summary>
        /// Page capacity in keys; equals PageBase.EMap and Orders.MAX.
        /// </summary>
        const Byte ORDER_MAX = PageBase.EMap;
        System.Comparison<T> comparer;
        readonly LazyCache<T> mgr;
        readonly FileAddress rootbucket;
        readonly Int64 rootpos;
        bool deleteAllNode;

        internal BTree(LazyCache<T> mgr, FileAddress rootbucket, System.Comparison<T> comparer)
        {
            this.rootbucket = rootbucket;
            this.rootpos = rootbucket.Start;
            this.mgr = mgr;
            this.comparer = comparer;
            deleteAllNode = false;
        }

        public CommitStatus Insert(T value)
        {
            return insertOrUpate(rootpos, value, 0);
        }

        public bool Delete(T key, out T result)
        {
            return delete(rootpos, key, out result);
        }

        /// <summary>
        /// Walks down, stacking each page with its search result: positive for the page holding the
        /// key, negative (complemented) for ancestors. Returns false when the key lies above a
        /// page's last key or when the pointer to follow is 0.
        /// </summary>
        bool delete(Int64 pos, T key, out T result)
        {
            ItemStack<StackItem<TreePage<T>, IntKey>> stack = ItemStack<StackItem<TreePage<T>, IntKey>>.Create();
            while (true)
            {
                TreePage<T> node = mgr.MoveFrom(pos);
                // Every visited page must hold at least one key, because Orders.Search reads the
                // last key directly.
                if (node.dataArray.Count == 0)
                {
                    ExceptionHelper.Throw();
                }
                var check = node.dataArray.Search(key, comparer);
                if (check > 0)
                {
                    splitleft(ref node);
                }
                ItemStacks.Push<TreePage<T>, IntKey>(stack, node, IntKey.From(check));
                if (check > 0)
                {
                    // Pointer of the key being removed, read before Remove frees its slot.
                    Int64 p = node.dataArray.ToSuffixLeft(check);
                    result = node.dataArray[check];
                    node.dataArray.Remove(check);
                    // No child page: removing the key alone is enough.
                    if (p == 0)
                    {
                        break;
                    }
                    Byte count = node.dataArray.Count;
                    TreePage<T> bNext = mgr.MoveFrom(p);
                    // If the child's keys fit beside the remaining ones, they are copied into the
                    // gap at order check and keep their own pointers. For example, deleting order
                    // 3 with a two-key child puts its keys at orders 3 and 4. The child, whose
                    // keys now live here, is then reported to SetCacheWillUpdate.
                    if ((count + bNext.dataArray.Count) < ORDER_MAX)
                    {
                        Copy(ref bNext, 1, bNext.dataArray.Count, ref node, (Byte)(check - 1), false);
                        mgr.SetCacheWillUpdate(bNext.PagePos);
                        break;
                    }

                    bool gotRemoveMax;
                    // Otherwise the largest key of the child subtree replaces the deleted one. It
                    // keeps the child pointer unless removeSubMax emptied that child.
                    T removedMax = removeSubMax(p, out gotRemoveMax);
                    if (gotRemoveMax)
                    {
                        p = 0;
                    }
                    node.dataArray.Insert(check, removedMax, p);
                    break;
                }
                else if (check < 0)
                {
                    check = ~check;
                    if (check > node.dataArray.Count)
                    {
                        result = default(T);
                        return false;
                    }
                    pos = node.dataArray.ToSuffixLeft(check);
                    if (pos == 0)
                    {
                        result = default(T);
                        return false;
                    }
                    continue;
                }
                ExceptionHelper.Throw();
            }

            // Unwinds at most two levels: the page that lost the key, then possibly its parent.
            // This flag is set when that page is left empty.
            bool rootpageDeleted = false;
            do
            {
                StackItem<TreePage<T>, IntKey> sv = stack.Pop();
                TreePage<T> node = sv.First;
                int check = sv.Second.Value;
                if (check > 0)
                {
                    // The root page stays in place even when it is left empty.
                    if (node.PagePos == rootpos)
                    {
                        return true;
                    }
                    if (node.dataArray.Count == 0)
                    {
                        mgr.SetCacheWillUpdate(node.PagePos);
                        rootpageDeleted = true;
                    }
                }
                else
                {
                    // For the parent, check becomes the order whose pointer led down; that pointer
                    // is reset to 0 only if the child was emptied.
                    check = ~check;
                    if (!rootpageDeleted)
                    {
                        break;
                    }
                    splitleft(ref node);
                    node.dataArray.Value(check, 0);
                    break;
                }
            } while (!stack.IsEmpty);
            return true;
        }

        /// <summary>
        /// Merges the child pages of the keys at index and index + 1 when, together with the key at
        /// index, they stay under 240 keys. That key moves down to the front of the right child,
        /// the left child's keys are copied in ahead of it, and the left page is reported to
        /// SetCacheWillUpdate. Nothing happens if either pointer is 0 or index is not below Count.
        /// </summary>
        void balanceKeys(ref TreePage<T> nodeA, Byte index)
        {
            if (index < nodeA.dataArray.Count)
            {
                Int64 leftPos = nodeA.dataArray.ToSuffixLeft(index);
                Int64 rightPos = nodeA.dataArray.ToSuffixLeft((Byte)(index + 1));
                if (leftPos != 0 && rightPos != 0)
                {
                    TreePage<T> nodeL = mgr.MoveFrom(leftPos);
                    TreePage<T> nodeR = mgr.MoveFrom(rightPos);
                    if ((nodeL.dataArray.Count + nodeR.dataArray.Count + 1) < ORDER_MAX)
                    {
                        splitleft(ref nodeA);
                        splitleft(ref nodeR);
                        T key = nodeA.dataArray[index];
                        nodeA.dataArray.Remove(index);
                        nodeR.dataArray.Insert(1, key, 0);
                        // rstart 0 places the left child's keys at orders 1..n, ahead of the
                        // moved-down key, each with its own pointer.
                        Copy(ref nodeL, 1, nodeL.dataArray.Count, ref nodeR, 0, false);
                        mgr.SetCacheWillUpdate(nodeL.PagePos);
                    }
                }
            }
        }

        /// <summary>
        /// Order at which splitright splits a full page; keys at orders 1 to 159 move to a new
        /// page.
        /// </summary>
        Byte getMOverHalfOrder()
        {
            return 160;
        }

        /// <summary>
        /// Descends like delete, stacking each page with its insertion order, and stops at a page
        /// with no child for that order or when the value is above every key. A match returns
        /// DuplicateKey, and an empty page simply takes the value. The unwind inserts into the
        /// first page with room, splitting full pages and carrying a separator key upward.
        /// </summary>
        CommitStatus insertOrUpate(Int64 pos, T value, Int64 valuepos)
        {
            // Root position, kept because splitting leaves each page in place; if every stacked
            // page splits, the last separator goes into this page.
            Int64 setPosAfterInsert = pos;
            var stack = ItemStack<StackItem<TreePage<T>, IntKey>>.Create();
            while (true)
            {
                TreePage<T> node = mgr.MoveFrom(pos);
                Byte count = node.dataArray.Count;
                if (count == 0)
                {
                    return createNewNode(ref node, value, valuepos);
                }
                var check = node.dataArray.Search(value, comparer);
                if (check >= 0)
                {
                    return CommitStatus.DuplicateKey;
                }
                check = ~check;
                ItemStacks.Push<TreePage<T>, IntKey>(stack, node, IntKey.From(check));
                if (check > count)
                {
                    break;
                }
                pos = node.dataArray.ToSuffixLeft((byte)check);
                if (pos == 0)
                {
                    break;
                }
            }
            bool hadSplitleft = false;
            int loopCount = 0;
            do
            {
                loopCount++;
                StackItem<TreePage<T>, IntKey> tpl = stack.Pop();
                TreePage<T> node = tpl.First;
                int check = tpl.Second.Value;
                Byte count = node.dataArray.Count;
                // The page has room, so the value goes in at its order and the insert ends.
                if (count < ORDER_MAX && check <= ORDER_MAX)
                {
                    // After a split one level down, the two children around the insertion point
                    // may first be merged by balanceKeys.
                    if (hadSplitleft && check < count)
                    {
                        balanceKeys(ref node, (Byte)check);
                    }
                    splitleft(ref node);
                    node.dataArray.Insert(check, value, valuepos);

                    return CommitStatus.Success;
                }

                // The page is full, so the value goes in at its order and the page's last key
                // (order 240) is evicted, together with its pointer, to become the value pushed
                // up. Check 241 skips this because the value is already above every key.
                if (check <= ORDER_MAX)
                {
                    T exchange = node.dataArray[ORDER_MAX];
                    Int64 exchangePos = node.dataArray.ToSuffixLeft(ORDER_MAX);
                    splitleft(ref node);

                    node.dataArray.Remove(ORDER_MAX);
                    node.dataArray.Insert(check, value, valuepos);

                    value = exchange;
                    valuepos = exchangePos;
                }

                // splitright moves the lower keys to a new page and returns the separator pointing
                // at it, which the next page up then inserts.
                splitright(ref node, value, valuepos, out value, out valuepos);
                hadSplitleft = true;
            } while (!stack.IsEmpty);

            var mroot = mgr.MoveFrom(setPosAfterInsert);
            // loopCount equals the number of stacked pages, so 1 means the root alone split; that
            // case goes through insertAndBalanceBucket. Otherwise the separator goes in at order
            // 1, since it is below every key the root kept.
            if (deleteAllNode || valuepos == 0 || loopCount != 1)
            {
                mroot.dataArray.Insert(1, value, valuepos);
            }
            else
            {
                insertAndBalanceBucket(mroot, value, valuepos);
            }
            return CommitStatus.Success;
        }

        /// <summary>
        /// Takes order 160 as the separator or, if that key has a child, the smallest key of that
        /// subtree. It moves orders 1 to 159 into a newly allocated page and appends the carried
        /// value to this page. With 240 keys and no child at 160: key 160 goes up, 159 keys move
        /// out, 80 stay, and the appended value makes 81. Returns the separator with the new page's
        /// position.
        /// </summary>
        void splitright(ref TreePage<T> node, T value, Int64 valuepos, out T retValue, out Int64 retValuepos)
        {
            Byte middle = getMOverHalfOrder();

            Int64 rightPos = node.dataArray.ToSuffixLeft(middle);
            T exValue;
            if (rightPos == 0)
            {
                exValue = node.dataArray[middle];
                splitleft(ref node);
                node.dataArray.Remove(middle);
            }
            else
            {
                bool removed;
                // Pulling up the subtree minimum keeps key 160 and its child in place; if that
                // child empties, its pointer is cleared.
                exValue = removeSubMin(rightPos, out removed);
                splitleft(ref node);
                if (removed)
                {
                    node.dataArray.Value(middle, 0);
                }
            }

            TreePage<T> newnode = mgr.AllocatePage();
            rightPos = newnode.PagePos;
            Copy(ref node, 1, (Byte)(middle - 1), ref newnode, 0, true);

            // From insertOrUpate, the carried value is either the evicted last key or a value
            // above every key, so appending it keeps the page sorted.
            createNewNode(ref node, value, valuepos);

            retValue = exValue;
            retValuepos = rightPos;
        }

        /// <summary>
        /// Used when the root alone split; value points at the new lower page. While that page's
        /// first key has a child, the child is detached and hung under node's first key, pulling up
        /// the smallest key of any subtree already there. The value is then appended to the
        /// detached page, which is split again if full, and the process repeats one level down.
        /// </summary>
        void insertAndBalanceBucket(TreePage<T> node, T value, Int64 valuepos)
        {
            splitleft(ref node);

            while (true)
            {
                TreePage<T> valueNode = mgr.MoveFrom(valuepos);
                var leftPos = valueNode.dataArray.ToSuffixLeft(1);
                if (leftPos == 0)
                {
                    node.dataArray.Insert(1, value, valuepos);
                    return;
                }

                splitleft(ref valueNode);
                valueNode.dataArray.Value(1, 0);

                var firstPos = node.dataArray.ToSuffixLeft(1);
                if (firstPos != 0)
                {
                    bool removed;
                    T minValue = removeSubMin(firstPos, out removed);
                    if (removed)
                    {
                        node.dataArray.Value(1, 0);
                    }
                    node.dataArray.Insert(1, minValue, leftPos);
                }
                else
                {
                    node.dataArray.Value(1, leftPos);
                }

                TreePage<T> next = mgr.MoveFrom(leftPos);
                splitleft(ref next);
                if (next.dataArray.Count < ORDER_MAX)
                {
                    createNewNode(ref next, value, valuepos);
                    return;
                }

                splitright(ref next, value, valuepos, out value, out valuepos);
                node = next;
            }
        }

        /// <summary>
        /// Appends at order Count + 1. Orders.Insert returns true whenever it returns, so the
        /// result here is Success.
        /// </summary>
        CommitStatus createNewNode(ref TreePage<T> node, T value, Int64 valuepos)
        {
            splitleft(ref node);
            return ResultConverter.Convert(node.dataArray.Insert(node.dataArray.Count + 1, value, valuepos));
        }

        /// <summary>
        /// Removes and returns the largest key of the subtree at pos, which is the last key of its
        /// top page. Descending by last-key pointers, each page's last key is taken out. On the way
        /// back, each page receives the key taken from the page below in place of its own, so only
        /// the deepest page shrinks. gotRemoveMax ends true only if the top page itself was
        /// emptied.
        /// </summary>
        T removeSubMax(Int64 pos, out bool gotRemoveMax)
        {
            if (pos == 0)
            {
                ExceptionHelper.Throw();
            }
            var stack = ItemStack<StackItem<TreePage<T>, ByteKey, T, LongKey>>.Create();
            gotRemoveMax = false;
            T lastValue;
            while (true)
            {
                TreePage<T> node = mgr.MoveFrom(pos);
                Byte count = node.dataArray.Count;
                lastValue = node.dataArray[count];
                pos = node.dataArray.ToSuffixLeft(count);
                splitleft(ref node);
                node.dataArray.Remove(count);
                ItemStacks.Push<TreePage<T>, ByteKey, T, LongKey>(stack, node, ByteKey.From(count), lastValue, LongKey.From(pos));
                if (pos == 0)
                {
                    break;
                }
            }

            // Reset so that the deepest page, which has no page below it, receives nothing.
            lastValue = default(T);
            do
            {
                StackItem<TreePage<T>, ByteKey, T, LongKey> tpl = stack.Pop();
                TreePage<T> node = tpl.First;
                Byte order = tpl.Second.Value;
                pos = tpl.Fourth.Value;

                if (pos == 0)
                {
                    if (node.dataArray.Count == 0)
                    {
                        mgr.SetCacheWillUpdate(node.PagePos);
                        gotRemoveMax = true;
                    }
                }
                else
                {
                    // An emptied child loses its pointer: the key moved up into its old order gets
                    // 0 instead.
                    if (gotRemoveMax)
                    {
                        gotRemoveMax = false;
                        pos = 0;
                    }
                    node.dataArray.Insert(order, lastValue, pos);
                }
                lastValue = tpl.Third;
            } while (!stack.IsEmpty);
            return lastValue;
        }

        /// <summary>
        /// Follows order-1 pointers to the page whose first key has no child and removes that key,
        /// which is the subtree minimum. Only that page changes, plus its parent's order-1 pointer
        /// if the page was emptied. removed is true only when the page at pos itself emptied.
        /// </summary>
        T removeSubMin(Int64 pos, out bool removed)
        {
            if (pos == 0)
            {
                ExceptionHelper.Throw();
            }
            var stack = ItemStack<StackItem<TreePage<T>, LongKey>>.Create();
            T fValue = default(T);
            removed = false;
            const Byte order = 1;
            do
            {
                TreePage<T> node = mgr.MoveFrom(pos);
                pos = node.dataArray.ToSuffixLeft(order);
                if (pos == 0)
                {
                    fValue = node.dataArray[order];
                    splitleft(ref node);
                    node.dataArray.Remove(order);
                }
                ItemStacks.Push<TreePage<T>, LongKey>(stack, node, LongKey.From(pos));
            } while (pos != 0);
            do
            {
                StackItem<TreePage<T>, LongKey> tpl = stack.Pop();
                TreePage<T> node = tpl.First;
                pos = tpl.Second.Value;
                if (pos == 0)
                {
                    if (node.dataArray.Count == 0)
                    {
                        mgr.SetCacheWillUpdate(node.PagePos);
                        removed = true;
                    }
                }
                else
                {
                    if (removed)
                    {
                        splitleft(ref node);
                        node.dataArray.Value(order, 0);
                    }
                    removed = false;
                    break;
                }
            } while (!stack.IsEmpty);
            return fValue;
        }

        /// <summary>
        /// Inserts left's orders lstart..lend into right from rstart + 1 onward, each keeping its
        /// pointer; lstart 1, lend 3, rstart 4 fill right's orders 5 to 7. With deleteLeftM, the
        /// copied orders are then removed from left, highest first, so lower orders keep their
        /// positions.
        /// </summary>
        void Copy(ref TreePage<T> left, Byte lstart, Byte lend, ref TreePage<T> right, Byte rstart, bool deleteLeftM)
        {
            splitleft(ref right);
            Byte b = rstart;
            for (Byte i = lstart; i <= lend; i++)
            {
                T vv = left.dataArray[i];
                Int64 pv = left.dataArray.ToSuffixLeft(i);
                right.dataArray.Insert((Byte)(b + (i - lstart + 1)), vv, pv);
            }
            if (deleteLeftM)
            {
                splitleft(ref left);

                for (Byte i = lend; i >= lstart; i--)
                {
                    left.dataArray.Remove(i);
                }
            }
        }

        /// <summary>
        /// Copy-on-write guard: a page flagged splitLeft is replaced through the ref by
        /// DuplicatePage's copy. Orders mutators reject a flagged page, so call this before every
        /// change and keep using the returned reference.
        /// </summary>
        bool splitleft(ref TreePage<T> node)
        {
            if (node.splitLeft)
            {
                node = mgr.DuplicatePage(node.PagePos);
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Joins a BTree for changes with a TreeScanner for reads, both working on the same root
    /// position and page cache.
    /// </summary>
    sealed class BTreeIndex<T> 
        where T : class
    {
        readonly BTree<T> treeMgr;
        readonly TreeScanner<T> listPager;

        public BTreeIndex(TypedPageManager<T> page, FileAddress pos, System.Comparison<T> comparer)
        {
            // The page manager must actually be a LazyCache<T>; any other type fails this cast
            // with InvalidCastException.
            var mgr = (LazyCache<T>)(object)page;
            treeMgr = new BTree<T>(mgr, pos, comparer);
            listPager = new TreeScanner<T>(mgr, pos);
        }

        internal CommitStatus InsertItem(T value)
        {
            return treeMgr.Insert(value);
        }

        internal bool DeleteItem(T key, out T result)
        {
            return treeMgr.Delete(key, out result);
        }

        public IEnumerable<T> EnumerateAll(bool reverseEnumerator)
        {
            return listPager.iEnumerator(reverseEnumerator);
        }

        /// <summary>
        /// The lookup goes through the scanner with the comparison passed in here, not the tree's
        /// own comparer.
        /// </summary>
        public bool Search(System.Comparison<T> comparer, T srcValue, out T dstValue)
        {
            var result = listPager.search(comparer, srcValue);
            if (result.HasM)
            {
                dstValue = result.M;
                return true;
            }
            else
            {
                dstValue = default(T);
                return false;
            }
        }

        public TreeScanner<T> GetScanner()
        {
            return listPager;
        }
    }

	/// <summary>
	/// cache[0] holds the key count, and cache[1..Count] list slot numbers in key order. Inserts
	/// and removals therefore shift only these bytes, while keys and pointers stay in mvalues and
	/// valuePoints at index slot - 1.
	/// </summary>
	sealed class TreePage<T> : Page<T>
		where T : class
	{
		FixedSizeSerializer si;

		public TreePage<T>.Orders dataArray;

		byte[] cache;

		/// <summary>
		/// Free slot numbers, built on first need by Orders.VacancyIndexs.
		/// </summary>
		List<ByteKey> mnumbers;

        T[] mvalues;
        Int64[] valuePoints;
        FileAddress pos;
		/// <summary>
		/// readComplete makes CreateView write the start marker, the address and the end marker;
		/// writeComlete makes it write the count and order bytes. Both are true for a new page, and
		/// append sets writeComlete after an order change.
		/// </summary>
		bool readComplete, writeComlete;

        /// <summary>
        /// Slots changed since load or the last write, each with whether its key, its pointer or
        /// both must be written; null while the page is frozen.
        /// </summary>
        Dictionary<ByteKey, TreePage<T>.OrderState> visitedMnumber;

		/// <summary>
		/// Pages compare equal when they have the same file address, so a copy made by the copy
		/// constructor equals its source.
		/// </summary>
		public static bool operator ==(TreePage<T> c, TreePage<T> c2)
		{
			if (Object.ReferenceEquals(c, c2))
			{
				return true;
			}
			if ((object)c == null || (object)c2 == null)
			{
				return false;
			}

			return c.pos.Equals(c2.pos);
		}

		public static bool operator !=(TreePage<T> c, TreePage<T> c2)
		{
            if (Object.ReferenceEquals(c, c2))
			{
				return false;
			}

			if ((object)c == null || (object)c2 == null)
			{
				return true;
			}

			return !c.pos.Equals(c2.pos);
		}

		/// <summary>
		/// Equality is defined by the operators; Equals and GetHashCode only call
		/// ExceptionHelper.Throw.
		/// </summary>
		public override bool Equals(object obj)
		{
			return ExceptionHelper.Throw<bool>();
		}

		public override int GetHashCode()
		{
			return ExceptionHelper.Throw<int>();
		}

		/// <summary>
		/// Writable copy of a page. The order bytes, free list and slot arrays are cloned, but keys
		/// are shared because Array.Clone is shallow. Position and serializer are kept, and both
		/// write flags stay false, so CreateView of the copy writes only what changes afterwards.
		/// </summary>
		TreePage(TreePage<T> nm)
		{
            splitLeft = false;
			cache = (Byte[])nm.cache.Clone();
			if (nm.mnumbers != null)
			{
                mnumbers = new List<ByteKey>(nm.mnumbers);
			}
			si = nm.si;
			pos = nm.pos;
			mvalues = (T[])nm.mvalues.Clone();
            valuePoints = (Int64[])nm.valuePoints.Clone();
			dataArray = new Orders(this);
            visitedMnumber = new Dictionary<ByteKey, OrderState>();
		}

		/// <summary>
		/// Fresh empty page with count 0 and all 240 slots free. Both flags are set, so its first
		/// CreateView writes the full framing.
		/// </summary>
		public TreePage(FixedSizeSerializer si, FileAddress pos)
		{
            splitLeft = false;
			cache = new byte[1 + PageBase.EMap];
			mnumbers = null;

			this.si = si;
			this.pos = pos;

            mvalues = new T[240];
            valuePoints = new Int64[240];
			dataArray = new Orders(this);
            visitedMnumber = new Dictionary<ByteKey, OrderState>();
			this.readComplete = writeComlete = true;
		}

		/// <summary>
		/// Valid only for a frozen page. inplace unfreezes this instance with an empty change
		/// record; otherwise a separate copy is returned.
		/// </summary>
		public TreePage<T> CalcCopyOnWrite(bool inplace)
		{
            if (splitLeft)
            {
                if (inplace)
                {
                    splitLeft = false;
                    visitedMnumber = new Dictionary<ByteKey, OrderState>();
                    return this;
                }
                return new TreePage<T>(this);
            }
			return ExceptionHelper.Throw<TreePage<T>>();
		}

		/// <summary>
		/// Reads the layout CreateView writes: start marker, count and order bytes, 240 slots of
		/// colsLen key bytes plus an 8-byte pointer, then the address and end marker. Used slots
		/// are visited in ascending order with skips over gaps. With colsLen 8 and slots 3 and 7,
		/// it skips 32 bytes, reads slot 3, skips 48, reads slot 7, then skips 233 slots.
		/// </summary>
		public void LoadFromBinaryReader(ByteArrayReader s)
		{
			s.Position = 0;
			s.SkipStartMarker();

			cache = s.ReadBytes(1 + PageBase.EMap);
			var colsLen = si.GetSize();
			Byte count = dataArray.Count;

			for (int i = 1; i <= count; i++)
			{
                // Dictionary.Add throws if two positions name the same slot.
                visitedMnumber.Add(ByteKey.From(cache[i]), OrderState.Load);
			}
			List<ByteKey> orderList = new List<ByteKey>(visitedMnumber.Keys);
			orderList.Sort();

			Byte startIndex = 0;
			foreach (var order in orderList)
			{
				OrderState orderRow = visitedMnumber[order];
				var delta = order.Value - startIndex - 1;
				s.Position += (colsLen + 8) * delta;

				startIndex = order.Value;

				// The fixed region leaves the reader at the end of the colsLen bytes even if the
				// key read stops short of them.
				Regions.FixedRegion reader = new Regions.FixedRegion(s, colsLen);
				if (orderRow.IsNewValue)
				{
					mvalues[order.Value - 1] = (T)si.ReadObject(s);
				}
				reader.SkipToEnd();

				if (orderRow.IsNewPos)
				{
					valuePoints[order.Value - 1] = s.ReadInt64();
				}
				else
				{
					s.Position += 8;
				}
			}
	 
			s.Position += (colsLen + 8) * (PageBase.EMap - startIndex);

			this.pos = s.ReadFileAddress();
			s.SkipEndMarker();
            setClusteringPage(pos);

			// Loaded pages are frozen, so changes need CalcCopyOnWrite or a duplicate first.
			splitLeft = true;
			visitedMnumber = null;
			readComplete = writeComlete = false;
		}

        void setClusteringPage(FileAddress pos)
        {

        }

        public void Save()
        {

        }

        /// <summary>
        /// Writes a key and pointer into slot order (a slot number, not a sorted position) and
        /// marks both for writing; append also flags the order bytes as changed.
        /// </summary>
        void NewOrderValue(Byte order, T value, Int64 posValue)
		{
			visitedMnumber[ByteKey.From(order)] = OrderState.Load;
            order--;
			mvalues[order] = value;
            valuePoints[order] = posValue;
			append();
		}

		void append()
		{
			writeComlete = true;
		}

        /// <summary>
        /// Pointer-only change: keeps any pending key write for the slot, adds the pointer, and
        /// does not flag the order bytes.
        /// </summary>
        void NewOrderValue(Byte order, Int64 posValue)
        {
            OrderState state;
            if (!visitedMnumber.TryGetValue(ByteKey.From(order), out state))
            {
                state = OrderState.Create(false, false);
            }
            state = OrderState.Create(state.IsNewValue, true);
            visitedMnumber[ByteKey.From(order)] = state;
            order--;
            valuePoints[order] = posValue;
        }

		/// <summary>
		/// True once the page has been loaded or written by CreateView; while it is set, Orders
		/// refuses changes and splitleft duplicates the page.
		/// </summary>
		public bool splitLeft { get; private set; }

		public bool IsPersisted
		{
			get
			{
				return splitLeft;
			}
		}

		/// <summary>
		/// Unfreezes the page and sets both write flags, as for a new page; the change record is
		/// left as it is.
		/// </summary>
		public void Init()
		{
			splitLeft = false;
			readComplete = writeComlete = true;
		}

		/// <summary>
		/// Freezes the page and writes it sparsely. Unchanged parts are skipped rather than
		/// written, so every offset matches what LoadFromBinaryReader expects. A page that is
		/// already frozen goes to ExceptionHelper.Throw.
		/// </summary>
		public override IPageContent CreateView(PageEntry ic, ByteArrayBuffer context)
		{
			if (splitLeft)
			{
				return ExceptionHelper.Throw<IPageContent>();
			}
			splitLeft = true;
			SparseWriter s = new SparseWriter(context);
			if (readComplete)
			{
				s.Output.WriteStartMarker();
			}
			else
			{
				// Skips 8 bytes in place of the start marker.
				s.Skip(8);
			}
			if (writeComlete)
			{
				int byteCount = dataArray.Count;
				// Writes the count byte plus one byte per key, then skips the unused order bytes;
				// 5 keys write 6 bytes and skip 235.
				s.Output.Write(cache, 0, byteCount + 1);
				s.Skip(PageBase.EMap - byteCount);
			}
			else
			{
				s.Skip(cache.Length);
			}

			var colsLen = si.GetSize();

			if (colsLen < 1)
			{
				ExceptionHelper.Throw();
			}

            List<ByteKey> orderList = new List<ByteKey>(visitedMnumber.Keys);
			orderList.Sort();

			Byte startIndex = 0;
			foreach (var order in orderList)
			{
                OrderState orderRow = visitedMnumber[order];
                var delta = order.Value - startIndex - 1;
				s.Skip((colsLen + 8) * delta);
				startIndex = order.Value;

				if (orderRow.IsNewValue)
				{
                    // The key is written inside a colsLen region and the rest of the region is
                    // skipped, so a short key still occupies a full slot.
                    var writer = new Regions.FixedRegion(s.Output, colsLen);
					si.WriteObject(s.Output, mvalues[order.Value - 1]);
					s.Skip(writer.GetRemaining());
				}
				else
				{
					s.Skip(colsLen);
				}

				if (orderRow.IsNewPos)
				{
                    s.Output.Write(valuePoints[order.Value - 1]);
				}
				else
				{
					s.Skip(8);
				}
			}

			// Skips the slots after the last changed one to land on the address.
			var lastStartIndex = PageBase.EMap - startIndex;
			s.Skip((colsLen + 8) * lastStartIndex);

            setClusteringPage(pos);
			if (readComplete)
			{
				s.Output.WriteFileAddress(pos);
				s.Output.WriteEndMarker();
			}

            // Writing clears the change record, and the page stays frozen until it is copied.
            readComplete = writeComlete = false;
            visitedMnumber = null;

			return s.Finish(pos);
		}

		public FileAddress GetFileAddress()
		{
			return this.pos;
		}

		public Int64 PagePos
		{
			get
			{
				return pos.Start;
			}
		}

		/// <summary>
		/// Per-slot write flags; Load marks both the key and the pointer.
		/// </summary>
		sealed class OrderState
		{
			public readonly bool IsNewValue;
			public readonly bool IsNewPos;

			public static OrderState Load
			{
				get
				{
					return OrderState.Create(true, true);
				}
			}

			OrderState(bool isNewValue, bool isNewPos)
			{
				IsNewValue = isNewValue;
				IsNewPos = isNewPos;
			}

			public static OrderState Create(bool isNewValue, bool isNewPos)
			{
				return new OrderState(isNewValue, isNewPos);
			}
		}

        /// <summary>
        /// Sorted-position view over a page: positions are 1-based indexes into cache, each mapping
        /// to a slot. The mutators require an unfrozen page.
        /// </summary>
        public sealed class Orders
        {
            public const Byte MAX = 240;

            readonly TreePage<T> mgr;
            public Orders(TreePage<T> main)
            {
                this.mgr = main;
            }

            /// <summary>
            /// Returns the matching position, or the complement of the position where item would be
            /// inserted. The last and first keys are tried before the binary search, so appends and
            /// prepends cost at most two comparisons. Count must be above 0. Example: keys 10, 20,
            /// 30 with item 25 give ~3.
            /// </summary>
            public int Search(T item, System.Comparison<T> comparer)
            {
                int count = Count;
                int state = comparer(this[count], item);
                if (state == 0)
                {
                    return count;
                }
                else if (state < 0)
                {
                    return ~(count + 1);
                }
                if (count == 1)
                {
                    // -2 is ~1, meaning insert before the only key.
                    return -2;
                }
                state = comparer(this[1], item);
                if (state == 0)
                {
                    return 1;
                }
                else if (state > 0)
                {
                    return -2;
                }
                count--;
                const int index = 2;
                // Both ends are already excluded, so the binary search covers positions 2 to Count
                // - 1.
                return Search(item, comparer, index, count, true); 
            }

			[Obsolete("", true)]
            public int _SearchOld(T item, System.Comparison<T> comparer)
            {
                int count = Count;
                const int index = 1;
                return Search(item, comparer, index, count, false);
            }

            /// <summary>
            /// Inclusive binary search over index..count; the midpoint form avoids overflow. On a
            /// miss with miss set, index is the insertion position.
            /// </summary>
            int Search(T item, System.Comparison<T> comparer, int index, int count, bool miss)
            {
                while (index <= count)
                {
                    int idx = index + ((count - index) >> 1);
                    int state = comparer(this[idx], item);
                    if (state == 0)
                    {
                        return idx;
                    }
                    else if (state < 0)
                    {
                        index = idx + 1;
                    }
                    else
                    {
                        count = idx - 1;
                    }
                }
                if (miss)
                {
                    return ~index;
                }
                else
                {
                    return ~count;
                }
            }
             
            public Byte Count
            {
                get
                {
                    return mgr.cache[0];
                }
            }

            /// <summary>
            /// Pointer stored with the key at sorted position index, leading to its child page; 0
            /// means none.
            /// </summary>
            public Int64 ToSuffixLeft(int index)
            {
                int i = ToOrder(index) - 1;
                return mgr.valuePoints[i];
            }

            public T this[int order]
            {
                get
                {
                    int i = ToOrder(order) - 1;
                    return mgr.mvalues[i];
                }
            }

            /// <summary>
            /// Takes a free slot before raising the count, because a free list built at that moment
            /// is derived from the current count. Order bytes from order onward shift up one place;
            /// for example, slots [5, 2] with slot 9 inserted at order 2 become [5, 9, 2].
            /// </summary>
            public bool Insert(int order, T value, Int64 pvalue)
            {
                if (mgr.splitLeft)
                {
                    ExceptionHelper.Throw();
                }
                var array = mgr.cache;
                Byte nextIndex = NextIndex;
                array[0]++;
                // Copying MAX - order bytes to order + 1 ends exactly at cache's last index, 240.
                Buffer.BlockCopy(array, order, array, order + 1, MAX - order);
                array[order] = nextIndex;
                mgr.NewOrderValue(nextIndex, value, pvalue);

                return true;
            }

            public void Value(int order, Int64 pvalue)
            {
                if (mgr.splitLeft)
                {
                    ExceptionHelper.Throw();
                }
                Byte index = ToOrder(order);
                mgr.NewOrderValue(index, pvalue);
            }

            /// <summary>
            /// Frees the slot first, so a free list built at that point still counts it as used and
            /// gets it back exactly once. Later order bytes shift down and the last byte is zeroed;
            /// the slot's key and pointer are left in place.
            /// </summary>
            public bool Remove(int order)
            {
                if (mgr.splitLeft)
                {
                    ExceptionHelper.Throw();
                }
                var array = mgr.cache;
                Byte nextIndex = array[order];
                RecycleIndex(nextIndex);
                array[0]--;
                Buffer.BlockCopy(array, order + 1, array, order, MAX - order);
                array[MAX] = 0;
                mgr.append();
                return true;
            }

            /// <summary>
            /// Built once from the order bytes: every slot from 1 to 240 not used by positions
            /// 1..Count, in ascending order. Pages made by the copy constructor get their own copy
            /// of the list.
            /// </summary>
            List<ByteKey> VacancyIndexs()
            {
                var emptyOrderIndexList =
                    mgr.mnumbers;
                if (emptyOrderIndexList == null)
                {
                    emptyOrderIndexList = new List<ByteKey>(MAX);
                    mgr.mnumbers = emptyOrderIndexList;
                    bool[] eindexs = new bool[MAX + 1];
                    Byte[] array = mgr.cache;
                    Byte pos = Count;
                    for (int i = 1; i <= pos; i++)
                    {
                        eindexs[array[i]] = true;
                    }
                    for (Byte i = 1; i < eindexs.Length; i++)
                    {
                        if (!eindexs[i])
                        {
                            emptyOrderIndexList.Add(ByteKey.From(i));
                        }
                    }
                }
                return mgr.mnumbers;
            }

            /// <summary>
            /// Hands out the highest free slot, so a new page's first key goes to slot 240.
            /// </summary>
            Byte NextIndex
            {
                get
                {
                    if (mgr.splitLeft)
                    {
                        ExceptionHelper.Throw();
                    }
                    var tempIndexList = VacancyIndexs();
                    var count = tempIndexList.Count;
                    ByteKey vacancy = tempIndexList[count - 1];
                    tempIndexList.RemoveAt(count - 1);
                    return vacancy.Value;
                }
            }
            void RecycleIndex(Byte index)
            {
                if (mgr.splitLeft)
                {
                    ExceptionHelper.Throw();
                }
                VacancyIndexs().Add(ByteKey.From(index));
            }

            /// <summary>
            /// Slot number at sorted position index; index 0 returns the count byte.
            /// </summary>
            public Byte ToOrder(int index)
            {
                return mgr.cache[index];
            }
        } 
    }
}
