using System;
using lanlaNix.LocalServer;


namespace lanlaNix.ByteCodes
{
    internal sealed class C169
    {
        public static bool m299(object value)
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
                    C174 idsw = new C174(keyBuffer);
                    idsw.m80(0L);
                    idsw.m80(keyL);
                    return new Guid(keyBuffer);
                }
            }
            return Convert.ChangeType(value, asType, null);
        }

    }


    internal class C172 : C175
    {
        public C172(byte[] bs)
            : base(bs)
        {
        }
        public C172(int size)
            : base(size)
        {
        }
    }

    internal class C173 : C172
    {
        public C173(byte[] bs)
            : base(bs)
        {
        }
        public C173(int size)
            : base(size)
        {
        }
    }

    internal sealed class C174 : C173
    {
        public C174(byte[] bs)
            : base(bs)
        {
        }
        public C174(int size)
            : base(size)
        {
        }
    }
}
