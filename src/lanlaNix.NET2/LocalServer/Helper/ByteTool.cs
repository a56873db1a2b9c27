using System;
using lanlaNix.ByteCodes;

namespace lanlaNix.LocalServer.Helper
{
    public sealed class ByteTool
    {
        public static T Convert<T>(byte[] buffer, int start = 0) where T : class, new()
        {
            if (typeof(T) == typeof(Object))
            {
                return (T)(object)buffer;
            }
            var ms = new C174(buffer);
            ms.Position = start;
            return (T)C139.m202<T>().m162(ms);
        }
        public static int Serialize<V>(V value, ref byte[] cache, int start) where V : class
        {
            var ms = new C174(cache);
            ms.InitBuffer = true;
            ms.Position = start;
            Serialize(value, ms);
            cache = ms.GetBuffer();
            return ms.Position - start;
        }

        internal static void Serialize<V>(V value, C174 ms) where V : class
        {
            if (value is byte[])
            {
                byte[] bt = (byte[])(object)value;
                ms.m80(bt);
                return;
            }
            C139.m202<V>().m161(ms, value);
        }

        public static int Serialize(object[] objs, ref byte[] cache, int start)
        {
            var ms = new C174(cache);
            ms.InitBuffer = true;
            ms.Position = start;
            new ObjectArraySerializer().m161(ms, objs);
            cache = ms.GetBuffer();
            return ms.Position - start;
        }

        public static Object[] DeSerialize(byte[] cache, ref int start)
        {
            var ms = new C174(cache);
            ms.Position = start;
            try
            {
                return (Object[])new ObjectArraySerializer().m162(ms);
            }
            finally
            {
                start = ms.Position;
            }
        }
    }
}
