/*
 * Static helpers that each forward directly to one framework call: creating and range-locking file
 * streams, sleeping, interning strings, resolving paths, and reflection queries on types, members
 * and attributes. The class holds no state, and its private constructor prevents instances, so
 * callers use the static members in any order.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Reflection;
using lanlaNix.ByteCodes;

namespace lanlaNix
{
    public sealed class MTable
    {

        private MTable()
        {
        }

        internal static void Preload()
        {
            // Evaluates typeof for both types and discards the results, and the bare catch
            // swallows any exception raised.
            try
            {
                Type t = typeof(MTable);
                Type mtable = typeof(C6);
            }
            catch
            {
            }
        }

        internal static bool Is32Bit()
        {
            // IntPtr.Size is the pointer width of the running process, so a 32-bit process on a
            // 64-bit OS still returns true.
            return System.IntPtr.Size == 4;
        }

        internal static System.IO.FileStream FileStreamHelper(String path, System.IO.FileMode mode, System.IO.FileAccess access, System.IO.FileShare share, int bufferSize, System.IO.FileOptions options)
        {
            return new System.IO.FileStream(path, mode, access, share, bufferSize, options);
        }

        internal static System.IO.FileStream FileStreamHelper(String path, System.IO.FileMode mode, System.IO.FileAccess access, System.IO.FileShare share, int bufferSize)
        {
            return new System.IO.FileStream(path, mode, access, share, bufferSize);
        }

        internal static void WriteFS(System.IO.FileStream stream, long position, long length)
        {
            // Locks, rather than writes, the byte range against other processes, and
            // FileStream.Lock throws IOException if part of that range is already locked.
            stream.Lock(position, length);
        }

        internal static void ReadWriteFS(System.IO.FileStream stream, long position, long length)
        {
            // Releases a range that was locked with the same position and length.
            stream.Unlock(position, length);
        }

        internal static void Sleep(int milliseconds)
        {
            System.Threading.Thread.Sleep(milliseconds);
        }

        internal static String Intern(String text)
        {
            return String.Intern(text);
        }

        internal static bool Haved<T>(MemberInfo member) where T : Attribute
        {
            return Attribute.IsDefined(member, typeof(T));
        }

        internal static bool HasAttribute<T>(Type type) where T : Attribute
        {
            return Attribute.IsDefined((MemberInfo)type, typeof(T));
        }

        internal static T Get<T>(Type type) where T : Attribute
        {
            // Returns null when the type lacks the attribute, and GetCustomAttribute throws
            // AmbiguousMatchException when it finds more than one instance.
            return (T)Attribute.GetCustomAttribute((MemberInfo)type, typeof(T));
        }

        internal static String FullPath(String path)
        {
            return System.IO.Path.GetFullPath(path);
        }

        internal static bool IsSimple(Type type)
        {
            // Uses the same test as IsValueType, so structs and enums count as simple but string
            // does not.
            return type.IsValueType;
        }

        internal static bool IsValueType(Type type)
        {
            return type.IsValueType;
        }

        internal static bool IsAssignableFrom(Type type, Type from)
        {
            return type.IsAssignableFrom(from);
        }

        internal static bool IsEnum(Type type)
        {
            return type.IsEnum;
        }

        internal static MethodInfo GetGetMethod(PropertyInfo property)
        {
            // Returns null when the getter is missing or not public.
            return property.GetGetMethod();
        }

        internal static MethodInfo GetSetMethod(PropertyInfo property)
        {
            return property.GetSetMethod();
        }

        internal static IEnumerable<FieldInfo> GetFields(Type type)
        {
            // Returns only public fields, both instance and static.
            return type.GetFields();
        }

        internal static IEnumerable<PropertyInfo> GetProperties(Type type)
        {
            return type.GetProperties();
        }

        internal static Type GetBaseType(Type type)
        {
            // Null for Object and for interfaces.
            return type.BaseType;
        }
    }
}
