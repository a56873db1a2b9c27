using System;

namespace lanlaNix.ByteCodes
{
    internal sealed class C34
    {
        public static T m128<T>(T item) where T : class, IDisposable
        {
            if (item != null)
            {
                item.Dispose();
            }
            return null;
        }
    }
}
