/*
 * Static entry point that builds a KeyValueEntry from a KeyValuePair, letting the compiler infer
 * the key and value types from the argument.
 */
using System.Collections.Generic;

namespace lanlaNix.ByteCodes
{
    internal abstract class KeyValueEntries
    {
        public static KeyValueEntry<TKey, TValue> FromKeyValuePair<TKey, TValue>(KeyValuePair<TKey, TValue> pair) where TKey : class where TValue : class
        {
            return KeyValueEntry<TKey, TValue>.FromKeyValuePair(pair);
        }
    }
}
