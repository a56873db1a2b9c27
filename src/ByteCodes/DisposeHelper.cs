/*
 * Disposes an object when it is not null and returns null, so a caller can dispose and clear a
 * field in one assignment.
 */
using System;

namespace lanlaNix.ByteCodes
{
    internal sealed class DisposeHelper
    {
        public static T SafeDispose<T>(T item) where T : class, IDisposable
        {
            if (item != null)
            {
                item.Dispose();
            }
            return null;
        }
    }
}
