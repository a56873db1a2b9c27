using System;

namespace lanlaNix.ByteCodes
{
    internal sealed class C35 : IComparable<C35>
    {
        public readonly byte f133;

        private C35(byte value)
        {
            f133 = value;
        }

        public static C35 m129(byte value)
        {
            return new C35(value);
        }

        public override bool Equals(object obj)
        {
            C35 other = obj as C35;
            return other != null && other.f133 == f133;
        }

        public override int GetHashCode()
        {
            return f133;
        }

        public int CompareTo(C35 other)
        {
            return f133.CompareTo(other.f133);
        }
    }

    internal sealed class C36 : IComparable<C36>
    {
        public readonly int f133;

        private C36(int value)
        {
            f133 = value;
        }

        public static C36 m129(int value)
        {
            return new C36(value);
        }

        public override bool Equals(object obj)
        {
            C36 other = obj as C36;
            return other != null && other.f133 == f133;
        }

        public override int GetHashCode()
        {
            return f133;
        }

        public int CompareTo(C36 other)
        {
            return f133.CompareTo(other.f133);
        }
    }

    internal sealed class C37 : IComparable<C37>
    {
        public readonly long f133;

        private C37(long value)
        {
            f133 = value;
        }

        public static C37 m129(long value)
        {
            return new C37(value);
        }

        public override bool Equals(object obj)
        {
            C37 other = obj as C37;
            return other != null && other.f133 == f133;
        }

        public override int GetHashCode()
        {
            return f133.GetHashCode();
        }

        public int CompareTo(C37 other)
        {
            return f133.CompareTo(other.f133);
        }
    }
}
