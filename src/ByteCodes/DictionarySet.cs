/*
 * Small collection helpers for the byte-code layer: a hash-based set of references, list and array
 * utilities, and SparseWriter. SparseWriter takes bytes written contiguously into a
 * ByteArrayBuffer while Skip leaves gaps in their target offsets. Finish snapshots the buffer and
 * the recorded ranges into a page content whose WriteInto scatters each run to its own offset.
 */
using System;
using System.Collections.Generic;

namespace lanlaNix.ByteCodes
{
    sealed class DictionarySet<T> : IEnumerable<T> where T : class
    { 
        public int Count { get { return hash.Count; } }

        readonly Dictionary<T, object> hash = new Dictionary<T, object>();
        /// <summary>
        /// Every key maps to this one shared object, so only the keys matter; adding an existing
        /// value just overwrites the same entry.
        /// </summary>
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

    sealed class ArrayHelper
    {
        public delegate bool Predicate<T>(T v);

        /// <summary>
        /// Adds value when the list does not already contain it (by Equals) and returns true;
        /// otherwise returns false and leaves the list unchanged.
        /// </summary>
        public static bool IsNotExist<T>(IList<T> list, T value) where T : class
        {
            if (list.Contains(value))
            {
                return false;
            }
            list.Add(value);
            return true;
        }
        public static ExpressionNode[] InsertFirst(ExpressionNode[] array, ExpressionNode value)
        {
            ExpressionNode[] newvalues = new ExpressionNode[array.Length + 1];
            newvalues[0] = value;
            Array.Copy(array, 0, newvalues, 1, array.Length);
            return newvalues;

        }
        /// <summary>
        /// Returns the tail starting at start; a start equal to the length yields an empty array.
        /// </summary>
        internal static ExpressionNode[] Copy(ExpressionNode[] values, int start)
        {
            ExpressionNode[] newvalues = new ExpressionNode[values.Length - start];
            Array.Copy(values, start, newvalues, 0, newvalues.Length);
            return newvalues;

        }

        public static T[] ConcatArrays<T>(T[] array, params T[] appendarray) where T : class
        {
            // When either side is null, the other array itself is returned rather than a copy;
            // when both are null, the result is null.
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
        public static T FirstMatch<T>(IEnumerable<T> array, Predicate<T> pre) where T : class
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

    sealed class SparseWriter {
        public readonly ByteArrayBuffer Output;
        /// <summary>
        /// Each range pairs a target offset, relative to the tag passed to Finish, with the byte
        /// count of one contiguous run in Output.
        /// </summary>
        private readonly List<FileAddress> _ranges;
        /// <summary>
        /// _pos is the target offset where the current run begins, and _len is the Output position
        /// where that run began.
        /// </summary>
        private long _pos;
        private long _len;
        public SparseWriter(ByteArrayBuffer de)
        {
            Output = de;
            // Output is rewritten from its start.
            Output.Position = 0;
            _len = 0;
            _pos = 0;
            _ranges = new List<FileAddress>();
        }
        public void Skip(int wp)
        {
            if (wp < 0)
            {
                ExceptionHelper.Throw(null, null);
            }
            // A zero skip leaves the current run open, so adjacent writes stay in one range.
            if (wp == 0)
            {
                return;
            }
            // bp counts the bytes written since the current run began. After 10 bytes, Skip(5)
            // records (0, 10), moves _pos to 15 and starts a new run at Output position 10.
            long bp = Output.Position - _len;
            if (bp < 0)
            {
                ExceptionHelper.Throw(null, null);
            }
            if (bp > 0)
            {
                _ranges.Add(new FileAddress(_pos, (int)bp));
            }
            _pos = _pos + bp + wp;
            _len = Output.Position;

        }

        internal IPageContent Finish(FileAddress tag)
        {
            long bp = Output.Position - _len;
            if (bp < 0)
            {
                ExceptionHelper.Throw(null, null);
            }
            if (bp > 0)
            {
                _ranges.Add(new FileAddress(_pos, (int)bp));
            }

            // Snapshots the buffer so later writes to Output do not change the result; the range
            // list is handed over without copying.
            byte[] srcArray = new byte[Output.Length];
            System.Buffer.BlockCopy(Output.GetBuffer(), 0, srcArray, 0, srcArray.Length);


            return new RangesContent(srcArray, _ranges, tag);
        }

        sealed class RangesContent : IPageContent
        {
            byte[] data;
            List<FileAddress> hBuffer;
            FileAddress ftag;
            public RangesContent(byte[] data, List<FileAddress> buffer, FileAddress ftag)
            {
                this.data = data;
                this.hBuffer = buffer;
                this.ftag = ftag;
            }
            public void WriteInto(IRandomAccessWriter writer)
            {
                // lsz walks the packed data while each range's offset, shifted by the tag start,
                // places its run. With ranges (0,10) and (15,3), the 13 bytes go to tag+0..9 and
                // tag+15..17.
                int lsz = 0;
                foreach (var v in hBuffer)
                {
                    writer.Write(v.Start + ftag.Start, data, lsz, v.Length);
                    lsz += v.Length;
                }
            }
        }



    }
}
