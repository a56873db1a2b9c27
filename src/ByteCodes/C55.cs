/*
 * Describes one index of a table: its name, a namespace derived by C59.tableKey from the name and
 * key types, a primary flag, an enable flag and an offset that starts as C70.Empty. isPkO and
 * isPKeyO split indexed descriptions into primary and secondary ones; a description that is not
 * indexed is neither. Equality goes only through the typed Equals, because the object overrides
 * call AMessage.Die.
 */
using System;

namespace lanlaNix.ByteCodes
{
    internal sealed class C55 :IEquatable<C55>
    {
        internal string @namespace;
        internal string name;
        internal bool isPk;
        internal C54[] keys;
       
        internal bool enableIndex; 
        internal C70 indexOffset;

        internal C55()
        {
        }
        internal bool isPkO()
        {
            return enableIndex && isPk;
        }
        internal bool isPKeyO()
        {
            return enableIndex && !isPk;
        }

        internal static C55 create(string name, bool isPk, C54[] types, bool enableIndex)
        {
            // A description with no key columns is rejected.
            if (types.Length < 1)
            {
                throw new AException("TableDescr.types");
            }
            return new C55 {name = name, isPk = isPk, keys = types,
                @namespace = C59.tableKey(name, types),
                enableIndex = enableIndex,
                indexOffset = C70.Empty
            };
        }

        public bool Equals(C55 tobj)
        {
            // The name itself is not compared, only the namespace derived from it, together with
            // the flags and each key in order.
            if (GetType() == tobj.GetType() && @namespace.Equals(tobj.@namespace)
                && isPk == tobj.isPk && enableIndex == tobj.enableIndex && keys.Length == tobj.keys.Length)
            {
                for (int i = 0; i < keys.Length; i++)
                {
                    if (!keys[i].Equals(tobj.keys[i]))
                    {
                        return false;
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Both object-level overrides route to AMessage.Die, so comparisons must use the typed
        /// overload.
        /// </summary>
        public override bool Equals(object obj)
        {
            return AMessage.Die<bool>(null);
        }

        public override int GetHashCode()
        {
            return AMessage.Die<int>(null);
        }
    }
}
