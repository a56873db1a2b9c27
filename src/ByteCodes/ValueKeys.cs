using System;

namespace lanlaNix.ByteCodes
{
    internal sealed class ByteKey : IComparable<ByteKey>
    {
        public readonly byte Value;

        private ByteKey(byte value)
        {
            Value = value;
        }

        public static ByteKey From(byte value)
        {
            return new ByteKey(value);
        }

        public override bool Equals(object obj)
        {
            ByteKey other = obj as ByteKey;
            return other != null && other.Value == Value;
        }

        public override int GetHashCode()
        {
            return Value;
        }

        public int CompareTo(ByteKey other)
        {
            return Value.CompareTo(other.Value);
        }
    }

    internal sealed class IntKey : IComparable<IntKey>
    {
        public readonly int Value;

        private IntKey(int value)
        {
            Value = value;
        }

        public static IntKey From(int value)
        {
            return new IntKey(value);
        }

        public override bool Equals(object obj)
        {
            IntKey other = obj as IntKey;
            return other != null && other.Value == Value;
        }

        public override int GetHashCode()
        {
            return Value;
        }

        public int CompareTo(IntKey other)
        {
            return Value.CompareTo(other.Value);
        }
    }

    internal sealed class LongKey : IComparable<LongKey>
    {
        public readonly long Value;

        private LongKey(long value)
        {
            Value = value;
        }

        public static LongKey From(long value)
        {
            return new LongKey(value);
        }

        public override bool Equals(object obj)
        {
            LongKey other = obj as LongKey;
            return other != null && other.Value == Value;
        }

        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }

        public int CompareTo(LongKey other)
        {
            return Value.CompareTo(other.Value);
        }
    }
}
