namespace lanlaNix.ByteCodes
{
    internal sealed class SV<T1, T2>
        where T1 : class
        where T2 : class
    {
        public readonly T1 sV;
        public readonly T2 V;

        public SV(T1 key, T2 value)
        {
            this.sV = key;
            this.V = value;
        }
    }

    internal sealed class SV<T1, T2, T3, T4>
        where T1 : class
        where T2 : class
        where T3 : class
        where T4 : class
    {
        public readonly T1 sV;
        public readonly T2 V;
        public readonly T3 V2;
        public readonly T4 V1;

        public SV(T1 first, T2 second, T3 third, T4 fourth)
        {
            this.sV = first;
            this.V = second;
            this.V2 = third;
            this.V1 = fourth;
        }
    }
}
