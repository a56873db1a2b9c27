using System;
using lanlaNix.LocalServer;


namespace lanlaNix.ByteCodes
{
    internal sealed class NDB
    {
        public static bool ValueOf(object value)
        {
            if (value is bool)
            {
                return (bool)value;
            }
            return Convert.ToBoolean(value);
        }

        //Object/ Nullable /converable 
        public static object AsType(object value, System.Type asType)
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


            
            if (typeof(char) == asType && (value is string))
            {
                return value.ToString()[0];
            }
            if (typeof(Guid) == asType)
            {
                long keyL;
                if (long.TryParse(value.ToString(), out keyL))
                {
                    byte[] keyBuffer = new byte[16];
                    NC idsw = new NC(keyBuffer);
                    idsw.Write(0L);
                    idsw.Write(keyL);
                    return new Guid(keyBuffer);
                }
            }
            return Convert.ChangeType(value, asType, null);
        }

    }


    internal class NIB : BufferWriter
    {
        public NIB(byte[] bs)
            : base(bs)
        {
        }
        public NIB(int size)
            : base(size)
        {
        }
    }

    internal class NB : NIB
    {
        public NB(byte[] bs)
            : base(bs)
        {
        }
        public NB(int size)
            : base(size)
        {
        }
    }

    internal sealed class NC : NB
    {
        public NC(byte[] bs)
            : base(bs)
        {
        }
        public NC(int size)
            : base(size)
        {
        }
    }
}
