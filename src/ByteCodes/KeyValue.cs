namespace lanlaNix.ByteCodes
{
    internal sealed class StackItem<T1, T2>
        where T1 : class
        where T2 : class
    {
        public readonly T1 First;
        public readonly T2 Second;

        public StackItem(T1 key, T2 value)
        {
            this.First = key;
            this.Second = value;
        }
    }

    internal sealed class StackItem<T1, T2, T3, T4>
        where T1 : class
        where T2 : class
        where T3 : class
        where T4 : class
    {
        public readonly T1 First;
        public readonly T2 Second;
        public readonly T3 Third;
        public readonly T4 Fourth;

        public StackItem(T1 first, T2 second, T3 third, T4 fourth)
        {
            this.First = first;
            this.Second = second;
            this.Third = third;
            this.Fourth = fourth;
        }
    }
}
