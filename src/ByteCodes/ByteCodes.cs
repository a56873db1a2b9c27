/*
 * Holds small helpers for the byte-code layer. RootData collects bytes written back to back into
 * BRef, together with gap markers. Its Create method freezes those bytes into a writer that
 * replays each run at its own offset in a target stream. CacheRoot<T> picks one cache handler per
 * T when the type is first used. CacheRootX<T> is the handler that reads and writes object members
 * as entries of a string-keyed dictionary.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Collections;
using System.Threading;
using lanlaNix.LocalServer;
using lanlaNix.LocalServer.IO;

namespace lanlaNix.ByteCodes
{
    internal sealed class SyncHelper
    {
        static readonly object AddLock = new object();
        public static D1 Sleep = () => { BoxSystem.Platform.ThreadSleep.Invoke(null); };

        static long LockedAdd(ref long location, long value)
        {
            lock (AddLock)
            {
                location = location + value;
                return location;
            }
        }

        /// <summary>
        /// Returns the new total. If Interlocked.Add throws, the same addition is done by LockedAdd
        /// under AddLock instead.
        /// </summary>
        public static long Add(ref long location, long value)
        {
            try
            {
                return Interlocked.Add(ref location, value);
            }
            catch
            {
                return LockedAdd(ref location, value);
            }
        }

        public static int Add(ref int location, int value)
        {
            return Interlocked.Add(ref location, value);
        }

        public static string Intern(string str)
        {
            return (string)BoxSystem.Platform.Intern.Invoke(str);
        }
    }

    /// <summary>
    /// Adds no behaviour of its own; both constructors pass straight to the base class.
    /// </summary>
    internal class BufferStream : C174
    {
        public BufferStream(byte[] buffer)
            : base(buffer)
        {
        }
        public BufferStream(int capacity)
            : base(capacity)
        {
        }
    }

    /// <summary>
    /// Records where runs of BRef's bytes belong in a target layout. Bytes are written to BRef with
    /// no gaps; each AddW call marks a gap in the target, so every run written between marks
    /// becomes one entry holding a target position and a length.
    /// </summary>
    internal sealed class RootData
    {

        public readonly C172 BRef;
        List<C70> w_info;
        /// <summary>
        /// w_StartInfoPos is the BRef position where the current run began, and wPos is the target
        /// offset where that run will land.
        /// </summary>
        long w_StartInfoPos;
        long wPos;
        public RootData(C172 br)
        {
            BRef = br;

            BRef.Position = 0;
            w_StartInfoPos = 0;

            wPos = 0;
            w_info = new List<C70>();

        }
        /// <summary>
        /// A negative gap throws and a zero gap does nothing. Example: after 10 bytes are written,
        /// AddW(5) stores an entry at 0 with length 10 and moves wPos to 15, so the next run lands
        /// after a 5-byte gap.
        /// </summary>
        public void AddW(int wroot)
        {
            if (wroot < 0)
            {
                ThrowHelper.RThrow();
            }
            if (wroot == 0)
            {
                return;
            }
            long info_len = BRef.Position - w_StartInfoPos;
            // A negative length means BRef was moved back before the start of the current run.
            if (info_len < 0)
            {
                ThrowHelper.RThrow();
            }
            if (info_len > 0)
            {
                w_info.Add(new C70(wPos, (int)info_len));
            }
            wPos += info_len + wroot;
            w_StartInfoPos = BRef.Position;
        }

        /// <summary>
        /// Closes the last run the same way AddW does, then copies BRef's bytes up to Length into a
        /// new array. The entry list is handed on without a copy, so any later AddW on this
        /// RootData would also change what the returned writer emits.
        /// </summary>
        internal I256 Create(C70 TreeRootID)
        {
            long info_len = BRef.Position - w_StartInfoPos;
            if (info_len < 0)
            {
                ThrowHelper.RThrow();
            }
            if (info_len > 0)
            {
                w_info.Add(new C70(wPos, (int)info_len));
            }
           
            byte[] root_buffer = new byte[BRef.Length];
            Buffer.BlockCopy(BRef.GetBuffer(), 0, root_buffer, 0, root_buffer.Length);
            return new RootData4W(root_buffer, w_info, TreeRootID);
        }
        sealed class RootData4W : I256
        {
            byte[] root_buffer;
            List<C70> w_info;
            C70 TreeRootID;
            public RootData4W(byte[] root_buffer
                , List<C70> w_info
                , C70 TreeRootID
               )
            {
                this.root_buffer = root_buffer;
                this.w_info = w_info;
                this.TreeRootID = TreeRootID;


            }
            /// <summary>
            /// The runs sit one after another in root_buffer, so p walks through them in entry
            /// order while each run lands at TreeRootID.Pos plus its recorded position. With
            /// entries (0,10) and (15,4) and TreeRootID.Pos 100, bytes 0–9 go to 100 and bytes
            /// 10–13 go to 115.
            /// </summary>
            public void Write(I250 mainstream)
            {

                int iLen = w_info.Count;
                int p = 0;
                for (int i = 0; i < iLen; i++)
                {
                    C70 dd = w_info[i];
                    mainstream.Write(TreeRootID.Pos + dd.Pos, root_buffer, p, dd.Len);
                    p += dd.Len;
                }
            }
        };
    }
    internal abstract class CacheRoot<T> : CacheRootBase where T : class
    {
        protected CacheRoot()
        {
        }
        /// <summary>
        /// IsUserObject is declared before Instance, so static initialization computes it before
        /// New reads it.
        /// </summary>
        public static readonly bool IsUserObject = CacheRootBase.TypeCheck.IsUserObject(typeof(T));
        public static readonly CacheRoot<T> Instance = New();
        static CacheRoot<T> New()
        {
            if (IsUserObject)
            {
                return new CacheRootX<T>();
            }
            return new ObjectCacheRoot<T>();
        }
    }

    internal sealed class CacheRootX<T> : ObjectCacheRoot<T> where T : class
    {
        /// <summary>
        /// Static per closed type, so each T has its own map; it is read only by GetObjValueType
        /// when no object is given.
        /// </summary>
        public static IDictionary<string, object> GetObjValues;
        public CacheRootX() { }


        public override bool IsDBObject()
        {
            return false;
        }

        public override ICollection<string> GetDbColumns(object obj)
        {
            return ((IDictionary<string, object>)obj).Keys;
        }

        /// <summary>
        /// A missing key returns FNone.Value rather than null, so a stored null stays distinct from
        /// an absent key.
        /// </summary>
        public override object GetObjValue(object t, string name)
        {
            object o;
            if (((IDictionary<string, object>)t).TryGetValue(name, out o))
            {
                return o;
            }
            return FNone.Value;
        }

        public override IConverter GetObjValueConverter(Object obj, string name)
        {
            return ThrowHelper.RThrow<IConverter>();
        }
        /// <summary>
        /// Assigning through the indexer adds a missing key or overwrites an existing one.
        /// </summary>
        public override void SetObjValue(object t, string name, object vv)
        {
            ((IDictionary<string, object>)t)[name] = vv;
        }
        /// <summary>
        /// With a null object, the base class is asked first, then GetObjValues. A Type entry in
        /// that map is returned as it is, and any other value yields its runtime type. With an
        /// object, a missing key gives null and a stored null gives typeof(C6).
        /// </summary>
        public override Type GetObjValueType(object obj, string name)
        {
            if (obj == null)
            {
                Type tp = base.GetObjValueType(obj, name);
                if (tp != null)
                {
                    return tp;
                }
                object t;
                if (GetObjValues != null && (GetObjValues.TryGetValue(name, out t)) && t != null)
                {
                    if (t is Type)
                    {
                        return (Type)t;
                    }
                    return t.GetType();
                }
                return null;
            }
            object v;
            if (!((IDictionary<string, object>)obj).TryGetValue(name, out v))
            {
                return null;
            }
            if (v == null)
            {
                return typeof(C6);
            }
            return v.GetType();
        }
    }
}
