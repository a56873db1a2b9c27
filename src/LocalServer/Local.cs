using System;
using System.Collections.Generic;

namespace lanlaNix.LocalServer
{
    /// <summary>
    /// @en Anonymous Type
    /// @ch 匿名类型
    /// </summary>
    public sealed partial class Local : ICollection<KeyValuePair<string, object>>, IDictionary<string, object>, IEquatable<Local>
    {
        /// <summary>
        /// @en Empty constructor.
        /// @ch 空构造函数.
        /// </summary>
        public Local()
        {
            orders = new Dictionary<string, object>(32);

        }

        /// <summary>
        /// One-way switch: nothing here sets the flag back to false, so a Local frozen by this call
        /// stays frozen for every mutator that goes through ModifyAnonymous.
        /// </summary>
        internal void SetReadonly()
        {
            readonly_Anonymous = true;
        }

        /// <summary>
        /// Every mutating member must obtain the dictionary through this method so the read-only
        /// check runs before any change.
        /// </summary>
        private Dictionary<string, object> ModifyAnonymous()
        {
            if (readonly_Anonymous)
            {
                throw new Exception("Readonly, use this.Clone() or this.Select()");
            }
            return orders;
        }
        private IDictionary<string, object> RefAnonymous()
        {
            return orders;
        }

        void ICollection<KeyValuePair<string, object>>.Add(KeyValuePair<string, object> keyValuePair)
        {
            // Called only for its read-only check; the write then goes through RefAnonymous
            // because the KeyValuePair overload of Add exists only on the ICollection view of the
            // dictionary.
            ModifyAnonymous();
            RefAnonymous().Add(keyValuePair);
        }

        void ICollection<KeyValuePair<string, object>>.Clear()
        {
            ModifyAnonymous().Clear();
        }

        bool ICollection<KeyValuePair<string, object>>.Remove(KeyValuePair<string, object> keyValuePair)
        {
            // Same split as Add: check first, then use the ICollection Remove, which matches both
            // key and value.
            ModifyAnonymous();
            return RefAnonymous().Remove(keyValuePair);
        }

        bool ICollection<KeyValuePair<string, object>>.Contains(KeyValuePair<string, object> keyValuePair)
        {
            return RefAnonymous().Contains(keyValuePair);
        }

