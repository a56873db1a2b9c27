using System.Collections.Generic;

namespace lanlaNix.ByteCodes
{
    internal abstract class C39
    {
        public static C40<TKey, TValue> m129<TKey, TValue>(KeyValuePair<TKey, TValue> pair) where TKey : class where TValue : class
        {
            return C40<TKey, TValue>.m129(pair);
        }
    }
}
