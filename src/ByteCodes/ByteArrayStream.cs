/*
 * Reads and writes integers as little-endian bytes, plus floats, strings, GUIDs, dates, decimals
 * and section markers, all in one array with a single Position shared by reads and writes. Every
 * write goes through Seek, which grows the array only when resizing is on: built with a size, or
 * InitBuffer set true. Growth doubles the needed end and notifies a registered limit handler once.
 * Decoding methods never call Seek; they index the array at Position and advance it, so values
 * must be read back in the exact order and sizes they were written. Compound values are fixed
 * sequences of these primitive writes and reads.
 */
using System;
using lanlaNix.LocalServer;
using lanlaNix.LocalServer.IO;

namespace lanlaNix.ByteCodes
{
    class ByteArrayStream : IDisposable, ILimitNotifier, IOutputBuffer
    {
        /// <summary>
        /// Next byte to read or write; reads and writes share it, so switching from writing to
        /// reading the same data means setting Position back first.
        /// </summary>
        private int pos;
        /// <summary>
        /// When true, Seek enlarges the array on demand; when false, writes past the array's end
        /// fail on the array index or the block copy.
        /// </summary>
        internal bool resize;
        private byte[] buffer;
        /// <summary>
        /// Limit handler registered through ILimitNotifier; it is invoked on the next growth and
        /// then cleared.
        /// </summary>
        LimitExceededHandler aBox;
        public const int Int16Size = 2;
        public const int Int32Size = 4;
        public const int Int64Size = 8;

        /// <summary>
        /// Wraps the given array without growing it; the array is used directly, so writes land in
        /// the caller's array.
        /// </summary>
        public ByteArrayStream(byte[] ary)
        {
            this.buffer = ary;
            this.resize = false;
        }

        /// <summary>
        /// Starts with a zeroed array of the given size that grows as writes need more room.
        /// </summary>
        public ByteArrayStream(int size) 
        {
            buffer = new byte[size];
            this.resize = true;
        }

        /// <summary>
        /// Drops the array; reads and writes fail afterwards until InitBuffer's setter supplies an
        /// empty one.
        /// </summary>
        public void Dispose()
        {
            buffer = null;
        }

        /// <summary>
        /// Fetches four bytes at file offset pos from the stream into this array at the current
        /// Position, then decodes them as an Int32 and advances Position by 4. The parameter pos
        /// shadows the field and is a file offset, not a buffer index. On a short read Position is
        /// unchanged and result is 0.
        /// </summary>
        public bool Read(IBStream stream, long pos, out int result)
        {
            Seek(Int32Size);
            if (stream.Read(pos, buffer, Position, Int32Size) == Int32Size)
            {
                result = ReadInt32();
                return true;
            }
            result = 0;
            return false;
        }

        /// <summary>
        /// Only makes room; it never moves Position. Growth triggers when Position + sict reaches
        /// or passes the array length, and the new length is twice that end. At Position 10 with
        /// sict 4 and a 12-byte array, want is 14, so the array becomes 28 bytes. An exact fit,
        /// where want equals the length, also grows.
        /// </summary>
        public void Seek(int sict)
        {
            if (resize)
            {
                int want = Position + sict;
                if (want >= buffer.Length)
                {

                    // The handler sees the old and new lengths before the resize and is then
                    // cleared, so it fires at most once per registration.
                    if (aBox != null)
                    {
                        aBox(this, new ResizeArgs() { NewLength = want * 2, OldLength = buffer.Length }, "");
                        aBox = null;
                    }
                    System.Array.Resize<byte>(ref buffer, want * 2);

                }
            }
        }

        public int Position
        {
            get
            {
                return pos;
            }
            set
            {
                pos = value;
            }
        }

        public byte[] GetBuffer()
        {
            return buffer;
        }

