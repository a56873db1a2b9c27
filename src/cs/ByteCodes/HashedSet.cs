using System;
using System.Collections.Generic;

namespace lanlaNix.ByteCodes
{
    sealed class C176<T> : IEnumerable<T> where T : class
    { 
        public int p6 { get { return hash.Count; } }

        readonly Dictionary<T, object> hash = new Dictionary<T, object>();
        static readonly object V = new object();
        public IEnumerator<T> GetEnumerator()
        {
            return hash.Keys.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        public void m278()
        {
            hash.Clear();
        }

        public void m71(T value)
        {
            hash[value] = V;
        }
    }

    sealed class C177
    {
        public delegate bool Predicate<T>(T v);

        public static bool IsNotExist<T>(IList<T> list, T value) where T : class
        {
            if (list.Contains(value))
            {
                return false;
            }
            list.Add(value);
            return true;
        }
        public static C203[] m345(C203[] array, C203 value)
        {
            C203[] newvalues = new C203[array.Length + 1];
            newvalues[0] = value;
            Array.Copy(array, 0, newvalues, 1, array.Length);
            return newvalues;

        }
        internal static C203[] Copy(C203[] values, int start)
        {
            C203[] newvalues = new C203[values.Length - start];
            Array.Copy(values, start, newvalues, 0, newvalues.Length);
            return newvalues;

        }

        public static T[] m347<T>(T[] array, params T[] appendarray) where T : class
        {
            if (array == null)
            {
                return appendarray;
            }
            if (appendarray == null)
            {
                return array;
            }
            T[] newvalues = new T[array.Length + appendarray.Length];
            Array.Copy(array, 0, newvalues, 0, array.Length);
            Array.Copy(appendarray, 0, newvalues, array.Length, appendarray.Length);
            return newvalues;
        }
        public static T m153<T>(IEnumerable<T> array, Predicate<T> pre) where T : class
        {
            if (array != null)
            {
                foreach (T v in array)
                {
                    if (pre(v))
                    {
                        return v;
                    }
                }
            }
            return null;
        }

    }

    sealed class C179 {
        public readonly C174 f424;
        private readonly List<C72> _ranges;
        private long _pos;
        private long _len;
        public C179(C174 de)
        {
            f424 = de;
            f424.Position = 0;
            _len = 0;
            _pos = 0;
            _ranges = new List<C72>();
        }
        public void m348(int wp)
        {
            if (wp < 0)
            {
                C281.m514(null, null);
            }
            if (wp == 0)
            {
                return;
            }
            long bp = f424.Position - _len;
            if (bp < 0)
            {
                C281.m514(null, null);
            }
            if (bp > 0)
            {
                _ranges.Add(new C72(_pos, (int)bp));
            }
            _pos = _pos + bp + wp;
            _len = f424.Position;

        }

        internal I259 m349(C72 tag)
        {
            long bp = f424.Position - _len;
            if (bp < 0)
            {
                C281.m514(null, null);
            }
            if (bp > 0)
            {
                _ranges.Add(new C72(_pos, (int)bp));
            }

            byte[] srcArray = new byte[f424.Length];
            System.Buffer.BlockCopy(f424.GetBuffer(), 0, srcArray, 0, srcArray.Length);


            return new IBytesOut(srcArray, _ranges, tag);
        }

        sealed class IBytesOut : I259
        {
            byte[] data;
            List<C72> hBuffer;
            C72 ftag;
            public IBytesOut(byte[] data, List<C72> buffer, C72 ftag)
            {
                this.data = data;
                this.hBuffer = buffer;
                this.ftag = ftag;
            }
            public void m72(I253 writer)
            {
                int lsz = 0;
                foreach (var v in hBuffer)
                {
                    writer.m80(v.f209 + ftag.f209, data, lsz, v.f210);
                    lsz += v.f210;
                }
            }
        }



    }
}
