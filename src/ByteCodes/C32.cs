/*
 * Disposes the given object when it is not null and always returns null, so a caller can dispose
 * and clear a field in one assignment.
 */
using System;

namespace lanlaNix.ByteCodes
{
    internal sealed class C32
    {
        public static T reset<T>(T x) where T : class, IDisposable
        {
            if (x != null)
            {
                x.Dispose();
            }
            return default(T);
        }
    }
}
