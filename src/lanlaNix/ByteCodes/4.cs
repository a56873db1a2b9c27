using System;
using System.Collections.Generic;
using System.IO;

namespace lanlaNix.ByteCodes
{
	sealed class MemoryStreamSerializer : C93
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

		public override void m161(C173 s, object o)
		{
			MemoryStream v = (MemoryStream)o;
			if (v == null)
			{
				s.m80(-1);
				return;
			}
			byte[] bs = v.ToArray();
			var length = bs.Length;
			s.m80(length);
			s.m80(bs);
		}

		public override object m162(C172 s)
		{
			var length = s.m317();
			object result;
			if (length >= 0)
			{
				try
				{
					result = new MemoryStream(s.GetBuffer(), s.Position, length, false); 
				}
				finally
				{
					s.Position += length;
				}
				return result; 
			}
			return null;
		}
	}

	sealed class Int16Serializer : C93
	{
		public override void m161(C173 s, object o)
		{
			s.m80((Int16)o);
		}

		public override object m162(C172 s)
		{
			return s.ReadInt16();
		}
	}

	sealed class UInt32Serializer : C93
	{
		public override void m161(C173 s, object o)
		{
			s.m80((UInt32)o);
		}

		public override object m162(C172 s)
		{
			return s.ReadUInt32();
		}
	}

	sealed class UInt16Serializer : C93
	{
		public override void m161(C173 s, object o)
		{
			s.m80((UInt16)o);
		}

		public override object m162(C172 s)
		{
			return s.ReadUInt16();
		}
	}

	class SingleSerializer : C93
	{
		public override void m161(C173 s, object o)
		{
			s.m80((Single)o);
		}

		public override object m162(C172 s)
		{
			return s.ReadSingle();
		}
	}

	sealed class DoubleSerializer : C93
	{
		public override void m161(C173 s, object o)
		{
			s.m80((Double)o);
		}

		public override object m162(C172 s)
		{
			return s.ReadDouble();
		}
	}

	sealed class BooleanSerializer : C93
	{
		public override void m161(C173 s, object o)
		{
			s.m80((Boolean)o);
		}

		public override object m162(C172 s)
		{
			return s.m307();
		}
	}

	sealed class DecimalSerializer : C93
	{
		public override void m161(C173 s, object o)
		{
			s.WriteDecimal((Decimal)o);
		}

		public override object m162(C172 s)
		{
			return s.ReadDecimal();
		}
	}

	sealed class CharSerializer : C93
	{
		public override void m161(C173 s, object o)
		{
			s.m80((Char)o);
		}

		public override object m162(C172 s)
		{
			return s.ReadChar();
		}

		public Int32 SerialBytesCount()
		{
			return sizeof(Char);
		}
	}

	sealed class ByteSerializer : C93
	{
		public override void m161(C173 s, object o)
		{
			s.m80((Byte)o);
		}

		public override object m162(C172 s)
		{
			return s.ReadByte();
		}
	}

	sealed class SByteSerializer : C93
	{
		public override void m161(C173 s, object o)
		{
			s.m80((SByte)o);
		}

		public override object m162(C172 s)
		{
			return s.ReadSByte();
		}
	}

	sealed class DateTimeSerializer : C93
	{
		public const int TotalBytes = sizeof(Int64) + sizeof(int);
		public override void m161(C173 s, object o)
		{
			DateTime dt = (DateTime)o;
			s.WriteDateTime(dt);
		}

		public override object m162(C172 s)
		{
			return s.ReadDateTime();
		}
	}

	sealed class NoneSerializer : C93 
	{
		public override void m161(C173 s, object o)
		{
			s.m80(0);
		}

		public override object m162(C172 s)
		{
			s.m317();
			return LocalServer.FNone.Value;
		}
	}

	sealed class NullFlagSerializer : C93 
	{
		public const int TotalBytes = 2;
		public override void m161(C173 s, object o)
		{
			s.WriteBit(o == null); 
		}

		public override object m162(C172 s)
		{
			return s.ReadBit() ? (object)null : C6.f3;
		}
	}

	abstract class PageBase : I258
	{
		public const byte EMap = 240;

		public abstract I259 m174(C263 ic, C174 context);

		public static Int32 Length(FixedSizeSerializer si)
		{
			int colsLen = si.m175();
			if (colsLen <= 0)
			{
				C281.m514();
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
				return E131.f329;
			}
			return E131.f328;
		}
	}

	abstract class C133 
	{
		public static C134<C138> m219(KeySerializerBase si, C270.C272 dbIdx, string tableName)
		{
			return new C134<C138>(si, dbIdx, tableName);
		}

		public static C134<C72> m220(C270.C272 dbIdx)
		{
			string tableName = null;
			return new C134<C72>(C107.f320, dbIdx, tableName);
		}

		public static C134<C67> m221(C270.C272 dbIdx)
		{
			string tableName = null;
			return new C134<C67>(C107.f319, dbIdx, tableName);
		}

		public static C143<T> m222<T>(C136<T> page, C72 dbIndex, System.Comparison<T> comparer) where T : class
		{
			return PTreeFactory<T>.Create(page, dbIndex, comparer);
		}
		
	}

	sealed class C134<T>
		where T : class
	{
		PTreeFactory<T> mgr;
		public C134(FixedSizeSerializer si, C270.C272 dbIdx, string tableName)
		{
			mgr = new PTreeFactory<T>(si, dbIdx, tableName);
		}

		public PTreeCache<T> m223()
		{
			return mgr.GetEnumerator(false);
		}

		public PTreeCache<T> m224()
		{
            return mgr.GetEnumerator(true);
		}

		public C150<T> m225()
		{
			return mgr.GetMovePageRun();
		}
	}

	abstract class PageManagerBase { }

	abstract class C136<T> : PageManagerBase
		where T : class
	{ }

	abstract class PageStore<BT, T> : C136<T>
		where BT : Page<T>
		where T : class
	{
		public abstract void SetCacheWillUpdate(Int64 pos); 

		public abstract BT MoveFrom(Int64 pos);

		public abstract BT m169();

        public abstract BT DuplicatePage(Int64 pos);
	}

	sealed class C138
	{
		readonly C72 pos;
		readonly object key;
        public static C138 m55(C72 pos, object key)
		{
			return new C138(pos, key);
		}

		public C138()
		{
			C281.m514();
		}

		public C138(C72 pos, object key)
		{
			this.pos = pos;
			this.key = key;
			this.isObjs = key as object[];
		}

		readonly object[] isObjs;

		public object[] m227()
		{
			return isObjs;
		}

		public C72 m81()
		{
			return pos;
		}

		public Int64 m228()
		{
			return pos.f209;
		}

		public object m229()
		{
			return key;
		}

		internal LocalServer.Local m230(C198 c)
		{
			LocalServer.Local table;
			if (c.f499)
			{
                return c.f498.m147<LocalServer.Local>(this.key);
			}
			else
			{
				C276.C277 cache = c.f506.f682.m503(pos);
				cache.f699 = true;
				table = cache.f700;
				if (table == null)
				{
                    table = LocalServer.Helper.ByteTool.Convert<LocalServer.Local>(cache.m28(), 0);
					table.Entity = GetADBEntity(c);
					table.Entity.Key = LocalServer.FNone.Value;
					table.SetReadOnly();
					cache.f700 = table;
				}
				else
				{
					return table;
				}
			}
			return table;
		}

		LocalServer.BEntity GetADBEntity(C198 c)
		{
			LocalServer.BEntity BEntity = new LocalServer.BEntity();
			BEntity.AppID = pos.f209;
			BEntity.Length = pos.f210;
			BEntity.ActionType = LocalServer.ActionType.SelectByKey;
			BEntity.Key = key;
			if (c.f499)
			{
				BEntity.Value = null;
				BEntity.Selector = c.f498;
			}
			else
			{
				BEntity.Value = m28(c);
			}
			return BEntity;
		}

		T ToM<T>(C198 c)
			where T : class, new()
		{
			if (c.f499)
			{
				return c.f498.m147<T>(this.key);
			}
			else
			{
				var cache = c.f506.f682.m503(pos);
				cache.f699 = true;
				C183 s = C185<T>.f438;
				if (s.IsSimple())
				{
					object[] fields = cache.f701;
					if (fields == null)
					{
						cache.f701 = FIELDS_TABLE_NULL_KEY;
                        return LocalServer.Helper.ByteTool.Convert<T>(cache.m28(), 0);
					}

					string[] names = (String[])s.GetNames(null);
					if (fields == FIELDS_TABLE_NULL_KEY)
					{
						fields = new object[names.Length + 1];
						fields[fields.Length - 1] = typeof(T);
						var value = LocalServer.Helper.ByteTool.Convert<T>(cache.m28(), 0);
						for (int i = 0; i < names.Length; i++)
						{
							fields[i] = s.GetValue(value, names[i]);
						}
						cache.f701 = fields;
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
                return LocalServer.Helper.ByteTool.Convert<T>(cache.m28(), 0);
			}
		}

        public Byte[] m28(C198 c)
        {
            return c.f506.f682.m503(pos).m28();
        }

        public bool m232(C198 c)
        {
            return c.f506.f682.m503(pos).f699;
        }
 
		public T m233<T>(C198 c, bool syncPos)
			where T : class, new()
		{
            if (syncPos)
            {
                c.f506.m487(pos);
            }
			Type t = typeof(T);
			if (t == typeof(Object))
			{
				return (T)key;
			}
			if (t == typeof(LocalServer.Local))
			{
				return (T)(Object)m230(c);
			}
			if (t == typeof(LocalServer.BEntity))
			{
				return (T)(Object)GetADBEntity(c);
			}
			return this.ToM<T>(c);
		}

        readonly static object[] FIELDS_TABLE_NULL_KEY = new object[0];

    }

	class C139
	{
		public static C102<T> m202<T>() where T : class
		{
			if (typeof(T) == typeof(byte[]))
			{
				return (C102<T>)(object)GetBinaryStrategy();
			}
			return GetMStrategy<T>();
		}
		private static ReadableRecordSerializer<T> GetMStrategy<T>()
	  		where T : class
		{  
			return Container<T>.mStrategy;
		}

		private static C102<Byte[]> GetBinaryStrategy()
		{
			return BinaryStrategy.BStrategy;
		}

		private sealed class Container<T>
			where T : class
		{
			static ReadableRecordSerializer<T> MGetStrategy()
			{
				return new ReadableRecordSerializer<T>(new MapSerializer<T>());
			}

			public static readonly ReadableRecordSerializer<T> mStrategy = MGetStrategy();
		}

		private sealed class BinaryStrategy : C102<byte[]>
		{
			public override void m161(C173 s, object v, C94 keyInfo)
			{
                s.m80((Byte[])v);
			}

			public override void m161(C173 s, object v)
			{
				m161(s, v, keyInfo: null);
			}

			public override object m162(C172 s)
			{
                return C281.m514<object>();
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
        readonly LazyCache<T> mgr;
        readonly C72 rootbucket;
        readonly Int64 rootpos;
        bool deleteAllNode;

        internal BTree(LazyCache<T> mgr, C72 rootbucket, System.Comparison<T> comparer)
        {
            this.rootbucket = rootbucket;
            this.rootpos = rootbucket.f209;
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
            LinkedList<SV<C144<T>, C36>> stack = LinkedList<SV<C144<T>, C36>>.Create();
            while (true)
            {
                C144<T> node = mgr.MoveFrom(pos);
                if (node.dataArray.Count == 0)
                {
                    C281.m514();
                }
                var check = node.dataArray.Search(key, comparer);
                if (check > 0)
                {
                    splitleft(ref node);
                }
                LLS.Push<C144<T>, C36>(stack, node, C36.m129(check));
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
                    C144<T> bNext = mgr.MoveFrom(p);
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
                C281.m514();
            }

            bool rootpageDeleted = false;
            do
            {
                SV<C144<T>, C36> sv = stack.Pop();
                C144<T> node = sv.sV;
                int check = sv.V.f133;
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

        void balanceKeys(ref C144<T> nodeA, Byte index)
        {
            if (index < nodeA.dataArray.Count)
            {
                Int64 leftPos = nodeA.dataArray.ToSuffixLeft(index);
                Int64 rightPos = nodeA.dataArray.ToSuffixLeft((Byte)(index + 1));
                if (leftPos != 0 && rightPos != 0)
                {
                    C144<T> nodeL = mgr.MoveFrom(leftPos);
                    C144<T> nodeR = mgr.MoveFrom(rightPos);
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
            var stack = LinkedList<SV<C144<T>, C36>>.Create();
            while (true)
            {
                C144<T> node = mgr.MoveFrom(pos);
                Byte count = node.dataArray.Count;
                if (count == 0)
                {
                    return createNewNode(ref node, value, valuepos);
                }
                var check = node.dataArray.Search(value, comparer);
                if (check >= 0)
                {
                    return E131.f330;
                }
                check = ~check;
                LLS.Push<C144<T>, C36>(stack, node, C36.m129(check));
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
                SV<C144<T>, C36> tpl = stack.Pop();
                C144<T> node = tpl.sV;
                int check = tpl.V.f133;
                Byte count = node.dataArray.Count;
                if (count < ORDER_MAX && check <= ORDER_MAX)
                {
                    if (hadSplitleft && check < count)
                    {
                        balanceKeys(ref node, (Byte)check);
                    }
                    splitleft(ref node);
                    node.dataArray.Insert(check, value, valuepos);

                    return E131.f329;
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
            return E131.f329;
        }

        void splitright(ref C144<T> node, T value, Int64 valuepos, out T retValue, out Int64 retValuepos)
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

            C144<T> newnode = mgr.m169();
            rightPos = newnode.PagePos;
            Copy(ref node, 1, (Byte)(middle - 1), ref newnode, 0, true);

            createNewNode(ref node, value, valuepos);

            retValue = exValue;
            retValuepos = rightPos;
        }

        void insertAndBalanceBucket(C144<T> node, T value, Int64 valuepos)
        {
            splitleft(ref node);

            while (true)
            {
                C144<T> valueNode = mgr.MoveFrom(valuepos);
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

                C144<T> next = mgr.MoveFrom(leftPos);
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

        E131 createNewNode(ref C144<T> node, T value, Int64 valuepos)
        {
            splitleft(ref node);
            return ResultConverter.Convert(node.dataArray.Insert(node.dataArray.Count + 1, value, valuepos));
        }

        T removeSubMax(Int64 pos, out bool gotRemoveMax)
        {
            if (pos == 0)
            {
                C281.m514();
            }
            var stack = LinkedList<SV<C144<T>, C35, T, C37>>.Create();
            gotRemoveMax = false;
            T lastValue;
            while (true)
            {
                C144<T> node = mgr.MoveFrom(pos);
                Byte count = node.dataArray.Count;
                lastValue = node.dataArray[count];
                pos = node.dataArray.ToSuffixLeft(count);
                splitleft(ref node);
                node.dataArray.Remove(count);
                LLS.Push<C144<T>, C35, T, C37>(stack, node, C35.m129(count), lastValue, C37.m129(pos));
                if (pos == 0)
                {
                    break;
                }
            }

            lastValue = default(T);
            do
            {
                SV<C144<T>, C35, T, C37> tpl = stack.Pop();
                C144<T> node = tpl.sV;
                Byte order = tpl.V.f133;
                pos = tpl.V1.f133;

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
                C281.m514();
            }
            var stack = LinkedList<SV<C144<T>, C37>>.Create();
            T fValue = default(T);
            removed = false;
            const Byte order = 1;
            do
            {
                C144<T> node = mgr.MoveFrom(pos);
                pos = node.dataArray.ToSuffixLeft(order);
                if (pos == 0)
                {
                    fValue = node.dataArray[order];
                    splitleft(ref node);
                    node.dataArray.Remove(order);
                }
                LLS.Push<C144<T>, C37>(stack, node, C37.m129(pos));
            } while (pos != 0);
            do
            {
                SV<C144<T>, C37> tpl = stack.Pop();
                C144<T> node = tpl.sV;
                pos = tpl.V.f133;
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

        void Copy(ref C144<T> left, Byte lstart, Byte lend, ref C144<T> right, Byte rstart, bool deleteLeftM)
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

        bool splitleft(ref C144<T> node)
        {
            if (node.splitLeft)
            {
                node = mgr.DuplicatePage(node.PagePos);
                return true;
            }
            return false;
        }
    }

    sealed class C143<T> 
        where T : class
    {
        readonly BTree<T> treeMgr;
        readonly C152<T> listPager;

        public C143(C136<T> page, C72 pos, System.Comparison<T> comparer)
        {
            var mgr = (LazyCache<T>)(object)page;
            treeMgr = new BTree<T>(mgr, pos, comparer);
            listPager = new C152<T>(mgr, pos);
        }

        internal E131 m237(T value)
        {
            return treeMgr.Insert(value);
        }

        internal bool m238(T key, out T result)
        {
            return treeMgr.Delete(key, out result);
        }

        public IEnumerable<T> m250(bool reverseEnumerator)
        {
            return listPager.iEnumerator(reverseEnumerator);
        }

        public bool m251(System.Comparison<T> comparer, T srcValue, out T dstValue)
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

        public C152<T> m252()
        {
            return listPager;
        }
    }

	sealed class C144<T> : Page<T>
		where T : class
	{
		FixedSizeSerializer si;

		public C144<T>.Orders dataArray;

		byte[] cache;

		List<C35> mnumbers;

        T[] mvalues;
        Int64[] valuePoints;
        C72 pos;
		bool readComplete, writeComlete;

        Dictionary<C35, C144<T>.OrderState> visitedMnumber;

		public static bool operator ==(C144<T> c, C144<T> c2)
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

		public static bool operator !=(C144<T> c, C144<T> c2)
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
			return C281.m514<bool>();
		}

		public override int GetHashCode()
		{
			return C281.m514<int>();
		}

		C144(C144<T> nm)
		{
            splitLeft = false;
			cache = (Byte[])nm.cache.Clone();
			if (nm.mnumbers != null)
			{
                mnumbers = new List<C35>(nm.mnumbers);
			}
			si = nm.si;
			pos = nm.pos;
			mvalues = (T[])nm.mvalues.Clone();
            valuePoints = (Int64[])nm.valuePoints.Clone();
			dataArray = new Orders(this);
            visitedMnumber = new Dictionary<C35, OrderState>();
		}

		public C144(FixedSizeSerializer si, C72 pos)
		{
            splitLeft = false;
			cache = new byte[1 + PageBase.EMap];
			mnumbers = null;

			this.si = si;
			this.pos = pos;

            mvalues = new T[240];
            valuePoints = new Int64[240];
			dataArray = new Orders(this);
            visitedMnumber = new Dictionary<C35, OrderState>();
			this.readComplete = writeComlete = true;
		}

		public C144<T> CalcCopyOnWrite(bool inplace)
		{
            if (splitLeft)
            {
                if (inplace)
                {
                    splitLeft = false;
                    visitedMnumber = new Dictionary<C35, OrderState>();
                    return this;
                }
                return new C144<T>(this);
            }
			return C281.m514<C144<T>>();
		}

		public void LoadFromBinaryReader(C172 s)
		{
			s.Position = 0;
			s.m342();

			cache = s.ReadBytes(1 + PageBase.EMap);
			var colsLen = si.m175();
			Byte count = dataArray.Count;

			for (int i = 1; i <= count; i++)
			{
                visitedMnumber.Add(C35.m129(cache[i]), OrderState.Load);
			}
			List<C35> orderList = new List<C35>(visitedMnumber.Keys);
			orderList.Sort();

			Byte startIndex = 0;
			foreach (var order in orderList)
			{
				OrderState orderRow = visitedMnumber[order];
				var delta = order.f133 - startIndex - 1;
				s.Position += (colsLen + 8) * delta;

				startIndex = order.f133;

				Regions.FixedRegion reader = new Regions.FixedRegion(s, colsLen);
				if (orderRow.IsNewValue)
				{
					mvalues[order.f133 - 1] = (T)si.m162(s);
				}
				reader.SkipToEnd();

				if (orderRow.IsNewPos)
				{
					valuePoints[order.f133 - 1] = s.m319();
				}
				else
				{
					s.Position += 8;
				}
			}
	 
			s.Position += (colsLen + 8) * (PageBase.EMap - startIndex);

			this.pos = s.m322();
			s.ReadTestV1();
            setClusteringPage(pos);

			splitLeft = true;
			visitedMnumber = null;
			readComplete = writeComlete = false;
		}

        void setClusteringPage(C72 pos)
        {

        }

        public void Save()
        {

        }

        void NewOrderValue(Byte order, T value, Int64 posValue)
		{
			visitedMnumber[C35.m129(order)] = OrderState.Load;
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
            if (!visitedMnumber.TryGetValue(C35.m129(order), out state))
            {
                state = OrderState.Create(false, false);
            }
            state = OrderState.Create(state.IsNewValue, true);
            visitedMnumber[C35.m129(order)] = state;
            order--;
            valuePoints[order] = posValue;
        }

		public bool splitLeft { get; private set; }

		public bool IsPersisted
		{
			get
			{
				return splitLeft;
			}
		}

		public void Init()
		{
			splitLeft = false;
			readComplete = writeComlete = true;
		}

		public override I259 m174(C263 ic, C174 context)
		{
			if (splitLeft)
			{
				return C281.m514<I259>();
			}
			splitLeft = true;
			C179 s = new C179(context);
			if (readComplete)
			{
				s.f424.m340();
			}
			else
			{
				s.m348(8);
			}
			if (writeComlete)
			{
				int byteCount = dataArray.Count;
				s.f424.m80(cache, 0, byteCount + 1);
				s.m348(PageBase.EMap - byteCount);
			}
			else
			{
				s.m348(cache.Length);
			}

			var colsLen = si.m175();

			if (colsLen < 1)
			{
				C281.m514();
			}

            List<C35> orderList = new List<C35>(visitedMnumber.Keys);
			orderList.Sort();

			Byte startIndex = 0;
			foreach (var order in orderList)
			{
                OrderState orderRow = visitedMnumber[order];
                var delta = order.f133 - startIndex - 1;
				s.m348((colsLen + 8) * delta);
				startIndex = order.f133;

				if (orderRow.IsNewValue)
				{
                    var writer = new Regions.FixedRegion(s.f424, colsLen);
					si.m161(s.f424, mvalues[order.f133 - 1]);
					s.m348(writer.GetRemaining());
				}
				else
				{
					s.m348(colsLen);
				}

				if (orderRow.IsNewPos)
				{
                    s.f424.m80(valuePoints[order.f133 - 1]);
				}
				else
				{
					s.m348(8);
				}
			}

			var lastStartIndex = PageBase.EMap - startIndex;
			s.m348((colsLen + 8) * lastStartIndex);

            setClusteringPage(pos);
			if (readComplete)
			{
				s.f424.m321(pos);
				s.f424.m341();
			}

            readComplete = writeComlete = false;
            visitedMnumber = null;

			return s.m349(pos);
		}

		public C72 m81()
		{
			return this.pos;
		}

		public Int64 PagePos
		{
			get
			{
				return pos.f209;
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

            readonly C144<T> mgr;
            public Orders(C144<T> main)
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
                    C281.m514();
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
                    C281.m514();
                }
                Byte index = ToOrder(order);
                mgr.NewOrderValue(index, pvalue);
            }

            public bool Remove(int order)
            {
                if (mgr.splitLeft)
                {
                    C281.m514();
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

            List<C35> VacancyIndexs()
            {
                var emptyOrderIndexList =
                    mgr.mnumbers;
                if (emptyOrderIndexList == null)
                {
                    emptyOrderIndexList = new List<C35>(MAX);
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
                            emptyOrderIndexList.Add(C35.m129(i));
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
                        C281.m514();
                    }
                    var tempIndexList = VacancyIndexs();
                    var count = tempIndexList.Count;
                    C35 vacancy = tempIndexList[count - 1];
                    tempIndexList.RemoveAt(count - 1);
                    return vacancy.f133;
                }
            }
            void RecycleIndex(Byte index)
            {
                if (mgr.splitLeft)
                {
                    C281.m514();
                }
                VacancyIndexs().Add(C35.m129(index));
            }

            public Byte ToOrder(int index)
            {
                return mgr.cache[index];
            }
        } 
    }
}
