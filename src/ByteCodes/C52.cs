/*
 * Defines a table as a name plus a list of C55 index descriptions. create checks the name and
 * builds a single primary, indexed description from the named members of T. ColumnDesc runs a
 * one-time normalization: it converts every name through ATransaction.ForbiddenNameConvert, picks
 * the primary description, records ajName and collects the distinct key names into cacheKeys.
 * ColumnDescArray and cacheKeys stay null until ColumnDesc has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using lanlaNix.LocalServer;

namespace lanlaNix.ByteCodes
{
    internal sealed class C52 : IEquatable<C52>
    {
        internal string name;
        internal string ajName;
        internal string[] cacheKeys;
        C55 tDesc;
        C55[] tDescArray;

        internal List<C55> descr = new List<C55>();
        public C52()
        {
        }
        public static C52 create<T>(string name, params string[] fieldNames) where T : class
        {
            // A name that C59 calls a system name is checked without its first character, and any
            // other name is checked as it is.
            if (name != null && name.Length > 0 && C59.isSystemName(name))
            {
                C59.ForbiddenName(name.Substring(1));
            }
            else
            {
                C59.ForbiddenName(name);
            }
            // The limit comes from GlobalDatabaseConfig.C.MaxTableNameLength.
            if (name.Length > GlobalDatabaseConfig.C.MaxTableNameLength)
            {
                throw new AException("GlobalDatabaseConfig.MaxTableNameLength");
            }

            C54[] fs = _fieldDescs<T>(fieldNames).ToArray();
            return new C52()
            {
                name = name,
                descr = { C55.create(name, true, fs, true) }
            };
        }

        internal C55 ColumnDesc()
        {
            // tDesc also marks the work as done: once it is set, later calls return it without
            // converting names again.
            if (tDesc == null)
            {
                name = ATransaction.ForbiddenNameConvert(name);

                tDescArray = descr.ToArray();
                foreach (C55 tc in descr)
                {
                    if (tc.isPkO())
                    {
                        // Two different primary descriptions in one table are fatal.
                        if (tDesc != null && tDesc != tc)
                        {
                            AMessage.Die(null);
                        }
                        tDesc = tc;
                    }
                    if (tc.isPKeyO())
                    {
                        // ajName takes the last key name of the last indexed, non-primary
                        // description; later descriptions overwrite earlier ones.
                        ajName = tc.keys[tc.keys.Length - 1].name;
                    }
                }
                if (ajName != null)
                {
                    ajName = ATransaction.ForbiddenNameConvert(ajName);
                }

                // The dictionary works as a set, so a key name shared by several descriptions
                // appears only once in cacheKeys.
                Dictionary<string, C6> dic = new Dictionary<string, C6>();
                foreach (C55 tc in tDescArray)
                {
                    tc.name = ATransaction.ForbiddenNameConvert(tc.name);
                    tc.@namespace = ATransaction.ForbiddenNameConvert(tc.@namespace);
                    foreach (C54 k in tc.keys)
                    {
                        k.name = ATransaction.ForbiddenNameConvert(k.name);
                        dic[k.name] = C6.I;
                    }
                }
                cacheKeys = new string[dic.Count];
                dic.Keys.CopyTo(cacheKeys, 0);
            }
            return tDesc;
        }

        internal C55[] ColumnDescArray()
        {
            return tDescArray;
        }

        /// <summary>
        /// Descriptions are compared pairwise in list order, so the same descriptions in a
        /// different order are unequal.
        /// </summary>
        public bool Equals(C52 other)
        {
            if (name.Equals(other.name) && descr.Count == other.descr.Count)
            {
                for (int i = 0; i < descr.Count; i++)
                {
                    if (!descr[i].Equals(other.descr[i]))
                    {
                        return false;
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// "Name(20)" gives "Name" and " Id " gives "Id".
        /// </summary>
        public static string columnName(string cs)
        {
            int i = cs.IndexOf('(');
            if (i < 0)
            {
                return cs.Trim();
            }
            return cs.Substring(0, i).Trim();
        }

        static List<C54> _fieldDescs<T>(string[] fieldNames) where T : class
        {
            if (fieldNames == null || fieldNames.Length < 1)
            {
                throw new ArgumentNullException("fieldNames");
            }
            List<C54> p = new List<C54>();
            C184<T> s = C184<T>.instance;
            foreach (var name in fieldNames)
            {
                // -1 means no width was given.
                int m = -1;
                string cm = columnName(name);
                // The width is the text after '(' with ')' blanked and trimmed, so "Name(20)"
                // gives 20; a '(' at index 0 is ignored.
                int i = name.IndexOf('(');
                if (i > 0)
                {
                    m = int.Parse(name.Substring(i + 1).Replace(')', ' ').Trim());
                }
                Type t = s.getType(null, cm);
                E103 et = C104.getType(t);
                if (C104.isBase(et))
                {
                    // A fixed width that C104 reports for the type replaces the declared one, and
                    // a positive string width goes through C108.inc.
                    int wm = C104.getWidth(et);
                    if (wm > 0)
                    {
                        m = wm;
                    }
                    if (t == typeof(string) && m > 0)
                    {
                        m = C108.inc(m);
                    }
                }
                else
                {
                    // Members whose type C104 does not treat as a base type are rejected through
                    // AException.NotSupport.
                    return AException.NotSupport<List<C54>>(cm);
                }

                // A width still below 1 is stored as C104.NotSetWidth.
                if (m < 1)
                {
                    m = C104.NotSetWidth;
                }
                p.Add(C54.create(cm, et, m));
            }
            return p;
        }
    }

}
