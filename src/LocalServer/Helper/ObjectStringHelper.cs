using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using System.Text;
using lanlaNix.ByteCodes;

namespace lanlaNix.LocalServer.Helper
{
    public static class ObjectStringHelper
    {
        public static String ToObjectString<T>(this T obj) where T : class
        {
            try
            {
                if (obj == null)
                {
                    return "{NULL}";
                }
                if (MTable.IsSimple(obj.GetType()))
                {
                    return obj.ToString();
                }
                if (obj is String)
                {
                    return obj.ToString();
                }
                if (obj is Type)
                {
                    return "<Class " + ((Type)(object)obj).Name + ">";
                }
                if (obj is Dependent)
                {
                    return obj.ToString();
                }
                if (obj is IFunction)
                {
                    return obj.ToString();
                }
                if (obj is Stream)
                {
                    Stream s = (Stream)(object)obj;
                    s.Position = 0L;
                    byte[] buffer = new byte[s.Length];
                    s.Read(buffer, 0, buffer.Length);
                    return System.BitConverter.ToString(buffer);
                }
                if (obj.GetType().IsArray)
                {
                    if (obj is byte[])
                    {
                        return ToDumpArray((byte[])(object)obj, 0, ((byte[])(object)obj).Length);
                    }
                }

                if (obj is IDictionary<String, Object>)
                {
                    return DictionaryHelper.ObjectFormat(DictionaryHelper.Convert(((IDictionary<String, Object>)(object)obj)), false);
                }
                if (obj is IDictionary)
                {
                    return DictionaryHelper.ObjectFormat(DictionaryHelper.Convert(((IDictionary)(object)obj)), false);
                }
                //[]
                if (MTable.IsAssignableFrom(typeof(IEnumerable), obj.GetType()) || obj.GetType().Name.Contains("HashSet"))
                {
                    IEnumerable list = (IEnumerable)(object)obj;
                    StringBuilder sb = new StringBuilder();
                    sb.Append("[");
                    foreach (var o in list)
                    {
                        if (sb.Length > 1)
                        {
                            sb.Append(", ");
                        }
                        sb.Append(ToObjectString(o));
                    }
                    sb.Append("]");
                    return sb.ToString();
                }
                if (typeof(T) == typeof(Object))
                {
                    return obj.ToString();
                }
                return DictionaryHelper.ObjectFormat(obj, false);
            }
            catch (Exception x)
            {
                return "FormatError " + x.Message;
            }
        }
        static String ToDumpArray(byte[] buffer, int start, int len)
        {
            if ((start + len) <= buffer.Length)
            {
                return "[" + BitConverter.ToString(buffer, start, len) + "]";
            }
            else
            {
                return "[" + BitConverter.ToString(buffer, start) + ".]";
            }
        }
    }
}
