using System;
using System.Collections.Generic;
using System.IO;

namespace lanlaNix.ByteCodes
{
	sealed class MemoryStreamSerializer : B93
	{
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

		public override void SerialBytes_(B173 s, object o)
		{
			MemoryStream v = (MemoryStream)o;
			if (v == null)
			{
				s.ToBytes(-1);
				return;
			}
			byte[] bs = v.ToArray();
			var length = bs.Length;
			s.ToBytes(length);
			s.ToBytes(bs);
		}

		public override object Deserialize(B172 s)
		{
			var length = s.ToInt32();
			object result;
			if (length >= 0)
			{
				try
				{
					result = new MemoryStream(s.Data(), s.Offset, length, false); 
				}
				finally
				{
					s.Offset += length;
				}
				return result; 
			}
			return null;
		}
	}

	sealed class Int16Serializer : B93
	{
		public override void SerialBytes_(B173 s, object o)
		{
			s.ToBytes((Int16)o);
		}

		public override object Deserialize(B172 s)
		{
			return s.ToInt16();
		}
	}

	sealed class UInt32Serializer : B93
	{
		public override void SerialBytes_(B173 s, object o)
		{
			s.ToBytes((UInt32)o);
		}

		public override object Deserialize(B172 s)
		{
			return s.ToUInt32();
		}
	}

	sealed class UInt16Serializer : B93
	{
		public override void SerialBytes_(B173 s, object o)
		{
			s.ToBytes((UInt16)o);
		}

		public override object Deserialize(B172 s)
		{
			return s.ToUInt16();
		}
	}

	class SingleSerializer : B93
	{
		public override void SerialBytes_(B173 s, object o)
		{
			s.ToBytes((Single)o);
		}

		public override object Deserialize(B172 s)
		{
			return s.ToSingle();
		}
	}

	sealed class DoubleSerializer : B93
	{
		public override void SerialBytes_(B173 s, object o)
		{
			s.ToBytes((Double)o);
		}

		public override object Deserialize(B172 s)
		{
			return s.ToDouble();
		}
	}

	sealed class BooleanSerializer : B93
	{
		public override void SerialBytes_(B173 s, object o)
		{
			s.ToBytes((Boolean)o);
		}

		public override object Deserialize(B172 s)
		{
			return s.ToBoolean();
		}
	}

	sealed class DecimalSerializer : B93
	{
		public override void SerialBytes_(B173 s, object o)
		{
			s.ToDecimalBytes((Decimal)o);
		}

		public override object Deserialize(B172 s)
		{
			return s.ToDecimal();
		}
	}

	sealed class CharSerializer : B93
	{
		public override void SerialBytes_(B173 s, object o)
		{
			s.ToBytes((Char)o);
		}

		public override object Deserialize(B172 s)
		{
			return s.ToChar();
		}

		public Int32 SerialBytesCount()
		{
			return sizeof(Char);
		}
	}

	sealed class ByteSerializer : B93
	{
		public override void SerialBytes_(B173 s, object o)
		{
			s.ToBytes((Byte)o);
		}

		public override object Deserialize(B172 s)
		{
			return s.ToByte();
		}
	}

	sealed class SByteSerializer : B93
	{
		public override void SerialBytes_(B173 s, object o)
		{
			s.ToBytes((SByte)o);
		}

		public override object Deserialize(B172 s)
		{
			return s.ToSByte();
		}
	}

	sealed class DateTimeSerializer : B93
	{
		public const int TotalBytes = sizeof(Int64) + sizeof(int);
		public override void SerialBytes_(B173 s, object o)
		{
			DateTime dt = (DateTime)o;
			s.ToDateTimeBytes(dt);
		}

		public override object Deserialize(B172 s)
		{
			return s.ToDateTime();
		}
	}

	sealed class NoneSerializer : B93 
	{
		public override void SerialBytes_(B173 s, object o)
		{
			s.ToBytes(0);
		}

		public override object Deserialize(B172 s)
		{
			s.ToInt32();
			return LocalServer.FNone.Value;
		}
	}

	sealed class NullFlagSerializer : B93 
	{
		public const int TotalBytes = 2;
		public override void SerialBytes_(B173 s, object o)
		{
			s.ToNullFlagBytes(o == null); 
		}

		public override object Deserialize(B172 s)
		{
			return s.ToNullFlag() ? (object)null : B6.AllType;
		}
	}

