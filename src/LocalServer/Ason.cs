/*
 * Builds string-keyed dictionaries from flat key/value argument lists and prints them back as
 * source-like text. Keys may carry a trailing colon, which is stripped before storing. Both ason
 * and the params constructor use InternalAsonAssign to fill the map. The constructors also record
 * each key in _repeated_, in the order it was given. ToString recursively renders nested maps,
 * arrays, strings, longs, dates and functions into an "ason(...)"-style expression with the keys
 * sorted.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace lanlaNix.LocalServer
{
    public class Ason : Dictionary<string, object>
    {
        /// <summary>
        /// Returns a new Dictionary only when there are at least two elements and the first is a
        /// string ending in ":". In every other case, including null, it returns the array itself.
        /// For example, ason("a:", 1, "b:", 2) gives {a=1, b=2}, while ason("a", 1) returns the
        /// input array.
        /// </summary>
        public static object ason(params object[] ason)
        {
            if (ason != null && ason.Length > 1)
            {
                if (ason[0] is string && ((string)ason[0]).EndsWith(":"))
                {
                    return InternalAsonAssign(new Dictionary<string, object>(ason.Length / 2), ason);
                }
            }
            return ason;
        }

        /// <summary>
        /// Walks the array in pairs: even indexes are keys and odd indexes are values. Assigning
        /// through the indexer means a repeated key keeps its last value. A key without a colon is
        /// used as is, so "a" and "a:" land on the same entry.
        /// </summary>
        private static Dictionary<string, object> InternalAsonAssign(Dictionary<string, object> map, Object[] ason)
        {
            for (int i = 0; i < ason.Length; i += 2)
            {
                string filed = (string)ason[i];
                object value = ason[i + 1];
                if (filed.EndsWith(":"))
                {
                    filed = filed.Substring(0, filed.Length - 1);
                }
                map[filed] = value;
            }
            return map;
        }

        /// <summary>
        /// Keys in the order the constructors received them, with repeats kept, unlike the
        /// dictionary itself. It stays null for instances built by the parameterless, capacity or
        /// copy constructors.
        /// </summary>
        internal List<string> _repeated_;

        public Ason()
            : base()
        {
            
        }

        public Ason(int initialCapacity)
            : base(initialCapacity)
        {
        }

        public Ason(IDictionary<string, object> map) :
            base(map)
        {
            
        }

        /// <summary>
        /// A single-string argument makes a one-entry map whose value is 0L, not a parsed list.
        /// </summary>
        public Ason(string obj)
            : this()
        {
            this.Add(obj, 0L);
            if (_repeated_ == null)
            {
                _repeated_ = new List<string>();
            }
            _repeated_.Add(obj);
        }

        /// <summary>
        /// The map is filled first. The second pass repeats the colon stripping so that _repeated_
        /// holds the same key forms the dictionary uses.
        /// </summary>
        public Ason(params object[] ason)
            : this(ason.Length / 2)
        {
            InternalAsonAssign(this, ason);
            if (_repeated_ == null)
            {
                _repeated_ = new List<string>();
            }
            for (int i = 0; i < ason.Length; i += 2)
            {
                string filed = (string)ason[i];
                if (filed.EndsWith(":"))
                {
                    filed = filed.Substring(0, filed.Length - 1);
                }
                _repeated_.Add(filed);
            }
        }

        /// <summary>
        /// Each row is one pair: column 0 holds the key and column 1 the value. Length of a
        /// two-column array is rows*2, so the capacity equals the row count. No colon is stripped
        /// here.
        /// </summary>
        public Ason(Object[,] values)
            : this(values.Length / 2)
        {
            if (_repeated_ == null)
            {
                _repeated_ = new List<string>();
            }
            for (int i = 0; i < values.GetLength(0); i++)
            {
                string filed = (string)(values.GetValue(i, 0));
                object value = values.GetValue(i, 1);
                this[filed] = value;
                _repeated_.Add(filed);
            }
        }

        /// <summary>
        /// The named value must hold an IFunction. A missing key gives null and the Execute call
        /// then throws NullReferenceException; a value of any other type throws
        /// InvalidCastException.
        /// </summary>
        public object Invoke(String name, params Object[] args)
        {
            return ((IFunction)Get(name)).Execute(args.Length, args);
        }

        /// <summary>
        /// Returns null both for a missing key and for a key stored with a null value.
        /// </summary>
        public object Get(string key)
        {
            object v;
            if (this.TryGetValue(key, out v))
            {
                return v;
            }
            return null;
        }

        /// <summary>
        /// Turns the leading "ason(" into "Ason(". For example, {b=1L, a="x"} prints as
        /// Ason("a:","x","b:",1L).
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = InternalAsonToDBString(this);
            return "A" + sb.ToString().Substring(1);
        }

        /// <summary>
        /// Uses the shared object-string helper instead of the ason-style format that ToString
        /// produces.
        /// </summary>
        public String ToDBString()
        {
            return DB.ToString(this);
        }

        /// <summary>
        /// A new plain Dictionary holding the same entries, without _repeated_.
        /// </summary>
        public Dictionary<String, Object> Cast()
        {
            return new Dictionary<String, Object>(this);
        }

        /// <summary>
        /// Keys are sorted so the output does not depend on insertion order. Each entry is written
        /// as "key:", value followed by a comma. Because StringBuilder is rebuilt to drop that last
        /// comma, an empty map prints as "ason()".
        /// </summary>
        private static StringBuilder InternalAsonToDBString(Dictionary<string, object> map)
        {
            List<string> keys = new List<string>();
            foreach (string k in map.Keys)
            {
                keys.Add(k);
            }
            keys.Sort();
            StringBuilder sb = new StringBuilder();
            sb.Append("ason(");
            foreach (String k in keys)
            {
                sb.Append("\"").Append(k).Append(":\",");
                sb.Append(InternalAsonToDBString(map[k])).Append(",");
            }
            if (keys.Count > 0)
            {
                sb = new StringBuilder(sb.ToString().Substring(0, sb.Length - 1));
            }
            sb.Append(")");
            return sb;
        }

        /// <summary>
        /// Checks the value's type to choose a rendering. Any Dictionary&lt;string,object&gt;,
        /// including an Ason, recurses into the map form. Object[] becomes a lowercase "ason(...)"
        /// list.
        /// </summary>
        private static StringBuilder InternalAsonToDBString(Object o)
        {
            if (o is Dictionary<string, object>)
            {
                return InternalAsonToDBString((Dictionary<String, Object>)o);
            }
            else if (o is string)
            {
                StringBuilder sb = new StringBuilder();
                // Embedded double quotes get a backslash; nothing else in the string is escaped.
                sb.Append("\"").Append(o.ToString().Replace("\"", "\\\"")).Append("\"");
                return sb;
            }
            else if (o is Object[])
            {
                Object[] objs = (Object[])o;
                StringBuilder sb = new StringBuilder();
                sb.Append("ason(");
                foreach (Object ele in objs)
                {
                    sb.Append(InternalAsonToDBString(ele)).Append(",");
                }
                if (objs.Length > 0)
                {
                    sb = new StringBuilder(sb.ToString().Substring(0, sb.Length - 1));
                }
                sb.Append(")");
                return sb;
            }
            else if (o is long)
            {
                // The "L" suffix keeps a long distinct from an int, which falls to the plain
                // ToString branch, e.g. 5L prints "5L" and 5 prints "5".
                return new StringBuilder(o.ToString() + "L");
            }
            else if (o is DateTime)
            {
                DateTime dt = (DateTime)o;
                dt = dt.ToLocalTime();
                StringBuilder sb = new StringBuilder();
                // The value is shifted to local time and written as a constructor call from its
                // ticks, with the readable local time appended inside a block comment.
                sb.Append(" new DateTime(").Append(dt.Ticks).Append("L, DateTimeKind.Local) /* ").Append(dt.ToString()).Append(" */");
                return sb;
            }
            else if (o is IFunction)
            {
                // Functions are not serialized; each one becomes the same placeholder text.
                return new StringBuilder(" new IFunction(null)");
            }
            else if (o == null)
            {
                // Reached only for null, because every "is" test above is false for null.
                return new StringBuilder("null");
            }
            else
            {
                return new StringBuilder(o.ToString());
            }
        }
    }

}