        /// <summary>
        /// Reports Position, not the array size, so it equals the count of written bytes only while
        /// Position sits at the end of the written data.
        /// </summary>
        public int Length
        {
            get { return this.Position; }
        }
        /// <summary>
        /// Setting true makes writes grow the array. A disposed (null) array is replaced with an
        /// empty one, which the first write then grows to twice its needed end.
        /// </summary>
        public bool InitBuffer { get { return resize; } set { resize = value; if (buffer == null) { buffer = new byte[0]; } } }

        void ILimitNotifier.RegisterLimitHandler(LimitExceededHandler action)
        {
            aBox = action;
        }

        public void Write(double value)
        {
            // Stored as the IEEE bit pattern in eight little-endian bytes; ReadDouble reverses
            // this through ReadInt64.
            long v = BitConverter.DoubleToInt64Bits(value);
            this.Write(v);
        }
        public void Write(float value)
        {
            // BitConverter yields the bytes in the machine's byte order, and ReadSingle reads them
            // back with BitConverter.ToSingle, so both sides rely on the same endianness.
            byte[] v = BitConverter.GetBytes(value);
            this.Write(v);
        }
        public void Write(bool value)
        {
            int size = 1;
            // Each fixed-size write captures its start offset, calls Seek for capacity, stores the
            // bytes, then sets Position past them. Seek may replace the array, which is why
            // GetBuffer is called only after it.
            int wpos = Position;
            Seek(size);

            GetBuffer()[wpos] = value ? (byte)1 : (byte)0;
            Position = wpos + size;
        }
        [CLSCompliant(false)]
        public void Write(sbyte value)
        {
            Write((byte)value);
        }
        public void Write(byte[] buffer) { Write(buffer, 0, buffer.Length); }
        public void Write(char[] buffer) { Write(buffer, 0, buffer.Length); }
        public void Write(char[] values, int index, int count)
        {
            // count arrives in chars, but BlockCopy works in bytes, so both count and index are
            // doubled. Chars are stored as two-byte UTF-16 code units in machine order.
            count *= 2;
            int wpos = Position;
            Seek(count);
            byte[] array = this.GetBuffer();
            System.Buffer.BlockCopy(values, index * 2, array, wpos, count);
            this.Position = wpos + count;
        }

        public void Write(byte value)
        {
            int size = 1;
            int wpos = Position;
            Seek(size);

            GetBuffer()[wpos] = value;
            Position = wpos + size;
        }

        public void Write(char value)
        {
            Write((ushort)value);
        }
        [CLSCompliant(false)]
        public void Write(ushort value)
        {
            int size = Int16Size;
            int wpos = Position;
            Seek(size);
            var dbytes = GetBuffer();
            // Low byte first, so 0x1234 is stored as 0x34 then 0x12.
            dbytes[wpos] = (byte)value;
            dbytes[wpos + 1] = (byte)(value >> 8);
            Position = wpos + size;
        }

        public void Write(short value)
        {
            int size = Int16Size;
            int wpos = this.Position;
            Seek(size);
            var dbytes = GetBuffer();
            dbytes[wpos] = (byte)value;
            dbytes[wpos + 1] = (byte)(value >> 8);
            this.Position = wpos + size;
        }

        public void Write(int value)
        {
            int size = Int32Size;
            int wpos = this.Position;
            Seek(size);
            var dbytes = GetBuffer();
            // Same little-endian layout, so 1 is stored as 01 00 00 00.
            dbytes[wpos] = (byte)value;
            dbytes[wpos + 1] = (byte)(value >> 8);
            dbytes[wpos + 2] = (byte)(value >> 16);
            dbytes[wpos + 3] = (byte)(value >> 24);
            this.Position = wpos + size;
        }
        [CLSCompliant(false)]
        public void Write(uint value)
        {
            int size = Int32Size;
            int wpos = this.Position;
            Seek(size);
            var dbytes = GetBuffer();
            dbytes[wpos] = (byte)value;
            dbytes[wpos + 1] = (byte)(value >> 8);
            dbytes[wpos + 2] = (byte)(value >> 16);
            dbytes[wpos + 3] = (byte)(value >> 24);
            this.Position = wpos + size;
        }

