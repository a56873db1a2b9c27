/*
 * Holds one value and converts it on request to the runtime type of a sample object. The converted
 * value replaces the stored one.
 */
using System;
using lanlaNix.ByteCodes;

namespace lanlaNix.LocalServer
{
    public sealed class Variant
    {
        private object raw;
        public Variant(object raw)
        {
            this.raw = raw;
        }

        /// <summary>
        /// The argument is a sample value whose runtime type is the target, not a Type. A null
        /// sample or a null raw value returns raw unchanged. On conversion the result is stored, so
        /// later Value() calls see it: raw 5 (int) with As(0L) converts and keeps a long.
        /// </summary>
        public Object As(object type)
        {
            if (type == null || raw == null)
            {
                return raw;
            }
            Type valueType = type.GetType();
            if (valueType == raw.GetType() || valueType == typeof(Variant))
            {
                return raw;
            }
            this.raw = ValueConversions.ConvertValue(raw, valueType);
            return raw;
        }

        public Object Value()
        {
            return raw;
        }
    }
}
