using System;
using lanlaNix.LocalServer;


namespace lanlaNix.ByteCodes
{
    internal sealed class ValueConversions
    {
        public static bool AsBoolean(object value)
        {
            if (value is bool)
            {
                return (bool)value;
            }
            return Convert.ToBoolean(value);
        }

        //Object/ Nullable /converable 
        public static object ConvertValue(object value, System.Type asType)
        {
            if (value == null || asType == null)
            {
                return value;
            }
            var vType = value.GetType();
            if (vType == asType)
            {
                return value;
            }
            if (typeof(string) == asType)
            {
                return value.ToString();
            }
            if (typeof(UString) == asType)
            {
                return new UString(value.ToString());
            }

            System.Type t = System.Nullable.GetUnderlyingType(asType);
            if (t != null)
            {
                asType = t;
            }


            
            if (typeof(char) == asType && (value is string) && ((string)value).Length > 0)
            {
                return value.ToString()[0];
            }
            if (typeof(Guid) == asType)
            {
                long keyL;
                if (long.TryParse(value.ToString(), out keyL))
                {
                    byte[] keyBuffer = new byte[16];
                    ByteArrayBuffer idsw = new ByteArrayBuffer(keyBuffer);
                    idsw.Write(0L);
                    idsw.Write(keyL);
                    return new Guid(keyBuffer);
                }
            }
            return Convert.ChangeType(value, asType, null);
        }

    }


    internal class ByteArrayReader : ByteArrayStream
    {
        public ByteArrayReader(byte[] bs)
            : base(bs)
        {
        }
        public ByteArrayReader(int size)
            : base(size)
        {
        }
    }

    internal class ByteArrayWriter : ByteArrayReader
    {
        public ByteArrayWriter(byte[] bs)
            : base(bs)
        {
        }
        public ByteArrayWriter(int size)
            : base(size)
        {
        }
    }

    internal sealed class ByteArrayBuffer : ByteArrayWriter
    {
        public ByteArrayBuffer(byte[] bs)
            : base(bs)
        {
        }
        public ByteArrayBuffer(int size)
            : base(size)
        {
        }
    }
}