        public void Write(long value)
        {
            int size = Int64Size;
            int wpos = this.Position;
            Seek(size);
            var array = GetBuffer();
            // The static overload does the byte stores so a long can be patched into any array at
            // any offset without moving Position; it performs no growth itself.
            Write(value, array, wpos);
            Position = wpos + size;
        }
         
        public static void Write(long value, byte[] array, int wpos)
        {
            array[wpos] = (byte)value;
            array[wpos + 1] = (byte)(value >> 8);
            array[wpos + 2] = (byte)(value >> 16);
            array[wpos + 3] = (byte)(value >> 24);
            array[wpos + 4] = (byte)(value >> 32);
            array[wpos + 5] = (byte)(value >> 40);
            array[wpos + 6] = (byte)(value >> 48);
            array[wpos + 7] = (byte)(value >> 56);
        }

        [CLSCompliant(false)]
        public void Write(ulong value)
        {
            int size = Int64Size;
            int wpos = this.Position;
            Seek(size);
            var dbytes = GetBuffer();
            dbytes[wpos] = (byte)value;
            dbytes[wpos + 1] = (byte)(value >> 8);
            dbytes[wpos + 2] = (byte)(value >> 16);
            dbytes[wpos + 3] = (byte)(value >> 24);
            dbytes[wpos + 4] = (byte)(value >> 32);
            dbytes[wpos + 5] = (byte)(value >> 40);
            dbytes[wpos + 6] = (byte)(value >> 48);
            dbytes[wpos + 7] = (byte)(value >> 56);
            this.Position = wpos + size;
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            int wpos = this.Position;
            Seek(count);
            byte[] array = this.GetBuffer();
            System.Buffer.BlockCopy(buffer, offset, array, wpos, count);
            this.Position = wpos + count;
        }

        public void ReadBytes(byte[] buffer, int offset, int count)
        {

            int rpos = Position;
            // No Seek on reads: copying past the array end fails in BlockCopy rather than growing
            // the array.
            System.Buffer.BlockCopy(this.GetBuffer(), rpos, buffer, offset, count);
            Position = rpos + count;
        }
        public void ReadBytes(char[] buffer, int offset, int count)
        {
            // count is in chars and becomes a byte count, but offset is used unchanged as a byte
            // offset into the target array; ReadChars and ReadString both pass 0.
            count *= 2;
            int rpos = Position;
            System.Buffer.BlockCopy(this.GetBuffer(), rpos, buffer, offset, count);
            Position = rpos + count;
        }
        public bool ReadBoolean()
        {
            int size = 1;
            int rpos = this.Position;
            var buf = GetBuffer();
            Position = rpos + size;
            return buf[rpos] != 0;
        }
        public byte ReadByte()
        {
            int size = 1;
            int rpos = Position;
            var buf = GetBuffer();
            Position = rpos + size;
            return buf[rpos];
        }
        [CLSCompliant(false)]
        public sbyte ReadSByte()
        {
            int size = 1;
            int rpos = Position;
            var buf = GetBuffer();
            Position = rpos + size;
            return (sbyte)buf[rpos];
        }

        public byte[] ReadBytes(int count)
        {
            byte[] tmp = new byte[count];

            ReadBytes(tmp, 0, count);
            return tmp;
        }
        public char ReadChar() { return (char)(ReadUInt16()); }
        public char[] ReadChars(int count)
        {
            char[] tmp = new char[count];
            ReadBytes(tmp, 0, count);
            return tmp;
        }

