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
            var ms = new ByteArrayBuffer(buffer);
            ms.Position = start;
            return (T)RecordSerializers.ForType<T>().ReadObject(ms);
        }
        public static int Serialize<V>(V value, ref byte[] cache, int start) where V : class
        {
            var ms = new ByteArrayBuffer(cache);
            ms.InitBuffer = true;
            ms.Position = start;
            Serialize(value, ms);
            cache = ms.GetBuffer();
            return ms.Position - start;
        }

        internal static void Serialize<V>(V value, ByteArrayBuffer ms) where V : class
        {
            if (value is byte[])
            {
                byte[] bt = (byte[])(object)value;
                ms.Write(bt);
                return;
            }
            RecordSerializers.ForType<V>().WriteObject(ms, value);
        }

        public static int Serialize(object[] objs, ref byte[] cache, int start)
        {
            var ms = new ByteArrayBuffer(cache);
            ms.InitBuffer = true;
            ms.Position = start;
            new ObjectArraySerializer().WriteObject(ms, objs);
            cache = ms.GetBuffer();
            return ms.Position - start;
        }

        public static Object[] DeSerialize(byte[] cache, ref int start)
        {
            var ms = new ByteArrayBuffer(cache);
            ms.Position = start;
            try
            {
                return (Object[])new ObjectArraySerializer().ReadObject(ms);
            }
            finally
            {
                start = ms.Position;
            }
        }
    }
}
