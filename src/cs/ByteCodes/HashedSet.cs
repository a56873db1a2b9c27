using System;
using System.Collections.Generic;

namespace lanlaNix.ByteCodes
{
    sealed class HashedSet<T> : IEnumerable<T> where T : class
    { 
        public int Count { get { return hash.Count; } }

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

        public void Clear()
        {
            hash.Clear();
        }

        public void Add(T value)
        {
            hash[value] = V;
        }
    }

    sealed class JSON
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
        public static AndValue[] InsertFirst(AndValue[] array, AndValue value)
        {
            AndValue[] newvalues = new AndValue[array.Length + 1];
            newvalues[0] = value;
            Array.Copy(array, 0, newvalues, 1, array.Length);
            return newvalues;

        }
        internal static ConditionValue[] Copy(ConditionValue[] values, int start)
        {
            ConditionValue[] newvalues = new ConditionValue[values.Length - start];
            Array.Copy(values, start, newvalues, 0, newvalues.Length);
            return newvalues;

        }

        public static T[] Append<T>(T[] array, params T[] appendarray) where T : class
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
        public static T Find<T>(IEnumerable<T> array, Predicate<T> pre) where T : class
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

    sealed class Buffer {
        public readonly BufferWriter _de;
        private readonly List<FileRange> _ranges;
        private long _pos;
        private long _len;
        public Buffer(BufferWriter de)
        {
            _de = de;
            _de.Position = 0;
            _len = 0;
            _pos = 0;
            _ranges = new List<FileRange>();
        }
        public void Append(int wp)
        {
            if (wp < 0)
            {
                ErrorHelper.AssertError(null, null);
            }
            if (wp == 0)
            {
                return;
            }
            long bp = _de.Position - _len;
            if (bp < 0)
            {
                ErrorHelper.AssertError(null, null);
            }
            if (bp > 0)
            {
                _ranges.Add(new FileRange(_pos, (int)bp));
            }
            _pos = _pos + bp + wp;
            _len = _de.Position;

        }

        internal IBytes GetIBytes(FileRange tag)
        {
            long bp = _de.Position - _len;
            if (bp < 0)
            {
                ErrorHelper.AssertError(null, null);
            }
            if (bp > 0)
            {
                _ranges.Add(new FileRange(_pos, (int)bp));
            }

            byte[] srcArray = new byte[_de.Length];
            System.Buffer.BlockCopy(_de.Array(), 0, srcArray, 0, srcArray.Length);


            return new IBytesOut(srcArray, _ranges, tag);
        }

        sealed class IBytesOut : IBytes
        {
            byte[] data;
            List<FileRange> hBuffer;
            FileRange ftag;
            public IBytesOut(byte[] data, List<FileRange> buffer, FileRange ftag)
            {
                this.data = data;
                this.hBuffer = buffer;
                this.ftag = ftag;
            }
            public void Read(IBWriter writer)
            {
                int lsz = 0;
                foreach (var v in hBuffer)
                {
                    writer.Write(v.FPos + ftag.FPos, data, lsz, v.FSize);
                    lsz += v.FSize;
                }
            }
        }



    }
}
