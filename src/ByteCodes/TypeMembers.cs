/*
 * Gives serialization code one way to list, read and set an object's members, either by reflection
 * over a class's fields and properties or through the keys of an IDictionary<string, object>.
 * MembersOf<T>.Shared picks one implementation per type T and builds it once. ReflectionMembers
 * scans T and its base classes in its constructor. That scan yields a name lookup plus an
 * alphabetically sorted member array, which index-based SetValue relies on. Setting a value falls
 * back to ValueConversions when the raw value does not fit, and an unknown name reads as
 * FNone.Value so callers can tell absence from a stored null.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using lanlaNix.LocalServer;

namespace lanlaNix.ByteCodes
{
    abstract class MemberValue
    {
        public abstract object GetValue(object obj);
    }

    abstract class TypeMembers
    {
        public abstract ICollection<string> GetNames(object obj);
        public abstract bool SetValue(object obj, int index, object value);
        public abstract bool SetValue(object obj, string name, object value);
        public abstract Type GetMemberType(object obj, string name);
        public abstract object GetValue(object obj, string name);
        public abstract MemberValue GetAccessor(object obj, string name);
        public abstract bool IsSimple();

        public class TypeCheck
        {
            public static bool IsDictionary(Type type)
            {
                return MTable.IsAssignableFrom(typeof(IDictionary<string, object>), type);
            }
        }
    }

    abstract class MembersOf<T> : TypeMembers where T : class
    {
        private static MembersOf<T> New()
        {
            if (IsDictionary)
            {
                return new DictionaryMembers<T>();
            }
            return new ReflectionMembers<T>();
        }

        /// <summary>
        /// This must stay declared before Shared: static initializers run in textual order and New
        /// reads IsDictionary, so swapping the two would make New see false and always build
        /// ReflectionMembers.
        /// </summary>
        public static readonly bool IsDictionary = TypeMembers.TypeCheck.IsDictionary(typeof(T));
        /// <summary>
        /// One instance per closed T, created during that type's static initialization.
        /// </summary>
        public static readonly MembersOf<T> Shared = New();
    }

    abstract class MemberCache
    {
        /// <summary>
        /// Shared by every T and guarded by locking this dictionary itself in IsIgnored.
        /// </summary>
        internal static readonly Dictionary<Type, object> IgnoredTypes = new Dictionary<Type, object>();
    }

    class ReflectionMembers<T> : MembersOf<T> where T : class
    {
        private readonly Dictionary<string, Member> members;
        private readonly string[] names;
        private readonly Member[] sorted;
        private readonly bool allSimple;

        /// <summary>
        /// Only unsupported types are cached, so each one is logged once; supported types are
        /// looked up again on every call.
        /// </summary>
        private static bool IsIgnored(Type type)
        {
            lock (MemberCache.IgnoredTypes)
            {
                if (MemberCache.IgnoredTypes.ContainsKey(type))
                {
                    return true;
                }
                if (FieldTypeRegistry.LookupFieldType(type) == FieldType.Unsupported)
                {
                    MessageTemplate.TypeNotSupported.Log(new object[] { type.FullName });
                    MemberCache.IgnoredTypes.Add(type, type);
                    return true;
                }
                return false;
            }
        }

        public ReflectionMembers()
        {
            Type type = typeof(T);
            members = new Dictionary<string, Member>();
            bool anonymous = MTable.HasAttribute<CompilerGeneratedAttribute>(type);
            // Walks from T toward its bases, most derived first, stopping before object,
            // Dictionary<string, object> and Local. A name already present is skipped, so a
            // derived member hides a base member of the same name, and within one level a field
            // wins over a property.
            while (type != typeof(object) && type != typeof(Dictionary<string, object>) && type != typeof(Local))
            {
                IEnumerable<FieldInfo> fields = MTable.GetFields(type);
                IEnumerable<PropertyInfo> properties = MTable.GetProperties(type);
                foreach (FieldInfo field in fields)
                {
                    // Only members declared at this level are taken, so inherited ones are handled
                    // when the walk reaches their declaring type; fields must also be public and
                    // non-static.
                    if (field.DeclaringType != type || field.IsStatic || !field.IsPublic)
                    {
                        continue;
                    }
                    string name = field.Name;
                    if (!members.ContainsKey(name) && !NotColumnAttribute.IsNotColumn(field) && !IsIgnored(field.FieldType))
                    {
                        members.Add(name, new Member(field, null));
                    }
                }
                foreach (PropertyInfo property in properties)
                {
                    if (property.DeclaringType != type)
                    {
                        continue;
                    }
                    ParameterInfo[] indexes = property.GetIndexParameters();
                    if (indexes != null && indexes.Length > 0)
                    {
                        continue;
                    }
                    string name = property.Name;
                    if (members.ContainsKey(name) || NotColumnAttribute.IsNotColumn(property) || IsIgnored(property.PropertyType))
                    {
                        continue;
                    }
                    // Properties need both accessors, except on compiler-generated types, whose
                    // read-only properties are kept.
                    if (anonymous || (MTable.GetSetMethod(property) != null && MTable.GetGetMethod(property) != null))
                    {
                        members.Add(name, new Member(null, property));
                    }
                }
                // A type marked NotColumn contributes its own members but ends the walk, so its
                // bases are not scanned.
                if (NotColumnAttribute.IsNotColumn(type))
                {
                    break;
                }
                type = MTable.GetBaseType(type);
            }

            allSimple = true;
            // Rebuilds the lookup with interned keys. allSimple ends true only if every member's
            // type is a key column type, and it stays true for a type with no members.
            Dictionary<string, Member> byKey = new Dictionary<string, Member>(members.Count * 4);
            foreach (KeyValuePair<string, Member> pair in members)
            {
                byKey.Add(PlatformHelper.InternString(pair.Key), pair.Value);
                Type memberType = pair.Value.Field != null ? pair.Value.Field.FieldType : pair.Value.Property.PropertyType;
                allSimple &= FieldTypeRegistry.IsKeyColumnType(FieldTypeRegistry.LookupFieldType(memberType));
            }
            members = byKey;

            names = new string[members.Count];
            members.Keys.CopyTo(names, 0);
            // Uses the default string sort; sorted[i] is the member named names[i], and this order
            // defines the indexes used by SetValue(obj, int).
            Array.Sort<string>(names);
            sorted = new Member[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                sorted[i] = members[names[i]];
            }
        }

        public override ICollection<string> GetNames(object obj)
        {
            // Returns the same shared array whatever object is passed.
            return names;
        }

        public override Type GetMemberType(object obj, string name)
        {
            Member member;
            if (members.TryGetValue(name, out member))
            {
                if (member.Field != null)
                {
                    return member.Field.FieldType;
                }
                return member.Property.PropertyType;
            }
            return null;
        }

        public override MemberValue GetAccessor(object obj, string name)
        {
            Member member;
            if (members.TryGetValue(name, out member))
            {
                return member;
            }
            return null;
        }

        public override object GetValue(object obj, string name)
        {
            MemberValue accessor = GetAccessor(obj, name);
            if (accessor != null)
            {
                return accessor.GetValue(obj);
            }
            // FNone.Value marks an unknown name, keeping it distinct from a member whose value is
            // null.
            return FNone.Value;
        }

        public override bool SetValue(object obj, string name, object value)
        {
            Member member;
            return members.TryGetValue(name, out member) && member.SetValue(obj, value);
        }

        public override bool SetValue(object obj, int index, object value)
        {
            // index follows the alphabetical order built in the constructor; an out-of-range index
            // throws.
            return sorted[index].SetValue(obj, value);
        }

        public override bool IsSimple()
        {
            return allSimple;
        }

        private sealed class Member : MemberValue
        {
            public readonly FieldInfo Field;
            public readonly PropertyInfo Property;
            public readonly MethodInfo Getter;
            public readonly MethodInfo Setter;

            public Member(FieldInfo field, PropertyInfo property)
            {
                Field = field;
                Property = property;
                if (property != null)
                {
                    Getter = MTable.GetGetMethod(property);
                    Setter = MTable.GetSetMethod(property);
                }
            }

            public override object GetValue(object obj)
            {
                if (Field != null)
                {
                    return Field.GetValue(obj);
                }
                return Getter.Invoke(obj, null);
            }

            /// <summary>
            /// Tries a direct assignment first. On any exception it converts the value to the
            /// member's declared type and retries once, returning false only if that retry also
            /// fails.
            /// </summary>
            public bool SetValue(object obj, object value)
            {
                try
                {
                    if (Field != null)
                    {
                        Field.SetValue(obj, value);
                    }
                    else
                    {
                        Setter.Invoke(obj, new object[] { value });
                    }
                }
                catch
                {
                    try
                    {
                        if (Field != null)
                        {
                            value = ValueConversions.ConvertValue(value, Field.FieldType);
                            Field.SetValue(obj, value);
                        }
                        else
                        {
                            value = ValueConversions.ConvertValue(value, Property.PropertyType);
                            Setter.Invoke(obj, new object[] { value });
                        }
                    }
                    catch
                    {
                        return false;
                    }
                }
                return true;
            }
        }
    }

    /// <summary>
    /// Reads and writes the entries of the dictionary itself; the members reflected by the base
    /// constructor are used only by GetMemberType when no instance is given.
    /// </summary>
    sealed class DictionaryMembers<T> : ReflectionMembers<T> where T : class
    {
        /// <summary>
        /// Shared by all users of this T; maps names to either a Type or a sample value, and
        /// supplies names and types when no instance is given.
        /// </summary>
        public static IDictionary<string, object> TemplateTypes;

        public override bool IsSimple()
        {
            return false;
        }

        public override ICollection<string> GetNames(object obj)
        {
            if (obj == null)
            {
                return TemplateTypes != null ? TemplateTypes.Keys : (ICollection<string>)new string[0];
            }
            return ((IDictionary<string, object>)obj).Keys;
        }

        public override object GetValue(object obj, string name)
        {
            object value;
            if (((IDictionary<string, object>)obj).TryGetValue(name, out value))
            {
                return value;
            }
            return FNone.Value;
        }

        /// <summary>
        /// Per-member accessors and positional sets are not supported for dictionaries; both go to
        /// ExceptionHelper.Throw.
        /// </summary>
        public override MemberValue GetAccessor(object obj, string name)
        {
            return ExceptionHelper.Throw<MemberValue>(null, null);
        }

        /// <summary>
        /// Always stores the value, adding or replacing the key, and returns true.
        /// </summary>
        public override bool SetValue(object obj, string name, object value)
        {
            ((IDictionary<string, object>)obj)[name] = value;
            return true;
        }

        public override bool SetValue(object obj, int index, object value)
        {
            return ExceptionHelper.Throw<bool>(null, null);
        }

        public override Type GetMemberType(object obj, string name)
        {
            // Without an instance, a reflected member's type is used first, then the template
            // entry, taken either as a Type or as the runtime type of a sample value. A null or
            // missing entry yields null.
            if (obj == null)
            {
                Type declared = base.GetMemberType(obj, name);
                if (declared != null)
                {
                    return declared;
                }
                object template;
                if (TemplateTypes != null && TemplateTypes.TryGetValue(name, out template) && template != null)
                {
                    if (!(template is Type))
                    {
                        return template.GetType();
                    }
                    return (Type)template;
                }
                return null;
            }
            object value;
            if (!((IDictionary<string, object>)obj).TryGetValue(name, out value))
            {
                return null;
            }
            // A stored null returns typeof(C6), whereas a missing key returns null.
            if (value == null)
            {
                return typeof(C6);
            }
            return value.GetType();
        }
    }
}
