/*
 * Immutable pair of reference-typed key and value, built directly or copied from a KeyValuePair.
 */
using System.Collections.Generic;

namespace lanlaNix.ByteCodes
{
    internal sealed class KeyValueEntry<TKey, TValue> where TKey : class where TValue : class
    {
        public readonly TKey Key;
        public readonly TValue Value;
        public static KeyValueEntry<TKey, TValue> FromKeyValuePair(KeyValuePair<TKey, TValue> pair)
        {
            return new KeyValueEntry<TKey, TValue>(pair.Key, pair.Value);
        }
        public KeyValueEntry(TKey key, TValue value)
        {
            Key = key;
            Value = value;
        }
    }
}
