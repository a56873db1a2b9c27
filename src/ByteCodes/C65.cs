/*
 * Pairs a string stamp with a C70 value. __CMP__ orders pairs by ordinal stamp comparison, where a
 * null stamp sorts before any string.
 */
using System;

namespace lanlaNix.ByteCodes
{
    internal sealed class C65
    {      
 
        public string stamp;
        public C70 val;

        public static readonly Comparison<C65> __CMP__ = _cmp;
        static int _cmp(C65 a, C65 b)
        {
            return string.CompareOrdinal(a.stamp, b.stamp);
        }
    }
}
