using System;
using lanlaNix.LocalServer;
using lanlaNix.LocalServer.IO;

namespace lanlaNix.ByteCodes
{
    class C175 : IDisposable, I42, I171
    {
        private int pos;
        internal bool resize;
        private byte[] buffer;
        D41 aBox;
        public const int Int = 2;
        public const int Int2 = 4;
        public const int Int3 = 8;

        public C175(byte[] ary)
        {
            this.buffer = ary;
            this.resize = false;
        }

        public C175(int size) 
        {
            buffer = new byte[size];
            this.resize = true;
        }

        public void Dispose()
        {
            buffer = null;
        }

        public bool Read(IBStream stream, long pos, out int result)
        {
            Seek(Int2);
            if (stream.Read(pos, buffer, Position, Int2) == Int2)
            {
                result = m317();
                return true;
            }
            result = 0;
            return false;
        }

        public void Seek(int sict)
        {
            if (resize)
            {
                int want = Position + sict;
                if (want >= buffer.Length)
                {

                    if (aBox != null)
                    {
                        aBox(this, new C43() { f140 = want * 2, f139 = buffer.Length }, "");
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

        public int Length
        {
            get { return this.Position; }
        }
        public bool InitBuffer { get { return resize; } set { resize = value; if (buffer == null) { buffer = new byte[0]; } } }

        void I42.m130(D41 action)
        {
            aBox = action;
        }

        public void m80(double value)
        {
            long v = BitConverter.DoubleToInt64Bits(value);
            this.m80(v);
        }
        public void m80(float value)
        {
            byte[] v = BitConverter.GetBytes(value);
            this.m80(v);
        }
        public void m80(bool value)
        {
            int size = 1;
            int wpos = Position;
            Seek(size);

            GetBuffer()[wpos] = value ? (byte)1 : (byte)0;
            Position = wpos + size;
        }
        [CLSCompliant(false)]
        public void m80(sbyte value)
        {
            m80((byte)value);
        }
        public void m80(byte[] buffer) { m80(buffer, 0, buffer.Length); }
        public void m80(char[] buffer) { m80(buffer, 0, buffer.Length); }
        public void m80(char[] values, int index, int count)
        {
            count *= 2;
            int wpos = Position;
            Seek(count);
            byte[] array = this.GetBuffer();
            System.Buffer.BlockCopy(values, index * 2, array, wpos, count);
            this.Position = wpos + count;
        }

        public void m80(byte value)
        {
            int size = 1;
            int wpos = Position;
            Seek(size);

            GetBuffer()[wpos] = value;
            Position = wpos + size;
        }

        public void m80(char value)
        {
            m80((ushort)value);
        }
        [CLSCompliant(false)]
        public void m80(ushort value)
        {
            int size = Int;
            int wpos = Position;
            Seek(size);
            var dbytes = GetBuffer();
            dbytes[wpos] = (byte)value;
            dbytes[wpos + 1] = (byte)(value >> 8);
            Position = wpos + size;
        }

        public void m80(short value)
        {
            int size = Int;
            int wpos = this.Position;
            Seek(size);
            var dbytes = GetBuffer();
            dbytes[wpos] = (byte)value;
            dbytes[wpos + 1] = (byte)(value >> 8);
            this.Position = wpos + size;
        }

        public void m80(int value)
        {
            int size = Int2;
            int wpos = this.Position;
            Seek(size);
            var dbytes = GetBuffer();
            dbytes[wpos] = (byte)value;
            dbytes[wpos + 1] = (byte)(value >> 8);
            dbytes[wpos + 2] = (byte)(value >> 16);
            dbytes[wpos + 3] = (byte)(value >> 24);
            this.Position = wpos + size;
        }
        [CLSCompliant(false)]
        public void m80(uint value)
        {
            int size = Int2;
            int wpos = this.Position;
            Seek(size);
            var dbytes = GetBuffer();
            dbytes[wpos] = (byte)value;
            dbytes[wpos + 1] = (byte)(value >> 8);
            dbytes[wpos + 2] = (byte)(value >> 16);
            dbytes[wpos + 3] = (byte)(value >> 24);
            this.Position = wpos + size;
        }

        public void m80(long value)
        {
            int size = Int3;
            int wpos = this.Position;
            Seek(size);
            var array = GetBuffer();
            m80(value, array, wpos);
            Position = wpos + size;
        }
         
        public static void m80(long value, byte[] array, int wpos)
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
        public void m80(ulong value)
        {
            int size = Int3;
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

        public void m80(byte[] buffer, int offset, int count)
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
            System.Buffer.BlockCopy(this.GetBuffer(), rpos, buffer, offset, count);
            Position = rpos + count;
        }
        public void ReadBytes(char[] buffer, int offset, int count)
        {
            count *= 2;
            int rpos = Position;
            System.Buffer.BlockCopy(this.GetBuffer(), rpos, buffer, offset, count);
            Position = rpos + count;
        }
        public bool m307()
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
            return BitConverter.Int64BitsToDouble(m319());
        }
        public float ReadSingle()
        {
            var buf = GetBuffer();
            float v = BitConverter.ToSingle(buf, Position);
            Position += 4;
            return v;
        }
        public short ReadInt16()
        {
            int size = Int;
            int rpos = this.Position;
            var buf = this.GetBuffer();
            Position = rpos + size;
            return (short)(buf[rpos]
                | buf[rpos + 1] << 8);
        }

        public ushort ReadUInt16()
        {
            int size = Int;
            int rpos = this.Position;
            var buf = GetBuffer();
            Position = rpos + size;
            return (ushort)(buf[rpos]
                | buf[rpos + 1] << 8);
        }

        public int m317()
        {
            int size = Int2;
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
            int size = Int2;
            int rpos = this.Position;
            var buf = GetBuffer();
            Position = rpos + size;
            return (uint)(buf[rpos]
                | buf[rpos + 1] << 8
                | buf[rpos + 2] << 16
                | buf[rpos + 3] << 24);
        }
        public long m319()
        {
            int size = Int3;
            int rpos = this.Position;
            var buf = GetBuffer();
            Position = rpos + size;
            return m319(buf, rpos);
        }

        public static long m319(byte[] buf, int rpos)
        {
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
            int size = Int3;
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

        public void m321(C72 v)
        {
            m80(v.f209);
            m80(v.f210);
        }

        public C72 m322()
        {
            return C72.m55(m319(), m317());
        }

        public DateTimeKind ReadKind()
        {
            return (DateTimeKind)m317();
        }

        public void WriteKind(DateTimeKind v)
        {
            m80((int)v);
        }

        public ActionType ReadActionType()
        {
            return (ActionType)m317();
        }

        public void WriteActionType(ActionType v)
        {
            m80((int)v);
        }

        public void m327(E105 v)
        {
            m80((int)v);
        }
        [CLSCompliant(false)]
        public E105 m328()
        {
            return (E105)m317();
        }

        public void m329(string value)
        {
            if (value != null)
            {
                int len = value.Length;
                m80(len);
                m80(value.ToCharArray(), 0, len);

            }
            else
            {
                m80((int)-1);
            }
        }

        public string m330()
        {
            int size = m317();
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
            m80(g.ToByteArray());
        }

        public Guid ReadGuid()
        {
            return new Guid(ReadBytes(16));
        }


        public void WriteDateTime(DateTime d)
        {
            m80(d.Ticks);
            WriteKind(d.Kind);
        }

        public DateTime ReadDateTime()
        {
            return new DateTime(m319(), ReadKind());
        }

        public void WriteDecimal(decimal d)
        {
            var bits = decimal.GetBits(d);
            m80(bits[0]);
            m80(bits[1]);
            m80(bits[2]);
            m80(bits[3]);
        }

        public decimal ReadDecimal()
        {
            return new decimal(new[] { m317(), m317(), m317(), m317() });
        }
        public bool WriteBit(bool default_as_true)
        {
            if (default_as_true)
            {
                m80((short)0);
            }
            else
            {
                m80((short)-1);
            }
            return default_as_true;
        }
        public bool ReadBit()
        {
            return ReadInt16() == 0;
        }

        static readonly ulong V2 = Make('<', '!', '-', '-');
        static ulong Make(char a, char b, char c, char d)
        {
            return (ulong)a
                + (((ulong)(b)) << 16)
                + (((ulong)(c)) << 32)
                + (((ulong)(d)) << 48);
        }
        static readonly ulong V1 = Make(' ', '-', '-', '>');
        public void m340()
        {
            m80(V2);
        }
        public void m341()
        {
            if (Position % 2 == 1)
            {
                m80((byte)0);
            }
            m80(V1);

        }
        public void m342()
        {
            Position += 8;
        }
        public void ReadTestV1()
        {
            int size = Int3;
            if (Position % 2 == 1)
            {
                size++;
            }
            Position += size;
        }
    }

}
