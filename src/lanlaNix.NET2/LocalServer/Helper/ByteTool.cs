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
            var ms = new BPack(buffer);
            ms.offset = start;
            return (T)SerialPool.Get<T>().Instance(ms);
        }
        public static int Serialize<V>(V value, ref byte[] cache, int start) where V : class
        {
            var ms = new BPack(cache);
            ms.InitBuffer = true;
            ms.offset = start;
            Serialize(value, ms);
            cache = ms.GetBuffer();
            return ms.offset - start;
        }

        internal static void Serialize<V>(V value, BPack ms) where V : class
        {
            if (value is byte[])
            {
                byte[] bt = (byte[])(object)value;
                ms.WriteBuffer(bt);
                return;
            }
            SerialPool.Get<V>().Instance(ms, value);
        }

        public static int Serialize(object[] objs, ref byte[] cache, int start)
        {
            var ms = new BPack(cache);
            ms.InitBuffer = true;
            ms.offset = start;
            BinarySerializer.Serialize(ms, objs);
            cache = ms.GetBuffer();
            return ms.offset - start;
        }

        public static Object[] DeSerialize(byte[] cache, ref int start)
        {
            var ms = new BPack(cache);
            ms.offset = start;
            try
            {
                return (Object[])BinarySerializer.DeSerialize(ms);
            }
            finally
            {
                start = ms.offset;
            }
        }
    }
}
