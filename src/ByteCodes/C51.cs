/*
 * Maps a record to its primary key value and back, using the key names from a C55 description. A
 * single key is stored in pKeyName, and a composite key in pkArray, in description order. Exactly
 * one of the two is set, and that decides every branch. PKV turns a record or a ready-made key
 * into a key value; Obj builds a new record holding only those key fields.
 */
using lanlaNix.LocalServer;

namespace lanlaNix.ByteCodes
{
    internal sealed class C51
    {
        C55 tDesc;
        string pKeyName;
        string[] pkArray;

        public C51(C55 desc)
        {
            // A description with no keys is fatal.
            if (desc.keys.Length < 1)
            {
                AMessage.Die(null);
            }

            tDesc = desc;
            if (tDesc.keys.Length == 1)
            {
                pKeyName = tDesc.keys[0].name;
            }
            else
            {
                pkArray = new string[tDesc.keys.Length];
                for (int i = 0; i < pkArray.Length; i++)
                {
                    pkArray[i] = tDesc.keys[i].name;
                }
            }
        }

        public object PKV<V>(V data) where V : class
        {
            // For a composite key, an object[] argument is taken as the key tuple itself and
            // returned unchanged.
            if (pkArray != null)
            {
                if ( data is object[] )
                {
                    return data;
                }
            }
            else
            {
                // For a single key, an object[] argument yields its first element, and a value
                // whose static type is object is already the key.
                if (data is object[])
                {
                    return ((object[])(object)data)[0];
                }
                if (typeof(V) == typeof(object))
                {
                    return data;
                }
            }
            // Anything else is read field by field through C184<V>.instance.
            return _PKV(data);
        }

        private object _PKV<V>(V data) where V : class
        {
            if (pkArray != null)
            {
                return _PKV(C184<V>.instance, data, pkArray);
            }
            return C184<V>.instance.get(data, pKeyName);
        }

        private object _PKV<T>(C184<T> s, T data, params string[] pkArray) where T : class
        {
            object[] pkv = new object[pkArray.Length];
            object o = data;
            for (int i = 0; i < pkArray.Length; i++)
            {
                pkv[i] = s.get(o, pkArray[i]);
                // If any part is missing, the whole key is FNone.Value, so a partial tuple is
                // never returned.
                if (pkv[i] == FNone.Value)
                {
                    return FNone.Value;
                }
            }
            return pkv;
        }

        public V Obj<V>(object value) where V : class, new()
        {
            V sobj = new V();
            C184<V> s = C184<V>.instance;
            if (pkArray != null)
            {
                // The value must be an object[] with at least one element per key name, in key
                // order.
                object[] pkvs = (object[])value;
                for (int i = 0; i < pkArray.Length; i++)
                {                    
                    s.set(sobj, pkArray[i], pkvs[i]);
                }
            }
            else
            {
                s.set(sobj, pKeyName, value);               
            }
            return sobj;
        }
    }
}
