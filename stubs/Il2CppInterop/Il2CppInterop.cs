/*
 * Stand-in for Il2CppInterop.Runtime: each wrapper owns a zeroed block of "native" memory, classes
 * get pointers, and fields that the wrappers don't expose are found by name with their offsets.
 * Delegates convert by rebinding; injected types are only given a class pointer.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Il2CppInterop.Runtime
{
    /// <summary>A field kept in the class's native memory, at this offset.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class NativeFieldAttribute : Attribute
    {
        public NativeFieldAttribute(string name, uint offset) { Name = name; Offset = offset; }
        public string Name { get; }
        public uint Offset { get; }
    }

    public static class IL2CPP
    {
        /// <summary>Size of every object's native block.</summary>
        public const int ObjectSize = 64;
        private static readonly List<Type> Classes = new();
        private static readonly List<uint> Fields = new();

        internal static IntPtr ClassOf(Type type)
        {
            int i = Classes.IndexOf(type);
            if (i < 0) { Classes.Add(type); i = Classes.Count - 1; }
            return (IntPtr)(i + 1);
        }

        /// <summary>A pinned, zeroed block that lives as long as the process.</summary>
        public static IntPtr il2cpp_object_new(IntPtr klass)
            => GCHandle.Alloc(new byte[ObjectSize], GCHandleType.Pinned).AddrOfPinnedObject();

        /// <summary>Zero when the class, or one it derives from, declares no such field.</summary>
        public static IntPtr GetIl2CppField(IntPtr clazz, string fieldName)
        {
            if (clazz == IntPtr.Zero || (int)clazz > Classes.Count) return IntPtr.Zero;
            foreach (NativeFieldAttribute f in Classes[(int)clazz - 1].GetCustomAttributes(typeof(NativeFieldAttribute), true))
            {
                if (f.Name != fieldName) continue;
                Fields.Add(f.Offset);
                return (IntPtr)Fields.Count;
            }
            return IntPtr.Zero;
        }

        public static uint il2cpp_field_get_offset(IntPtr field) => Fields[(int)field - 1];
    }

    public static class Il2CppClassPointerStore<T>
    {
        public static IntPtr NativeClassPtr => IL2CPP.ClassOf(typeof(T));
    }

    public static class DelegateSupport
    {
        public static T ConvertDelegate<T>(Delegate @delegate) where T : Delegate
            => (T)Delegate.CreateDelegate(typeof(T), @delegate.Target, @delegate.Method);
    }

    public class ObjectCollectedException : Exception
    {
        public ObjectCollectedException(string message) : base(message) { }
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        public static void RegisterTypeInIl2Cpp<T>() where T : class => IL2CPP.ClassOf(typeof(T));
    }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private readonly IntPtr _pointer;

        public Il2CppObjectBase(IntPtr pointer) { _pointer = pointer; }
        protected Il2CppObjectBase() { _pointer = IL2CPP.il2cpp_object_new(IL2CPP.ClassOf(GetType())); }

        /// <summary>Throws once the native object is gone, as the real wrappers do.</summary>
        public IntPtr Pointer => WasCollected
            ? throw new ObjectCollectedException("Object was garbage collected in IL2CPP domain") : _pointer;
        public bool WasCollected { get; protected set; }

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public sealed class Il2CppStructArray<T> where T : unmanaged
    {
        private readonly T[] _items;
        public Il2CppStructArray(long size) { _items = new T[size]; }
        public int Length => _items.Length;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
    }
}