        public double ReadDouble()
        {
            return BitConverter.Int64BitsToDouble(ReadInt64());
        }
        public float ReadSingle()
        {
            var buf = GetBuffer();
            // Decodes four bytes at Position in machine byte order, matching Write(float).
            float v = BitConverter.ToSingle(buf, Position);
            Position += 4;
            return v;
        }
        public short ReadInt16()
        {
            int size = Int16Size;
            int rpos = this.Position;
            var buf = this.GetBuffer();
            Position = rpos + size;
            // The OR builds an int, and the cast to short keeps its low 16 bits, so bytes FF FF
            // read as -1.
            return (short)(buf[rpos]
                | buf[rpos + 1] << 8);
        }

        public ushort ReadUInt16()
        {
            int size = Int16Size;
            int rpos = this.Position;
            var buf = GetBuffer();
            Position = rpos + size;
            return (ushort)(buf[rpos]
                | buf[rpos + 1] << 8);
        }

        public int ReadInt32()
        {
            int size = Int32Size;
            int rpos = this.Position;
            var buf = GetBuffer();
            Position = rpos + size;
            return buf[rpos]
                | buf[rpos + 1] << 8
                | buf[rpos + 2] << 16
                | buf[rpos + 3] << 24;
        }
        [CLSCompliant(false)]
        public uint ReadUInt32()
        {
            int size = Int32Size;
            int rpos = this.Position;
            var buf = GetBuffer();
            Position = rpos + size;
            return (uint)(buf[rpos]
                | buf[rpos + 1] << 8
                | buf[rpos + 2] << 16
                | buf[rpos + 3] << 24);
        }
        public long ReadInt64()
        {
            int size = Int64Size;
            int rpos = this.Position;
            var buf = GetBuffer();
            Position = rpos + size;
            return ReadInt64(buf, rpos);
        }

        public static long ReadInt64(byte[] buf, int rpos)
        {
            // The low half is built as a uint so that a set top bit does not sign-extend into the
            // high 32 bits when combined with the long. For bytes 01 00 00 00 00 00 00 80, a is 1
            // and the high int is 0x80000000, which shifts to 0x8000000000000000; OR a gives
            // 0x8000000000000001.
            uint a = (uint)(buf[rpos]
              | buf[rpos + 1] << 8
              | buf[rpos + 2] << 16
              | buf[rpos + 3] << 24);

            return ((long)(buf[rpos + 4]
                | buf[rpos + 5] << 8
                | buf[rpos + 6] << 16
                | buf[rpos + 7] << 24) << 32 | a);
        }
        [CLSCompliant(false)]
        public ulong ReadUInt64()
        {
            int size = Int64Size;
            int rpos = this.Position;
            var buf = GetBuffer();
            Position = rpos + size;
            uint a = (uint)(buf[rpos]
              | buf[rpos + 1] << 8
              | buf[rpos + 2] << 16
              | buf[rpos + 3] << 24);
            return ((ulong)(buf[rpos + 4]
                            | buf[rpos + 5] << 8
                            | buf[rpos + 6] << 16
                            | buf[rpos + 7] << 24) << 32 | a);
        }

        /// <summary>
        /// Writes the start, then the length; ReadFileAddress expects an 8-byte start followed by a
        /// 4-byte length.
        /// </summary>
        public void WriteFileAddress(FileAddress v)
        {
            Write(v.Start);
            Write(v.Length);
        }

        public FileAddress ReadFileAddress()
        {
            // C# evaluates arguments left to right, so the start is read before the length,
            // matching the write order.
            return FileAddress.Create(ReadInt64(), ReadInt32());
        }

        public DateTimeKind ReadKind()
        {
            // Enums are stored as four-byte ints and cast back without any range check.
            return (DateTimeKind)ReadInt32();
        }

        public void WriteKind(DateTimeKind v)
        {
            Write((int)v);
        }

        public ActionType ReadActionType()
        {
            return (ActionType)ReadInt32();
        }

        public void WriteActionType(ActionType v)
        {
            Write((int)v);
        }

        public void WriteFieldType(FieldType v)
        {
            Write((int)v);
        }
        [CLSCompliant(false)]
        public FieldType ReadFieldType()
        {
            return (FieldType)ReadInt32();
        }