        void ICollection<KeyValuePair<string, object>>.CopyTo(KeyValuePair<string, object>[] array, int arrayIndex)
        {
            RefAnonymous().CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// @en Add a new key.
        /// @ch 添加一个新的元素.
        /// </summary>
        /// <param name="key">@en key @ch 键</param>
        /// <param name="value">@en value @ch 值</param> 
        public void Add(string key, object value)
        {
            // The key is normalized by KeyHelper.ToKey before storing; a duplicate normalized key
            // throws ArgumentException from Dictionary.Add.
            ModifyAnonymous().Add(ByteCodes.KeyHelper.ToKey(key), value);
        }

        /// <summary>
        /// @en Remove a key
        /// @ch 删除一个元素
        /// </summary> 
        /// <param name="key">@en key @ch 键</param> 
        /// <returns>
        /// @en Whether the element is successfully found and removed;otherwise, false. 
        /// @ch 是否成功找到并删除该元素 若未找到要删除的元素则返回 false。
        /// </returns> 
        public bool Remove(string key)
        {
            return ModifyAnonymous().Remove(key);
        }
        /// <summary>
        /// @en Gets or sets the element with the specified key.
        /// @ch 获取或设置与指定的键相关联的值。
        /// </summary> 
        /// <param name="key">@en key @ch 键</param>
        /// <returns>@en The element with the specified key. @ch 具有指定键的元素。</returns> 
        /// <exception cref="System.Collections.Generic.KeyNotFoundException">
        /// @en The property is retrieved and key does not exist in the collection.
        /// @ch 已检索该属性，且在集合中找不到 key。
        /// </exception>
        public object this[string key]
        {
            get
            {
                return orders[key];
            }
            set
            {
                // Unlike Add, the setter overwrites an existing normalized key instead of
                // throwing.
                ModifyAnonymous()[ByteCodes.KeyHelper.ToKey(key)] = value;
            }
        }

        /// <summary>
        /// @en Determines whether the Local contains an element with the specified key.
        /// @ch 确定该 Local 是否包含指定键的元素。
        /// </summary> 
        /// <param name="key">@en key @ch 键</param>
        /// <returns>
        /// @en true if the Local contains an element with the key; otherwise, false.
        /// @ch true 包含具有该键的元素; 否则，为 false。
        /// </returns> 
        public bool ContainsKey(string key)
        {
            return orders.ContainsKey(key);
        }
        /// <summary>
        /// @en Gets the keys.
        /// @ch 获取 键 集合。。
        /// </summary> 
        public ICollection<string> Keys
        {
            // Returns the live key collection of the backing dictionary, so later adds and removes
            // show up in it.
            get { return orders.Keys; }
        }

        /// <summary>
        /// @en Gets the value associated with the specified key.
        /// @ch 获取与指定的键相关联的值。
        /// </summary> 
        /// <param name="key">@en key @ch 键</param>
        /// <param name="value">
        /// @en When this method returns, contains the value associated with the specified key, if the key is found; otherwise, the default value for the type of the value parameter.
        /// @ch 当此方法返回时，如果找到键，则返回与指定的键相关联的值；否则为 null。
        /// </param> 
        /// <returns>
        /// @en true if the Local contains an element with the specified key; otherwise, false.
        /// @ch 如果 Local 包含具有指定键的元素，则为 true；否则为 false。
        /// </returns> 
        public bool TryGetValue(string key, out object value)
        {
            return orders.TryGetValue(key, out value);
        }
        /// <summary>
        /// @en Gets the Element Count.
        /// @ch 获取 元素 的数量。
        /// </summary> 
        /// <returns>@en The number of elements contained in the Local. @ch 返回数据集合的元素数量。</returns>
        public int Count
        {
            get { return orders.Count; }
        }
        /// <summary>
        /// @en Whether this dictionary is readonly.
        /// @ch 该数据集合是否为只读。
        /// </summary>
        public bool IsReadOnly
        {
            get { return readonly_Anonymous; }

        }

        IEnumerator<KeyValuePair<string, object>> IEnumerable<KeyValuePair<string, object>>.GetEnumerator()
        {
            // Enumerates the backing dictionary directly; changing this Local during enumeration
            // makes the enumerator throw InvalidOperationException.
            return orders.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return orders.GetEnumerator();
        }

        bool IEquatable<Local>.Equals(Local other)
        {
            // Equality is decided entirely by Entity, and GetHashCode below also uses Entity, so
            // the two must change together.
            return ((IEquatable<BEntity>)this.Entity).Equals(other.Entity);
        }

        /// <summary>
        /// @en Determines whether the specified Object is equal to the current Object.
        /// @ch 确定指定的 Object 是否等于当前的 Object。
        /// </summary>
        /// <param name="obj">@en The Object to compare with the current Object. @ch 与当前 Object 进行比较的 Object。</param>
        /// <returns>
        /// @en true if the specified Object is equal to the current Object; otherwise, false.
        /// @ch true，如果指定的 Object 等于当前的 Object;否则，为 false。
        /// </returns>
        public override bool Equals(object obj)
        {
            // The type test runs first, so a null or non-Local argument returns false before the
            // cast.
            return obj is Local && (this as IEquatable<Local>).Equals((Local)obj);
        }

        /// <summary>
        /// @en Serves as a hash function for a particular type.
        /// @ch 作为特定类型的哈希函数。
        /// </summary>
        /// <returns>
        /// @en A hash code for the current Object.
        /// @ch 当前 Object 的哈希代码。
        /// </returns>
        public override int GetHashCode()
        {
            return Entity.GetHashCode();
        }

        public override string ToString()
        {
            return Helper.ObjectStringHelper.ToObjectString(this.orders);
        }
    }
}