	abstract class PageBase : IDB
	{
		public const byte EMap = 240;

		public abstract I259 SerializeOrder(C263 ic, LanlaNixContext context);

		public static Int32 Length(B98 si)
		{
			int colsLen = si.Length();
			if (colsLen <= 0)
			{
				ExceptionServer.Throw();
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
		public static E131 Convert(bool b)
		{
			if (b)
			{
				return E131.Yes;
			}
			return E131.Fail;
		}
	}

	abstract class PageRuns 
	{
		public static PageRun<Row> CreateUpdatePageRun(B99 si, B270.B272 dbIdx, string tableName)
		{
			return new PageRun<Row>(si, dbIdx, tableName);
		}

		public static PageRun<B72> CreatePosPageRun(B270.B272 dbIdx)
		{
			string tableName = null;
			return new PageRun<B72>(B107.PosInstance, dbIdx, tableName);
		}

		public static PageRun<B67> createLockPageRun(B270.B272 dbIdx)
		{
			string tableName = null;
			return new PageRun<B67>(B107.LockInstance, dbIdx, tableName);
		}

		public static KeyManager<T> CreateKeyManager<T>(PageManager<T> page, B72 dbIndex, System.Comparison<T> comparer) where T : class
		{
			return B149<T>.Create(page, dbIndex, comparer);
		}
		
	}

	sealed class PageRun<T>
		where T : class
	{
		B149<T> mgr;
		public PageRun(B98 si, B270.B272 dbIdx, string tableName)
		{
			mgr = new B149<T>(si, dbIdx, tableName);
		}

		public B151<T> GetEnumerator()
		{
			return mgr.GetEnumerator(false);
		}

		public B151<T> GetReverseEnumerator()
		{
            return mgr.GetEnumerator(true);
		}

		public B150<T> GetMovePageRun()
		{
			return mgr.GetMovePageRun();
		}
	}

	abstract class PageManagerBase { }

	abstract class PageManager<T> : PageManagerBase
		where T : class
	{ }

	abstract class PageStore<BT, T> : PageManager<T>
		where BT : Page<T>
		where T : class
	{
		public abstract void SetCacheWillUpdate(Int64 pos); 

		public abstract BT MoveFrom(Int64 pos);

		public abstract BT NewPage();

        public abstract BT DuplicatePage(Int64 pos);
	}

	sealed class Row
	{
		readonly B72 pos;
		readonly object key;
        public static Row CreateADBEntity(B72 pos, object key)
		{
			return new Row(pos, key);
		}

		public Row()
		{
			ExceptionServer.Throw();
		}

		public Row(B72 pos, object key)
		{
			this.pos = pos;
			this.key = key;
			this.isObjs = key as object[];
		}

		readonly object[] isObjs;

		public object[] GetKeyIfObjects()
		{
			return isObjs;
		}

		public B72 GetPos()
		{
			return pos;
		}

		public Int64 GetAppID()
		{
			return pos.AppID;
		}

		public object GetKey()
		{
			return key;
		}

		internal LocalServer.Local GetArray(B198 c)
		{
			LocalServer.Local table;
			if (c.ReadOnly)
			{
                return c.Database.CachedRow<LocalServer.Local>(this.key);
			}
			else
			{
				B276.B277 cache = c.Store.CacheStore.getCache(pos);
				cache.UsageFree = true;
				table = cache.table;
				if (table == null)
				{
                    table = LocalServer.Helper.ByteTool.Convert<LocalServer.Local>(cache.Data(), 0);
					table.Entity = GetADBEntity(c);
					table.Entity.Key = LocalServer.FNone.Value;
					table.Prepare();
					cache.table = table;
				}
				else
				{
					return table;
				}
			}
			return table;
		}

		LocalServer.BEntity GetADBEntity(B198 c)
		{
			LocalServer.BEntity BEntity = new LocalServer.BEntity();
			BEntity.AppID = pos.AppID;
			BEntity.Length = pos.Length;
			BEntity.ActionType = LocalServer.ActionType.SelectByKey;
			BEntity.Key = key;
			if (c.ReadOnly)
			{
				BEntity.Value = null;
				BEntity.Database = c.Database;
			}
			else
			{
				BEntity.Value = Data(c);
			}
			return BEntity;
		}

		T ToM<T>(B198 c)
			where T : class, new()
		{
			if (c.ReadOnly)
			{
				return c.Database.CachedRow<T>(this.key);
			}
			else
			{
				var cache = c.Store.CacheStore.getCache(pos);
				cache.UsageFree = true;
				B183 s = B185<T>.s;
				if (s.HasColunms())
				{
					object[] fields = cache.tableClass;
					if (fields == null)
					{
						cache.tableClass = FIELDS_TABLE_NULL_KEY;
                        return LocalServer.Helper.ByteTool.Convert<T>(cache.Data(), 0);
					}

					string[] names = (String[])s.GetColunms(null);
					if (fields == FIELDS_TABLE_NULL_KEY)
					{
						fields = new object[names.Length + 1];
						fields[fields.Length - 1] = typeof(T);
						var value = LocalServer.Helper.ByteTool.Convert<T>(cache.Data(), 0);
						for (int i = 0; i < names.Length; i++)
						{
							fields[i] = s.GetColunm(value, names[i]);
						}
						cache.tableClass = fields;
						return value;
					}
					else if (fields[fields.Length - 1] == (object)typeof(T))
					{
						T table = new T();
						for (int i = 0; i < names.Length; i++)
						{
							s.SetColunm(table, i, fields[i]);
						}
						return table;
					}
				}
                return LocalServer.Helper.ByteTool.Convert<T>(cache.Data(), 0);
			}
		}

        public Byte[] Data(B198 c)
        {
            return c.Store.CacheStore.getCache(pos).Data();
        }

        public bool HasCache(B198 c)
        {
            return c.Store.CacheStore.getCache(pos).UsageFree;
        }
 
		public T GetValue<T>(B198 c, bool syncPos)
			where T : class, new()
		{
            if (syncPos)
            {
                c.Store.syncPos(pos);
            }
			Type t = typeof(T);
			if (t == typeof(Object))
			{
				return (T)key;
			}
			if (t == typeof(LocalServer.Local))
			{
				return (T)(Object)GetArray(c);
			}
			if (t == typeof(LocalServer.BEntity))
			{
				return (T)(Object)GetADBEntity(c);
			}
			return this.ToM<T>(c);
		}

        readonly static object[] FIELDS_TABLE_NULL_KEY = new object[0];

    }

	class CompressStrategies
	{
		public static B102<T> GetCompressStrategy<T>() where T : class
		{
			if (typeof(T) == typeof(byte[]))
			{
				return (B102<T>)(object)GetBinaryStrategy();
			}
			return GetMStrategy<T>();
		}
		private static B91<T> GetMStrategy<T>()
	  		where T : class
		{  
			return Container<T>.mStrategy;
		}

		private static B102<Byte[]> GetBinaryStrategy()
		{
			return BinaryStrategy.BStrategy;
		}

		private sealed class Container<T>
			where T : class
		{
			static B91<T> MGetStrategy()
			{
				return new B91<T>(new B76<T>());
			}

			public static readonly B91<T> mStrategy = MGetStrategy();
		}

		private sealed class BinaryStrategy : B102<byte[]>
		{
			public override void SerialBytes(B173 s, object v, B94 keyInfo)
			{
                s.ToBytes((Byte[])v);
			}

			public override void SerialBytes(B173 s, object v)
			{
				SerialBytes(s, v, keyInfo: null);
			}

			public override object Deserialize(B172 s)
			{
                return ExceptionServer.Throw<object>();
			}

			private BinaryStrategy() { }

			public static readonly BinaryStrategy BStrategy = new BinaryStrategy();

		}
	}

	sealed class BTree<T>
	  where T : class
    {
        const Byte ORDER_MAX = PageBase.EMap;
        System.Comparison<T> comparer;
        readonly B147<T> mgr;
        readonly B72 rootbucket;
        readonly Int64 rootpos;
        bool deleteAllNode;

        internal BTree(B147<T> mgr, B72 rootbucket, System.Comparison<T> comparer)
        {
            this.rootbucket = rootbucket;
            this.rootpos = rootbucket.AppID;
            this.mgr = mgr;
            this.comparer = comparer;
            deleteAllNode = false;
        }

        public E131 Insert(T value)
        {
            return insertOrUpate(rootpos, value, 0);
        }

        public bool Delete(T key, out T result)
        {
            return delete(rootpos, key, out result);
        }

        bool delete(Int64 pos, T key, out T result)
        {
            LinkedList<SV<BTreePage<T>, B36>> stack = LinkedList<SV<BTreePage<T>, B36>>.Create();
            while (true)
            {
                BTreePage<T> node = mgr.MoveFrom(pos);
                if (node.dataArray.Count == 0)
                {
                    ExceptionServer.Throw();
                }
                var check = node.dataArray.Search(key, comparer);
                if (check > 0)
                {
                    splitleft(ref node);
                }
                LLS.Push<BTreePage<T>, B36>(stack, node, B36.From(check));
                if (check > 0)
                {
                    Int64 p = node.dataArray.ToSuffixLeft(check);
                    result = node.dataArray[check];
                    node.dataArray.Remove(check);
                    if (p == 0)
                    {
                        break;
                    }
                    Byte count = node.dataArray.Count;
                    BTreePage<T> bNext = mgr.MoveFrom(p);
                    if ((count + bNext.dataArray.Count) < ORDER_MAX)
                    {
                        Copy(ref bNext, 1, bNext.dataArray.Count, ref node, (Byte)(check - 1), false);
                        mgr.SetCacheWillUpdate(bNext.PagePos);
                        break;
                    }

                    bool gotRemoveMax;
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
                ExceptionServer.Throw();
            }

            bool rootpageDeleted = false;
            do
            {
                SV<BTreePage<T>, B36> sv = stack.Pop();
                BTreePage<T> node = sv.sV;
                int check = sv.V.V;
                if (check > 0)
                {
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

        void balanceKeys(ref BTreePage<T> nodeA, Byte index)
        {
            if (index < nodeA.dataArray.Count)
            {
                Int64 leftPos = nodeA.dataArray.ToSuffixLeft(index);
                Int64 rightPos = nodeA.dataArray.ToSuffixLeft((Byte)(index + 1));
                if (leftPos != 0 && rightPos != 0)
                {
                    BTreePage<T> nodeL = mgr.MoveFrom(leftPos);
                    BTreePage<T> nodeR = mgr.MoveFrom(rightPos);
                    if ((nodeL.dataArray.Count + nodeR.dataArray.Count + 1) < ORDER_MAX)
                    {
                        splitleft(ref nodeA);
                        splitleft(ref nodeR);
                        T key = nodeA.dataArray[index];
                        nodeA.dataArray.Remove(index);
                        nodeR.dataArray.Insert(1, key, 0);
                        Copy(ref nodeL, 1, nodeL.dataArray.Count, ref nodeR, 0, false);
                        mgr.SetCacheWillUpdate(nodeL.PagePos);
                    }
                }
            }
        }

        Byte getMOverHalfOrder()
        {
            return 160;
        }

        E131 insertOrUpate(Int64 pos, T value, Int64 valuepos)
        {
            Int64 setPosAfterInsert = pos;
            var stack = LinkedList<SV<BTreePage<T>, B36>>.Create();
            while (true)
            {
                BTreePage<T> node = mgr.MoveFrom(pos);
                Byte count = node.dataArray.Count;
                if (count == 0)
                {
                    return createNewNode(ref node, value, valuepos);
                }
                var check = node.dataArray.Search(value, comparer);
                if (check >= 0)
                {
                    return E131.No;
                }
                check = ~check;
                LLS.Push<BTreePage<T>, B36>(stack, node, B36.From(check));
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
                SV<BTreePage<T>, B36> tpl = stack.Pop();
                BTreePage<T> node = tpl.sV;
                int check = tpl.V.V;
                Byte count = node.dataArray.Count;
                if (count < ORDER_MAX && check <= ORDER_MAX)
                {
                    if (hadSplitleft && check < count)
                    {
                        balanceKeys(ref node, (Byte)check);
                    }
                    splitleft(ref node);
                    node.dataArray.Insert(check, value, valuepos);

                    return E131.Yes;
                }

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

                splitright(ref node, value, valuepos, out value, out valuepos);
                hadSplitleft = true;
            } while (!stack.IsEmpty);

            var mroot = mgr.MoveFrom(setPosAfterInsert);
            if (deleteAllNode || valuepos == 0 || loopCount != 1)
            {
                mroot.dataArray.Insert(1, value, valuepos);
            }
            else
            {
                insertAndBalanceBucket(mroot, value, valuepos);
            }
            return E131.Yes;
        }

        void splitright(ref BTreePage<T> node, T value, Int64 valuepos, out T retValue, out Int64 retValuepos)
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
                exValue = removeSubMin(rightPos, out removed);
                splitleft(ref node);
                if (removed)
                {
                    node.dataArray.Value(middle, 0);
                }
            }

            BTreePage<T> newnode = mgr.NewPage();
            rightPos = newnode.PagePos;
            Copy(ref node, 1, (Byte)(middle - 1), ref newnode, 0, true);

            createNewNode(ref node, value, valuepos);

            retValue = exValue;
            retValuepos = rightPos;
        }

        void insertAndBalanceBucket(BTreePage<T> node, T value, Int64 valuepos)
        {
            splitleft(ref node);

            while (true)
            {
                BTreePage<T> valueNode = mgr.MoveFrom(valuepos);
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

                BTreePage<T> next = mgr.MoveFrom(leftPos);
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

        E131 createNewNode(ref BTreePage<T> node, T value, Int64 valuepos)
        {
            splitleft(ref node);
            return ResultConverter.Convert(node.dataArray.Insert(node.dataArray.Count + 1, value, valuepos));
        }

        T removeSubMax(Int64 pos, out bool gotRemoveMax)
        {
            if (pos == 0)
            {
                ExceptionServer.Throw();
            }
            var stack = LinkedList<SV<BTreePage<T>, B35, T, B37>>.Create();
            gotRemoveMax = false;
            T lastValue;
            while (true)
            {
                BTreePage<T> node = mgr.MoveFrom(pos);
                Byte count = node.dataArray.Count;
                lastValue = node.dataArray[count];
                pos = node.dataArray.ToSuffixLeft(count);
                splitleft(ref node);
                node.dataArray.Remove(count);
                LLS.Push<BTreePage<T>, B35, T, B37>(stack, node, B35.From(count), lastValue, B37.From(pos));
                if (pos == 0)
                {
                    break;
                }
            }

            lastValue = default(T);
            do
            {
                SV<BTreePage<T>, B35, T, B37> tpl = stack.Pop();
                BTreePage<T> node = tpl.sV;
                Byte order = tpl.V.V;
                pos = tpl.V1.V;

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
                    if (gotRemoveMax)
                    {
                        gotRemoveMax = false;
                        pos = 0;
                    }
                    node.dataArray.Insert(order, lastValue, pos);
                }
                lastValue = tpl.V2;
            } while (!stack.IsEmpty);
            return lastValue;
        }

        T removeSubMin(Int64 pos, out bool removed)
        {
            if (pos == 0)
            {
                ExceptionServer.Throw();
            }
            var stack = LinkedList<SV<BTreePage<T>, B37>>.Create();
            T fValue = default(T);
            removed = false;
            const Byte order = 1;
            do
            {
                BTreePage<T> node = mgr.MoveFrom(pos);
                pos = node.dataArray.ToSuffixLeft(order);
                if (pos == 0)
                {
                    fValue = node.dataArray[order];
                    splitleft(ref node);
                    node.dataArray.Remove(order);
                }
                LLS.Push<BTreePage<T>, B37>(stack, node, B37.From(pos));
            } while (pos != 0);
            do
            {
                SV<BTreePage<T>, B37> tpl = stack.Pop();
                BTreePage<T> node = tpl.sV;
                pos = tpl.V.V;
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

        void Copy(ref BTreePage<T> left, Byte lstart, Byte lend, ref BTreePage<T> right, Byte rstart, bool deleteLeftM)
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

        bool splitleft(ref BTreePage<T> node)
        {
            if (node.splitLeft)
            {
                node = mgr.DuplicatePage(node.PagePos);
                return true;
            }
            return false;
        }
    }

    sealed class KeyManager<T> 
        where T : class
    {
        readonly BTree<T> treeMgr;
        readonly B152<T> listPager;

        public KeyManager(PageManager<T> page, B72 pos, System.Comparison<T> comparer)
        {
            var mgr = (B147<T>)(object)page;
            treeMgr = new BTree<T>(mgr, pos, comparer);
            listPager = new B152<T>(mgr, pos);
        }

        internal E131 Insert(T value)
        {
            return treeMgr.Insert(value);
        }

        internal bool Delete(T key, out T result)
        {
            return treeMgr.Delete(key, out result);
        }

        public IEnumerable<T> GetEnumerator(bool reverseEnumerator)
        {
            return listPager.iEnumerator(reverseEnumerator);
        }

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

        public B152<T> GetListPager()
        {
            return listPager;
        }
    }

	sealed class BTreePage<T> : Page<T>
		where T : class
	{
		B98 si;

		public BTreePage<T>.Orders dataArray;

		byte[] cache;

		List<B35> mnumbers;

        T[] mvalues;
        Int64[] valuePoints;
        B72 pos;
		bool readComplete, writeComlete;

        Dictionary<B35, BTreePage<T>.OrderState> visitedMnumber;

		public static bool operator ==(BTreePage<T> c, BTreePage<T> c2)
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

		public static bool operator !=(BTreePage<T> c, BTreePage<T> c2)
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

		public override bool Equals(object obj)
		{
			return ExceptionServer.Throw<bool>();
		}

		public override int GetHashCode()
		{
			return ExceptionServer.Throw<int>();
		}

		BTreePage(BTreePage<T> nm)
		{
            splitLeft = false;
			cache = (Byte[])nm.cache.Clone();
			if (nm.mnumbers != null)
			{
                mnumbers = new List<B35>(nm.mnumbers);
			}
			si = nm.si;
			pos = nm.pos;
			mvalues = (T[])nm.mvalues.Clone();
            valuePoints = (Int64[])nm.valuePoints.Clone();
			dataArray = new Orders(this);
            visitedMnumber = new Dictionary<B35, OrderState>();
		}

		public BTreePage(B98 si, B72 pos)
		{
            splitLeft = false;
			cache = new byte[1 + PageBase.EMap];
			mnumbers = null;

			this.si = si;
			this.pos = pos;

            mvalues = new T[240];
            valuePoints = new Int64[240];
			dataArray = new Orders(this);
            visitedMnumber = new Dictionary<B35, OrderState>();
			this.readComplete = writeComlete = true;
		}

		public BTreePage<T> CalcCopyOnWrite(bool inplace)
		{
            if (splitLeft)
            {
                if (inplace)
                {
                    splitLeft = false;
                    visitedMnumber = new Dictionary<B35, OrderState>();
                    return this;
                }
                return new BTreePage<T>(this);
            }
			return ExceptionServer.Throw<BTreePage<T>>();
		}

		public void LoadFromBinaryReader(B172 s)
		{
			s.Offset = 0;
			s.BeginRead();

			cache = s.GetBytes(1 + PageBase.EMap);
			var colsLen = si.Length();
			Byte count = dataArray.Count;

			for (int i = 1; i <= count; i++)
			{
                visitedMnumber.Add(B35.From(cache[i]), OrderState.Load);
			}
			List<B35> orderList = new List<B35>(visitedMnumber.Keys);
			orderList.Sort();

			Byte startIndex = 0;
			foreach (var order in orderList)
			{
				OrderState orderRow = visitedMnumber[order];
				var delta = order.V - startIndex - 1;
				s.Offset += (colsLen + 8) * delta;

				startIndex = order.V;

				B87.B88 reader = new B87.B88(s, colsLen);
				if (orderRow.IsNewValue)
				{
					mvalues[order.V - 1] = (T)si.Deserialize(s);
				}
				reader.Over();

				if (orderRow.IsNewPos)
				{
					valuePoints[order.V - 1] = s.ToInt64();
				}
				else
				{
					s.Offset += 8;
				}
			}
	 
			s.Offset += (colsLen + 8) * (PageBase.EMap - startIndex);

			this.pos = s.ToAdbPos();
			s.Over();
            setClusteringPage(pos);

			splitLeft = true;
			visitedMnumber = null;
			readComplete = writeComlete = false;
		}

        void setClusteringPage(B72 pos)
        {

        }

        public void Save()
        {

        }

        void NewOrderValue(Byte order, T value, Int64 posValue)
		{
			visitedMnumber[B35.From(order)] = OrderState.Load;
            order--;
			mvalues[order] = value;
            valuePoints[order] = posValue;
			append();
		}

		void append()
		{
			writeComlete = true;
		}

        void NewOrderValue(Byte order, Int64 posValue)
        {
            OrderState state;
            if (!visitedMnumber.TryGetValue(B35.From(order), out state))
            {
                state = OrderState.Create(false, false);
            }
            state = OrderState.Create(state.IsNewValue, true);
            visitedMnumber[B35.From(order)] = state;
            order--;
            valuePoints[order] = posValue;
        }

		public bool splitLeft { get; private set; }

		public override I259 SerializeOrder(C263 ic, LanlaNixContext context)
		{
			if (splitLeft)
			{
				return ExceptionServer.Throw<I259>();
			}
			splitLeft = true;
			B179 s = new B179(context);
			if (readComplete)
			{
				s.cache.BeginWrite();
			}
			else
			{
				s.Skip(8);
			}
			if (writeComlete)
			{
				int byteCount = dataArray.Count;
				s.cache.ToBytes(cache, 0, byteCount + 1);
				s.Skip(PageBase.EMap - byteCount);
			}
			else
			{
				s.Skip(cache.Length);
			}

			var colsLen = si.Length();

			if (colsLen < 1)
			{
				ExceptionServer.Throw();
			}

            List<B35> orderList = new List<B35>(visitedMnumber.Keys);
			orderList.Sort();

			Byte startIndex = 0;
			foreach (var order in orderList)
			{
                OrderState orderRow = visitedMnumber[order];
                var delta = order.V - startIndex - 1;
				s.Skip((colsLen + 8) * delta);
				startIndex = order.V;

				if (orderRow.IsNewValue)
				{
                    var writer = new B87.B88(s.cache, colsLen);
					si.SerialBytes_(s.cache, mvalues[order.V - 1]);
					s.Skip(writer.OverCount());
				}
				else
				{
					s.Skip(colsLen);
				}

				if (orderRow.IsNewPos)
				{
                    s.cache.ToBytes(valuePoints[order.V - 1]);
				}
				else
				{
					s.Skip(8);
				}
			}

			var lastStartIndex = PageBase.EMap - startIndex;
			s.Skip((colsLen + 8) * lastStartIndex);

            setClusteringPage(pos);
			if (readComplete)
			{
				s.cache.ToAdbPosBytes(pos);
				s.cache.EndWrite();
			}

            readComplete = writeComlete = false;
            visitedMnumber = null;

			return s.Complete(pos);
		}

		public B72 GetPos()
		{
			return this.pos;
		}

		public Int64 PagePos
		{
			get
			{
				return pos.AppID;
			}
		}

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

        public sealed class Orders
        {
            public const Byte MAX = 240;

            readonly BTreePage<T> mgr;
            public Orders(BTreePage<T> main)
            {
                this.mgr = main;
            }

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
                return Search(item, comparer, index, count, true); 
            }

			[Obsolete("", true)]
            public int _SearchOld(T item, System.Comparison<T> comparer)
            {
                int count = Count;
                const int index = 1;
                return Search(item, comparer, index, count, false);
            }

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

            public bool Insert(int order, T value, Int64 pvalue)
            {
                if (mgr.splitLeft)
                {
                    ExceptionServer.Throw();
                }
                var array = mgr.cache;
                Byte nextIndex = NextIndex;
                array[0]++;
                Buffer.BlockCopy(array, order, array, order + 1, MAX - order);
                array[order] = nextIndex;
                mgr.NewOrderValue(nextIndex, value, pvalue);

                return true;
            }

            public void Value(int order, Int64 pvalue)
            {
                if (mgr.splitLeft)
                {
                    ExceptionServer.Throw();
                }
                Byte index = ToOrder(order);
                mgr.NewOrderValue(index, pvalue);
            }

            public bool Remove(int order)
            {
                if (mgr.splitLeft)
                {
                    ExceptionServer.Throw();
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

            List<B35> VacancyIndexs()
            {
                var emptyOrderIndexList =
                    mgr.mnumbers;
                if (emptyOrderIndexList == null)
                {
                    emptyOrderIndexList = new List<B35>(MAX);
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
                            emptyOrderIndexList.Add(B35.From(i));
                        }
                    }
                }
                return mgr.mnumbers;
            }

            Byte NextIndex
            {
                get
                {
                    if (mgr.splitLeft)
                    {
                        ExceptionServer.Throw();
                    }
                    var tempIndexList = VacancyIndexs();
                    var count = tempIndexList.Count;
                    B35 vacancy = tempIndexList[count - 1];
                    tempIndexList.RemoveAt(count - 1);
                    return vacancy.V;
                }
            }
            void RecycleIndex(Byte index)
            {
                if (mgr.splitLeft)
                {
                    ExceptionServer.Throw();
                }
                VacancyIndexs().Add(B35.From(index));
            }

            public Byte ToOrder(int index)
            {
                return mgr.cache[index];
            }
        } 
    }
}