        /// <summary>
        /// Layout is an Int32 char count followed by two bytes per char, with null encoded as count
        /// -1. For example, "ab" takes 4 + 4 = 8 bytes.
        /// </summary>
        public void WriteString(string value)
        {
            if (value != null)
            {
                int len = value.Length;
                Write(len);
                Write(value.ToCharArray(), 0, len);

            }
            else
            {
                Write(-1);
            }
        }

        public string ReadString()
        {
            int size = ReadInt32();
            // A negative count restores null; a count of zero yields an empty string.
            if (size >= 0)
            {
                char[] tmp = new char[size];
                ReadBytes(tmp, 0, size);
                return new string(tmp);
            }
            else
            {
                return null;
            }
        }

        public void WriteGuid(Guid g)
        {
            // Sixteen bytes in Guid.ToByteArray order, which ReadGuid passes back to the
            // Guid(byte[]) constructor.
            Write(g.ToByteArray());
        }

        public Guid ReadGuid()
        {
            return new Guid(ReadBytes(16));
        }


        public void WriteDateTime(DateTime d)
        {
            // Twelve bytes: eight for the ticks, then four for the Kind, read back in the same
            // order.
            Write(d.Ticks);
            WriteKind(d.Kind);
        }

        public DateTime ReadDateTime()
        {
            return new DateTime(ReadInt64(), ReadKind());
        }

        public void WriteDecimal(decimal d)
        {
            // GetBits returns four ints: three hold the 96-bit integer and one holds the sign and
            // scale. They are written and read in array order, 16 bytes in all; the array
            // initializer in ReadDecimal evaluates its reads left to right.
            var bits = decimal.GetBits(d);
            Write(bits[0]);
            Write(bits[1]);
            Write(bits[2]);
            Write(bits[3]);
        }

        public decimal ReadDecimal()
        {
            return new decimal(new[] { ReadInt32(), ReadInt32(), ReadInt32(), ReadInt32() });
        }
        /// <summary>
        /// Writes two bytes, 0 when the flag is true and -1 when it is false, and returns the flag
        /// so callers can use it inline. ReadBit maps 0 back to true and any other value to false.
        /// </summary>
        public bool WriteBit(bool default_as_true)
        {
            if (default_as_true)
            {
                Write((short)0);
            }
            else
            {
                Write((short)-1);
            }
            return default_as_true;
        }
        public bool ReadBit()
        {
            return ReadInt16() == 0;
        }

        /// <summary>
        /// The start and end markers are fixed eight-byte values written through Write(ulong).
        /// </summary>
        static readonly ulong StartMarker = Make('<', '!', '-', '-');
        static ulong Make(char a, char b, char c, char d)
        {
            // Packs four UTF-16 chars into 16-bit lanes with the first char lowest. Written
            // little-endian, the resulting bytes are the four chars in UTF-16LE order.
            return (ulong)a
                + (((ulong)(b)) << 16)
                + (((ulong)(c)) << 32)
                + (((ulong)(d)) << 48);
        }
        static readonly ulong EndMarker = Make(' ', '-', '-', '>');
        public void WriteStartMarker()
        {
            Write(StartMarker);
        }
        public void WriteEndMarker()
        {
            // Pads one zero byte when Position is odd, so the end marker always starts on an even
            // offset.
            if (Position % 2 == 1)
            {
                Write((byte)0);
            }
            Write(EndMarker);

        }
        public void SkipStartMarker()
        {
            // Advances past the eight marker bytes without checking their content.
            Position += Int64Size;
        }
        public void SkipEndMarker()
        {
            int size = Int64Size;
            // Mirrors the padding in WriteEndMarker: at an odd Position it skips the pad byte plus
            // the eight marker bytes. This lines up only when the reader's Position has the same
            // parity the writer's had at that point.
            if (Position % 2 == 1)
            {
                size++;
            }
            Position += size;
        }
    }

}
