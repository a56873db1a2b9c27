using System.Collections.Generic;
using System;
using System.Collections;
using lanlaNix.ByteCodes;
using System.Text;

namespace lanlaNix.LocalServer.Helper
{
    public sealed class DictionaryHelper
    {
        public static Object BGetValue(IDictionary<String, Object> self, String name)
        {
            object obj;
            if (self.TryGetValue(name, out obj))
            {
                return obj;
            }
            return FNone.Value;
        }


        public static String ObjectFormat<T>(T src, bool addP) where T : class
        {
            var acc = MembersOf<T>.Shared;
            if (BoxReadableAttribute.ObjectFormat != null)
            {
                return BoxReadableAttribute.ObjectFormat(typeof(T), src, acc.GetNames(src));
            }
            var buf = new StringBuilder();
            if (addP)
            {
                buf.Append("\r\n<P>");
            }
            try
            {
                buf.Append("{");
                var isF = false;
                IEnumerable<String> names = acc.GetNames(src);
                if (src is IDictionary<String, Object>)
                {
                    var ss = new List<String>(names).ToArray();
                    Array.Sort(ss);
                    names = ss;
                }
                foreach (var n in names)
                {
                    if (isF)
                    {
                        buf.Append(',');
                    }
                    buf.Append(n).Append(':');
                    var v = acc.GetValue(src, n);
                    if (v != null)
                    {
                        var vv = ObjectStringHelper.ToObjectString(v);
                        buf.Append('"').Append(vv).Append('"');
                    }
                    else
                    {
                        const String NULL = "null";
                        buf.Append(NULL);
                    }
                    isF = true;
                }
                buf.Append("}");
            }
            catch (Exception x)
            {
                buf.Append(x.Message);
            }
            if (addP)
            {
                buf.Append("</P>\r\n");
            }
            return buf.ToString();
        }

        public static Dictionary<String, Object> ToDictionary<D>(D obj)
            where D : class
        {
            return toDictionary(obj);
        }

        static Dictionary<String, Object> toDictionary<D>(D obj)
            where D : class
        {
            {
                var dict = obj as Dictionary<String, Object>;
                if (dict != null)
                {
                    return dict;
                }
            }
            {
                var dict = obj as IDictionary<String, Object>;
                if (dict != null)
                {
                    return new Dictionary<String, Object>(dict);
                }
            }
            {
                var dict = obj as IDictionary;
                if (dict != null)
                {
                    return Convert(dict);
                }
            }

            {
                var n_obj = new Dictionary<String, Object>();
                var acc = MembersOf<D>.Shared;
                foreach (var key in acc.GetNames(obj))
                {
                    var val = acc.GetValue(obj, key);
                    n_obj.Add(key.ToString(), val);
                }
                return n_obj;
            }
        }

        static Object[] Convert(Object[] os)
        {
            if (os == null || os.Length < 1)
            {
                return os;
            }
            var n_os = new Object[os.Length];
            for (var i = 0; i < os.Length; i++)
            {
                var v = os[i];
                if (v is IDictionary<String, Object>)
                {
                    n_os[i] = Convert((IDictionary<String, Object>)v);
                }
                else if (v is IDictionary)
                {
                    n_os[i] = Convert((IDictionary)v);
                }
                else if (v is Object[])
                {
                    n_os[i] = Convert((Object[])v);
                }
                else
                {
                    n_os[i] = v;
                }
            }
            return n_os;
        }
        public static Dictionary<String, Object> Convert(IDictionary<String, Object> self)
        {
            var n_obj = new Dictionary<String, Object>(15);
            foreach (var kv in self)
            {
                if (kv.Value is IDictionary<String, Object>)
                {
                    n_obj.Add(kv.Key, Convert((IDictionary<String, Object>)kv.Value));
                }
                else if (kv.Value is IDictionary)
                {
                    n_obj.Add(kv.Key, Convert((IDictionary)kv.Value));
                }
                else if (kv.Value is Object[])
                {
                    n_obj.Add(kv.Key, Convert((Object[])kv.Value));
                }
                else
                {
                    n_obj.Add(kv.Key, kv.Value);
                }
            }
            return n_obj;
        }

        public static Dictionary<String, Object> Convert(IDictionary self)
        {
            var n_obj = new Dictionary<String, Object>(15);
            foreach (DictionaryEntry kv in self)
            {
                if (kv.Value is IDictionary<String, Object>)
                {
                    n_obj.Add(kv.Key.ToString(), Convert((IDictionary<String, Object>)kv.Value));
                }
                else if (kv.Value is IDictionary)
                {
                    n_obj.Add(kv.Key.ToString(), Convert((IDictionary)kv.Value));
                }
                else if (kv.Value is Object[])
                {
                    n_obj.Add(kv.Key.ToString(), Convert((Object[])kv.Value));
                }
                else
                {
                    n_obj.Add(kv.Key.ToString(), kv.Value);
                }
            }
            return n_obj;
        }
    }
}
