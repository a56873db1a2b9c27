using System.Collections.Generic;

namespace lanlaNix.ByteCodes
{
    internal sealed class C40<TKey, TValue> where TKey : class where TValue : class
    {
        public readonly TKey f137;
        public readonly TValue f138;
        public static C40<TKey, TValue> m129(KeyValuePair<TKey, TValue> pair)
        {
            return new C40<TKey, TValue>(pair.Key, pair.Value);
        }
        public C40(TKey key, TValue value)
        {
            f137 = key;
            f138 = value;
        }
    }
}
